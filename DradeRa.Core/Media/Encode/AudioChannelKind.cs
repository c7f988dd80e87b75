namespace DradeRa.Core.Media.Encode;

/// <summary>오디오 채널 수. Original 은 원본 그대로.</summary>
public enum AudioChannelKind
{
    Original,
    Mono,
    Stereo,
    Surround51,
    Surround71,
}
