/*
 * Computes the reflected CRC-32 (polynomial 0xEDB88320) as a running state: Begin gives all ones,
 * Update advances it, Finish inverts it, and Compute chains the three. Inputs under 1024 bytes go
 * through the eight-slice tables. Longer inputs are hashed by System.IO.Hashing.Crc32 and joined
 * to the state by polynomial arithmetic mod p, using the x^(2^k) table that the static constructor
 * builds.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Runtime.CompilerServices;

namespace DradeRa.Core.Hashing;

public static class Crc32
{
    private static readonly uint[] _table;
    private static readonly uint[][] _slices;

    // 이 길이 아래는 8-슬라이스 표 판으로 계산한다
    private const int HardwareFrom = 1024;

    /// <summary>
    /// Reflected form, where bit 31 stands for x^0 and 0x40000000 stands for x; ShiftOperator
    /// multiplies together the entries that a length's bits select.
    /// </summary>
    private static readonly uint[] _x2n; // x^(2^k) mod p

    static Crc32()
    {
        _table = new uint[256];
        _slices = BuildSlices();
        _x2n = BuildX2n();
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            _table[n] = c;
        }
    }

    public static uint Begin() => 0xFFFFFFFFu;

    /// <summary>
    /// 8-슬라이스 표: T_{k+1}[n] = T_k[n] >> 8 ^ T_0[T_k[n] & 0xFF]
    /// </summary>
    private static uint[][] BuildSlices()
    {
        var s = new uint[8][];
        for (int t = 0; t < 8; t++) s[t] = new uint[256];
        for (int n = 0; n < 256; n++)
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            s[0][n] = c;
        }
        for (int t = 1; t < 8; t++)
            for (int n = 0; n < 256; n++)
                s[t][n] = (s[t - 1][n] >> 8) ^ s[0][s[t - 1][n] & 0xFF];
        return s;
    }

    private static uint[] BuildX2n()
    {
        var x2n = new uint[32];
        uint sq = 0x40000000u;      // x
        x2n[0] = sq;
        for (int k = 1; k < 32; k++)
        {
            sq = MultiplyModP(sq, sq);
            x2n[k] = sq;            // x^(2^k)
        }
        return x2n;
    }

    private static uint MultiplyModP(uint a, uint b)
    {
        // Shift-and-add multiply mod p: for each set bit of a, from x^0 downward, b is added to
        // prod, and b is multiplied by x between bits. The loop stops after a's last set bit, so a
        // must be nonzero.
        uint m = 0x80000000u, prod = 0;
        while (true)
        {
            if ((a & m) != 0)
            {
                prod ^= b;
                if ((a & (m - 1)) == 0) break;
            }
            m >>= 1;
            b = (b & 1) != 0 ? (b >> 1) ^ 0xEDB88320u : b >> 1;
        }
        return prod;
    }

    /// <summary>
    /// x^(8*bytes) mod p를 구한다. bytes==0이면 단위원소 0x80000000u.
    /// </summary>
    private static uint ShiftOperator(long bytes)
    {
        uint z = 0x80000000u;       // x^0
        // k starts at 3 because 8*bytes is bytes<<3; for 1024 bytes, bit 10 selects _x2n[13],
        // which is x^8192.
        for (int k = 3; bytes != 0; k++, bytes >>= 1)
            if ((bytes & 1) != 0)
                z = MultiplyModP(_x2n[k & 31], z);
        return z;
    }

    public static uint Update(uint runningCrc, ReadOnlySpan<byte> data)
    {
        // 짧은 입력은 표 판으로, 긴 입력은 따로 구한 CRC를 지금까지의 CRC에 이어 붙인다
        if (data.Length < HardwareFrom)
            return UpdateByTable(runningCrc, data);

        uint segmentCrc = System.IO.Hashing.Crc32.HashToUInt32(data);
        // The finished CRC so far (runningCrc ^ ~0) is moved past data.Length bytes by multiplying
        // it by x^(8n). It is then XORed with the segment's finished CRC and inverted again, so
        // the result stays an unfinished state that Update and Finish accept.
        return MultiplyModP(ShiftOperator(data.Length), runningCrc ^ 0xFFFFFFFFu) ^ segmentCrc ^ 0xFFFFFFFFu;
    }

    internal static uint UpdateByTable(uint runningCrc, ReadOnlySpan<byte> data)
    {
        uint crc = runningCrc;
        var t0 = _slices[0];
        var t1 = _slices[1];
        var t2 = _slices[2];
        var t3 = _slices[3];
        var t4 = _slices[4];
        var t5 = _slices[5];
        var t6 = _slices[6];
        var t7 = _slices[7];

        int i = 0;
        while (data.Length - i >= 8)
        {
            // The state is XORed into the first four bytes, read little-endian; all eight bytes
            // then go through the tables at once, with t7 taking the oldest byte.
            uint lo = crc ^ (data[i] | (uint)data[i + 1] << 8 | (uint)data[i + 2] << 16 | (uint)data[i + 3] << 24);
            uint hi = data[i + 4] | (uint)data[i + 5] << 8 | (uint)data[i + 6] << 16 | (uint)data[i + 7] << 24;
            crc = t7[lo & 255] ^ t6[(lo >> 8) & 255] ^ t5[(lo >> 16) & 255] ^ t4[lo >> 24]
                ^ t3[hi & 255] ^ t2[(hi >> 8) & 255] ^ t1[(hi >> 16) & 255] ^ t0[hi >> 24];
            i += 8;
        }
        for (; i < data.Length; i++)
            crc = t0[(crc ^ data[i]) & 255] ^ (crc >> 8);
        return crc;
    }

    public static uint Finish(uint runningCrc) => runningCrc ^ 0xFFFFFFFFu;

    public static uint Compute(ReadOnlySpan<byte> data) => Finish(Update(Begin(), data));
}
