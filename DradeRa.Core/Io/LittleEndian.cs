using System.Buffers.Binary;

namespace DradeRa.Core.Io;

/// <summary>
/// 리틀 엔디언 정수 읽기·쓰기. ZIP·7z·xz 머리말의 숫자 칸은 모두 이 꼴이다.
/// </summary>
public static class LittleEndian
{
    public static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset));

    public static uint ReadUInt32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));

    public static ulong ReadUInt64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset));

    public static void WriteUInt16(Span<byte> data, int offset, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(offset), value);

    public static void WriteUInt32(Span<byte> data, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(offset), value);

    public static void WriteUInt64(Span<byte> data, int offset, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(data.Slice(offset), value);
}
