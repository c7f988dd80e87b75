/*
 * Turns per-symbol code lengths into canonical Huffman decoding tables. _perm lists the symbols by
 * increasing length, and by symbol within each length. _limit[len] is the largest code of that
 * length, and code - _base[len] indexes _perm. A 1024-entry table, built on first use, maps the
 * next FastBits bits straight to a symbol and its length for codes of up to FastBits bits. Longer
 * codes are read bit by bit against _limit.
 */
using System;

namespace DradeRa.Core.Formats.Bzip2;

// bzip2 허프만 풀이기(길이 배열 → limit·base·perm 표).
// FastBits 이하 길이의 부호는 표 하나로 한 번에 풉니다.
public sealed class Bzip2Huffman
{
    readonly int[] _perm;   // 길이 순으로 정렬된 기호들
    readonly int[] _limit = new int[25];
    readonly int[] _base = new int[25];
    readonly int _minLen;
    readonly int _maxLen;

    // 표로 한 번에 푸는 부호의 최대 길이
    internal const int FastBits = 10;
    ushort[] _fast; // (기호 << 5) | 길이(0 = 표에 없는 긴 부호)

    public Bzip2Huffman(byte[] lengths, int alphaSize)
    {
        if (lengths == null) throw new ArgumentNullException(nameof(lengths));
        if (alphaSize < 1 || alphaSize > lengths.Length) throw new ArgumentOutOfRangeException(nameof(alphaSize));

        _minLen = 32; _maxLen = 0;
        for (int i = 0; i < alphaSize; i++)
        {
            if (lengths[i] < _minLen) _minLen = lengths[i];
            if (lengths[i] > _maxLen) _maxLen = lengths[i];
        }

        _perm = new int[alphaSize];
        int pp = 0;
        for (int len = _minLen; len <= _maxLen; len++)
            for (int i = 0; i < alphaSize; i++)
                if (lengths[i] == len) _perm[pp++] = i;

        var count = new int[25];
        // After this prefix sum, count[len] is the number of symbols shorter than len.
        for (int i = 0; i < alphaSize; i++) count[lengths[i] + 1]++;
        for (int i = 1; i < 25; i++) count[i] += count[i - 1];

        // vec walks the canonical codes: adding the count for this length gives one past its last
        // code, and the left shift starts the next length. For lengths {2,1,2}, perm is [1,0,2],
        // limit[1] is 0, limit[2] is 3 and base[2] is 2 - 1 = 1. So code 0 is symbol 1, and codes
        // 2 and 3 are symbols 0 and 2.
        int vec = 0;
        for (int len = _minLen; len <= _maxLen; len++)
        {
            vec += count[len + 1] - count[len];
            _limit[len] = vec - 1;
            vec <<= 1;
        }
        // _base[_minLen] stays 0, because the shortest codes start at 0 and map to the start of
        // _perm.
        for (int len = _minLen + 1; len <= _maxLen; len++)
            _base[len] = ((_limit[len - 1] + 1) << 1) - count[len];
    }

    // 표는 만들 때가 아니라 처음 쓸 때 세웁니다.
    internal ushort[] Fast
    {
        get
        {
            if (_fast == null) BuildFast();
            return _fast;
        }
    }

    void BuildFast()
    {
        var fast = new ushort[1 << FastBits];
        int code = 0;
        int sym = 0;
        for (int len = _minLen; len <= _maxLen && len <= FastBits; len++)
        {
            for (; sym < _perm.Length && code <= _limit[len]; code++, sym++)
            {
                // Each code of length len fills the 2^(FastBits - len) entries that share it as a
                // prefix. In the example above, code 0 fills entries 0 to 511 and code 2 fills
                // entries 512 to 767.
                int symbol = _perm[code - _base[len]];
                int start = code << (FastBits - len);
                for (int span = 1 << (FastBits - len), j = 0; j < span; j++)
                    fast[start + j] = (ushort)((symbol << 5) | len);
            }
            code <<= 1;
        }
        _fast = fast;
    }

    // 한 기호를 읽습니다. 표에 없는 긴 부호는 한 비트씩 이어 읽어 풉니다.
    public int Decode(Bzip2BitReader bits)
    {
        if (bits == null) throw new ArgumentNullException(nameof(bits));
        if (_fast == null) BuildFast();
        var e = _fast[bits.Peek(FastBits)];
        // A zero entry means the next code is longer than FastBits, or its bits match no code.
        if (e != 0)
        {
            bits.Skip(e & 31);
            return e >> 5;
        }
        int len = _minLen;
        int code = bits.ReadBits(len);
        // The code grows one bit at a time until it is no larger than the last code of its length.
        // Going beyond _maxLen means the bits match no code.
        while (code > _limit[len])
        {
            if (++len > _maxLen) throw new InvalidOperationException("허프만 부호가 망가졌습니다");
            code = (code << 1) | bits.ReadBit();
        }
        int idx = code - _base[len];
        if (idx < 0 || idx >= _perm.Length) throw new InvalidOperationException("허프만 부호가 망가졌습니다");
        return _perm[idx];
    }
}
