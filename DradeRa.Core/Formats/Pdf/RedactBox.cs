namespace DradeRa.Core.Formats.Pdf;

/// <summary>가릴 자리 하나 — 쪽(1부터)과 PDF 사용자공간 좌표(왼쪽 아래 0,0, 위로 +y)의 네모.</summary>
public sealed class RedactBox
{
    public int PageNumber { get; set; }
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
}
