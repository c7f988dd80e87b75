using System;
using System.IO;
using System.Runtime.CompilerServices;
using DradeRa.Core.Ops;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// LZMA 해독기. 구간 복호기로 비트를 읽어 리터럴·일치·반복 일치를 <see cref="LzmaWindow"/>에 풀어 적는다.
/// 통째 풀기(<see cref="Decode"/>), LZMA2 상자 하나 풀기(<see cref="DecodeChunk"/>)가 같은 심장을 쓴다.
/// </summary>
public static class LzmaDecoder
{
    private const uint Top = 1u << 24;

    /// <summary>
    /// 속성 바이트(lc + lp*9 + pb*45)를 푼다.
    /// </summary>
    public static LzmaProperties ParseProperties(byte props, int dictSize)
    {
        if (props >= 9 * 5 * 5) throw new InvalidDataException("LZMA 속성 바이트가 이상합니다");
        return new LzmaProperties { Lc = props % 9, Lp = props / 9 % 5, Pb = props / 45, DictSize = dictSize };
    }

    /// <summary>
    /// <paramref name="raw"/>의 <paramref name="offset"/>부터 LZMA 자료를 푼다.
    /// <paramref name="expected"/>가 음수면 끝 표지까지, 아니면 그 크기만큼 푼다.
    /// </summary>
    public static byte[] Decode(byte[] raw, int offset, LzmaProperties props, long expected)
    {
        if (raw == null) throw new ArgumentNullException(nameof(raw));
        if (expected > Array.MaxLength) throw new InvalidDataException("풀린 자료가 너무 커서 메모리에 담지 못합니다");

        var state = new LzmaState(props);
        var window = new LzmaWindow((int)Math.Min(expected >= 0 ? expected : raw.Length * 4L, 1 << 24));
        if (expected == 0) return Array.Empty<byte>();

        int pos = offset;
        InitRange(raw, ref pos, raw.Length, state);
        long limit = expected >= 0 ? expected : Array.MaxLength;
        while (window.Position < limit)
        {
            int before = window.Position;
            int outEnd = (int)Math.Min(limit, before + (long)DecodeProgress.Step);
            window.EnsureRoom(outEnd, before);
            bool ended = Run(raw, ref pos, raw.Length, int.MaxValue, state, window, outEnd);
            DecodeProgress.Report(window.Position - before);
            if (ended)
            {
                if (expected >= 0) throw new InvalidDataException("LZMA 자료가 적힌 크기보다 일찍 끝났습니다");
                break;
            }
        }
        return window.ToArray();
    }

    /// <summary>
    /// LZMA2 상자 하나를 푼다: 구간 복호기를 새로 열고 <paramref name="unpackSize"/>바이트를 창에 적는다.
    /// 확률과 상태는 <paramref name="state"/>에서 이어 간다.
    /// </summary>
    /// <param name="consumed">읽은 입력 바이트 수.</param>
    /// <param name="finished">구간 복호기가 깨끗이(남은 값 0으로) 끝났는지.</param>
    public static void DecodeChunk(byte[] data, int pos, LzmaState state, LzmaWindow window, int unpackSize,
        out int consumed, out bool finished)
    {
        int at = pos;
        int before = window.Position;
        InitRange(data, ref at, data.Length, state);
        bool ended = Run(data, ref at, data.Length, int.MaxValue, state, window, before + unpackSize);
        finished = !ended && state.PendingLen == 0 && window.Position == before + unpackSize
            && FinishRange(data, ref at, data.Length, state);
        consumed = at - pos;
        DecodeProgress.Report(window.Position - before);
    }

    /// <summary>구간 복호기를 연다: 0 한 바이트와 값 4바이트.</summary>
    internal static void InitRange(byte[] data, ref int pos, int end, LzmaState s)
    {
        if (end - pos < 5) throw Truncated();
        if (data[pos] != 0) throw new InvalidDataException("LZMA 자료가 망가졌습니다 (구간 부호 머리가 0이 아닙니다)");
        s.Code = (uint)(data[pos + 1] << 24 | data[pos + 2] << 16 | data[pos + 3] << 8 | data[pos + 4]);
        s.Range = uint.MaxValue;
        pos += 5;
    }

