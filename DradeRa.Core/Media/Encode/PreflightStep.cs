namespace DradeRa.Core.Media.Encode;

/// <summary>미리 재 보기의 한 차례 — 무엇을 왜 재는지와 ffmpeg 에 넘길 인자.</summary>
public sealed class PreflightStep
{
    public string Title { get; set; } = string.Empty;
    public string Why { get; set; } = string.Empty;
    public string EncoderName { get; set; } = string.Empty;
    public List<string> Arguments { get; set; } = new();
}
