/*
 * Plain data holders: EpubPicture carries one picture's entry name, extension and bytes, and
 * EpubImageResult collects pictures along with an Ok flag and error text.
 */
namespace DradeRa.Core.Documents;

/// <summary>
/// EPUB 안의 그림 하나.
/// </summary>
public sealed class EpubPicture
{
    /// <summary>묶음 안의 조각 이름.</summary>
    public string EntryKey { get; set; } = string.Empty;

    /// <summary>확장자.</summary>
    public string Extension { get; set; } = string.Empty;
    public byte[] Data { get; set; } = Array.Empty<byte>();

    public string FromChapter { get; set; } = string.Empty;
}

public sealed class EpubImageResult
{
    /// <summary>
    /// Get-only and created with the object, so callers add to this list rather than replace it.
    /// </summary>
    public List<EpubPicture> Pictures { get; } = new();

    public string Error { get; set; } = string.Empty;
    public bool Ok { get; set; }

    public int Unreferenced { get; set; }

    public EpubImageResult()
    {
    }
}
