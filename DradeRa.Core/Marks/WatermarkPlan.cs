/*
 * Holds a fixed list of watermark presets and turns a chosen preset plus page and text sizes into
 * a font size and one or more placement points. A caller looks up a preset, gets a font size from
 * the page width, measures the text, then passes that width and size to SpotsFor. SpotsFor picks a
 * layout from the preset's Position string, with y rising from the page bottom.
 */
namespace DradeRa.Core.Marks;

public sealed class MarkPreset
{
    public string Id { get; }
    public string Label { get; }
    public string Hint { get; }
    public string Icon { get; }
    public string Position { get; }
    public double Angle { get; }
    public double Opacity { get; }
    public double SizeRatio { get; }

    public MarkPreset(string id, string label, string hint, string icon, string position, double angle, double opacity, double sizeRatio)
    {
        Id = id; Label = label; Hint = hint; Icon = icon; Position = position;
        Angle = angle; Opacity = opacity; SizeRatio = sizeRatio;
    }
}

public sealed class MarkSpot
{
    public double X { get; }
    public double Y { get; }
    public MarkSpot(double x, double y) { X = x; Y = y; }
}

public static class WatermarkPlan
{
    // 표준 다섯 가지 — 가장 흔한 것을 먼저 둔다.
    private static readonly IReadOnlyList<MarkPreset> _all = new List<MarkPreset>
    {
        new MarkPreset("mark.diagonal", "가운데 비스듬히", "가장 흔한 모양", "Layers", "center", 45, 0.25, 0.12),
        new MarkPreset("mark.center", "가운데 똑바로", "", "Square", "center", 0, 0.25, 0.12),
        new MarkPreset("mark.tile", "바둑판으로 깔기", "지우기 어렵습니다", "Package", "tile", 30, 0.15, 0.06),
        new MarkPreset("mark.corner", "오른쪽 아래 구석", "눈에 덜 거슬립니다", "Pencil", "bottom-right", 0, 0.40, 0.04),
        new MarkPreset("mark.top", "왼쪽 위 구석", "", "Pencil", "top-left", 0, 0.40, 0.04),
    };

    public static IReadOnlyList<MarkPreset> All => _all;

    /// <summary>
    /// Matching ignores case; a null id or an unmatched id gives null.
    /// </summary>
    public static MarkPreset? ById(string? id)
    {
        if (id == null) return null;
        return _all.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public static double FontSizeFor(MarkPreset? p, double pageWidth)
    {
        // With no preset or a non-positive width the size falls back to 12; otherwise, for a
        // 595-wide page, 0.12 gives 71.4 and 0.04 gives 23.8, kept within 6 to 200.
        if (p == null || pageWidth <= 0) return 12;
        return Math.Clamp(pageWidth * p.SizeRatio, 6, 200);
    }

    public static IReadOnlyList<MarkSpot> SpotsFor(MarkPreset? p, double pageWidth, double pageHeight, double textWidth, double fontSize)
    {
        // An empty list, not null, means nothing to draw; an unknown Position ends the same way
        // below.
        if (p == null || pageWidth <= 0 || pageHeight <= 0) return Array.Empty<MarkSpot>();
        switch (p.Position)
        {
            case "center": return new[] { new MarkSpot((pageWidth - textWidth) / 2, (pageHeight - fontSize) / 2) };
            // A y of 24 sits near the bottom edge, with a 24-unit margin.
            case "bottom-right": return new[] { new MarkSpot(pageWidth - textWidth - 24, 24) };
            case "top-left": return new[] { new MarkSpot(24, pageHeight - fontSize - 24) };
            case "tile": return TileSpots(pageWidth, pageHeight, textWidth, fontSize);
            default: return Array.Empty<MarkSpot>();
        }
    }

    private static IReadOnlyList<MarkSpot> TileSpots(double pageWidth, double pageHeight, double textWidth, double fontSize)
    {
        var stepX = textWidth + 60;
        var stepY = fontSize + 60;
        // This guards the loops below, which would never advance with a zero or negative step.
        if (stepX <= 0 || stepY <= 0) return Array.Empty<MarkSpot>();
        var spots = new List<MarkSpot>();
        // At most 500 spots are made. For a 595 by 842 page, text 200 wide and font 36, the steps
        // are 260 and 96, giving 3 columns by 9 rows, or 27 spots.
        for (var y = 0.0; y < pageHeight && spots.Count < 500; y += stepY)
            for (var x = 0.0; x < pageWidth && spots.Count < 500; x += stepX)
                spots.Add(new MarkSpot(x, y));
        return spots;
    }
}
