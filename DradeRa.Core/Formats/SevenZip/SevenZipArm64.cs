using System.Buffers.Binary;

namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// ARM64 거름기를 되돌린다: BL 과 ADRP 명령에 절대 주소로 바꿔 적은 값을 도로 상대 주소로. 7-Zip 은 ARM64 실행 파일에 스스로 이것을 건다.
/// <see cref="SevenZipFilterReadStream"/> 의 한 걸음으로 쓰며, 명령 4바이트씩 걸음 사이에 위치를 이어 간다.
/// </summary>
internal sealed class SevenZipArm64
{
    private uint _pc;

    /// <param name="props">비었거나, 시작 위치 4바이트.</param>
    public SevenZipArm64(byte[] props)
    {
        if (props.Length is not (0 or 4)) throw new InvalidDataException("7z 의 ARM64 속성이 이상합니다");
        if (props.Length == 4) _pc = BinaryPrimitives.ReadUInt32LittleEndian(props);
    }

    public int Decode(byte[] data, int offset, int size)
    {
        int i = 0;
        for (; i + 4 <= size; i += 4)
        {
            var at = data.AsSpan(offset + i, 4);
            uint instr = BinaryPrimitives.ReadUInt32LittleEndian(at);
            uint pc = _pc + (uint)i;
            if (instr >> 26 == 0x25)
            {
                // BL: 26비트 거리(4바이트 단위)
                instr = 0x94000000 | ((instr - (pc >> 2)) & 0x03FFFFFF);
            }
            else if ((instr & 0x9F000000) == 0x90000000)
            {
                // ADRP: 21비트 거리(4 KiB 단위). ±512 MiB 안의 것만 바꿔 적었다
                uint src = ((instr >> 29) & 3) | ((instr >> 3) & 0x001FFFFC);
                if (((src + 0x00020000) & 0x001C0000) != 0) continue;
                uint dest = src - (pc >> 12);
                instr = (instr & 0x9000001F) | (dest & 3) << 29 | (dest & 0x0003FFFC) << 3 | ((0u - (dest & 0x00020000)) & 0x00E00000);
            }
            else
            {
                continue;
            }
            BinaryPrimitives.WriteUInt32LittleEndian(at, instr);
        }
        _pc += (uint)i;
        return i;
    }
}
