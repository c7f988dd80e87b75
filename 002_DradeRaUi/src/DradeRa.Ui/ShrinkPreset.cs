namespace DradeRa.Ui;

/// <summary>그림 용량 줄이기의 프리셋 하나 — 긴 변, 품질, 형식과 줄어드는 어림.</summary>
public sealed class ShrinkPreset
{
    public string Id { get; }
    public string Label { get; }
    public int MaxWidth { get; }         // 0 = 크기는 그대로
    public int Quality { get; }
    public string Format { get; }        // "keep" = 형식은 그대로
    public double GuessRatio { get; }    // 줄인 뒤 / 줄이기 전, 흔한 사진에서 잰 어림
    public ShrinkPreset(string id, string label, int maxWidth, int quality, string format, double guessRatio)
    { Id = id; Label = label; MaxWidth = maxWidth; Quality = quality; Format = format; GuessRatio = guessRatio; }
}
