using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>글씨체의 /Encoding 이름(미리 정해진 CMap)으로 글자 읽는 법을 고른다 — UCS2·UTF16 은 UTF-16BE, KSC·UHC 는 cp949.</summary>
public static class PdfCMapName
{
    public static CMapKind Classify(string encName)
    {
        if (string.IsNullOrEmpty(encName)) return CMapKind.None;
        var n = encName.ToUpperInvariant();
        if (n.Contains("UCS2") || n.Contains("UTF16")) return CMapKind.Utf16Be;
        if (n.StartsWith("KSC") || n.Contains("UHC")) return CMapKind.Cp949;
        return CMapKind.None;
    }

    public static string DecodeUtf16Be(byte[] bytes) =>
        bytes == null || bytes.Length < 2 ? string.Empty : Encoding.BigEndianUnicode.GetString(bytes, 0, bytes.Length & ~1);

    public static string DecodeCp949(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return string.Empty;
        return Text.CodePageDetector.Decode(bytes, 949);
    }
}
