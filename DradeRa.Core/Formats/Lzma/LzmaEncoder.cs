using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// LZMA 부호기. <see cref="HashChainMatchFinder"/>로 일치를 찾고, 최근 거리(반복 일치)를 먼저 살핀 뒤
/// 한 자리 늦춰 보기(lazy)로 리터럴·일치·반복 일치를 골라 구간 부호기로 적는다.
/// 확률과 상태는 호출 사이에 이어 가므로 LZMA2 상자를 이어 누를 수 있다.
/// </summary>
internal sealed class LzmaEncoder
{
    private const uint Top = 1u << 24;
    private const int MatchLenMax = 273;
    private const int NiceLength = 64;
    private const int MaxTries = 48;

    private readonly LzmaState _s;

    public LzmaEncoder(byte propByte)
    {
        _s = new LzmaState(new LzmaProperties { Lc = propByte % 9, Lp = propByte / 9 % 5, Pb = propByte / 45 });
    }

    /// <summary>이 부호기에 맞춘 match finder를 만든다. <paramref name="firstPosition"/> 앞은 사슬에 넣지 않는다.</summary>
    public static HashChainMatchFinder NewMatchFinder(byte[] data, int maxDistance, int firstPosition)
        => new HashChainMatchFinder(data, maxDistance, MatchLenMax, NiceLength, MaxTries, firstPosition);

    /// <summary>확률과 상태를 처음으로 돌린다(LZMA2 상태 초기화 상자 앞).</summary>
    public void ResetState() => _s.ResetState();

    /// <summary>
    /// data[pos, pos+length)를 끝 표지 없는 LZMA 자료 하나로 누른다. 일치는 <paramref name="origin"/>까지 거슬러 간다.
    /// </summary>
    public byte[] Encode(byte[] data, int origin, int pos, int length, int dictSize)
    {
        var mf = NewMatchFinder(data, Math.Max(1, dictSize - 1), origin);
        return EncodeCore(data, origin, pos, length, mf, int.MaxValue, out _);
    }

    /// <summary>
    /// data[pos]부터 최대 <paramref name="take"/>바이트를 구간 부호기 하나로 누른다.
    /// 누른 크기가 <paramref name="stop"/>에 가까워지면 기호 경계에서 멈추고, 누른 입력 바이트 수를 <paramref name="consumed"/>로 돌려준다.
    /// </summary>
    public byte[] EncodeCore(byte[] data, int origin, int pos, int take, HashChainMatchFinder mf, int stop, out int consumed)
    {
        var rc = new RangeEncoder((int)Math.Min(take / 2 + 1024L, stop + 1024L));
        int p = pos, end = pos + take;
        int nextAt = -1, nextLen = 0, nextDist = 0; // 늦춰 보기에서 미리 찾아 둔 다음 자리의 일치

        while (p < end && rc.Written + rc.CacheSize + 5 < stop)
        {
            int avail = Math.Min(end - p, MatchLenMax);
            if (avail < 2) { Literal(ref rc, data, origin, p++); continue; }

            // 최근 거리 넷에서 가장 긴 반복 일치
            int repLen = 0, repIndex = 0;
            for (int i = 0; i < 4; i++)
            {
                long src = p - (long)Rep(i) - 1;
                if (src < origin || data[src] != data[p] || data[src + 1] != data[p + 1]) continue;
                int l = HashChainMatchFinder.MatchLength(data, (int)src, p, avail);
                if (l > repLen) { repLen = l; repIndex = i; }
            }
            if (repLen >= NiceLength) { p += Rep(ref rc, data, origin, p, repIndex, repLen); continue; }

            int mainLen, mainDist;
            if (nextAt == p) { mainLen = nextLen; mainDist = nextDist; }
            else if (!mf.Find(p, end, out mainLen, out mainDist)) mainLen = 0;
            if (mainLen >= NiceLength) { p += Match(ref rc, data, origin, p, mainLen, mainDist); continue; }
            if (mainLen == 3 && mainDist > 1 << 14) mainLen = 0; // 먼 3바이트 일치는 리터럴 셋보다 비싸다

            if (repLen >= 2 && (repLen + 1 >= mainLen
                || (repLen + 2 >= mainLen && mainDist > 1 << 9)
                || (repLen + 3 >= mainLen && mainDist > 1 << 15)))
            {
                p += Rep(ref rc, data, origin, p, repIndex, repLen);
                continue;
            }
            if (mainLen < 3 || avail <= 3) { Literal(ref rc, data, origin, p++); continue; }

            // 한 자리 뒤에서 더 나은 일치가 나오면 지금 바이트는 리터럴로 적는다.
            nextAt = p + 1;
            if (!mf.Find(nextAt, end, out nextLen, out nextDist)) nextLen = 0;
            if (nextLen >= 3 && ((nextLen >= mainLen && nextDist < mainDist)
                || (nextLen == mainLen + 1 && !ChangePair(mainDist, nextDist))
                || nextLen > mainLen + 1
                || (nextLen + 1 >= mainLen && mainLen >= 3 && ChangePair(nextDist, mainDist))))
            {
                Literal(ref rc, data, origin, p++);
                continue;
            }
            int limit = Math.Max(2, mainLen - 1);
            bool repNext = false;
            for (int i = 0; i < 4 && !repNext; i++)
            {
                long src = p - (long)Rep(i);
                repNext = src >= origin && p + 1 + limit <= end
                    && HashChainMatchFinder.MatchLength(data, (int)src, p + 1, limit) == limit;
            }
            if (repNext) { Literal(ref rc, data, origin, p++); continue; }

            p += Match(ref rc, data, origin, p, mainLen, mainDist);
        }

        rc.Flush();
        consumed = p - pos;
        return rc.Out.AsSpan(0, rc.Written).ToArray();
    }

