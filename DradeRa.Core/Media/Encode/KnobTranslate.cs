namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 프리셋의 손잡이 값(x264 말)을 고른 인코더의 말로 옮긴다. 빠르기는 빠른 쪽에서 몇째인지의 비율대로 옮기고
/// (slow → NVENC p5), 그 인코더가 모르는 프로파일·레벨·튠은 「자동」으로 둔다. 옮긴 것은 Changes 에 적는다.
/// </summary>
public static class KnobTranslate
{
    public static KnobValues Translate(string encoder, string speed, string profile, string level, string tune) =>
        Translate(EncoderKnobs.For(encoder), speed, profile, level, tune);

    /// <summary>인코더의 손잡이 표를 이미 찾아 두었을 때(VideoArgs.Build).</summary>
    internal static KnobValues Translate(EncoderKnob knob, string speed, string profile, string level, string tune)
    {
        var changes = new List<string>();
        return new KnobValues
        {
            Speed = Move("빠르기", speed, knob.Speeds, changes, SpeedNear),
            Profile = Move("프로파일", profile, knob.Profiles, changes, null),
            Level = Move("레벨", level == "auto" ? string.Empty : level, knob.Levels, changes, null),
            Tune = Move("튠", tune, knob.Tunes, changes, null),
            Changes = changes,
        };
    }

    private static string Move(string what, string? value, IReadOnlyList<KnobChoice> choices, List<string> changes,
        Func<string, IReadOnlyList<KnobChoice>, string>? near)
    {
        string v = (value ?? string.Empty).Trim();
        if (v.Length == 0 || choices.Any(c => string.Equals(c.Value, v, StringComparison.OrdinalIgnoreCase))) return v;
        string moved = near?.Invoke(v, choices) ?? string.Empty;
        changes.Add(what + " " + v + " → " + (moved.Length > 0 ? moved : "자동"));
        return moved;
    }

    /// <summary>v 가 제 목록의 빠른 쪽에서 몇 할쯤인지 보고, 같은 자리의 것을 고른다.</summary>
    private static string SpeedNear(string v, IReadOnlyList<KnobChoice> choices)
    {
        if (choices.Count == 0) return string.Empty;
        foreach (string[] list in EncoderKnobs.AllSpeeds)
        {
            int at = Array.FindIndex(list, n => string.Equals(n, v, StringComparison.OrdinalIgnoreCase));
            if (at < 0) continue;
            double share = list.Length == 1 ? 0.5 : (double)at / (list.Length - 1);
            return choices[(int)Math.Round(share * (choices.Count - 1))].Value;
        }
        return string.Empty;
    }
}
