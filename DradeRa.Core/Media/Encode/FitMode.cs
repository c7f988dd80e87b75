namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 가로·세로를 정했을 때 맞추는 방식.
/// Keep = 비율대로 안에 들게, Letterbox(FitBox) = 비율대로 넣고 남는 곳은 띠, Crop = 채우고 넘치는 곳은 자름,
/// Stretch = 비율 무시, FitWidth = 가로만 맞추고 세로는 비율대로.
/// </summary>
public enum FitMode
{
    Keep,
    Letterbox,
    Crop,
    Stretch,
    FitWidth,
    FitBox = Letterbox,
}
