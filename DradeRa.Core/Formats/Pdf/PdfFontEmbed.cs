using System.Globalization;
using System.Text;
using DradeRa.Core.Formats.Fonts;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 트루타입 글꼴을 PDF 에 심는다 — Type0 글꼴(/Identity-H) 아래 CIDFontType2 하나.
/// 글에 쓰인 글리프만 남긴 글꼴(FontFile2)과 글리프 폭(/W), 글자로 되읽을 표(ToUnicode)를 함께 단다.
/// 글자 조각은 글리프 번호 2바이트씩(HexOf) 적는다. 글꼴 묶음(.ttc)은 첫 글꼴을 쓴다.
/// </summary>
public static class PdfFontEmbed
{
    public static EmbeddedFont Build(byte[]? fontBytes, string text, string baseName)
    {
        var font = new EmbeddedFont { ResourceName = baseName };
        if (fontBytes == null || fontBytes.Length == 0)
        {
            font.Error = "글꼴이 없습니다 — 한글 트루타입 글꼴(.ttf)을 골라 주세요";
            return font;
        }
        var ttf = TrueTypeCollection.Unwrap(fontBytes);
        var info = TrueTypeFont.ReadInfo(ttf);
        if (!info.Ok) { font.Error = "글꼴을 읽지 못했습니다: " + info.Error; return font; }
        if (!info.CanEmbed) { font.Error = "이 글꼴(" + info.Family + ")은 문서에 심지 못하게 되어 있습니다"; return font; }
        if (info.UnitsPerEm <= 0) { font.Error = "글꼴의 단위(em)가 이상합니다"; return font; }

        for (int i = 0; i < (text ?? string.Empty).Length; i++)
        {
            int cp = char.ConvertToUtf32(text!, i);
            if (char.IsHighSurrogate(text![i])) i++;
            if (cp < 0x20 || font.GlyphOf.ContainsKey(cp)) continue;
            int gid = TrueTypeFont.GlyphOf(ttf, cp);
            if (gid > 0) font.GlyphOf[cp] = gid;
        }
        var gids = font.GlyphOf.Values.Distinct().OrderBy(g => g).ToList();
        var subset = TrueTypeSubset.KeepOnly(ttf, gids, true);
        if (!subset.Ok) { font.Error = subset.Error; return font; }

        double scale = 1000.0 / info.UnitsPerEm;
        var widths = new List<PdfObject>();
        foreach (var g in gids)
        {
            widths.Add(PdfObject.MakeNumber(g));
            widths.Add(PdfObject.MakeArray(new List<PdfObject> { PdfObject.MakeNumber(Math.Round(TrueTypeFont.AdvanceOf(ttf, g) * scale)) }));
        }
        string name = Tag(gids) + "+" + baseName;
        var file = PdfZlib.Pack(subset.Font);
        var descriptor = new Dictionary<string, PdfObject>
        {
            ["Type"] = PdfObject.MakeName("FontDescriptor"),
            ["FontName"] = PdfObject.MakeName(name),
            ["Flags"] = PdfObject.MakeNumber(4),
            ["FontBBox"] = PdfObject.MakeArray(BBox(ttf, scale)),
            ["ItalicAngle"] = PdfObject.MakeNumber(0),
            ["Ascent"] = PdfObject.MakeNumber(Math.Round(info.Ascender * scale)),
            ["Descent"] = PdfObject.MakeNumber(Math.Round(info.Descender * scale)),
            ["CapHeight"] = PdfObject.MakeNumber(Math.Round(info.Ascender * scale)),
            ["StemV"] = PdfObject.MakeNumber(80),
            ["FontFile2"] = PdfObject.MakeStream(new Dictionary<string, PdfObject>
            {
                ["Length1"] = PdfObject.MakeNumber(subset.Font.Length),
                ["Filter"] = PdfObject.MakeName("FlateDecode"),
                ["Length"] = PdfObject.MakeNumber(file.Length),
            }, file),
        };
        var cid = new Dictionary<string, PdfObject>
        {
            ["Type"] = PdfObject.MakeName("Font"),
            ["Subtype"] = PdfObject.MakeName("CIDFontType2"),
            ["BaseFont"] = PdfObject.MakeName(name),
            ["CIDSystemInfo"] = PdfObject.MakeDict(new Dictionary<string, PdfObject>
            {
                ["Registry"] = PdfObject.MakeString(Encoding.ASCII.GetBytes("Adobe")),
                ["Ordering"] = PdfObject.MakeString(Encoding.ASCII.GetBytes("Identity")),
                ["Supplement"] = PdfObject.MakeNumber(0),
            }),
            ["FontDescriptor"] = PdfObject.MakeDict(descriptor),
            ["CIDToGIDMap"] = PdfObject.MakeName("Identity"),
            ["DW"] = PdfObject.MakeNumber(1000),
            ["W"] = PdfObject.MakeArray(widths),
        };
        var cmap = PdfZlib.Pack(Encoding.ASCII.GetBytes(ToUnicode(font.GlyphOf)));
        font.Font = PdfObject.MakeDict(new Dictionary<string, PdfObject>
        {
            ["Type"] = PdfObject.MakeName("Font"),
            ["Subtype"] = PdfObject.MakeName("Type0"),
            ["BaseFont"] = PdfObject.MakeName(name),
            ["Encoding"] = PdfObject.MakeName("Identity-H"),
            ["DescendantFonts"] = PdfObject.MakeArray(new List<PdfObject> { PdfObject.MakeDict(cid) }),
            ["ToUnicode"] = PdfObject.MakeStream(new Dictionary<string, PdfObject>
            {
                ["Filter"] = PdfObject.MakeName("FlateDecode"),
                ["Length"] = PdfObject.MakeNumber(cmap.Length),
            }, cmap),
        });
        font.UnitsPerEm = info.UnitsPerEm;
        font.Ok = true;
        return font;
    }

