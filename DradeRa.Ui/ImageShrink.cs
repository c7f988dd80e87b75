using System.Globalization;

namespace DradeRa.Ui;

/// <summary>
/// 그림 용량 줄이기의 프리셋 — 화면의 「용량 줄이기」와 dradera img-shrink 가 같은 벌을 씁니다.
/// </summary>
public static class ImageShrink
{
    /// <summary>폰 사진의 흔한 가로(px) — 어림의 바탕입니다.</summary>
    private const int TypicalWidth = 4000;

    /// <summary>원본 사진을 이만한 품질로 봅니다 — 그림 일꾼의 기본 품질과 같습니다.</summary>
    private const int SourceQuality = 90;

    // 가장 흔한 것을 먼저 둡니다.
    private static readonly ShrinkPreset[] All =
    {
        new() { Id = "shrink.mail", Label = "메일·메신저로 보내기", Quality = 75, MaxWidth = 1600, Format = "jpg" },
        new() { Id = "shrink.keep", Label = "형식 그대로 줄이기", Quality = 80, MaxWidth = 1920, Format = "keep" },
    };

    public static ShrinkPreset? ById(string? id) =>
        Array.Find(All, p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>프리셋이 하는 일을 한 줄로 — "가로 1600px 까지 · JPG · 품질 75".</summary>
    public static string Summary(ShrinkPreset preset) =>
        (preset.MaxWidth > 0 ? "가로 " + preset.MaxWidth.ToString(CultureInfo.InvariantCulture) + "px 까지" : "크기 그대로")
        + " · " + (preset.Format == "keep" ? "형식 그대로" : preset.Format.ToUpperInvariant())
        + " · 품질 " + preset.Quality.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// 줄인 뒤의 어림 크기. 그림마다 크기를 열어 보지 않고 폰 사진(가로 4000px 안팎)을 바탕으로
    /// 넓이와 품질의 비율만큼 줄여 잡습니다. 모르면 0.
    /// </summary>
    public static long GuessBytes(long totalBytes, ShrinkPreset preset)
    {
        if (totalBytes <= 0) return 0;
        double side = preset.MaxWidth > 0 ? Math.Min(1.0, preset.MaxWidth / (double)TypicalWidth) : 1.0;
        double quality = Math.Min(1.0, preset.Quality / (double)SourceQuality);
        return (long)(totalBytes * side * side * quality);
    }
}
