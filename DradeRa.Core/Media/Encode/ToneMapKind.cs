namespace DradeRa.Core.Media.Encode;

/// <summary>HDR 을 보통 화면으로 옮길 때 쓰는 톤 매핑(ffmpeg tonemap 필터의 이름). None 이면 하지 않는다.</summary>
public enum ToneMapKind
{
    None,
    Hable,
    Reinhard,
    Mobius,
    Linear,
    Clip,
}