    /// <summary>글을 글리프 번호 2바이트씩의 16진 글자 조각 "&lt;…&gt;" 로. 글꼴에 없는 글자는 0(.notdef).</summary>
    public static string HexOf(string text, Dictionary<int, int> glyphOf)
    {
        var sb = new StringBuilder("<");
        for (int i = 0; i < (text ?? string.Empty).Length; i++)
        {
            int cp = char.ConvertToUtf32(text!, i);
            if (char.IsHighSurrogate(text![i])) i++;
            sb.Append((glyphOf.TryGetValue(cp, out var g) ? g : 0).ToString("X4", CultureInfo.InvariantCulture));
        }
        return sb.Append('>').ToString();
    }

    /// <summary>글리프 번호 → 글자 표(bfchar, 100개씩 한 묶음, 한 줄에 하나).</summary>
    private static string ToUnicode(Dictionary<int, int> glyphOf)
    {
        var pairs = new SortedDictionary<int, int>();
        foreach (var kv in glyphOf) pairs.TryAdd(kv.Value, kv.Key);
        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n")
          .Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
          .Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n")
          .Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        var list = pairs.ToList();
        for (int i = 0; i < list.Count; i += 100)
        {
            var block = list.Skip(i).Take(100).ToList();
            sb.Append(block.Count.ToString(CultureInfo.InvariantCulture)).Append(" beginbfchar\n");
            foreach (var (gid, cp) in block)
            {
                sb.Append('<').Append(gid.ToString("X4", CultureInfo.InvariantCulture)).Append("> <");
                foreach (var ch in char.ConvertFromUtf32(cp)) sb.Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
                sb.Append(">\n");
            }
            sb.Append("endbfchar\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return sb.ToString();
    }

    /// <summary>head 표의 글꼴 상자를 1000 단위로.</summary>
    private static List<PdfObject> BBox(byte[] ttf, double scale)
    {
        var box = new List<PdfObject>();
        int numTables = (ttf[4] << 8) | ttf[5];
        for (int i = 0; i < numTables; i++)
        {
            int rec = 12 + i * 16;
            if (ttf[rec] != 'h' || ttf[rec + 1] != 'e' || ttf[rec + 2] != 'a' || ttf[rec + 3] != 'd') continue;
            int at = (ttf[rec + 8] << 24) | (ttf[rec + 9] << 16) | (ttf[rec + 10] << 8) | ttf[rec + 11];
            for (int k = 0; k < 4; k++) box.Add(PdfObject.MakeNumber(Math.Round((short)((ttf[at + 36 + k * 2] << 8) | ttf[at + 37 + k * 2]) * scale)));
        }
        return box.Count == 4 ? box : new List<PdfObject> { PdfObject.MakeNumber(0), PdfObject.MakeNumber(-200), PdfObject.MakeNumber(1000), PdfObject.MakeNumber(900) };
    }

    /// <summary>잘라 심은 글꼴 이름 앞의 여섯 글자 꼬리표(글리프 목록에서 정한다).</summary>
    private static string Tag(List<int> gids)
    {
        uint h = 2166136261;
        foreach (var g in gids) h = unchecked((h ^ (uint)g) * 16777619);
        var tag = new char[6];
        for (int i = 0; i < 6; i++) { tag[i] = (char)('A' + h % 26); h /= 26; }
        return new string(tag);
    }
}
