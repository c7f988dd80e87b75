using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 쪽 위의 서식 칸(AcroForm 위젯)에 바로 채우기 — 글 칸에는 값과 겉모양(/AP)을, 체크 칸에는 켠 상태를 넣는다.
/// 칸의 자리는 화면 좌표(왼쪽 위 0,0, /Rotate 반영)로 잡아 두어, 얹기 항목의 자리로 찾는다.
/// </summary>
public static class PdfFormFill
{
    /// <summary>쪽 위 서식 칸 하나 — 위젯 주석, 그 필드, 종류("text"·"check"), 화면 좌표의 자리.</summary>
    public sealed class Widget
    {
        public PdfObject Annot { get; init; } = PdfObject.MakeNull();
        public PdfObject Field { get; init; } = PdfObject.MakeNull();
        public string Kind { get; init; } = string.Empty;
        public double X { get; init; }
        public double Y { get; init; }
        public double Width { get; init; }
        public double Height { get; init; }
        internal PdfDocument Doc { get; init; } = null!;
    }

    /// <summary>쪽의 /Annots 가운데 채울 수 있는 글 칸·체크 칸. 읽기 전용 칸은 뺀다.</summary>
    public static List<Widget> WidgetsOn(PdfDocument doc, PdfObject page, double[] crop, int rot)
    {
        var list = new List<Widget>();
        var annots = doc.Resolve(page.Get("Annots"));
        if (annots?.Items == null) return list;
        foreach (var item in annots.Items)
        {
            var annot = doc.Resolve(item);
            if (annot?.Map == null || annot.Get("Subtype")?.Name != "Widget") continue;
            // 이름(/T)이 없는 위젯은 부모가 값을 지닌 필드다.
            var parent = doc.Resolve(annot.Get("Parent"));
            var field = annot.Get("T") == null && parent?.Map != null ? parent : annot;
            var ft = Inherit(doc, annot, "FT")?.Name;
            int flags = Inherit(doc, annot, "Ff")?.AsInt(0) ?? 0;
            if ((flags & 1) != 0) continue; // 읽기 전용
            string kind = ft == "Tx" ? "text" : ft == "Btn" && (flags & (1 << 16)) == 0 ? "check" : string.Empty;
            var rect = doc.Resolve(annot.Get("Rect"));
            if (kind.Length == 0 || rect?.Items == null || rect.Items.Count != 4) continue;
            var r = UserRectMap.ToTopDown(crop, rot, doc.Resolve(rect.Items[0])?.AsNumber(0) ?? 0, doc.Resolve(rect.Items[1])?.AsNumber(0) ?? 0,
                doc.Resolve(rect.Items[2])?.AsNumber(0) ?? 0, doc.Resolve(rect.Items[3])?.AsNumber(0) ?? 0);
            list.Add(new Widget { Annot = annot, Field = field, Kind = kind, X = r[0], Y = r[1], Width = r[2], Height = r[3], Doc = doc });
        }
        return list;
    }

    /// <summary>(x, y) 를 품은 그 종류의 칸. 없으면 null.</summary>
    public static Widget? Find(List<Widget> widgets, string kind, double x, double y)
    {
        foreach (var w in widgets)
            if (w.Kind == kind && x >= w.X - 2 && x <= w.X + w.Width + 2 && y >= w.Y - 2 && y <= w.Y + w.Height + 2)
                return w;
        return null;
    }

    /// <summary>글 칸에 값(/V)과 겉모양을 넣는다. hex 는 그 글꼴로 그린 글자 조각, (x, y) 는 글의 첫 글자 자리(화면 좌표, y 는 밑줄).</summary>
    public static bool FillText(Widget widget, string text, string hex, string resName, PdfObject font, double size,
                                string color, double x, double y, Func<double, string> num)
    {
        if (widget.Kind != "text" || widget.Width <= 0 || widget.Height <= 0) return false;
        var doc = widget.Doc;
        var rect = doc.Resolve(widget.Annot.Get("Rect"))!.Items!;
        double w = Math.Abs((doc.Resolve(rect[2])?.AsNumber(0) ?? 0) - (doc.Resolve(rect[0])?.AsNumber(0) ?? 0));
        double h = Math.Abs((doc.Resolve(rect[3])?.AsNumber(0) ?? 0) - (doc.Resolve(rect[1])?.AsNumber(0) ?? 0));
        // 칸 안에서의 자리 — 칸 밖으로 나가면 안쪽 2pt 로 당긴다.
        double left = Math.Clamp(x - widget.X, 2, Math.Max(2, w - 2));
        double baseline = Math.Clamp(widget.Y + widget.Height - y, 2, Math.Max(2, h - 2));
        var content = "/Tx BMC q BT /" + resName + " " + num(size) + " Tf " + color + " rg " + num(left) + " " + num(baseline)
            + " Td " + hex + " Tj ET Q EMC\n";
        var bytes = Encoding.Latin1.GetBytes(content);
        var appearance = PdfObject.MakeStream(new Dictionary<string, PdfObject>
        {
            ["Type"] = PdfObject.MakeName("XObject"),
            ["Subtype"] = PdfObject.MakeName("Form"),
            ["BBox"] = PdfObject.MakeArray(new List<PdfObject> { PdfObject.MakeNumber(0), PdfObject.MakeNumber(0), PdfObject.MakeNumber(w), PdfObject.MakeNumber(h) }),
            ["Resources"] = PdfObject.MakeDict(new Dictionary<string, PdfObject>
            {
                ["Font"] = PdfObject.MakeDict(new Dictionary<string, PdfObject> { [resName] = font }),
            }),
            ["Length"] = PdfObject.MakeNumber(bytes.Length),
        }, bytes);
        widget.Field.Map!["V"] = PdfObject.MakeString(PdfTextEncoding.Encode(text));
        widget.Annot.Map!["AP"] = PdfObject.MakeDict(new Dictionary<string, PdfObject> { ["N"] = appearance });
        return true;
    }

    /// <summary>체크 칸을 켠다 — /AP /N 에 있는 "Off" 가 아닌 상태 이름을 값(/V)과 /AS 에 넣는다.</summary>
    public static bool Check(PdfDocument doc, Widget widget)
    {
        if (widget.Kind != "check") return false;
        var normal = doc.Resolve(doc.Resolve(widget.Annot.Get("AP"))?.Get("N"));
        var on = normal?.Map?.Keys.FirstOrDefault(k => k != "Off");
        if (on == null) return false;
        widget.Field.Map!["V"] = PdfObject.MakeName(on);
        widget.Annot.Map!["AS"] = PdfObject.MakeName(on);
        return true;
    }

    /// <summary>보는 프로그램이 우리가 그린 겉모양을 다시 그리지 않게 /NeedAppearances 를 끈다.</summary>
    public static void KeepOurAppearances(PdfDocument doc)
    {
        var acro = doc.Resolve(doc.Resolve(doc.Trailer.GetValueOrDefault("Root"))?.Get("AcroForm"));
        if (acro?.Map != null) acro.Map["NeedAppearances"] = PdfObject.MakeBool(false);
    }

    /// <summary>필드 값은 부모에게서 물려받는다(/FT · /Ff).</summary>
    private static PdfObject? Inherit(PdfDocument doc, PdfObject node, string key)
    {
        for (int up = 0; up < 16 && node?.Map != null; up++)
        {
            var v = doc.Resolve(node.Get(key));
            if (v != null) return v;
            node = doc.Resolve(node.Get("Parent"))!;
        }
        return null;
    }
}
