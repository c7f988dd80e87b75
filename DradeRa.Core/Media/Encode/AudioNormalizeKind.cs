namespace DradeRa.Core.Media.Encode;

/// <summary>소리 크기 고르기. 설정 창은 DynaNorm·LoudNorm 으로 부른다.</summary>
public enum AudioNormalizeKind
{
    Off,
    Dynamic,
    Loudness,
    DynaNorm = Dynamic,
    LoudNorm = Loudness,
}
