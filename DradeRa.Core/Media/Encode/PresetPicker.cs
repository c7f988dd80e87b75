namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 적은 이름으로 프리셋을 고른다 — 같은 이름, 내 프리셋(★ 를 떼고 적은 것), 이름의 한 토막이 하나에만 맞는 것 차례로.
/// </summary>
public static class PresetPicker
{
    public static PresetPick Pick(string wanted, List<string> names)
    {
        string w = (wanted ?? string.Empty).Trim();
        string? hit = names.FirstOrDefault(n => string.Equals(n, w, StringComparison.OrdinalIgnoreCase))
            ?? names.FirstOrDefault(n => n.StartsWith(EncodePresets.UserMark, StringComparison.Ordinal)
                && string.Equals(n[EncodePresets.UserMark.Length..], w, StringComparison.OrdinalIgnoreCase));
        if (hit is not null) return new PresetPick { Name = hit };
        if (w.Length == 0) return new PresetPick { Error = "프리셋 이름을 적어 주세요" };

        List<string> near = names.Where(n => n.Contains(w, StringComparison.OrdinalIgnoreCase)).ToList();
        if (near.Count == 1) return new PresetPick { Name = near[0] };
        return new PresetPick
        {
            Error = near.Count == 0
                ? "그런 프리셋이 없습니다: " + w
                : "「" + w + "」에 맞는 프리셋이 여럿입니다: " + string.Join(" · ", near),
        };
    }
}