    /// <summary>멀리 있는 쪽이 128배 넘게 멀면 true.</summary>
    private static bool ChangePair(int small, int big) => (big >> 7) > small;

    private uint Rep(int i) => i switch { 0 => _s.Rep0, 1 => _s.Rep1, 2 => _s.Rep2, _ => _s.Rep3 };

    private void Literal(ref RangeEncoder rc, byte[] data, int origin, int p)
    {
        var s = _s;
        int since = p - origin;
        int posState = since & ((1 << s.Pb) - 1);
        rc.Bit(ref s.IsMatch[(s.State << 4) + posState], 0);

        int prev = since > 0 ? data[p - 1] : 0;
        int off = 0x300 * (((since & ((1 << s.Lp) - 1)) << s.Lc) + (prev >> (8 - s.Lc)));
        var lit = s.Literal;
        int cur = data[p], sym = 1;
        if (s.State < 7)
        {
            for (int i = 7; i >= 0; i--)
            {
                int bit = (cur >> i) & 1;
                rc.Bit(ref lit[off + sym], bit);
                sym = (sym << 1) | bit;
            }
        }
        else
        {
            int matchByte = data[p - (int)s.Rep0 - 1];
            int offs = 0x100;
            for (int i = 7; i >= 0; i--)
            {
                matchByte <<= 1;
                int mbit = matchByte & offs;
                int bit = (cur >> i) & 1;
                rc.Bit(ref lit[off + offs + mbit + sym], bit);
                sym = (sym << 1) | bit;
                offs &= bit != 0 ? mbit : ~mbit;
            }
        }
        s.State = s.State < 4 ? 0 : s.State < 10 ? s.State - 3 : s.State - 6;
    }

    private int Match(ref RangeEncoder rc, byte[] data, int origin, int p, int len, int distance)
    {
        var s = _s;
        int posState = (p - origin) & ((1 << s.Pb) - 1);
        rc.Bit(ref s.IsMatch[(s.State << 4) + posState], 1);
        rc.Bit(ref s.IsRep[s.State], 0);
        Length(ref rc, s.MatchLen, len - 2, posState);

        uint dist = (uint)distance - 1;
        int slot = dist < 4 ? (int)dist : (BitOperations.Log2(dist) << 1) | (int)((dist >> (BitOperations.Log2(dist) - 1)) & 1);
        rc.Tree(s.PosSlot, Math.Min(len - 2, 3) << 6, 6, slot);
        if (slot >= 4)
        {
            int direct = (slot >> 1) - 1;
            uint baseDist = (uint)(2 | (slot & 1)) << direct;
            uint rest = dist - baseDist;
            if (slot < 14) rc.Reverse(s.PosSpecial, (int)baseDist - slot - 1, direct, rest);
            else
            {
                rc.Direct(rest >> 4, direct - 4);
                rc.Reverse(s.Align, 0, 4, rest & 15);
            }
        }
        s.Rep3 = s.Rep2; s.Rep2 = s.Rep1; s.Rep1 = s.Rep0; s.Rep0 = dist;
        s.State = s.State < 7 ? 7 : 10;
        return len;
    }

