namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 담을 영상 갈래. None 은 ffmpeg 가 고르는 첫 영상 하나, Pick 은 VideoTrackIndex 번째 하나, All 은 전부.
/// 설정 창은 First·Single·All 로, 미디어 칸은 Video·Audio(번호 하나)·AllTracks 로 부른다.
/// </summary>
public enum VideoStreamKind
{
    None,
    Pick,
    All,
    First = None,
    Single = Pick,
    Video = None,
    Audio = Pick,
    AllTracks = All,
}
