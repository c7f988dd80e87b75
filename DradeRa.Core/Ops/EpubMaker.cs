using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using DradeRa.Core.Documents;
using DradeRa.Core.Formats.Pdf;

namespace DradeRa.Core.Ops;

/// <summary>
/// 그림들을 만화책 전자책(EPUB3, 쪽 고정)으로 묶는다 — 그림 한 장이 한 쪽이고, 쪽 크기는 그림 머리에서 읽는다
/// (못 읽으면 ComicEpub 의 기본 크기로 어림잡는다). 폴더는 그 안의 그림을 자연 순서로 편다.
/// EPUB 이 담을 수 있는 그림(jpg·png·gif·webp)만 넣고 나머지는 뺀다.
/// </summary>
public static class EpubMaker
{
    public static EpubMakeResult Make(IReadOnlyList<string> sources, string output, string? title, string? author)
    {
        var result = new EpubMakeResult();
        var files = ComicMaker.ListFiles(sources, _ => true, result.Skipped);

        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            [EpubWriter.MimeEntry] = Encoding.ASCII.GetBytes(EpubWriter.MimeValue),
            ["META-INF/container.xml"] = Utf8(ComicEpub.ContainerXml()),
        };
        var pages = new List<ComicPage>();
        var pictures = new List<byte[]>();
        foreach (var file in files)
        {
            string ext;
            try { ext = EpubImages.ExtensionFor(file, Head(file)); }
            catch (Exception) { result.Skipped.Add(Path.GetFileName(file)); continue; }
            var mediaType = ComicEpub.MediaTypeOf("x" + ext);
            if (mediaType.Length == 0) { result.Skipped.Add(Path.GetFileName(file)); continue; }
            byte[] data;
            try { data = File.ReadAllBytes(file); }
            catch (Exception) { result.Skipped.Add(Path.GetFileName(file)); continue; }
            if (!SizeOf(data, out int w, out int h)) result.GuessedSizes++;
            pages.Add(new ComicPage { FileName = (pages.Count + 1).ToString("D4", CultureInfo.InvariantCulture) + ext, MediaType = mediaType, Width = w, Height = h });
            pictures.Add(data);
        }
        if (pages.Count == 0) { result.Error = "전자책에 넣을 그림이 없습니다 (jpg·png·gif·webp)"; return result; }

        string name = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(output) : title!;
        entries["OEBPS/content.opf"] = Utf8(ComicEpub.Opf(name, author ?? string.Empty, "urn:uuid:" + Guid.NewGuid().ToString("D"), pages));
        entries["OEBPS/nav.xhtml"] = Utf8(ComicEpub.NavXhtml(name, pages));
        for (int i = 0; i < pages.Count; i++)
        {
            entries["OEBPS/page" + (i + 1).ToString(CultureInfo.InvariantCulture) + ".xhtml"] = Utf8(ComicEpub.PageXhtml(pages[i], i));
            entries["OEBPS/images/" + pages[i].FileName] = pictures[i];
        }
        var error = EpubWriter.Write(output, entries);
        if (error != null) { result.Error = error; return result; }
        result.Ok = true;
        result.PageCount = pages.Count;
        result.Bytes = new FileInfo(output).Length;
        return result;
    }

    private static byte[] Utf8(string text) => new UTF8Encoding(false).GetBytes(text);

    /// <summary>파일 머리 12바이트(짧으면 있는 만큼) — EpubImages.ExtensionFor 가 보는 만큼만 읽는다.</summary>
    private static byte[] Head(string path)
    {
        using var stream = File.OpenRead(path);
        var head = new byte[12];
        return head[..stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false)];
    }

    /// <summary>그림 머리에서 화소 크기를 읽는다 — JPEG·PNG·GIF·WebP.</summary>
    private static bool SizeOf(byte[] d, out int width, out int height)
    {
        width = height = 0;
        if (JpegSize.TryRead(d, out width, out height, out _)) return true;
        if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
        {
            width = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(20));
        }
        else if (d.Length >= 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
        {
            width = d[6] | (d[7] << 8);
            height = d[8] | (d[9] << 8);
        }
        else if (d.Length >= 30 && d[0] == 'R' && d[8] == 'W' && d[12] == 'V' && d[13] == 'P' && d[14] == '8')
        {
            if (d[15] == 'X') { width = 1 + (d[24] | (d[25] << 8) | (d[26] << 16)); height = 1 + (d[27] | (d[28] << 8) | (d[29] << 16)); }
            else if (d[15] == 'L') { width = 1 + (d[21] | ((d[22] & 0x3F) << 8)); height = 1 + ((d[22] >> 6) | (d[23] << 2) | ((d[24] & 0x0F) << 10)); }
            else { width = (d[26] | (d[27] << 8)) & 0x3FFF; height = (d[28] | (d[29] << 8)) & 0x3FFF; }
        }
        if (width > 0 && height > 0) return true;
        width = height = 0;
        return false;
    }
}
