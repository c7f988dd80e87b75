namespace DradeRa.Core.Formats.Zip;

/// <summary>ZIP 머리말에 적는 방식 번호·플래그 비트·추가 칸 번호.</summary>
public static class ZipModels
{
    public const ushort MethodStored = ZipDeflate.MethodStore;
    public const ushort MethodDeflate = ZipDeflate.MethodDeflate;

    public const ushort FlagEncrypted = ZipArchiveWriter.FlagEncrypted;
    public const ushort FlagUtf8 = ZipArchiveWriter.FlagUtf8;

    /// <summary>ZIP64 크기·자리 추가 칸(0x0001).</summary>
    public const ushort ExtraHeaderZip64 = ZipArchiveWriter.Zip64ExtraHeaderId;
}
