/*
 * Extracts the plain text of a PDF, page by page, and reports why it failed when no text comes
 * out. Read opens the document, takes each page's content bytes and scans them into positioned
 * text chunks. It also gathers that page's font reading rules with ReadFontMaps. Decode then turns
 * each chunk's bytes into characters, using the chunk's font. The unmapped counter is shared
 * across all chunks of a page and summed into the result. Pages are joined with newlines, and the
 * final error message depends on which counters are non-zero.
 */
using System.Collections.Generic;
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// PDF 에서 글자만 꺼냄.
///
///  - Font /ToUnicode ...................... 글자의 ID 를 글자로 바꾸는 표.
///  - Type0 multi-byte encoding ............ 위 표와 한 묶음 (2바이트 ID).
/// </summary>
public static class PdfTextExtract
{
    /// <summary>
    /// Never throws for an open or scan failure; such failures are recorded in the returned result.
    /// A page that cannot be read still adds an empty entry to Pages, so Pages stays aligned with
    /// page order.
    /// </summary>
    public static PdfTextResult Read(byte[] data)
    {
        var result = new PdfTextResult();
        if (data == null || data.Length == 0) { result.Error = "빈 파일입니다"; return result; }

        PdfDocument doc;
        try { doc = PdfDocument.Open(data); }
        catch (System.Exception e) { result.Error = "PDF 를 읽지 못했습니다: " + e.Message; return result; }
        if (doc.Error != null) { result.Error = "PDF 를 읽지 못했습니다: " + doc.Error; return result; }

        var pages = doc.GetPages();
        result.PageCount = pages.Count;
        if (pages.Count == 0) { result.Error = doc.WhyNoPages("쪽이 없습니다"); return result; }

        var all = new StringBuilder();
        foreach (var page in pages)
        {
            byte[] bytes;
            try { bytes = PdfStreamData.PageContent(doc, page); }
            catch { result.UnreadablePages++; result.Pages.Add(string.Empty); continue; }
            if (bytes.Length == 0) { result.UnreadablePages++; result.Pages.Add(string.Empty); continue; }

            var fonts = ReadFontMaps(doc, page);
            // A one-element array, so Decode can increment a count that this loop reads back after
            // all chunks.
            var unmapped = new[] { 0 };

            List<PdfTextChunk> chunks;
            try { chunks = PdfContentText.Scan(bytes); }
            catch { result.UnreadablePages++; result.Pages.Add(string.Empty); continue; }

            var pageText = new StringBuilder();
            var first = true;
            double prevY = 0;
            foreach (var chunk in chunks)
            {
                // A line break goes in only when the baseline moves by more than 0.5 units. For
                // example, Y values 700 then 700.3 stay on one line, while 700 then 688 start a
                // new line.
                if (!first && System.Math.Abs(chunk.Y - prevY) > 0.5) pageText.Append('\n');
                first = false;
                prevY = chunk.Y;
                pageText.Append(Decode(chunk, fonts, unmapped));
            }
            result.UnmappedChunks += unmapped[0];

            var pageStr = pageText.ToString().Trim();
            result.Pages.Add(pageStr);
            if (pageStr.Length == 0) result.EmptyPages++;
            else
            {
                if (all.Length > 0) all.Append('\n');
                all.Append(pageStr);
            }
        }

        result.Text = all.ToString();
        // Ok means at least one page produced non-blank text, even if other pages were unreadable.
        result.Ok = result.Text.Length > 0;

        if (!result.Ok)
        {
            // Unreadable pages take priority over unmapped chunks, and "no text found" is used
            // only when both counters are zero.
            result.Error = result.UnreadablePages > 0
                ? $"{result.UnreadablePages}쪽을 풀지 못했습니다 (우리가 모르는 방식으로 눌려 있습니다)"
                : result.UnmappedChunks > 0
                    ? "글자는 있는데 글자로 바꿀 표가 이 PDF 에 없습니다. 「글자 읽기 (스캔본)」로 그림에서 읽어 보세요"
                    : "글자를 찾지 못했습니다. 그림으로만 된 PDF 일 수 있습니다 (글자를 그림에서 읽어내는 것은 아직 못 합니다)";
        }
        return result;
    }

