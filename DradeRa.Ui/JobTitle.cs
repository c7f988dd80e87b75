using System.Globalization;

namespace DradeRa.Ui;

/// <summary>
/// '일의 제목' — `{퍼센트}% {하는 일} - {바탕 제목}` 꼴의 진행 제목을 짓는다.
/// </summary>
public static class JobTitle
{
    /// <summary>done/total의 퍼센트(0..100). total이 0 이하이면 -1.</summary>
    public static int Percent(int done, int total)
    {
        if (total <= 0) return -1;
        // Multiplying as long keeps done*100 from overflowing. The result truncates, so 1 of 3
        // gives 33.
        return (int)(Math.Clamp(done, 0, total) * 100L / total);
    }

    /// <summary>done/total의 비율(0..1). total이 0 이하이면 -1.</summary>
    public static double Fraction(int done, int total)
    {
        if (total <= 0) return -1;
        return Math.Clamp(done, 0, total) / (double)total;
    }

    /// <summary>
    /// 진행 제목을 짓는다. 하는 일 끝의 마침표·말줄임표는 뗀다. 퍼센트를 알 수 없으면 빼고,
    /// 덧붙일 것이 없으면 바탕 제목만 돌려준다.
    /// </summary>
    public static string For(string baseTitle, string what, int done, int total)
    {
        baseTitle ??= "";
        // Trimming again after removing the dots catches spaces left before them, so "저장 중 ..."
        // becomes "저장 중".
        what = (what ?? "").Trim().TrimEnd(['.', '…']).Trim();
        var pct = Percent(done, total);
        var pctText = pct >= 0 ? pct.ToString(CultureInfo.InvariantCulture) + "%" : "";
        var meta = new List<string>(3);
        if (pctText.Length > 0) meta.Add(pctText);
        if (what.Length > 0) meta.Add(what);
        var work = string.Join(" ", meta);
        if (work.Length == 0) return baseTitle;
        if (baseTitle.Length == 0) return work;
        // For example, 42% for "복사" on base "창" gives "42% 복사 - 창".
        return work + " - " + baseTitle;
    }
}
