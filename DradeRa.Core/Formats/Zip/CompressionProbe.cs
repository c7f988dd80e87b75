using System.IO.Compression;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// 이미 압축된 내용(jpg·png·zip·mp4 …)은 deflate해도 줄지 않으므로 저장만 하라고 권한다.
/// 확장자로 먼저 보고, 모르면 앞부분 표본을 가장 빠르게 줄여 봐서 거의 줄지 않으면 저장이다.
/// </summary>
public static class CompressionProbe
{
    private static readonly HashSet<string> Packed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif", ".avif", ".jxl",
        ".zip", ".7z", ".rar", ".gz", ".tgz", ".bz2", ".tbz2", ".xz", ".txz", ".zst", ".tzst", ".lzma", ".alz", ".egg", ".cab",
        ".jar", ".apk", ".docx", ".xlsx", ".pptx", ".hwpx", ".epub", ".cbz", ".odt", ".ods", ".odp",
        ".mp3", ".m4a", ".aac", ".ogg", ".opus", ".flac", ".wma",
        ".mp4", ".m4v", ".mkv", ".webm", ".mov", ".avi", ".wmv", ".flv"
    };

    // 표본이 이보다 작으면 재 보지 않고 줄여 본다.
    private const int MinSample = 4096;

    public static CompressionAdvice Advise(string name, ReadOnlySpan<byte> sample)
    {
        if (Packed.Contains(Path.GetExtension(name ?? string.Empty))) return CompressionAdvice.Store;
        if (sample.Length < MinSample) return CompressionAdvice.Compress;
        var output = new MemoryStream(sample.Length);
        using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true)) deflate.Write(sample);
        // 2% 도 줄지 않으면 저장
        return output.Length * 50 >= (long)sample.Length * 49 ? CompressionAdvice.Store : CompressionAdvice.Compress;
    }
}
