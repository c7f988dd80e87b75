namespace DradeRa.Core.Formats.Zip;

/// <summary>ZIP 기록 머리의 표지(PK..).</summary>
public static class ZipSignatures
{
    /// <summary>로컬 파일 머리말 `PK\x03\x04`.</summary>
    public const uint LocalFileHeader = ZipEntryReader.LocalHeaderSignature;
}
