namespace DradeRa.Core.Media.Encode;

/// <summary>오디오 코덱.</summary>
public enum AudioCodecKind
{
    None,
    Copy,
    Aac,
    Mp3,
    Opus,
    Vorbis,
    Flac,
    Ac3,
    Eac3,
    Wav,
}
