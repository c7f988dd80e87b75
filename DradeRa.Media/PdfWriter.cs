/*
 * Builds a minimal PDF in memory with one image per page, and turns an image file into such a
 * page. PageFromFile loads the file through ImageOps and either keeps the JPEG file bytes or
 * flattens transparency onto white, converts to 24-bit RGB and zlib-compresses the pixels; it then
 * sizes the page in points from the image DPI. FromImages writes a catalog, a page tree and three
 * objects per page (page, image, drawing content), recording each object's byte offset. Those
 * offsets feed the cross-reference table and trailer written at the end.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DradeRa.Media;

/// <summary>PDF 한 쪽에 담을 그림.</summary>
public sealed class PdfImagePage {
    /// <summary>픽셀 폭.</summary>
    public int Width { get; set; }

    /// <summary>픽셀 높이.</summary>
    public int Height { get; set; }

    /// <summary>JPEG 원본이면 DCTDecode.</summary>
    public bool IsJpeg { get; set; }

    /// <summary>회색조면 DeviceGray.</summary>
    public bool IsGray { get; set; }

    /// <summary>그림 데이터.</summary>
    public byte[] Data { get; set; } = System.Array.Empty<byte>();

    /// <summary>페이지 점 너비.</summary>
    public double PageWidthPt { get; set; }

    /// <summary>페이지 점 높이.</summary>
    public double PageHeightPt { get; set; }
}

/// <summary>그림 목록을 최소한의 PDF로 쓴다. 목차는 안 넣는다.</summary>
public static class PdfWriter {
    /// <summary>여러 그림을 PDF 바이트로 쓴다.</summary>
    public static byte[] FromImages(List<PdfImagePage> pages) {
        if (pages == null) {
            throw new System.ArgumentNullException(nameof(pages));
        }
        if (pages.Count == 0) {
            throw new System.ArgumentException("PDF 에 넣을 그림이 없습니다", nameof(pages));
        }
        using MemoryStream ms = new MemoryStream();
        // 객체 번호: 1 카탈로그, 2 페이지셋, 이후 쪽마다 3개(쪽·그림·내용).
        int n = 2 + (pages.Count * 3);
        // Indexed by object number, so slot 0 stays unused for the free entry; two pages give n =
        // 8 and objects 1 to 8.
        long[] offsets = new long[n + 1];
        WriteAscii(ms, "%PDF-1.7\n");
        // 바이너리 표시(선택).
        ms.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 6);
        // Each offset is read just before its object is written, because the xref table needs
        // exact byte positions.
        offsets[1] = ms.Position;
        WriteAscii(ms, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        offsets[2] = ms.Position;
        StringBuilder kids = new StringBuilder();
        for (int i = 0; i < pages.Count; i++) {
            if (i > 0) {
                kids.Append(' ');
            }
            // Page i is object 3 + 3i (page 0 is 3, page 1 is 6), which must match the numbering
            // in the loop below.
            kids.Append(3 + (i * 3)).Append(" 0 R");
        }
        WriteAscii(ms, "2 0 obj\n<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count.ToString(CultureInfo.InvariantCulture) + " >>\nendobj\n");
        for (int i = 0; i < pages.Count; i++) {
            PdfImagePage page = pages[i];
            int obj = 3 + (i * 3);
            int im = obj + 1;
            int content = obj + 2;
            string wstr = Num(page.PageWidthPt);
            string hstr = Num(page.PageHeightPt);
            offsets[obj] = ms.Position;
            WriteAscii(ms, $"{obj.ToString(CultureInfo.InvariantCulture)} 0 obj\n<< /Type /Page /Parent 2 0 R " +
                "/MediaBox [0 0 " + wstr + " " + hstr + "] " +
                "/Resources << /XObject << /Im0 " + im.ToString(CultureInfo.InvariantCulture) + " 0 R >> >> " +
                "/Contents " + content.ToString(CultureInfo.InvariantCulture) + " 0 R >>\nendobj\n");
            offsets[im] = ms.Position;
            // FlateDecode requires Data to be zlib-compressed, as Deflate produces; Length is the
            // byte count of Data.
            string filter = page.IsJpeg ? "/DCTDecode" : "/FlateDecode";
            string cs = page.IsGray ? "/DeviceGray" : "/DeviceRGB";
            WriteAscii(ms, im.ToString(CultureInfo.InvariantCulture) + " 0 obj\n<< /Type /XObject /Subtype /Image " +
                "/Width " + page.Width.ToString(CultureInfo.InvariantCulture) + " /Height " + page.Height.ToString(CultureInfo.InvariantCulture) + " " +
                "/ColorSpace " + cs + " /BitsPerComponent 8 /Filter " + filter + " " +
                "/Length " + page.Data.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n");
            ms.Write(page.Data, 0, page.Data.Length);
            // The newline before endstream is not counted in Length.
            WriteAscii(ms, "\nendstream\nendobj\n");
            // The cm matrix stretches the image's unit square to the full page, e.g. "q 720 0 0
            // 540 0 0 cm /Im0 Do Q".
            string draw = "q " + wstr + " 0 0 " + hstr + " 0 0 cm /Im0 Do Q\n";
            byte[] drawBytes = Encoding.ASCII.GetBytes(draw);
            offsets[content] = ms.Position;
            WriteAscii(ms, content.ToString(CultureInfo.InvariantCulture) + " 0 obj\n<< /Length " + drawBytes.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n");
            ms.Write(drawBytes, 0, drawBytes.Length);
            WriteAscii(ms, "endstream\nendobj\n");
        }
        long xref = ms.Position;
        WriteAscii(ms, "xref\n0 " + (n + 1).ToString(CultureInfo.InvariantCulture) + "\n");
        // 객체 0.
        WriteAscii(ms, "0000000000 65535 f \n");
        for (int i = 1; i <= n; i++) {
            // Each entry is exactly 20 bytes: a 10-digit offset, generation 00000, 'n', a space
            // and a line feed.
            WriteAscii(ms, offsets[i].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        }
        // startxref points at the "xref" keyword whose position was saved before the table was
        // written.
        WriteAscii(ms, "trailer\n<< /Size " + (n + 1).ToString(CultureInfo.InvariantCulture) + " /Root 1 0 R >>\nstartxref\n" + xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
        return ms.ToArray();
    }

    /// <summary>그림 한 장을 쪽 한 개로 담는다. JPEG 은 원본 바이트.</summary>
    public static PdfImagePage PageFromFile(string path, double maxLongSidePt) {
        if (string.IsNullOrEmpty(path)) {
            throw new System.ArgumentNullException(nameof(path));
        }
        LoadedImage loaded = ImageOps.Load(path);
        BitmapSource bmp = loaded.Bitmap;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // File bytes are kept only for a .jpg/.jpeg extension with EXIF orientation 1 or less;
        // otherwise the loaded pixels are re-encoded.
        bool jpegOrig = (ext is ".jpg" or ".jpeg") && !(loaded.ExifOrientation > 1);
        PdfImagePage page = new PdfImagePage {
            Width = bmp.PixelWidth,
            Height = bmp.PixelHeight,
        };
        if (jpegOrig) {
            page.Data = File.ReadAllBytes(path);
            page.IsJpeg = true;
            page.IsGray = bmp.Format == PixelFormats.Gray8;
        } else {
            // 투명은 흰 바탕으로. 내용 RGB 8비트.
            BitmapSource baked = ImageOps.HasAlpha(bmp) ? ImageOps.FlattenOntoWhite(bmp) : bmp;
            FormatConvertedBitmap rgb = new FormatConvertedBitmap(baked, PixelFormats.Rgb24, null, 0);
            rgb.Freeze();
            // Rgb24 uses 3 bytes per pixel with no row padding, so a 100-pixel-wide image has a
            // stride of 300.
            int stride = rgb.PixelWidth * 3;
            byte[] raw = new byte[stride * rgb.PixelHeight];
            rgb.CopyPixels(raw, stride, 0);
            page.Data = Deflate(raw);
            page.IsJpeg = false;
            page.IsGray = false;
            // Width and height are taken again from the converted bitmap that produced Data.
            page.Width = rgb.PixelWidth;
            page.Height = rgb.PixelHeight;
        }
        // 쪽 크기는 인치(dpi) → 점(72).
        double dpiX = loaded.DpiX <= 0 ? 96 : loaded.DpiX;
        double dpiY = loaded.DpiY <= 0 ? 96 : loaded.DpiY;
        double actualW = page.Width * 72.0 / dpiX;
        double actualH = page.Height * 72.0 / dpiY;
        if (maxLongSidePt > 0) {
            double longSide = System.Math.Max(actualW, actualH);
            // Scales both sides by the same factor: 1200 × 900 pt with a limit of 842 gives a
            // factor of about 0.7017 and a page of 842 × 631.5 pt.
            if (longSide > maxLongSidePt) {
                double scale = maxLongSidePt / longSide;
                actualW *= scale;
                actualH *= scale;
            }
        }
        // Clamps each side to at least 1 point.
        page.PageWidthPt = System.Math.Max(1, actualW);
        page.PageHeightPt = System.Math.Max(1, actualH);
        return page;
    }

    private static byte[] Deflate(byte[] raw) {
        using MemoryStream outMs = new MemoryStream();
        using (System.IO.Compression.ZLibStream zl = new System.IO.Compression.ZLibStream(
                   outMs, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true)) {
            // Disposing the ZLibStream at the end of the block flushes the compressed data, and
            // leaveOpen keeps outMs readable afterwards.
            zl.Write(raw, 0, raw.Length);
        }
        return outMs.ToArray();
    }

    private static void WriteAscii(Stream s, string text) {
        // ASCII encoding turns any non-ASCII character into '?'; every caller passes only keywords
        // and numbers.
        byte[] b = Encoding.ASCII.GetBytes(text);
        s.Write(b, 0, b.Length);
    }

    private static string Num(double v) {
        // Writes at most four decimals with '.' in any culture, e.g. 720.0 gives "720" and
        // 631.57894 gives "631.5789".
        return v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
