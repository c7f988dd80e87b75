namespace DradeRa.Core.Hashing;

/// <summary>
/// bzip2의 CRC다 — 다항식 0x04C11DB7 · MSB 우선(비반사) · 초깃값 ~0, 끝에서도 ~0과 XOR한다.
/// zip·gzip·7z의 CRC-32(반사, 다항식 0xEDB88320)와 다른 것이다.
/// 줄의 CRC는 앞 CRC를 왼쪽으로 1비트 회전한 뒤 블록 CRC를 XOR로 묶는다.
/// </summary>
public static class Crc32Bzip2
{
    private static readonly uint[] _table;
    private static readonly uint[] _t1, _t2, _t3;   // 4바이트 슬라이스 표

    static Crc32Bzip2()
    {
        _table = new uint[256];
        _t1 = new uint[256]; _t2 = new uint[256]; _t3 = new uint[256];
        for (int n = 0; n < 256; n++)
        {
            // MSB first: byte n sits in the top 8 bits before its eight shifts.
            uint c = (uint)(n << 24);
            for (int k = 0; k < 8; k++)
                c = (c & 0x80000000u) != 0 ? (c << 1) ^ 0x04C11DB7u : c << 1;
            _table[n] = c;
        }
        BuildSlices();
    }

    /// <summary>
    /// 슬라이스 표: T_{k+1}[n] = T_k[n] &lt;&lt; 8 ^ T_0[T_k[n] &gt;&gt; 24]
    /// </summary>
    private static void BuildSlices()
    {
        for (int n = 0; n < 256; n++)
        {
            _t1[n] = (_table[n] << 8) ^ _table[(int)((_table[n] >>> 24) & 255)];
            _t2[n] = (_t1[n] << 8) ^ _table[(int)((_t1[n] >>> 24) & 255)];
            _t3[n] = (_t2[n] << 8) ^ _table[(int)((_t2[n] >>> 24) & 255)];
        }
    }

    /// <summary>4바이트씩 슬라이스 표로 계산하고, 남은 꼬리는 바이트별로 계산한다.</summary>
    public static uint ComputeFast(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFFu;
        int n = 0, len = data.Length;
        while (len - n >= 4)
        {
            // Big-endian packing puts the first byte in the top 8 bits, where it takes three more
            // byte steps through _t3.
            uint b = ((uint)data[n] << 24) | ((uint)data[n + 1] << 16) | ((uint)data[n + 2] << 8) | data[n + 3];
            crc ^= b;
            crc = _t3[crc >> 24] ^ _t2[(crc >> 16) & 255] ^ _t1[(crc >> 8) & 255] ^ _table[crc & 255];
            n += 4;
        }
        for (; n < len; n++)
            crc = (crc << 8) ^ _table[(int)((crc >> 24) ^ data[n]) & 255];
        // Empty input gives 0.
        return crc ^ 0xFFFFFFFFu;
    }

    public static uint Compute(ReadOnlySpan<byte> data) => ComputeFast(data);

    public static uint Combine(uint streamCrc, uint blockCrc)
    {
        // Rotate left by one. Example: Combine(0x80000001, 0) is 0x00000003.
        streamCrc = (streamCrc << 1) | (streamCrc >> 31);
        streamCrc ^= blockCrc;
        return streamCrc;
    }
}
