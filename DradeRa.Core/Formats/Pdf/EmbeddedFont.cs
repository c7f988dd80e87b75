namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 에 심을 글꼴 — 쪽 자원 이름, 글자 → 글리프 번호, 심을 Type0 글꼴 사전, 글꼴 단위(em).</summary>
public sealed class EmbeddedFont
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string ResourceName { get; set; } = string.Empty;

    /// <summary>글에 쓰인 글자(코드 포인트) → 글리프 번호. 글꼴에 없는 글자는 빠져 있다.</summary>
    public Dictionary<int, int> GlyphOf { get; } = new();

    public PdfObject? Font { get; set; }
    public int UnitsPerEm { get; set; }
}
