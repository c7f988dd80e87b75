namespace DradeRa.Core.Media.Encode;

/// <summary>프레임 간격. Auto 는 ffmpeg 에 맡긴다.</summary>
public enum FpsMode
{
    Auto,
    Constant,
    Variable,
}
