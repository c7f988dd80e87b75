using System.Globalization;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 구간의 시각 글 — 「90」·「1:30」·「1:02:03.5」 꼴을 초로 읽고, 초를 같은 꼴로 적습니다.
/// 구간 자르기 창과 자른 결과의 알림이 함께 씁니다.
/// </summary>
public static class TimeSpanText
{
    /// <summary>시각 글을 초로 읽습니다. 못 읽으면 거짓과 까닭(초는 0).</summary>
    public static bool TryParse(string text, out double seconds, out string error)
    {
        seconds = 0;
        error = string.Empty;
        string t = (text ?? string.Empty).Trim();
        if (t.Length == 0) { error = "시각을 적어 주세요"; return false; }
        string[] parts = t.Split(':');
        if (parts.Length > 3) { error = "「시:분:초」보다 길게 적을 수 없습니다: " + t; return false; }

        double total = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            bool last = i == parts.Length - 1;
            // 초(마지막 칸)만 소수를 받습니다.
            var style = last ? NumberStyles.AllowDecimalPoint : NumberStyles.None;
            if (parts[i].Length == 0 || !double.TryParse(parts[i], style, CultureInfo.InvariantCulture, out double v))
            {
                error = "숫자로 읽지 못했습니다: " + t + " (보기: 90 · 1:30 · 1:02:03.5)";
                return false;
            }
            if (i > 0 && v >= 60) { error = "분과 초는 60 보다 작아야 합니다: " + t; return false; }
            total = total * 60 + v;
        }
        seconds = total;
        return true;
    }

    /// <summary>초를 「분:초」(한 시간이 넘으면 「시:분:초」)로 적습니다. 소수는 있을 때만 셋째 자리까지.</summary>
    public static string Format(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        long ms = (long)Math.Round(seconds * 1000);
        long whole = ms / 1000;
        string tail = ms % 1000 == 0 ? string.Empty
            : "." + (ms % 1000).ToString("000", CultureInfo.InvariantCulture).TrimEnd('0');
        string sec = (whole % 60).ToString("00", CultureInfo.InvariantCulture) + tail;
        return whole >= 3600
            ? (whole / 3600).ToString(CultureInfo.InvariantCulture) + ":" + (whole / 60 % 60).ToString("00", CultureInfo.InvariantCulture) + ":" + sec
            : (whole / 60).ToString(CultureInfo.InvariantCulture) + ":" + sec;
    }

    /// <summary>구간이 말이 되는지 — 되면 null, 아니면 까닭. 끝(0 이면 영상 끝까지)은 시작보다 뒤여야 합니다.</summary>
    public static string? CheckRange(double from, double to)
    {
        if (from < 0 || to < 0) return "시각은 0 보다 작을 수 없습니다";
        if (to > 0 && to <= from) return "「어디까지」가 「어디부터」보다 뒤여야 합니다 (" + Format(from) + " ~ " + Format(to) + ")";
        return null;
    }
}
