namespace DradeRa.Core.Media.Encode;

/// <summary>영상 코덱. <c>Hevc</c> 는 설정 창이 쓰는 이름이다.</summary>
public enum VideoCodecKind
{
    None,
    Copy,
    H264,
    H265,
    Av1,
    Vp9,
    Vp8,
    Mpeg4,
    Theora,
    Gif,
    Wmv,
    WebP,
    Hevc = H265,
}
