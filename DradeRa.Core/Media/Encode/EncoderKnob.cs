namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 인코더 하나가 받는 손잡이들 — 빠르기·프로파일·레벨·튠의 고를 것, 화질 값의 범위와 권장값,
/// 양자화 고정·10비트·두 번 보기를 하는지.
/// </summary>
public sealed class EncoderKnob
{
    public IReadOnlyList<KnobChoice> Speeds { get; init; } = Array.Empty<KnobChoice>();
    public IReadOnlyList<KnobChoice> Profiles { get; init; } = Array.Empty<KnobChoice>();
    public IReadOnlyList<KnobChoice> Levels { get; init; } = Array.Empty<KnobChoice>();
    public IReadOnlyList<KnobChoice> Tunes { get; init; } = Array.Empty<KnobChoice>();
    public string SpeedTitle { get; init; } = "빠르기";
    public double QualityMin { get; init; }
    public double QualityMax { get; init; } = 51;
    public double QualityDefault { get; init; } = 23;
    public string QualityHint { get; init; } = string.Empty;
    public bool Quantizer { get; init; }
    public bool TenBit { get; init; }
    public bool TwoPass { get; init; }
}
