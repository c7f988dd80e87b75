namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// x86 BCJ 거름기를 되돌린다: E8(call)·E9(jmp) 뒤에 절대 주소로 바꿔 적은 4바이트를 도로 상대 주소로.
/// <see cref="SevenZipFilterReadStream"/> 의 한 걸음으로 쓰며, 걸음 사이에 위치와 앞선 E8·E9 의 자취를 이어 간다.
/// </summary>
internal sealed class SevenZipBcj
{
    private static readonly bool[] MaskAllowed = { true, true, true, false, true, false, false, false };
    private static readonly int[] MaskBit = { 0, 1, 2, 2, 3, 3, 3, 3 };

    private uint _ip;
    private uint _mask;

    // 주소의 맨 윗바이트가 0x00 이나 0xFF 면 가까운 주소로 본다.
    private static bool NearByte(byte b) => b == 0 || b == 0xFF;

    /// <summary>[offset, offset+size) 를 되돌리고, 다 되돌려 내보내도 되는 바이트 수를 돌려준다(끝의 4바이트는 다음 걸음으로 남는다).</summary>
    public int Decode(byte[] data, int offset, int size)
    {
        if (size < 5) return 0;
        uint ip = _ip + 5;
        uint mask = _mask & 7;
        int pos = 0;
        int prevPos = -1;
        int limit = size - 4;
        while (true)
        {
            while (pos < limit && (data[offset + pos] & 0xFE) != 0xE8) pos++;
            if (pos >= limit) break;

            int gap = pos - prevPos;
            if (gap > 3)
            {
                mask = 0;
            }
            else
            {
                mask = (mask << (gap - 1)) & 7;
                if (mask != 0 && (!MaskAllowed[mask] || NearByte(data[offset + pos + 4 - MaskBit[mask]])))
                {
                    prevPos = pos;
                    mask = ((mask << 1) & 7) | 1;
                    pos++;
                    continue;
                }
            }
            prevPos = pos;

            int p = offset + pos;
            if (!NearByte(data[p + 4]))
            {
                mask = ((mask << 1) & 7) | 1;
                pos++;
                continue;
            }

            uint src = (uint)(data[p + 1] | data[p + 2] << 8 | data[p + 3] << 16 | data[p + 4] << 24);
            uint dest;
            while (true)
            {
                dest = src - (ip + (uint)pos);
                if (mask == 0) break;
                int index = MaskBit[mask] * 8;
                if (!NearByte((byte)(dest >> (24 - index)))) break;
                src = dest ^ ((1u << (32 - index)) - 1);
            }
            data[p + 4] = (byte)~(((dest >> 24) & 1) - 1);
            data[p + 3] = (byte)(dest >> 16);
            data[p + 2] = (byte)(dest >> 8);
            data[p + 1] = (byte)dest;
            pos += 5;
        }

        int since = pos - prevPos;
        _mask = since > 3 ? 0 : (mask << (since - 1)) & 7;
        _ip += (uint)pos;
        return pos;
    }
}
