namespace DradeRa.Core.Formats.Pdf;

/// <summary>워터마크 — 얹을 글, 심을 글꼴(없으면 영문·숫자만), 모양(DradeRa.Core.Marks.WatermarkPlan 의 Id).</summary>
public sealed class WatermarkOptions
{
    public string Text { get; set; } = string.Empty;
    public byte[]? FontBytes { get; set; }
    public string PresetId { get; set; } = "mark.diagonal";
}
