namespace DradeRa.Core.Media.Encode;

/// <summary>인코더 손잡이의 고를 것 하나 — ffmpeg 에 넘길 값과 화면 글.</summary>
public sealed class KnobChoice(string value, string label)
{
    public string Value { get; } = value;
    public string Label { get; } = label;

    public override string ToString() => Label;
}
