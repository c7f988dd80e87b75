namespace DradeRa.Core.Ops;

/// <summary>그림을 만화책(CBZ)으로 묶은 결과 — 쪽 수, 바이트, 차례 번호를 붙였는지, 그림이 아니라 뺀 파일.</summary>
public sealed class ComicMakeResult
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public long Bytes { get; set; }
    public bool Renumbered { get; set; }
    public List<string> Skipped { get; } = new();
}
