namespace DradeRa.Core.Ops;

/// <summary>전자책에서 그림 꺼내기 결과 — 꺼낸 장 수와 바이트, 본문이 안 가리켜 뺀 그림 수, 덮어쓴 파일 수.</summary>
public sealed class EpubUnpackResult
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public long Bytes { get; set; }
    public int Unreferenced { get; set; }
    public int Overwritten { get; set; }
}
