namespace DradeRa.Core.Formats.Pdf;

/// <summary>도장으로 얹을 그림 — JPEG 바이트와 화소 크기, 회색인지.</summary>
public sealed class StampImage
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsJpeg { get; set; }
    public bool IsGray { get; set; }
}
