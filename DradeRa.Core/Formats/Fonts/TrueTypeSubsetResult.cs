namespace DradeRa.Core.Formats.Fonts;

// 글꼴 자르기 결과입니다 — 남긴 글리프 수와 원래 글리프 수를 함께 둡니다
public sealed class TrueTypeSubsetResult
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public byte[] Font { get; set; } = Array.Empty<byte>();
    public int KeptGlyphs { get; set; }
    public int TotalGlyphs { get; set; }
}
