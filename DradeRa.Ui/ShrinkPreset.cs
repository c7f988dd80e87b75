namespace DradeRa.Ui;

/// <summary>그림 용량 줄이기 한 벌 — 품질·가로 한도·낼 형식("keep" 이면 원래 형식 그대로).</summary>
public sealed class ShrinkPreset
{
    public string Id { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public int Quality { get; init; }

    /// <summary>가로 한도(px). 0 이면 크기는 그대로 둡니다.</summary>
    public int MaxWidth { get; init; }

    /// <summary>낼 형식의 확장자(점 없이). "keep" 이면 원래 형식 그대로.</summary>
    public string Format { get; init; } = "keep";
}
