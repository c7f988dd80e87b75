using System;
using System.Runtime.CompilerServices;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// LZMA 부호기용 hash chain match finder. 4바이트 해시 사슬을 따라가며 가장 긴 일치를 찾고,
/// 3바이트 해시 머리로 가까운 짧은 일치를 먼저 잡는다.
/// </summary>
internal sealed class HashChainMatchFinder
{
    /// <summary>
    /// Used as the right shift for the 3-byte hash, so the index has 16 bits and always fits
    /// _head3, which has 1 &lt;&lt; 16 slots.
    /// </summary>
    private const int Hash3Bits = 16;

    private readonly byte[] _data;
    private readonly int _maxDistance;
    private readonly int _maxLength;
    private readonly int _niceLength;
    private readonly int _maxTries;

    private readonly int _hash4Shift;

    private readonly int[] _head4;
    private readonly int[] _head3;
    private readonly int[] _prev; // 사슬용 원형 버퍼. 거리 안쪽만 쓰므로 그만큼의 크기면 된다.

    private readonly int _mask;

    private int _next;
    /// <summary>
    /// 실제로 사슬에 넣은 위치 수.
    /// </summary>
    private long _inserted;

    public HashChainMatchFinder(byte[] data, int maxDistance, int maxLength, int niceLength, int maxTries)
        : this(data, maxDistance, maxLength, niceLength, maxTries, 0) { }

    /// <param name="firstPosition">사슬에 넣기 시작할 위치. 그 앞 바이트는 사슬에 넣지 않는다.</param>
    public HashChainMatchFinder(byte[] data, int maxDistance, int maxLength, int niceLength, int maxTries, int firstPosition)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (maxDistance < 1) throw new ArgumentOutOfRangeException(nameof(maxDistance));
        if (maxLength < 1) throw new ArgumentOutOfRangeException(nameof(maxLength));
        if (maxTries < 1) throw new ArgumentOutOfRangeException(nameof(maxTries));
        if (firstPosition < 0 || firstPosition > data.Length) throw new ArgumentOutOfRangeException(nameof(firstPosition));

        _data = data;
        _maxDistance = maxDistance;
        _maxLength = maxLength;
        _niceLength = niceLength;
        _maxTries = maxTries;
        _next = firstPosition;

        // 사슬은 거리로 wrap되는 원형 버퍼. maxDistance+1(또는 자료 길이) 이상인 2의 거듭제곱이면 충분하다.
        long keep = Math.Min(data.Length, (long)maxDistance + 1);
        int num = 1;                 // 2의 거듭제곱
        int bits = 0;
        // Rounds up to the next power of two so that i & _mask wraps the ring. For example,
        // maxDistance 1,000,000 on larger data gives keep 1,000,001, so num is 2^20 and bits is
        // 20. Empty data leaves num at 1 and _mask at 0.
        while (num < keep && num < (1 << 30)) { num <<= 1; bits++; }
        _prev = new int[num];
        _mask = num - 1;