    /// <summary>마지막 정규화를 마치고, 구간 복호기의 남은 값이 0인지 본다.</summary>
    internal static bool FinishRange(byte[] data, ref int pos, int end, LzmaState s)
    {
        if (s.Range < Top)
        {
            if (pos >= end) return false;
            s.Range <<= 8;
            s.Code = (s.Code << 8) | data[pos++];
        }
        return s.Code == 0;
    }

    /// <summary>
    /// 창 위치가 <paramref name="outEnd"/>에 닿거나 입력 위치가 <paramref name="softEnd"/>를 넘을 때까지 푼다.
    /// 끝 표지를 만나면 true.
    /// </summary>
    internal static bool Run(byte[] data, ref int pos, int end, int softEnd, LzmaState s, LzmaWindow w, int outEnd)
    {
        var rc = new RangeDecoder { Data = data, Pos = pos, End = end, Range = s.Range, Code = s.Code };
        byte[] buf = w.Buffer;
        int p = w.Position;
        int floor = p - w.Available;           // 일치가 거슬러 갈 수 있는 가장 앞 자리
        long sinceBase = w.SinceReset - p;     // 사전 시작부터 센 위치 = sinceBase + p
        int lc = s.Lc, lpMask = (1 << s.Lp) - 1, pbMask = (1 << s.Pb) - 1;
        int state = s.State;
        uint rep0 = s.Rep0, rep1 = s.Rep1, rep2 = s.Rep2, rep3 = s.Rep3;
        bool ended = false;

        int len = s.PendingLen;
        if (len > 0) p = Copy(buf, p, rep0, len, outEnd, out len);

        while (p < outEnd && rc.Pos < softEnd)
        {
            long since = sinceBase + p;
            int posState = (int)since & pbMask;

            if (rc.Bit(ref s.IsMatch[(state << 4) + posState]) == 0)
            {
                int prev = since > 0 ? buf[p - 1] : 0;
                int off = 0x300 * ((((int)since & lpMask) << lc) + (prev >> (8 - lc)));
                var lit = s.Literal;
                int sym = 1;
                if (state < 7)
                {
                    do sym = (sym << 1) | rc.Bit(ref lit[off + sym]); while (sym < 0x100);
                }
                else
                {
                    if (rep0 >= (uint)(p - floor)) throw BadDistance();
                    int matchByte = buf[p - (int)rep0 - 1];
                    int offs = 0x100;
                    do
                    {
                        matchByte <<= 1;
                        int mbit = matchByte & offs;
                        int bit = rc.Bit(ref lit[off + offs + mbit + sym]);
                        sym = (sym << 1) | bit;
                        offs &= bit != 0 ? mbit : ~mbit;
                    }
                    while (sym < 0x100);
                }
                buf[p++] = (byte)sym;
                state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                continue;
            }

            if (rc.Bit(ref s.IsRep[state]) == 0)
            {
                // 새 거리의 일치
                len = DecodeLength(ref rc, s.MatchLen, posState);
                int slot = rc.Tree(s.PosSlot, (len < 4 ? len : 3) << 6, 6);
                uint dist = (uint)slot;
                if (slot >= 4)
                {
                    int direct = (slot >> 1) - 1;
                    dist = (uint)(2 | (slot & 1)) << direct;
                    if (slot < 14) dist += rc.Reverse(s.PosSpecial, (int)dist - slot - 1, direct);
                    else dist += (rc.Direct(direct - 4) << 4) + rc.Reverse(s.Align, 0, 4);
                }
                state = state < 7 ? 7 : 10;
                if (dist == uint.MaxValue) { ended = true; break; }
                rep3 = rep2; rep2 = rep1; rep1 = rep0; rep0 = dist;
            }
            else
            {
                if (rc.Bit(ref s.IsRepG0[state]) == 0)
                {
                    if (rc.Bit(ref s.IsRep0Long[(state << 4) + posState]) == 0)
                    {
                        // 짧은 반복: 최근 거리에서 한 바이트
                        if (rep0 >= (uint)(p - floor)) throw BadDistance();
                        buf[p] = buf[p - (int)rep0 - 1];
                        p++;
                        state = state < 7 ? 9 : 11;
                        continue;
                    }
                }
                else
                {
                    uint dist;
                    if (rc.Bit(ref s.IsRepG1[state]) == 0) dist = rep1;
                    else
                    {
                        if (rc.Bit(ref s.IsRepG2[state]) == 0) dist = rep2;
                        else { dist = rep3; rep3 = rep2; }
                        rep2 = rep1;
                    }
                    rep1 = rep0;
                    rep0 = dist;
                }
                len = DecodeLength(ref rc, s.RepLen, posState);
                state = state < 7 ? 8 : 11;
            }

            if (rep0 >= (uint)(p - floor)) throw BadDistance();
            p = Copy(buf, p, rep0, len + 2, outEnd, out len);
        }

        pos = rc.Pos;
        s.Range = rc.Range;
        s.Code = rc.Code;
        s.State = state;
        s.Rep0 = rep0; s.Rep1 = rep1; s.Rep2 = rep2; s.Rep3 = rep3;
        s.PendingLen = ended ? 0 : len;
        w.Position = p;
        return ended;
    }

