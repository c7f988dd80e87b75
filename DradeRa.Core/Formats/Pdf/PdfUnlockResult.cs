namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 잠금 풀기 결과. Data 가 풀린 PDF, Error 가 이유.</summary>
public sealed class PdfUnlockResult
{
    /// <summary>
    /// Data and Error start null, unlike OpenedWith.
    /// </summary>
    public byte[] Data { get; set; }
    public string Error { get; set; }
    public int Decrypted { get; set; }
    public string OpenedWith { get; set; } = string.Empty;
}
