using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DradeRa.Ui;

// 쪽 고르기 글 "1-3,7,10-" — 낱쪽, 구간, 끝이 열린 구간(그 쪽부터 끝까지). 쪽은 1부터.
public static class PageSpec
{
    public static PageSpecResult Parse(string spec, int total)
    {
        if (string.IsNullOrWhiteSpace(spec)) return Fail("고를 쪽을 적어 주세요 (보기: 1-3,7,10-)");
        if (total <= 0) return Fail("쪽 수를 알 수 없습니다 — PDF 를 열지 못했습니다");
        var pages = new SortedSet<int>();
        foreach (var raw in spec.Split(','))
        {
            string part = raw.Trim();
            if (part.Length == 0) continue;
            int dash = part.IndexOf('-');
            int first, last;
            if (dash < 0)
            {
                if (!TryPage(part, out first)) return Fail("쪽 번호를 읽지 못했습니다: " + part);
                last = first;
            }
            else
            {
                string a = part[..dash].Trim(), b = part[(dash + 1)..].Trim();
                last = total;
                if (!TryPage(a, out first) || (b.Length > 0 && !TryPage(b, out last)))
                    return Fail("쪽 구간을 읽지 못했습니다: " + part);
                if (last < first) return Fail("구간의 앞이 뒤보다 큽니다: " + part);
            }
            if (first > total || last > total)
                return Fail(Math.Max(first, last).ToString(CultureInfo.InvariantCulture) + "쪽은 없습니다 (전체 "
                    + total.ToString(CultureInfo.InvariantCulture) + "쪽)");
            for (int p = first; p <= last; p++) pages.Add(p);
        }
        if (pages.Count == 0) return Fail("고를 쪽을 적어 주세요 (보기: 1-3,7,10-)");
        return new PageSpecResult { Ok = true, Pages = pages.ToList() };
    }

    // 1..total 가운데 pages 에 없는 쪽.
    public static IReadOnlyList<int> Complement(IReadOnlyList<int> pages, int total)
    {
        var picked = new HashSet<int>(pages ?? Array.Empty<int>());
        return Enumerable.Range(1, Math.Max(0, total)).Where(p => !picked.Contains(p)).ToList();
    }

    // 고른 쪽을 다시 짧은 글로 — "1-3, 7, 10-12".
    public static string Describe(IReadOnlyList<int> pages)
    {
        if (pages == null || pages.Count == 0) return "없음";
        var sorted = pages.Distinct().OrderBy(p => p).ToList();
        var sb = new StringBuilder();
        for (int i = 0; i < sorted.Count; i++)
        {
            int start = sorted[i];
            while (i + 1 < sorted.Count && sorted[i + 1] == sorted[i] + 1) i++;
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(start.ToString(CultureInfo.InvariantCulture));
            if (sorted[i] != start) sb.Append('-').Append(sorted[i].ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private static bool TryPage(string text, out int page) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out page) && page >= 1;

    private static PageSpecResult Fail(string why) => new() { Ok = false, Error = why };
}
