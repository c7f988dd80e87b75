using System.Globalization;
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 쪽 번호 — FromPage 쪽부터 StartAt 으로 시작하는 번호를 보이는 글로 찍는다.
/// Position 은 "bottom-center" 처럼 위·아래와 왼쪽·가운데·오른쪽을 잇고, 화면에 보이는 방향(/Rotate 반영)으로 놓는다.
/// </summary>
public static class PdfPageNumbers
{
    private const string FontName = "LuxNum";

    public static PdfBuildResult Add(byte[] source, PageNumberOptions options)
    {
        var opt = options ?? new PageNumberOptions();
        if (!PdfPageOps.Open(source, out var doc, out var pages, out var fail)) return fail;
        int from = Math.Max(1, opt.FromPage);
        if (from > pages.Count) return new PdfBuildResult { Error = from + "쪽부터 찍으라 하셨지만 모두 " + pages.Count + "쪽입니다" };

        var labels = new List<string>();
        for (int n = from; n <= pages.Count; n++)
            labels.Add(opt.Prefix + (opt.StartAt + n - from).ToString(CultureInfo.InvariantCulture) + opt.Suffix);
        var font = MarkFont.Make(opt.FontBytes, string.Concat(labels), FontName, out var error);
        if (font == null) return new PdfBuildResult { Error = error };

        double size = opt.FontSize > 0 ? opt.FontSize : 10, margin = Math.Max(0, opt.Margin);
        var where = (opt.Position ?? string.Empty).ToLowerInvariant();
        for (int n = from; n <= pages.Count; n++)
        {
            var page = pages[n - 1];
            string label = labels[n - from];
            var (view, m) = OverlayMap.PageView(doc, page);
            double width = font.Width(label, size);
            double x = where.Contains("left") ? margin : where.Contains("right") ? view[0] - margin - width : (view[0] - width) / 2;
            double y = where.StartsWith("top") ? view[1] - margin - size : margin;
            var content = "q " + string.Join(' ', m.Select(OverlayMap.Num)) + " cm 0 g BT /" + FontName + " " + OverlayMap.Num(size) + " Tf "
                + OverlayMap.Num(x) + " " + OverlayMap.Num(y) + " Td " + font.Show(label) + " Tj ET Q\n";
            PdfPageRes.Put(doc, page, "Font", FontName, font.Font);
            PdfPageRes.AppendContent(doc, page, Encoding.Latin1.GetBytes(content));
        }
        return PdfWriter.FromPages(doc, pages);
    }
}
