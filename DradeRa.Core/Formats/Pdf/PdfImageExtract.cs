using System.Buffers.Binary;
using System.Text;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// PDF 에 든 그림을 쪽 차례대로 꺼낸다. JPEG(DCT)·JPEG 2000(JPX)은 바이트를 다시 짜지 않고 그대로,
/// 눌리지 않았거나 Flate·LZW 로 눌린 8비트 회색·RGB 그림은 PNG 로 싸서 꺼낸다. 그 밖(CMYK 날것, 색표, 1비트, CCITT, JBIG2)은 건너뛰고 센다.
/// 여러 쪽이 함께 쓰는 그림은 한 번만 꺼낸다. 서식(Form XObject) 안의 그림도 찾는다.
/// </summary>
public static class PdfImageExtract
{
    public static PdfImageReport Read(byte[] source)
    {
        var report = new PdfImageReport();
        if (!PdfPageOps.Open(source, "쪽이 없습니다", out var doc, out var pages, out var error)) { report.Error = error; return report; }
        var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < pages.Count; i++)
            Collect(doc, doc.Resolve(pages[i].Get("Resources")), i + 1, report, seen, 0);
        report.Ok = true;
        if (report.Images.Count == 0) report.Error = "이 PDF 에는 꺼낼 수 있는 그림이 없습니다";
        return report;
    }

    private static void Collect(PdfDocument doc, PdfObject? resources, int pageNumber, PdfImageReport report, HashSet<PdfObject> seen, int depth)
    {
        var xobjects = doc.Resolve(resources?.Get("XObject"));
        if (xobjects?.Map == null || depth > 8) return;
        foreach (var value in xobjects.Map.Values)
        {
            var x = doc.Resolve(value);
            if (x == null || x.Kind != PdfKind.Stream || !seen.Add(x)) continue;
            var subtype = x.Get("Subtype")?.Name;
            if (subtype == "Form") { Collect(doc, doc.Resolve(x.Get("Resources")), pageNumber, report, seen, depth + 1); continue; }
            if (subtype != "Image") continue;
            var image = Take(doc, x);
            if (image == null) { report.Skipped++; continue; }
            image.PageNumber = pageNumber;
            report.Images.Add(image);
        }
    }

    private static PdfImage? Take(PdfDocument doc, PdfObject x)
    {
        var filter = doc.Resolve(x.Get("Filter"));
        var names = filter?.Kind == PdfKind.Array ? filter.Items!.Select(f => doc.Resolve(f)?.Name ?? string.Empty).ToList()
            : filter?.Kind == PdfKind.Name ? new List<string> { filter.Name } : new List<string>();
        if (names.Count == 1 && names[0] is "DCTDecode" or "DCT") return new PdfImage { Extension = ".jpg", Data = x.StreamRaw };
        if (names.Count == 1 && names[0] == "JPXDecode") return new PdfImage { Extension = ".jp2", Data = x.StreamRaw };

        if (doc.Resolve(x.Get("ImageMask"))?.Bool == true || (doc.Resolve(x.Get("BitsPerComponent"))?.AsInt(0) ?? 0) != 8) return null;
        int channels = Channels(doc, doc.Resolve(x.Get("ColorSpace")));
        int w = doc.Resolve(x.Get("Width"))?.AsInt(0) ?? 0, h = doc.Resolve(x.Get("Height"))?.AsInt(0) ?? 0;
        if (channels == 0 || w <= 0 || h <= 0) return null;
        var pixels = PdfStreamData.Decode(doc, x);
        if (pixels == null || pixels.Length < (long)w * h * channels) return null;
        return new PdfImage { Extension = ".png", Data = Png(pixels, w, h, channels) };
    }

    /// <summary>회색 1, RGB 3. ICCBased 는 /N 으로 본다. 그 밖은 0(못 꺼냄).</summary>
    private static int Channels(PdfDocument doc, PdfObject? cs)
    {
        if (cs?.Kind == PdfKind.Array && cs.Items!.Count == 2 && doc.Resolve(cs.Items[0])?.Name == "ICCBased")
        {
            int n = doc.Resolve(doc.Resolve(cs.Items[1])?.Get("N"))?.AsInt(0) ?? 0;
            return n == 1 || n == 3 ? n : 0;
        }
        return cs?.Name switch { "DeviceGray" or "CalGray" or "G" => 1, "DeviceRGB" or "CalRGB" or "RGB" => 3, _ => 0 };
    }

    /// <summary>8비트 회색·RGB 화소를 PNG 로 싼다(줄마다 필터 0, zlib).</summary>
    private static byte[] Png(byte[] pixels, int w, int h, int channels)
    {
        int row = w * channels;
        var raw = new byte[(row + 1) * h];
        for (int y = 0; y < h; y++) Array.Copy(pixels, y * row, raw, y * (row + 1) + 1, row);
        var ms = new MemoryStream();
        ms.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8;
        ihdr[9] = (byte)(channels == 1 ? 0 : 2);
        Chunk(ms, "IHDR", ihdr);
        Chunk(ms, "IDAT", PdfZlib.Pack(raw));
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    private static void Chunk(MemoryStream ms, string type, byte[] body)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, body.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        ms.Write(head);
        ms.Write(body);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32.Compute([.. head.AsSpan(4), .. body]));
        ms.Write(crc);
    }
}
