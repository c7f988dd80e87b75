/*
 * Computes the reflected CRC-64 with polynomial 0xC96C5795D7870F42, starting from all ones and
 * inverting at the end. Begin, Update and Finish carry a running state through UpdateFast's
 * eight-slice tables. Both Compute overloads instead walk a byte array one byte at a time through
 * the single table.
 */
using System.Buffers.Binary;
namespace DradeRa.Core.Hashing;

public static class Crc64
{
    private static ulong[] BuildTable()
    {
        var table = new ulong[256];
        for (ulong n = 0; n < 256; n++)
        {
            ulong crc = n;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xC96C5795D7870F42 : crc >> 1;
            table[n] = crc;
        }
        return table;
    }

    /// <summary>
    /// XZ가 쓰는 반사 ECMA-182 다항식(0xC96C5795D7870F42)의 표.
    /// </summary>
    private static readonly ulong[] Table = BuildTable();

    /// <summary>
    /// 8-슬라이스 표: T_{k+1}[n] = T_k[n] >> 8 ^ T_0[T_k[n] &amp; 0xFF]
    /// </summary>
    private static ulong[][] BuildSlices()
    {
        var slices = new ulong[8][];
        slices[0] = Table;
        for (int k = 1; k < 8; k++)
        {
            slices[k] = new ulong[256];
            for (int n = 0; n < 256; n++)
                slices[k][n] = (slices[k - 1][n] >> 8) ^ Table[slices[k - 1][n] & 0xFF];
        }
        return slices;
    }

    /// <summary>
    /// Must stay below Table: static initializers run in textual order, and BuildSlices reads Table
    /// as slice 0.
    /// </summary>
    private static readonly ulong[][] Slices = BuildSlices();

    /// <summary>8바이트씩 슬라이스 표로 계산하고, 남은 꼬리는 바이트별로 계산한다.
    /// </summary>
    public static ulong UpdateFast(ulong running, ReadOnlySpan<byte> data)
    {
        ulong crc = running;
        int i = 0;
        int len = data.Length;
        var t0 = Slices[0]; var t1 = Slices[1]; var t2 = Slices[2]; var t3 = Slices[3];
        var t4 = Slices[4]; var t5 = Slices[5]; var t6 = Slices[6]; var t7 = Slices[7];

        while (len - i >= 8)
        {
            // Reads eight bytes little-endian so that the lowest byte of crc meets the oldest
            // input byte, as the reflected bit order needs; t7 handles that oldest byte and t0 the
            // newest.
            ulong x = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(i, 8));
            crc ^= x;
            crc = t7[crc & 0xFF] ^ t6[(crc >> 8) & 0xFF] ^ t5[(crc >> 16) & 0xFF] ^ t4[(crc >> 24) & 0xFF]
                ^ t3[(crc >> 32) & 0xFF] ^ t2[(crc >> 40) & 0xFF] ^ t1[(crc >> 48) & 0xFF] ^ t0[crc >> 56];
            i += 8;
        }
        // The tail of fewer than eight bytes goes one byte at a time through t0.
        for (; i < len; i++)
            crc = t0[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    public static ulong Begin() => ulong.MaxValue;

    public static ulong Update(ulong running, System.ReadOnlySpan<byte> data) => UpdateFast(running, data);

    public static ulong Finish(ulong running) => ~running;

    public static ulong Compute(byte[] data)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        return Compute(data, 0, data.Length);
    }

    public static ulong Compute(byte[] data, int offset, int count)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        // Rejects a negative offset or count and a range past the array end, all reported under
        // offset's name. A count of 0 returns 0, the all-ones start inverted straight back.
        if (offset < 0 || count < 0 || offset > data.Length || offset + count > data.Length)
            throw new ArgumentOutOfRangeException(nameof(offset));

        ulong crc = ulong.MaxValue;
        for (int i = offset; i < offset + count; i++)
            crc = (crc >> 8) ^ Table[(crc ^ data[i]) & 0xFF];
        return ~crc;
    }
}