    /// <summary>글자 조각을 글로 바꿈. ID 를 어떻게 읽는지는 글씨체에 달려 있습니다 (PdfCMapName).</summary>
    private static string Decode(PdfTextChunk chunk, Dictionary<string, FontReading> maps, int[] unmapped)
    {
        if (chunk.Bytes.Length == 0) return string.Empty;

        FontReading fr = null;
        if (chunk.FontName.Length > 0) maps.TryGetValue(chunk.FontName, out fr);

        if (fr != null && fr.Map != null && fr.Map.Count > 0)
        {
            var map = fr.Map;
            var mapped = new StringBuilder();
            // A Type0 font, or any map key above 0xFF, switches to two-byte IDs. For example,
            // bytes 0x01 0x02 give ID 258.
            var two = fr.Composite || LooksTwoByte(map);
            var step = two ? 2 : 1;
            // With two-byte IDs, a trailing odd byte is ignored, and IDs missing from the map are
            // silently skipped.
            for (var i = 0; i + step <= chunk.Bytes.Length; i += step)
            {
                var id = two ? (uint)((chunk.Bytes[i] << 8) | chunk.Bytes[i + 1]) : chunk.Bytes[i];
                if (map.TryGetValue(id, out var u)) mapped.Append(u);
            }
            // If nothing mapped, control falls through to the named-encoding and raw-byte paths
            // below.
            if (mapped.Length > 0) return mapped.ToString();
        }

        if (fr != null)
        {
            if (fr.Kind == CMapKind.Utf16Be) return PdfCMapName.DecodeUtf16Be(chunk.Bytes);
            if (fr.Kind == CMapKind.Cp949) return PdfCMapName.DecodeCp949(chunk.Bytes);
            // A composite font with no usable map and no recognised encoding yields nothing; the
            // chunk is counted as unmapped instead.
            if (fr.Composite) { unmapped[0]++; return string.Empty; }
        }

        // Last resort: each byte becomes the char with the same code (0 to 255).
        var sb = new StringBuilder(chunk.Bytes.Length);
        foreach (var b in chunk.Bytes) sb.Append((char)b);
        return sb.ToString();
    }

    private static bool LooksTwoByte(Dictionary<uint, string> map)
    {
        foreach (var k in map.Keys) if (k > 0xFF) return true;
        return false;
    }

    private static Dictionary<string, FontReading> ReadFontMaps(PdfDocument doc, PdfObject page)
    {
        // Keys are resource names such as those chunks carry in FontName, so they are compared
        // exactly.
        var fonts = new Dictionary<string, FontReading>(System.StringComparer.Ordinal);
        try
        {
            var resources = doc.Resolve(page.Get("Resources"));
            var fontDict = resources == null ? null : doc.Resolve(resources.Get("Font"));
            if (fontDict == null || fontDict.Kind != PdfKind.Dict) return fonts;

            foreach (var kv in fontDict.Map)
            {
                var font = doc.Resolve(kv.Value);
                if (font == null) continue;

                var fr = new FontReading();
                var subtype = doc.Resolve(font.Get("Subtype"));
                fr.Composite = subtype != null && subtype.Kind == PdfKind.Name && subtype.Name == "Type0";

                var enc = doc.Resolve(font.Get("Encoding"));
                if (enc != null && enc.Kind == PdfKind.Name) fr.Kind = PdfCMapName.Classify(enc.Name);

                var tu = doc.Resolve(font.Get("ToUnicode"));
                if (tu != null && tu.StreamRaw.Length > 0)
                {
                    var cmapBytes = PdfStreamData.Decode(doc, tu);
                    if (cmapBytes != null)
                    {
                        var map = PdfToUnicodeCMap.Parse(Encoding.UTF8.GetString(cmapBytes));
                        if (map.Count > 0) fr.Map = map;
                    }
                }
                // Fonts with no map, not Type0 and no classified encoding are left out. Their
                // chunks then take the raw-byte path in Decode.
                if (fr.Map != null || fr.Composite || fr.Kind != CMapKind.None) fonts[kv.Key] = fr;
            }
        }
        catch { /* 표가 안 읽히면 기본 디코딩으로 — 말없는 실패 */ }
        // Fonts read before an exception are still returned.
        return fonts;
    }

    /// <summary>
    /// Map holds ToUnicode entries from ID to text, Kind holds the classified named encoding, and
    /// Composite marks a Type0 font.
    /// </summary>
    private sealed class FontReading
    {
        public Dictionary<uint, string> Map;
        public CMapKind Kind;
        public bool Composite;
    }
}
