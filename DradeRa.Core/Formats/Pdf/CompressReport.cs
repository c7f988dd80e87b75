namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 용량 줄이기 결과 — 전후 크기, 줄인 비율, 다시 누른 스트림 수.</summary>
public sealed class CompressReport
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public long BeforeBytes { get; set; }
    public long AfterBytes { get; set; }
    public double SavedPercent { get; set; }
    public int SqueezedStreams { get; set; }
}
