namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 도장 자리와 크기. Position: 0 왼쪽 위 · 1 오른쪽 위 · 2 왼쪽 아래 · 3 오른쪽 아래 · 그 밖은 가운데.
/// WidthPt 는 도장 너비(pt, 높이는 그림 비율대로), Margin 은 가장자리에서 떨어질 거리, Opacity 는 0~1.
/// </summary>
public sealed class StampOptions
{
    public int Position { get; set; } = 3;
    public double WidthPt { get; set; } = 96;
    public double Margin { get; set; } = 28;
    public double Opacity { get; set; } = 1;
    public bool OnlyFirstPage { get; set; }
}
