namespace DradeRa.Core.Media.Encode;

/// <summary>프리셋 이름 고르기의 결과 — 고른 이름, 못 골랐으면 그 까닭.</summary>
public sealed class PresetPick
{
    public string Name { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
