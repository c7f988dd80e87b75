namespace DradeRa.Core.Ops;

/// <summary>그림을 전자책으로 묶은 결과 — 쪽 수, 바이트, 크기를 못 읽어 어림잡은 쪽 수, 그림이 아니라 뺀 파일.</summary>
public sealed class EpubMakeResult
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public long Bytes { get; set; }
    public int GuessedSizes { get; set; }
    public List<string> Skipped { get; } = new();
}
