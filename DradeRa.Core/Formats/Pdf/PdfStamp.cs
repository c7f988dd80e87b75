using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 도장 찍기 — JPEG 한 장을 쪽마다(또는 첫 쪽에만) 정한 구석에 얹는다. 그림은 다시 누르지 않고 그대로 한 번만 담는다.
/// 자리는 화면에 보이는 방향(/Rotate 반영)으로 잡는다.
/// </summary>
public static class PdfStamp
{
    private const string ImageName = "LuxStamp";
    private const string StateName = "LuxStampGs";

    public static PdfBuildResult Add(byte[] source, StampImage image, StampOptions options)
    {
        if (image == null || !image.IsJpeg || image.Data.Length == 0) return new PdfBuildResult { Error = "도장 그림은 JPEG 만 됩니다" };
        if (image.Width <= 0 || image.Height <= 0) return new PdfBuildResult { Error = "도장 그림의 크기를 모릅니다" };
        var opt = options ?? new StampOptions();
        if (opt.WidthPt <= 0) return new PdfBuildResult { Error = "도장 너비가 이상합니다" };
        if (!PdfPageOps.Open(source, out var doc, out var pages, out var fail)) return fail;

        var picture = PdfObject.MakeStream(new Dictionary<string, PdfObject>
        {
            ["Type"] = PdfObject.MakeName("XObject"),
            ["Subtype"] = PdfObject.MakeName("Image"),
            ["Width"] = PdfObject.MakeNumber(image.Width),
            ["Height"] = PdfObject.MakeNumber(image.Height),
            ["ColorSpace"] = PdfObject.MakeName(image.IsGray ? "DeviceGray" : "DeviceRGB"),
            ["BitsPerComponent"] = PdfObject.MakeNumber(8),
            ["Filter"] = PdfObject.MakeName("DCTDecode"),
            ["Length"] = PdfObject.MakeNumber(image.Data.Length),
        }, image.Data);
        double opacity = Math.Clamp(opt.Opacity, 0, 1);
        var state = PdfObject.MakeDict(new Dictionary<string, PdfObject>
        {
            ["Type"] = PdfObject.MakeName("ExtGState"),
            ["ca"] = PdfObject.MakeNumber(opacity),
            ["CA"] = PdfObject.MakeNumber(opacity),
        });

        foreach (var page in opt.OnlyFirstPage ? pages.Take(1) : pages)
        {
            var (view, toUser) = OverlayMap.PageView(doc, page);
            double w = Math.Min(opt.WidthPt, view[0]), h = w * image.Height / image.Width, m = Math.Max(0, opt.Margin);
            double x = opt.Position is 0 or 2 ? m : opt.Position is 1 or 3 ? view[0] - m - w : (view[0] - w) / 2;
            double y = opt.Position is 0 or 1 ? view[1] - m - h : opt.Position is 2 or 3 ? m : (view[1] - h) / 2;
            var sb = new StringBuilder("q ");
            sb.Append(string.Join(' ', toUser.Select(OverlayMap.Num))).Append(" cm ");
            if (opacity < 1)
            {
                PdfPageRes.Put(doc, page, "ExtGState", StateName, state);
                sb.Append('/').Append(StateName).Append(" gs ");
            }
            sb.Append(OverlayMap.Num(w)).Append(" 0 0 ").Append(OverlayMap.Num(h)).Append(' ').Append(OverlayMap.Num(x)).Append(' ')
              .Append(OverlayMap.Num(y)).Append(" cm /").Append(ImageName).Append(" Do Q\n");
            PdfPageRes.Put(doc, page, "XObject", ImageName, picture);
            PdfPageRes.AppendContent(doc, page, Encoding.ASCII.GetBytes(sb.ToString()));
        }
        return PdfWriter.FromPages(doc, pages);
    }
}