        // 4바이트 해시 테이블 크기는 사슬 크기에 맞추되 14~21비트로 묶는다.
        int bitsq = bits; if (bitsq < 14) bitsq = 14; if (bitsq > 21) bitsq = 21;
        // The multiplicative hash keeps the top bitsq bits of the 32-bit product. With bits 20 the
        // shift is 12 and _head4 has 2^20 slots.
        _hash4Shift = 32 - bitsq;
        _head4 = new int[1 << bitsq];
        _head3 = new int[1 << 16];
    }

    /// <summary>
    /// position 직전까지(파일에서 position 미만) 위치를 사슬에 넣는다.
    /// 이미 넣은 구간은 다시 넣지 않는다.
    /// </summary>
    public void SkipTo(int position)
    {
        byte[] data = _data;
        int hashLimit = data.Length - 4;
        // The last position hashed is data.Length - 4, because each hash reads four bytes. The
        // final three positions never enter the chains.
        if (position - 1 < hashLimit) hashLimit = position - 1;

        for (int i = _next; i <= hashLimit; i++)
        {
            uint v = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<uint>(ref data[i]); // i <= data.Length - 4라 4바이트를 읽어도 안전하다
            int h4 = (int)(v * 0x9E3779B1 >>> _hash4Shift);
            int h3 = (int)((v << 8) * 0x1E35A7BD >>> Hash3Bits);
            // A ring slot is overwritten once i has moved _mask + 1 positions on. This is why a
            // chain walk must stop on distance and on a link that does not go backwards.
            _prev[i & _mask] = _head4[h4];
            // Heads and links store position + 1, so 0 marks an empty slot and -1 after
            // subtracting means no candidate.
            _head4[h4] = i + 1;
            _head3[h3] = i + 1;
        }

        // This also advances past the unhashed tail bytes, so Inserted counts them. Calling again
        // with a position at or before _next changes nothing.
        if (position > _next) { _inserted += position - _next; _next = position; }
    }

    /// <summary>실제로 사슬에 넣은 위치 수.</summary>
    public long Inserted => _inserted;

    /// <summary>position까지 사슬에 넣는다.</summary>
    public void Insert(int position) => SkipTo(position + 1);

    /// <summary>
    /// position에서 자료 끝까지를 한도로 최장 일치를 찾는다.
    /// </summary>
    public bool Find(int position, out int bestLength, out int bestDistance)
        => Find(position, _data.Length, out bestLength, out bestDistance);

    /// <summary>
    /// position에서 최장 일치를 찾는다. 일치는 <paramref name="limit"/> 앞까지만 늘린다.
    /// </summary>
    public bool Find(int position, int limit, out int bestLength, out int bestDistance)
    {
        bestLength = 0;
        bestDistance = 0;
        // Only positions before position are inserted, so the search can never match the position
        // against itself.
        SkipTo(position);

        byte[] data = _data;
        int remaining = limit - position;
        if (remaining > _maxLength) remaining = _maxLength;
        // A match needs at least 3 allowed bytes, and the hash needs 4 readable bytes at position.
        if (remaining < 3 || position + 4 > data.Length) return false;

        uint v = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<uint>(ref data[position]); // position + 4 <= data.Length 검사됨
        int h4 = (int)(v * 0x9E3779B1 >>> _hash4Shift);
        int h3 = (int)((v << 8) * 0x1E35A7BD >>> Hash3Bits);

        int bestLen = 0, bestDist = 0;

        // 3바이트 해시 머리에서 가장 가까운 후보를 먼저 본다.
        int p3 = _head3[h3] - 1;
        if (p3 >= 0 && position - p3 <= _maxDistance)
        {
            int len3 = MatchLength(data, p3, position, remaining);
            if (len3 >= 3) { bestLen = len3; bestDist = position - p3; }
        }

        // The 4-byte chain is skipped when the 3-byte candidate already fills the limit or reaches
        // the nice length.
        if (bestLen < remaining && bestLen < _niceLength)
        {
            int h4i = _head4[h4] - 1;
            int steps = _maxTries;
            while (h4i >= 0 && steps-- > 0)
            {
                int dist = position - h4i;
                if (dist > _maxDistance) break;
                // 지금까지의 최장 길이 자리 바이트가 다르면 더 긴 일치일 수 없다.
                if (data[h4i + bestLen] == data[position + bestLen])
                {
                    int len = MatchLength(data, h4i, position, remaining);
                    if (len > bestLen && len >= 3)
                    {
                        // 한 바이트만 길어지는데 거리가 128배 넘게 멀면 바꾸지 않는다.
                        if (bestLen >= 3 && len <= bestLen + 1 && (dist >> 7) > bestDist) { }
                        else
                        {
                            bestLen = len; bestDist = dist;
                            if (len >= _niceLength || len >= remaining) break;
                        }
                    }
                }
                int n = _prev[h4i & _mask] - 1;
                if (n >= h4i) break; // 사슬은 항상 뒤로만 간다.
                h4i = n;
            }
        }

        if (bestLen >= 3) { bestLength = bestLen; bestDistance = bestDist; return true; }
        return false;
    }

    /// <summary>
    /// Both spans are max bytes long, so the caller must make sure b + max stays within data. The
    /// result is between 0 and max.
    /// </summary>
    internal static int MatchLength(byte[] data, int a, int b, int max)
        => System.MemoryExtensions.CommonPrefixLength(new ReadOnlySpan<byte>(data, a, max), new ReadOnlySpan<byte>(data, b, max));
}
