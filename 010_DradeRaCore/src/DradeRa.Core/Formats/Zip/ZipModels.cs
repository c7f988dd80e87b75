namespace DradeRa.Core.Formats.Zip;

/// <summary>ZIP 머리말에 적는 방식 번호·플래그 비트·추가 칸 번호.</summary>
public static class ZipModels
{
    public const ushort MethodStored = 0;
    public const ushort MethodDeflate = 8;

    public const ushort FlagEncrypted = 0x0001;
    public const ushort FlagUtf8 = 0x0800;

    /// <summary>ZIP64 크기·자리 추가 칸(0x0001).</summary>
    public const ushort ExtraHeaderZip64 = 0x0001;
}
