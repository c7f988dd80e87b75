namespace DradeRa.Core.Formats.Pdf;

/// <summary>가리기 결과 — 지운 글 조각 수, 칠한 네모 수, 본문을 못 풀어 손대지 못한 쪽 수.</summary>
public sealed class RedactReport
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public int ErasedChunks { get; set; }
    public int PaintedBoxes { get; set; }
    public int UnreadablePages { get; set; }
}
