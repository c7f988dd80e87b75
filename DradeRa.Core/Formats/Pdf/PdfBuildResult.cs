namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 를 새로 지은 결과. Data 가 비었으면 Error 가 까닭이고, Data 가 있는데 Error 가 있으면 알림이다.</summary>
public sealed class PdfBuildResult
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public int PageCount { get; set; }
    public string? Error { get; set; }
}
