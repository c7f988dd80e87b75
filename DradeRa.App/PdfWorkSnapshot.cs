/*
 * Groups the state of one PDF job, from bytes to rendered thumbnails.
 */
using System.Windows.Media.Imaging;
using DradeRa.Ui;

namespace DradeRa.App;

/// <summary>PDF 작업 한 벌의 상태를 담아 둔다.</summary>
public sealed class PdfWorkSnapshot
{
    public ByteHistory? History { get; set; }

    public PdfWorkMode Mode { get; set; }

    /// <summary>
    /// Compares array references, not contents; equal only when both name one array.
    /// </summary>
    public bool Dirty => Working != Saved;

    public byte[] Working { get; set; } = Array.Empty<byte>();

    public byte[] Saved { get; set; } = Array.Empty<byte>();

    public BitmapSource[] Thumbs { get; set; } = Array.Empty<BitmapSource>();
}
