using System.Text;
using DradeRa.Core.Marks;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 워터마크 — 모든 쪽에 글을 비스듬히·투명하게 덮어 그린다. 자리·각도·투명도·크기는 WatermarkPlan 의 모양을 따르고,
/// 화면에 보이는 방향(/Rotate 반영)으로 놓는다. 덮어 그린 것일 뿐 복사 방지가 아니다.
/// </summary>
public static class PdfWatermark
{
    private const string FontName = "LuxMark";
    private const string StateName = "LuxMarkGs";

    public static PdfBuildResult Add(byte[] source, WatermarkOptions options)
    {
        var text = (options?.Text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        if (text.Length == 0) return new PdfBuildResult { Error = "얹을 글을 적어 주세요" };
        var preset = WatermarkPlan.ById(options!.PresetId);
        if (preset == null)
            return new PdfBuildResult { Error = "모르는 워터마크 모양입니다: " + options.PresetId + " (" + string.Join(" · ", WatermarkPlan.All.Select(p => p.Id)) + ")" };

        if (!PdfPageOps.Open(source, out var doc, out var pages, out var fail)) return fail;
        var font = MarkFont.Make(options.FontBytes, text, FontName, out var error);
        if (font == null) return new PdfBuildResult { Error = error };

        var state = PdfObject.MakeDict(new Dictionary<string, PdfObject>
        {
            ["Type"] = PdfObject.MakeName("ExtGState"),
            ["ca"] = PdfObject.MakeNumber(preset.Opacity),
            ["CA"] = PdfObject.MakeNumber(preset.Opacity),
        });
        double cos = Math.Cos(preset.Angle * Math.PI / 180), sin = Math.Sin(preset.Angle * Math.PI / 180);
        foreach (var page in pages)
        {
            var (view, m) = OverlayMap.PageView(doc, page);
            double size = WatermarkPlan.FontSizeFor(preset, view[0]);
            double width = font.Width(text, size);
            if (preset.Position != "tile" && width > view[0] * 0.9)
            {
                size *= view[0] * 0.9 / width; // 쪽보다 넓으면 줄인다
                width = view[0] * 0.9;
            }
            var sb = new StringBuilder("q ");
            sb.Append(string.Join(' ', m.Select(OverlayMap.Num))).Append(" cm /").Append(StateName).Append(" gs 0.5 g BT /")
              .Append(FontName).Append(' ').Append(OverlayMap.Num(size)).Append(" Tf\n");
            foreach (var spot in WatermarkPlan.SpotsFor(preset, view[0], view[1], width, size))
            {
                // 글 가운데를 축으로 돌린다.
                double cx = spot.X + width / 2, cy = spot.Y + size / 2;
                double ox = cx - (cos * width / 2 - sin * size / 2), oy = cy - (sin * width / 2 + cos * size / 2);
                sb.Append(OverlayMap.Num(cos)).Append(' ').Append(OverlayMap.Num(sin)).Append(' ').Append(OverlayMap.Num(-sin)).Append(' ')
                  .Append(OverlayMap.Num(cos)).Append(' ').Append(OverlayMap.Num(ox)).Append(' ').Append(OverlayMap.Num(oy)).Append(" Tm ")
                  .Append(font.Show(text)).Append(" Tj\n");
            }
            sb.Append("ET Q\n");
            PdfPageRes.Put(doc, page, "Font", FontName, font.Font);
            PdfPageRes.Put(doc, page, "ExtGState", StateName, state);
            PdfPageRes.AppendContent(doc, page, Encoding.Latin1.GetBytes(sb.ToString()));
        }
        return PdfWriter.FromPages(doc, pages);
    }
}
