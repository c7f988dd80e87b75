using DradeRa.Core.Media.Encode;

namespace DradeRa.Core.Media;

/// <summary>
/// 이 PC 의 ffmpeg 가 되는 것 — 찾았는지, 가진 인코더·필터 이름 전부, 그리고 DradeRa 가 고르는 하드웨어·AV1
/// 인코더를 하나하나 재 본 것.
/// </summary>
public sealed class FfmpegCapsReport
{
    public bool FfmpegFound { get; set; }
    public string FfmpegPath { get; set; } = string.Empty;
    public IReadOnlyList<EncoderCheck> Encoders { get; set; } = Array.Empty<EncoderCheck>();
    public IReadOnlySet<string> AllEncoders { get; set; } = new HashSet<string>();
    public IReadOnlySet<string> Filters { get; set; } = new HashSet<string>();
}
