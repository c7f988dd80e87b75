namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 워터마크·쪽 번호·도장 글에 쓰는 글꼴 — 받은 트루타입을 잘라 심고, 없으면 Helvetica(영문·숫자·기호만)를 쓴다.
/// 글 폭은 글꼴의 글리프 폭으로 잰다.
/// </summary>
internal sealed class MarkFont
{
    private readonly EmbeddedFont? _embedded;
    private readonly byte[] _ttf = Array.Empty<byte>();

    public PdfObject Font { get; }

    private MarkFont(EmbeddedFont? embedded, byte[] ttf, PdfObject font)
    {
        _embedded = embedded;
        _ttf = ttf;
        Font = font;
    }

    /// <summary>text 에 쓰인 글자를 다 그릴 수 있는 글꼴을 짓는다. 못 그리는 글자가 있으면 null 과 까닭.</summary>
    public static MarkFont? Make(byte[]? fontBytes, string text, string name, out string? error)
    {
        error = null;
        if (fontBytes != null && fontBytes.Length > 0)
        {
            var embedded = PdfFontEmbed.Build(fontBytes, text, name);
            if (!embedded.Ok) { error = embedded.Error; return null; }
            var missing = PdfOverlay.MissingGlyphs(text, embedded);
            if (missing.Length > 0) { error = "고른 글꼴에 없는 글자가 있습니다: " + missing; return null; }
            return new MarkFont(embedded, Fonts.TrueTypeCollection.Unwrap(fontBytes), embedded.Font!);
        }
        if (text.Any(c => c < 0x20 || c > 0x7E))
        {
            error = "한글을 넣으시려면 글꼴이 필요합니다 (글꼴 없이는 영문·숫자·기호뿐입니다)";
            return null;
        }
        return new MarkFont(null, Array.Empty<byte>(), PdfOverlay.FontObject(null));
    }

    /// <summary>Tj 로 그릴 글자 조각 — 심은 글꼴이면 글리프 번호 16진, 아니면 괄호 글.</summary>
    public string Show(string text) => _embedded != null
        ? PdfFontEmbed.HexOf(text, _embedded.GlyphOf)
        : "(" + PdfOverlay.Escape(text) + ")";

    /// <summary>size 크기로 그린 글의 폭(pt).</summary>
    public double Width(string text, double size)
    {
        double units = 0;
        if (_embedded != null)
        {
            for (int i = 0; i < text.Length; i++)
            {
                int cp = char.ConvertToUtf32(text, i);
                if (char.IsHighSurrogate(text[i])) i++;
                if (_embedded.GlyphOf.TryGetValue(cp, out var g)) units += Fonts.TrueTypeFont.AdvanceOf(_ttf, g) * 1000.0 / _embedded.UnitsPerEm;
            }
        }
        else
        {
            // Helvetica 폭의 어림 — 빈칸·좁은 글자·대문자·그 밖.
            foreach (var c in text)
                units += c == ' ' ? 278 : "iljI.,:;'!|".IndexOf(c) >= 0 ? 240 : char.IsUpper(c) ? 667 : 556;
        }
        return units * size / 1000.0;
    }
}
