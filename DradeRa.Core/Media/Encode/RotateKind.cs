namespace DradeRa.Core.Media.Encode;

/// <summary>화면 돌리기. FlipH·FlipV 는 예전 설정의 뒤집기다.</summary>
public enum RotateKind
{
    None,
    Right90,
    Left90,
    Half180,
    FlipH,
    FlipV,
}
