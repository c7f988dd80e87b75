namespace DradeRa.Core.Media;

/// <summary>그림 보정 값 — 밝기·대비·채도, 각각 -100 ~ 100(0 이면 그대로). 범위 밖은 쓸 때 막는다.</summary>
public sealed class AdjustOptions
{
    public int Brightness { get; init; }
    public int Contrast { get; init; }
    public int Saturation { get; init; }
}
