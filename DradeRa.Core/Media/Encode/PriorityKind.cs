namespace DradeRa.Core.Media.Encode;

/// <summary>ffmpeg 프로세스의 우선순위. <c>Low</c> 는 설정 창이 쓰는 이름이다.</summary>
public enum PriorityKind
{
    Normal,
    BelowNormal,
    Idle,
    Low = BelowNormal,
}
