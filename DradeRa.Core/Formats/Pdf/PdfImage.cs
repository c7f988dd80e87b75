namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 에서 꺼낸 그림 하나 — 처음 나온 쪽, 확장자(".jpg" · ".jp2" · ".png"), 파일 바이트.</summary>
public sealed class PdfImage
{
    public int PageNumber { get; set; }
    public string Extension { get; set; } = ".jpg";
    public byte[] Data { get; set; } = Array.Empty<byte>();
}
