using System.Globalization;

namespace DradeRa.Ui;

// 그림 용량 줄이기의 프리셋 모음 — 앱의 「용량 줄이기」와 명령줄 img-shrink 가 함께 씁니다.
public static class ImageShrink
{
    public static IReadOnlyList<ShrinkPreset> All => _all;

    public static ShrinkPreset? ById(string? id)
    {
        if (id == null) return null;
        foreach (var p in _all)
            if (string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    // 줄인 뒤의 어림 바이트. 모르면 0.
    public static long GuessBytes(long totalBytes, ShrinkPreset preset) =>
        totalBytes <= 0 ? 0 : (long)(totalBytes * preset.GuessRatio);

    // "긴 변 1600px · JPG 품질 75" 처럼 한 줄로.
    public static string Summary(ShrinkPreset preset)
    {
        string size = preset.MaxWidth > 0 ? "긴 변 " + preset.MaxWidth.ToString(CultureInfo.InvariantCulture) + "px" : "크기 그대로";
        string format = preset.Format == "keep" ? "형식 그대로" : preset.Format.ToUpperInvariant();
        return size + " · " + format + " 품질 " + preset.Quality.ToString(CultureInfo.InvariantCulture);
    }

    // 순서가 화면 순서.
    private static readonly IReadOnlyList<ShrinkPreset> _all = new List<ShrinkPreset>
    {
        new("shrink.mail", "메일에 붙일 것", 1600, 75, "jpg", 0.15),
        new("shrink.web", "블로그 · 웹에 올릴 것", 1920, 82, "jpg", 0.25),
        new("shrink.keep", "크기는 그대로", 0, 80, "keep", 0.6),
    };
}
