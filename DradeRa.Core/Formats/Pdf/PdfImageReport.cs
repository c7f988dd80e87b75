namespace DradeRa.Core.Formats.Pdf;

/// <summary>그림 꺼내기 결과. Skipped 는 우리가 모르는 방식이라 못 꺼낸 그림 수.</summary>
public sealed class PdfImageReport
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
    public List<PdfImage> Images { get; } = new();
    public int Skipped { get; set; }
}
