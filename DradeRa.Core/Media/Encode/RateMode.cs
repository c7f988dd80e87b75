namespace DradeRa.Core.Media.Encode;

/// <summary>영상 비트를 나누는 방식. <c>TwoPass</c> 는 설정 창이 쓰는 이름이다.</summary>
public enum RateMode
{
    Quality,
    Bitrate,
    BitrateTwoPass,
    TargetSize,
    Quantizer,
    TwoPass = BitrateTwoPass,
}