    /// <summary>거리 rep0+1에서 len바이트를 베끼되 outEnd에서 멈추고, 덜 베낀 길이를 돌려준다.</summary>
    private static int Copy(byte[] buf, int p, uint rep0, int len, int outEnd, out int left)
    {
        int n = Math.Min(len, outEnd - p);
        left = len - n;
        int src = p - (int)rep0 - 1;
        if (rep0 >= (uint)n) System.Buffer.BlockCopy(buf, src, buf, p, n);
        else for (int i = 0; i < n; i++) buf[p + i] = buf[src + i];
        return p + n;
    }

    private static int DecodeLength(ref RangeDecoder rc, ushort[] probs, int posState)
    {
        if (rc.Bit(ref probs[0]) == 0) return rc.Tree(probs, 2 + (posState << 3), 3);
        if (rc.Bit(ref probs[1]) == 0) return 8 + rc.Tree(probs, 2 + 128 + (posState << 3), 3);
        return 16 + rc.Tree(probs, 2 + 256, 8);
    }

    private static InvalidDataException Truncated() => new("LZMA 자료가 끊겼습니다");

    private static InvalidDataException BadDistance() => new("LZMA 자료가 망가졌습니다 (일치 거리가 사전 밖을 가리킵니다)");

    /// <summary>구간 복호기. 비트마다 먼저 정규화한다.</summary>
    private struct RangeDecoder
    {
        public byte[] Data;
        public int Pos, End;
        public uint Range, Code;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Normalize()
        {
            if (Range < Top)
            {
                if (Pos >= End) throw Truncated();
                Range <<= 8;
                Code = (Code << 8) | Data[Pos++];
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Bit(ref ushort prob)
        {
            Normalize();
            uint bound = (Range >> 11) * prob;
            if (Code < bound)
            {
                Range = bound;
                prob += (ushort)((2048 - prob) >> 5);
                return 0;
            }
            Range -= bound;
            Code -= bound;
            prob -= (ushort)(prob >> 5);
            return 1;
        }

        public int Tree(ushort[] probs, int off, int bits)
        {
            int m = 1;
            for (int i = 0; i < bits; i++) m = (m << 1) | Bit(ref probs[off + m]);
            return m - (1 << bits);
        }

        public uint Reverse(ushort[] probs, int off, int bits)
        {
            int m = 1;
            uint result = 0;
            for (int i = 0; i < bits; i++)
            {
                int bit = Bit(ref probs[off + m]);
                m = (m << 1) | bit;
                result |= (uint)bit << i;
            }
            return result;
        }

        public uint Direct(int bits)
        {
            uint result = 0;
            for (int i = 0; i < bits; i++)
            {
                Normalize();
                Range >>= 1;
                uint bit = Code >= Range ? 1u : 0u;
                if (bit != 0) Code -= Range;
                result = (result << 1) | bit;
            }
            return result;
        }
    }
}
