namespace DradeRa.Core.Media.Encode;

/// <summary>담는 파일 형식. <c>WebM</c> 은 설정 창이 쓰는 이름이다.</summary>
public enum MediaContainer
{
    Mp4,
    Mkv,
    Avi,
    Webm,
    Mov,
    Ts,
    Gif,
    Mp3,
    M4a,
    Flac,
    Wav,
    Ogg,
    WebM = Webm,
}
