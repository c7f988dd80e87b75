/*
 * Lays plain text out as a PDF whose pages keep the text as text. Build checks the options, embeds
 * one font for the whole text, measures glyph widths, then wraps and paginates the lines. Blank
 * then writes a skeleton PDF with exactly one empty page per chunk of lines. Build reopens that
 * skeleton, and Draw gives each page a content stream and the shared font resource. The width
 * table and the drawing both use the same font.GlyphOf, so measuring and drawing agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DradeRa.Core.Formats.Fonts;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Core.Text;

namespace DradeRa.Core.Documents
{
    /// <summary>글 PDF 만들기 옵션.</summary>
    public sealed class TextPdfOptions
    {
        public byte[] FontBytes { get; set; } // null 이면 안내 글씨체 (라틴만)
        public double PageWidth { get; set; } = 595.28;  // A4 세로
        public double PageHeight { get; set; } = 841.89;
        public double Margin { get; set; } = 56.7;       // 사방 2cm
        public double FontSize { get; set; } = 11.0;     // 글씨
        public double LineSpacing { get; set; } = 1.45;  // 글씨의 몇 배
    }

    /// <summary>글을 PDF 한 파일로 짓습니다.</summary>
    public static class TextToPdf
    {
        /// <summary>글을 PDF 로 짓습니다.
        /// 글은 PDF 안에서도 글로 남습니다.</summary>
        public static PdfBuildResult Build(string text, TextPdfOptions options)
        {
            var r = new PdfBuildResult();
            TextPdfOptions opts = options ?? new TextPdfOptions();
            if (string.IsNullOrWhiteSpace(text))
            { r.Error = "찍을 글이 없습니다"; return r; }
            if (opts.PageWidth <= 0 || opts.PageHeight <= 0)
            { r.Error = "쪽 크기가 이상합니다"; return r; }

            // With the defaults the text area is 481.88 wide and 728.49 high.
            double textW = opts.PageWidth - opts.Margin * 2;
            double textH = opts.PageHeight - opts.Margin * 2;
            // A font size or line spacing of zero or less falls back to 11 and 1.45. With the
            // defaults one line step is 15.95.
            double fontSize = opts.FontSize <= 0 ? 11.0 : opts.FontSize;
            double step = fontSize * (opts.LineSpacing <= 0 ? 1.45 : opts.LineSpacing);
            // The area must hold at least one glyph of that size across and one line step down.
            if (textW <= fontSize || textH <= step)
            { r.Error = "여백이 너무 커서 글을 담을 자리가 없습니다"; return r; }

            // 한 번만 정한 글씨체를 모든 쪽이 씁니다.
            EmbeddedFont font = PdfFontEmbed.Build(opts.FontBytes, text ?? string.Empty, "LuxKo");
            if (!font.Ok)
            {
                r.Error = font.Error;
                return r;
            }

            // Each key of font.GlyphOf gets its glyph's advance at the chosen size. When no font
            // bytes are given, the table is empty.
            Dictionary<int, double> widths = WidthTable(TrueTypeCollection.Unwrap(opts.FontBytes), font, fontSize);
            double ascent = fontSize; // 글자 머리 높이의 약한 근사
            List<string> wrapped = TextWrap.Wrap(text, widths, ascent, textW);
            if (wrapped.Count == 0) { r.Error = "찍을 글이 없습니다"; return r; }

            // With the defaults, 728.49 / 15.95 = 45.67, which floors to 45 lines per page.
            int linesPerPage = (int)Math.Floor(textH / step);
            if (linesPerPage < 1) linesPerPage = 1;
            List<List<string>> pages = TextWrap.Paginate(wrapped, linesPerPage);

            // 빈 쪽들에 글을 새기고, 글씨체를 매단 뒤 조각을 잇습니다.
            PdfDocument doc = PdfDocument.Open(Blank(pages.Count, opts.PageWidth, opts.PageHeight));
            // Blank is parsed back so Draw can edit its page objects in place.
            if (doc.Error != null)
            { r.Error = "빈 쪽을 짓지 못했습니다 - " + doc.Error; return r; }
            List<PdfObject> kids = doc.GetPages();
            // Draw pairs kids[i] with pages[i], so the two counts must match.
            if (kids.Count != pages.Count)
            { r.Error = "쪽 수가 맞지 않습니다"; return r; }
            for (int i = 0; i < pages.Count; i++)
            {
                Draw(doc, kids[i], pages[i], font, opts, fontSize, step);
            }

            // The finished pages are written out as the result.
            return PdfWriter.FromPages(doc, kids);
        }

        /// <summary>글리프마다 글씨 크기에 맞춘 폭을 잽니다.</summary>
        static Dictionary<int, double> WidthTable(byte[] ttf, EmbeddedFont font,
            double fontSize)
        {
            // A font whose UnitsPerEm is zero or less gets an empty table. Glyphs with an advance
            // of zero or less are left out.
            var table = new Dictionary<int, double>();
            if (ttf == null || font.UnitsPerEm <= 0) return table;
            foreach (KeyValuePair<int, int> kv in font.GlyphOf)
            {
                int adv = TrueTypeFont.AdvanceOf(ttf, kv.Value);
                if (adv <= 0) continue;
                // Scales font units to points: an advance of 1000 at 2048 units per em and size 11
                // gives 5.37.
                table[kv.Key] = adv * fontSize / font.UnitsPerEm;
            }
            return table;
        }

        /// <summary>쪽 한 폭에 그 글을 새겨 붙입니다.</summary>
        static void Draw(PdfDocument doc, PdfObject page, List<string> lines,
            EmbeddedFont font, TextPdfOptions opts, double fontSize, double step)
        {
            // Saves the graphics state, opens a text object, selects the embedded font at the
            // chosen size and sets a black fill.
            var content = new StringBuilder();
            content.Append("q BT /").Append(font.ResourceName).Append(' ')
                   .Append(Num(fontSize)).Append(" Tf 0 g ");
            double top = opts.PageHeight - opts.Margin;
            // The first baseline sits one font size below the top margin. With the defaults that
            // is 785.19 - 11 = 774.19.
            double first = top - fontSize;
            content.Append(Num(opts.Margin)).Append(' ').Append(Num(first)).Append(" Td ");
            // TL sets the leading to step, so each T* moves one line step down.
            content.Append(Num(step)).Append(" TL ");
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0) content.Append("T* ");
                string line = lines[i];
                // An empty line still advances through T* but draws nothing, which keeps blank
                // lines as vertical space.
                if (line.Length == 0) continue;
                content.Append(PdfFontEmbed.HexOf(line, font.GlyphOf)).Append(" Tj ");
            }
            content.Append("ET Q");
            byte[] bytes = Encoding.ASCII.GetBytes(content.ToString());
            var contents = PdfObject.MakeStream(new Dictionary<string, PdfObject>
            {
                ["Length"] = PdfObject.MakeNumber(bytes.Length),
            }, bytes);
            // The page's Contents becomes this single stream and replaces anything it held before.
            page.Map["Contents"] = PdfObject.MakeArray(
                new List<PdfObject> { contents });
            // Missing Resources and Font dictionaries are created, so the page can point to the
            // font under the same name used by Tf.
            PdfObject resources = page.Get("Resources");
            if (resources == null)
            {
                resources = PdfObject.MakeDict(new Dictionary<string, PdfObject>());
                page.Map["Resources"] = resources;
            }
            PdfObject fonts = resources.Get("Font");
            if (fonts == null)
            {
                fonts = PdfObject.MakeDict(new Dictionary<string, PdfObject>());
                resources.Map["Font"] = fonts;
            }
            if (font.Font != null) fonts.Map[font.ResourceName] = font.Font;
        }

        /// <summary>PDF 의 글자로 글 뽑기가 읽는 소수 형태.</summary>
        static string Num(double value)
        {
            // Rounds to two decimals with '.' as the separator and drops trailing zeros: 11.0
            // becomes "11" and 56.7 becomes "56.7".
            return Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>글을 놓을 빈 쪽들만 있는 PDF.</summary>
        public static byte[] Blank(int pageCount, double width, double height)
        {
            // A page count below 1 still produces one page.
            if (pageCount < 1) pageCount = 1;
            var body = new StringBuilder();
            var offsets = new List<int>();
            int at = 0;
            // Keeps a running byte offset of the output. The cross-reference table needs it to
            // locate each object.
            void Put(string s)
            {
                body.Append(s);
                at += Encoding.ASCII.GetByteCount(s);
            }

            Put("%PDF-1.7\n");
            // Object 1 is the catalog, object 2 is the page tree, and pages are numbered 3 onward.
            // Each offset is recorded before its object is written.
            offsets.Add(at);
            Put("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

            var kids = new StringBuilder();
            for (int i = 0; i < pageCount; i++)
            {
                if (i > 0) kids.Append(' ');
                // Two pages give the list "3 0 R 4 0 R".
                kids.Append((3 + i).ToString(CultureInfo.InvariantCulture)).Append(" 0 R");
            }
            offsets.Add(at);
            Put("2 0 obj\n<< /Type /Pages /Count " +
                pageCount.ToString(CultureInfo.InvariantCulture) + " /Kids [" + kids + "] >>\nendobj\n");
            string box = "[0 0 " + Num(width) + " " + Num(height) + "]";
            for (int i = 0; i < pageCount; i++)
            {
                offsets.Add(at);
                Put((3 + i).ToString(CultureInfo.InvariantCulture) + " 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox " +
                    box + " /Resources << >> >>\nendobj\n");
            }
            int xref = at;
            // The size adds one for the free entry 0. Each entry written below is exactly 20
            // bytes: a 10-digit offset, a 5-digit generation, a type letter and " \n".
            int size = offsets.Count + 1;
            Put("xref\n0 " + size.ToString(CultureInfo.InvariantCulture) + "\n");
            Put("0000000000 65535 f \n");
            for (int i = 0; i < offsets.Count; i++)
            {
                Put(offsets[i].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            }
            // startxref gives the byte offset where the xref section begins.
            Put("trailer\n<< /Size " + size.ToString(CultureInfo.InvariantCulture) +
                " /Root 1 0 R >>\nstartxref\n" + xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");

            return Encoding.ASCII.GetBytes(body.ToString());
        }
    }
}