    private int Rep(ref RangeEncoder rc, byte[] data, int origin, int p, int index, int len)
    {
        var s = _s;
        int posState = (p - origin) & ((1 << s.Pb) - 1);
        rc.Bit(ref s.IsMatch[(s.State << 4) + posState], 1);
        rc.Bit(ref s.IsRep[s.State], 1);
        if (index == 0)
        {
            rc.Bit(ref s.IsRepG0[s.State], 0);
            rc.Bit(ref s.IsRep0Long[(s.State << 4) + posState], 1);
        }
        else
        {
            uint dist = Rep(index);
            rc.Bit(ref s.IsRepG0[s.State], 1);
            if (index == 1) rc.Bit(ref s.IsRepG1[s.State], 0);
            else
            {
                rc.Bit(ref s.IsRepG1[s.State], 1);
                rc.Bit(ref s.IsRepG2[s.State], index - 2);
                if (index == 3) s.Rep3 = s.Rep2;
                s.Rep2 = s.Rep1;
            }
            s.Rep1 = s.Rep0;
            s.Rep0 = dist;
        }
        Length(ref rc, s.RepLen, len - 2, posState);
        s.State = s.State < 7 ? 8 : 11;
        return len;
    }

    private static void Length(ref RangeEncoder rc, ushort[] probs, int len, int posState)
    {
        if (len < 8)
        {
            rc.Bit(ref probs[0], 0);
            rc.Tree(probs, 2 + (posState << 3), 3, len);
        }
        else if (len < 16)
        {
            rc.Bit(ref probs[0], 1);
            rc.Bit(ref probs[1], 0);
            rc.Tree(probs, 2 + 128 + (posState << 3), 3, len - 8);
        }
        else
        {
            rc.Bit(ref probs[0], 1);
            rc.Bit(ref probs[1], 1);
            rc.Tree(probs, 2 + 256, 8, len - 16);
        }
    }

    /// <summary>구간 부호기. 올림(carry)은 미뤄 둔 바이트(cache)에 얹는다.</summary>
    private struct RangeEncoder
    {
        public byte[] Out;
        public int Written;
        public long CacheSize;
        private ulong _low;
        private uint _range;
        private byte _cache;

        public RangeEncoder(int capacity)
        {
            Out = new byte[Math.Max(16, capacity)];
            _range = uint.MaxValue;
            CacheSize = 1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Bit(ref ushort prob, int bit)
        {
            uint bound = (_range >> 11) * prob;
            if (bit == 0)
            {
                _range = bound;
                prob += (ushort)((2048 - prob) >> 5);
            }
            else
            {
                _low += bound;
                _range -= bound;
                prob -= (ushort)(prob >> 5);
            }
            if (_range < Top) { _range <<= 8; ShiftLow(); }
        }

        public void Tree(ushort[] probs, int off, int bits, int value)
        {
            int m = 1;
            for (int i = bits - 1; i >= 0; i--)
            {
                int bit = (value >> i) & 1;
                Bit(ref probs[off + m], bit);
                m = (m << 1) | bit;
            }
        }

        public void Reverse(ushort[] probs, int off, int bits, uint value)
        {
            int m = 1;
            for (int i = 0; i < bits; i++)
            {
                int bit = (int)(value >> i) & 1;
                Bit(ref probs[off + m], bit);
                m = (m << 1) | bit;
            }
        }

        public void Direct(uint value, int bits)
        {
            for (int i = bits - 1; i >= 0; i--)
            {
                _range >>= 1;
                if (((value >> i) & 1) != 0) _low += _range;
                if (_range < Top) { _range <<= 8; ShiftLow(); }
            }
        }

        public void Flush()
        {
            for (int i = 0; i < 5; i++) ShiftLow();
        }

        private void ShiftLow()
        {
            if ((uint)_low < 0xFF000000u || (_low >> 32) != 0)
            {
                byte carry = (byte)(_low >> 32);
                byte temp = _cache;
                do
                {
                    if (Written == Out.Length) Array.Resize(ref Out, Out.Length * 2);
                    Out[Written++] = (byte)(temp + carry);
                    temp = 0xFF;
                }
                while (--CacheSize != 0);
                _cache = (byte)(_low >> 24);
            }
            CacheSize++;
            _low = (_low & 0x00FFFFFF) << 8;
        }
    }
}
