namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 인코더 하나를 재 본 것. Listed = ffmpeg 목록에 있나, Works = 실제로 눌러 보니 되나(null = 안 재 봄),
/// Detail = 안 될 때의 까닭.
/// </summary>
public sealed class EncoderCheck
{
    public string Name { get; set; } = string.Empty;
    public bool Listed { get; set; }
    public bool? Works { get; set; }
    public string Detail { get; set; } = string.Empty;
}
