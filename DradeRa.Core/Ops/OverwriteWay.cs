namespace DradeRa.Core.Ops;

/// <summary>있는 파일을 바꿔 쓸 길.</summary>
public enum OverwriteWay
{
    /// <summary>그 자리에 파일이 없습니다.</summary>
    Fresh,

    /// <summary>임시 파일에 쓴 뒤 옮겨 덮습니다.</summary>
    MoveOver,

    /// <summary>지울 수는 없어 그 파일에 바로 고쳐 씁니다.</summary>
    InPlace,
}
