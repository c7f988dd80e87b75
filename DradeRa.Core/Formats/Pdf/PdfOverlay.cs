/*
 * Stamps text, check marks, crosses, dots, rectangles, lines and RGB images onto pages of an
 * existing PDF, and reports each page's visible size after rotation. Item positions are in
 * top-down coordinates of the rotated page view. Apply checks every item and gathers all text
 * first, then builds one embedded font subset from that text, or uses Helvetica when the text is
 * ASCII-only. For each page it then appends a content stream that maps the view into page space
 * and draws that page's items. Items flagged IntoField try to fill a matching form widget first
 * and are drawn only if that fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace DradeRa.Core.Formats.Pdf
{
    /// <summary>
    /// Raw pixel data for an image item: Rgb holds 3 interleaved bytes per pixel, row by row, and
    /// Alpha, if set, holds 1 byte per pixel.
    /// </summary>
    public sealed class OverlayImage
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] Rgb { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Optional; it becomes a soft mask only when at least one of the first Width*Height bytes
        /// differs from 255.
        /// </summary>
        public byte[]? Alpha { get; set; }
    }
    /// <summary>
    /// One mark to draw. X, Y, Width and Height are in the rotated view with Y measured down from
    /// the top edge; Width and Height may be negative.
    /// </summary>
    public sealed class OverlayItem
    {
        /// <summary>
        /// 1-based; Apply fails the whole call if it is outside 1..page count.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public OverlayKind Kind { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Text { get; set; } = string.Empty;
        public double FontSize { get; set; } = 12;
        /// <summary>
        /// Distance from Y down to the text baseline; 0 or less means 0.8 × FontSize.
        /// </summary>
        public double Baseline { get; set; }
        public double LineHeight { get; set; }
        public double StrokeWidth { get; set; } = 1.5;
        /// <summary>
        /// Colour channels in 0..1; Apply clamps out-of-range values and treats NaN as 0.
        /// </summary>
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        public OverlayImage? Image { get; set; }
        /// <summary>
        /// Input flag: try a form widget at this position before drawing.
        /// </summary>
        public bool IntoField { get; set; }
        /// <summary>
        /// Output flag: Apply resets it and sets it only when a widget was filled.
        /// </summary>
        public bool WentIntoField { get; set; }
    }
    /// <summary>
    /// Page size as the viewer sees it, after Rotate is applied to the visible box.
    /// </summary>
    public sealed class OverlayPageView
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public int Rotate { get; set; }
    }
    public static class PdfOverlay
    {
        /// <summary>
        /// Any exception during parsing discards all entries collected so far and returns an empty
        /// list. Null or empty input also returns an empty list.
        /// </summary>
        public static List<OverlayPageView> PageViews(byte[] source)
        {
            var views = new List<OverlayPageView>();
            try
            {
                if (source == null || source.Length == 0) return views;
                var doc = PdfDocument.Open(source);
                foreach (var page in doc.GetPages())
                {
                    var box = PdfCropBox.VisibleBox(doc, page);
                    var rotate = OverlayMap.NormalizeRotate(doc.Resolve(page.Get("Rotate"))?.AsInt(0) ?? 0);
                    var view = OverlayMap.ViewSize(box, rotate);
                    views.Add(new OverlayPageView { Width = view[0], Height = view[1], Rotate = rotate });
                }
            }
            catch { views.Clear(); }
            return views;
        }
        /// <summary>
        /// Same view calculation for a document that is already open, with the same all-or-nothing
        /// result on exceptions.
        /// </summary>
        public static List<OverlayPageView> PageViews(PdfDocument doc)
        {
            var views = new List<OverlayPageView>();
            try
            {
                foreach (var page in doc.GetPages())
                {
                    var box = PdfCropBox.VisibleBox(doc, page);
                    var rotate = OverlayMap.NormalizeRotate(doc.Resolve(page.Get("Rotate"))?.AsInt(0) ?? 0);
                    var view = OverlayMap.ViewSize(box, rotate);
                    views.Add(new OverlayPageView { Width = view[0], Height = view[1], Rotate = rotate });
                }
            }
            catch { views.Clear(); }
            return views;
        }
        /// <summary>
        /// Returns the rewritten PDF, or a failed result with the reason in Error. Every exception
        /// inside the try, including one from a helper, becomes Fail(ex.Message).
        /// </summary>
        public static PdfBuildResult Apply(byte[] source, IReadOnlyList<OverlayItem> items, byte[]? fontBytes)
        {
            try
            {
                if (source == null || source.Length == 0) return Fail("PDF 가 비었습니다");
                if (items == null || items.Count == 0) return Fail("얹을 것이 없습니다");
                var doc = PdfDocument.Open(source);
                var pages = doc.GetPages();
                if (pages.Count == 0) return Fail(doc.WhyNoPages("담을 쪽이 없습니다"));
                var text = new StringBuilder();
                bool hasText = false;
                bool allAscii = true;
                // A sorted dictionary makes pages render in ascending order. Items keep their
                // input order within a page, so later items paint over earlier ones.
                var byPage = new SortedDictionary<int, List<OverlayItem>>();
                foreach (var it in items)
                {
                    // Null items, and text items that are empty after cleaning, are skipped
                    // without error and never reach byPage.
                    if (it == null) continue;
                    if (it.PageNumber < 1 || it.PageNumber > pages.Count)
                        return Fail(it.PageNumber.ToString(CultureInfo.InvariantCulture) + "쪽은 이 문서에 없습니다 (모두 " + pages.Count.ToString(CultureInfo.InvariantCulture) + "쪽)");
                    switch (it.Kind)
                    {
                        case OverlayKind.Text:
                            // Newlines are dropped from the collected text because it only feeds
                            // the font subset and the glyph check.
                            var clean = Clean(it.Text);
                            if (clean.Trim().Length == 0) continue;
                            hasText = true;
                            text.Append(clean.Replace("\n", string.Empty));
                            if (!IsAscii(clean)) allAscii = false;
                            break;
                        case OverlayKind.Image:
                            var shot = it.Image;
                            // The long casts keep Width*Height*3 from overflowing int. Larger
                            // buffers are allowed; BuildImage trims them.
                            if (shot == null || shot.Width <= 0 || shot.Height <= 0 || shot.Rgb == null || shot.Rgb.Length < (long)shot.Width * shot.Height * 3)
                                return Fail("얹을 그림을 읽지 못했습니다");
                            if (shot.Alpha != null && shot.Alpha.Length < (long)shot.Width * shot.Height)
                                return Fail("얹을 그림의 비침 값이 모자랍니다");
                            break;
                    }
                    if (!byPage.TryGetValue(it.PageNumber, out var list)) byPage[it.PageNumber] = list = new List<OverlayItem>();
                    list.Add(it);
                }
                // Reached when every item was null or blank text.
                if (byPage.Count == 0) return Fail("얹을 것이 없습니다");
                EmbeddedFont? embedded = null;
                // Used as the font resource name only when no font bytes are given.
                string resourceName = "LuxFillAscii";
                if (hasText)
                {
                    bool hasFont = fontBytes != null && fontBytes.Length > 0;
                    if (hasFont)
                    {
                        // One subset covers the text of all pages, so every page shares a single
                        // font object.
                        embedded = PdfFontEmbed.Build(fontBytes!, text.ToString(), "LuxFill");
                        if (!embedded.Ok) return Fail(embedded.Error!);
                        resourceName = embedded.ResourceName;
                        // Checked before any page is touched, so a missing glyph leaves the
                        // document unchanged.
                        var missing = MissingGlyphs(text.ToString(), embedded);
                        if (missing.Length > 0)
                            return Fail("고른 글꼴에 없는 글자가 있습니다: " + missing + " — 다른 글꼴(바탕 · 굴림 · 맑은 고딕)을 골라 주세요");
                    }
                    else if (!allAscii)
                        return Fail("한글을 넣으시려면 글꼴이 필요합니다 (글꼴 없이는 영문·숫자·기호뿐입니다)");
                }
                bool filledAny = false;
                // Both maps compare by reference. An image instance used on several pages is
                // encoded once and keeps one resource name, while two equal but separate instances
                // get separate streams.
                var images = new Dictionary<OverlayImage, PdfObject>(ReferenceEqualityComparer.Instance);
                var imageRes = new Dictionary<OverlayImage, string>(ReferenceEqualityComparer.Instance);
                foreach (var kv in byPage)
                {
                    var page = pages[kv.Key - 1];
                    var crop = PdfCropBox.VisibleBox(doc, page);
                    var rotate = OverlayMap.NormalizeRotate(doc.Resolve(page.Get("Rotate"))?.AsInt(0) ?? 0);
                    var view = OverlayMap.ViewSize(crop, rotate);
                    // The six numbers become the page-level cm matrix, so every drawing below uses
                    // view coordinates with the origin at the bottom left.
                    var toUser = OverlayMap.ViewUpToUser(crop, rotate);
                    var content = new StringBuilder();
                    // The outer q/Q pair keeps this transform and any colour settings from leaking
                    // into content that other streams may add later.
                    content.Append("q\n");
                    content.Append(Num(toUser[0])).Append(' ').Append(Num(toUser[1])).Append(' ')
                           .Append(Num(toUser[2])).Append(' ').Append(Num(toUser[3])).Append(' ')
                           .Append(Num(toUser[4])).Append(' ').Append(Num(toUser[5])).Append(" cm\n");
                    bool usedText = false;
                    // Loaded lazily, once per page, and only if some item on the page asks for a
                    // field.
                    List<PdfFormFill.Widget>? widgets = null;
                    foreach (var it in kv.Value)
                    {
                        it.WentIntoField = false;
                        if (it.IntoField && widgets == null)
                            widgets = PdfFormFill.WidgetsOn(doc, page, crop, rotate);
                        var color = Num(Unit(it.Red)) + " " + Num(Unit(it.Green)) + " " + Num(Unit(it.Blue));
                        var stroke = it.StrokeWidth > 0 ? it.StrokeWidth : 1.5;
                        // Normalises a rectangle with negative size. Example: X=50, Width=-20
                        // gives r1=30 and r2=20.
                        var r1 = Math.Min(it.X, it.X + it.Width); var b1 = Math.Min(it.Y, it.Y + it.Height);
                        var r2 = Math.Abs(it.Width); var b2 = Math.Abs(it.Height);
                        var v = OverlayMap.TopDownToViewUp(r1, b1, r2, b2, view[1]);
                        switch (it.Kind)
                        {
                            case OverlayKind.Text:
                                var show = Clean(it.Text);
                                if (show.Trim().Length == 0) break;
                                double size = it.FontSize > 0 ? it.FontSize : 12;
                                // Defaults for size 12: baseline 9.6, line height 15.6.
                                double baseline = it.Baseline > 0 ? it.Baseline : size * 0.8;
                                double lineHeight = it.LineHeight > 0 ? it.LineHeight : size * 1.3;
                                // Flips to bottom-up. Example: view height 842, Y=100, baseline
                                // 9.6 gives top=732.4.
                                double top = view[1] - it.Y - baseline;
                                // Only single-line text can go into a field. The widget is looked
                                // up at the baseline point, not at the top of the box.
                                if (it.IntoField && show.IndexOf('\n') < 0)
                                {
                                    var widget = PdfFormFill.Find(widgets!, "text", it.X, it.Y + baseline);
                                    if (widget != null)
                                    {
                                        // With an embedded font the text becomes glyph IDs in hex.
                                        // Otherwise it becomes an escaped literal string, which
                                        // the ASCII check has limited to Helvetica-safe
                                        // characters.
                                        var hex = embedded != null && embedded.Ok ? PdfFontEmbed.HexOf(show, embedded.GlyphOf) : "(" + Escape(show) + ")";
                                        if (PdfFormFill.FillText(widget, show, hex, resourceName, FontObject(embedded), size, color, it.X, it.Y + baseline, Num))
                                        { it.WentIntoField = true; filledAny = true; break; }
                                    }
                                }
                                content.Append("q ").Append(color).Append(" rg\n");
                                // Each line gets its own BT/ET at the same X. Empty lines draw
                                // nothing but still move down one lineHeight.
                                foreach (var line in show.Split('\n'))
                                {
                                    if (line.Length > 0)
                                    {
                                        var hex = embedded != null && embedded.Ok ? PdfFontEmbed.HexOf(line, embedded.GlyphOf) : "(" + Escape(line) + ")";
                                        content.Append("BT /").Append(resourceName).Append(' ').Append(Num(size)).Append(" Tf ")
                                               .Append(Num(it.X)).Append(' ').Append(Num(top)).Append(" Td ").Append(hex).Append(" Tj ET\n");
                                    }
                                    top -= lineHeight;
                                }
                                content.Append("Q\n");
                                usedText = true;
                                break;
                            case OverlayKind.Check:
                                if (it.IntoField)
                                {
                                    // A check box is matched by the centre of the item's
                                    // rectangle.
                                    var widget = PdfFormFill.Find(widgets!, "check", it.X + it.Width / 2, it.Y + it.Height / 2);
                                    if (widget != null && PdfFormFill.Check(doc, widget))
                                    { it.WentIntoField = true; filledAny = true; break; }
                                }
                                content.Append("q ").Append(color).Append(" RG\n")
                                       .Append(OverlayMap.Check(v[0], v[1], v[2], v[3], stroke)).Append("Q\n");
                                break;
                            case OverlayKind.Cross:
                                content.Append("q ").Append(color).Append(" RG\n")
                                       .Append(OverlayMap.Cross(v[0], v[1], v[2], v[3], stroke)).Append("Q\n");
                                break;
                            case OverlayKind.Dot:
                                content.Append("q ").Append(color).Append(" rg\n")
                                       .Append(OverlayMap.Dot(v[0], v[1], v[2], v[3])).Append("Q\n");
                                break;
                            case OverlayKind.Rect:
                                content.Append("q ").Append(color).Append(" RG\n")
                                       .Append(OverlayMap.Rect(v[0], v[1], v[2], v[3], stroke)).Append("Q\n");
                                break;
                            case OverlayKind.Line:
                                content.Append("q ").Append(color).Append(" RG\n")
                                       .Append(OverlayMap.Line(it.X, view[1] - it.Y, it.X + it.Width, view[1] - (it.Y + it.Height), stroke)).Append("Q\n");
                                break;
                            case OverlayKind.Image:
                                var img = it.Image!;
                                if (!imageRes.TryGetValue(img, out var imageName))
                                {
                                    // Names are numbered in order of first use across the whole
                                    // call: LuxFillIm1, LuxFillIm2, and so on.
                                    imageName = "LuxFillIm" + (imageRes.Count + 1).ToString(CultureInfo.InvariantCulture);
                                    imageRes[img] = imageName;
                                    images[img] = BuildImage(img);
                                }
                                // Called for each use, so every page that shows the image also
                                // lists it in its own resources.
                                PdfPageRes.Put(doc, page, "XObject", imageName, images[img]);
                                // Scaling by width and height maps the image's unit square onto
                                // the rectangle v.
                                content.Append("q ").Append(Num(v[2])).Append(" 0 0 ").Append(Num(v[3])).Append(' ')
                                       .Append(Num(v[0])).Append(' ').Append(Num(v[1])).Append(" cm /")
                                       .Append(imageName).Append(" Do Q\n");
                                break;
                        }
                    }
                    content.Append("Q\n");
                    // The font is registered only on pages where text was drawn into the content;
                    // text that went into fields uses the font object passed to FillText.
                    if (usedText) PdfPageRes.Put(doc, page, "Font", resourceName, FontObject(embedded));
                    // Latin-1 is enough because the stream contains only ASCII operators, numbers,
                    // hex strings and ASCII literals.
                    PdfPageRes.AppendContent(doc, page, Encoding.Latin1.GetBytes(content.ToString()));
                }
                // Runs once after all pages, and only if some widget was filled.
                if (filledAny) PdfFormFill.KeepOurAppearances(doc);
                return PdfWriter.FromPages(doc, pages);
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }
        /// <summary>
        /// Returns up to eight distinct characters that the subset cannot draw, plus a count of the
        /// rest. Example: 10 missing gives 8 characters and a suffix containing 2. Returns an empty
        /// string when nothing is missing.
        /// </summary>
        internal static string MissingGlyphs(string text, EmbeddedFont embedded)
        {
            var seen = new HashSet<int>();
            var missing = new StringBuilder();
            int count = 0;
            for (int i = 0; i < text.Length; i++)
            {
                int codepoint = char.ConvertToUtf32(text, i);
                // Skips the low half of a surrogate pair. An unpaired surrogate makes
                // ConvertToUtf32 throw, and Apply turns that into a failure.
                if (char.IsHighSurrogate(text[i])) i++;
                // Control characters, space, no-break space and ideographic space need no glyph.
                if (codepoint <= 32 || codepoint == 0xA0 || codepoint == 0x3000) continue;
                if (!seen.Add(codepoint)) continue;
                int glyph;
                // A glyph index of 0 or below counts as missing.
                if (!embedded.GlyphOf.TryGetValue(codepoint, out glyph) || glyph <= 0)
                {
                    if (count < 8) missing.Append(char.ConvertFromUtf32(codepoint));
                    count++;
                }
            }
            if (count > 8) missing.Append(" 밖에 ").Append((count - 8).ToString(CultureInfo.InvariantCulture)).Append("자");
            return missing.ToString();
        }
        /// <summary>
        /// Falls back to a standard Helvetica Type1 dictionary when no usable embedded font exists.
        /// </summary>
        internal static PdfObject FontObject(EmbeddedFont? embedded)
        {
            if (embedded == null || !embedded.Ok || embedded.Font == null)
                return PdfObject.MakeDict(new Dictionary<string, PdfObject>
                {
                    ["Type"] = PdfObject.MakeName("Font"),
                    ["Subtype"] = PdfObject.MakeName("Type1"),
                    ["BaseFont"] = PdfObject.MakeName("Helvetica")
                });
            return embedded.Font;
        }
        private static PdfObject BuildImage(OverlayImage image)
        {
            var pixels = image.Width * image.Height;
            var rgb = image.Rgb;
            // Longer buffers are trimmed to exactly Width*Height*3 bytes; Apply has already
            // rejected shorter ones.
            if (rgb.Length != pixels * 3)
            {
                var clone = new byte[pixels * 3];
                Buffer.BlockCopy(rgb, 0, clone, 0, clone.Length);
                rgb = clone;
            }
            var rgbData = PdfZlib.Pack(rgb);
            var dict = new Dictionary<string, PdfObject>
            {
                ["Type"] = PdfObject.MakeName("XObject"),
                ["Subtype"] = PdfObject.MakeName("Image"),
                ["Width"] = PdfObject.MakeNumber(image.Width),
                ["Height"] = PdfObject.MakeNumber(image.Height),
                ["ColorSpace"] = PdfObject.MakeName("DeviceRGB"),
                ["BitsPerComponent"] = PdfObject.MakeNumber(8),
                ["Filter"] = PdfObject.MakeName("FlateDecode"),
                ["Length"] = PdfObject.MakeNumber(rgbData.Length)
            };
            // A fully opaque alpha channel is dropped, so no soft mask is written.
            if (image.Alpha != null && HasTransparency(image.Alpha, pixels))
            {
                var alpha = image.Alpha;
                if (alpha.Length != pixels)
                {
                    var clone = new byte[pixels];
                    Buffer.BlockCopy(alpha, 0, clone, 0, pixels);
                    alpha = clone;
                }
                var alphaData = PdfZlib.Pack(alpha);
                dict["SMask"] = PdfObject.MakeStream(new Dictionary<string, PdfObject>
                {
                    ["Type"] = PdfObject.MakeName("XObject"),
                    ["Subtype"] = PdfObject.MakeName("Image"),
                    ["Width"] = PdfObject.MakeNumber(image.Width),
                    ["Height"] = PdfObject.MakeNumber(image.Height),
                    ["ColorSpace"] = PdfObject.MakeName("DeviceGray"),
                    ["BitsPerComponent"] = PdfObject.MakeNumber(8),
                    ["Filter"] = PdfObject.MakeName("FlateDecode"),
                    ["Length"] = PdfObject.MakeNumber(alphaData.Length)
                }, alphaData);
            }
            return PdfObject.MakeStream(dict, rgbData);
        }
        /// <summary>
        /// Looks at no more than count bytes, even if the array is longer.
        /// </summary>
        private static bool HasTransparency(byte[] alpha, int count)
        {
            var n = Math.Min(alpha.Length, count);
            for (int i = 0; i < n; i++) if (alpha[i] != 255) return true;
            return false;
        }
        /// <summary>
        /// Every failure has empty Data and PageCount 0.
        /// </summary>
        private static PdfBuildResult Fail(string why) => new PdfBuildResult { Data = Array.Empty<byte>(), PageCount = 0, Error = why };
        private static string Num(double v) => OverlayMap.Num(v);
        /// <summary>
        /// Clamps a colour channel to 0..1. Example: 1.4 gives 1, and -0.2 or NaN gives 0.
        /// </summary>
        private static double Unit(double v)
        {
            if (double.IsNaN(v) || v < 0) return 0;
            return v > 1 ? 1 : v;
        }
        /// <summary>
        /// Turns CRLF and lone CR into LF and tabs into spaces, and drops other control characters
        /// below 0x20. Null becomes empty.
        /// </summary>
        private static string Clean(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var normalized = text!.Replace("\r\n", "\n").Replace('\r', '\n');
            var out0 = new StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                if (ch == '\n' || ch == '\t' || ch >= 0x20) out0.Append(ch == '\t' ? ' ' : ch);
            }
            return out0.ToString();
        }
        /// <summary>
        /// Newline is allowed; DEL (0x7F) and anything above it counts as non-ASCII.
        /// </summary>
        private static bool IsAscii(string s)
        {
            foreach (char c in s) if (c != '\n' && (c > 0x7E || c < 0x20)) return false;
            return true;
        }
        /// <summary>
        /// Backslashes are escaped first so the escapes added for parentheses are not doubled.
        /// Example: a(b) becomes a\(b\).
        /// </summary>
        internal static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    }
}
