using DradeRa.Core.Io;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// 항목 수나 목록의 크기·자리가 32비트 칸(16비트 항목 수)을 넘칠 때 마감자리 앞에 두는
/// ZIP64 마감 기록(56바이트)과 그 자리를 가리키는 ZIP64 위치 기록(20바이트).
/// </summary>
public static class Zip64Tail
{
    private const uint Zip64EocdSig = ZipEocd.Zip64EocdSignature;
    private const uint Zip64LocatorSig = ZipEocd.Zip64LocatorSignature;

    public static bool Needed(int count, long cdSize, long cdOffset)
        => count >= 0xFFFF || cdSize >= 0xFFFFFFFFL || cdOffset >= 0xFFFFFFFFL;

    /// <summary>here = 이 꼬리가 놓일 자리(목록 바로 뒤).</summary>
    public static byte[] Build(int count, long cdSize, long cdOffset, long here)
    {
        var tail = new byte[76];
        LittleEndian.WriteUInt32(tail, 0, Zip64EocdSig);
        LittleEndian.WriteUInt64(tail, 4, 44);
        LittleEndian.WriteUInt16(tail, 12, ZipRecordWriter.VersionNeededZip64); LittleEndian.WriteUInt16(tail, 14, ZipRecordWriter.VersionNeededZip64);
        LittleEndian.WriteUInt64(tail, 24, (ulong)count); LittleEndian.WriteUInt64(tail, 32, (ulong)count);
        LittleEndian.WriteUInt64(tail, 40, (ulong)cdSize); LittleEndian.WriteUInt64(tail, 48, (ulong)cdOffset);
        LittleEndian.WriteUInt32(tail, 56, Zip64LocatorSig);
        LittleEndian.WriteUInt64(tail, 64, (ulong)here);
        LittleEndian.WriteUInt32(tail, 72, 1);
        return tail;
    }
}
