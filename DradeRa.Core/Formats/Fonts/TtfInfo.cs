/*
 * Holds the result of reading a TrueType font's header: a success flag with error text, the family
 * name, metrics, glyph count and embedding values.
 */
namespace DradeRa.Core.Formats.Fonts;

// 트루타입 서체(TTF) 머리말을 읽은 결과입니다
public sealed class TtfInfo
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public string Family { get; set; } = "";
    public int UnitsPerEm { get; set; }
    public int GlyphCount { get; set; }
    public int FsType { get; set; }
    public bool CanEmbed { get; set; }
    public int Ascender { get; set; }
    public int Descender { get; set; }
}
