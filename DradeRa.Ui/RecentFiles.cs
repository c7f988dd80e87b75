namespace DradeRa.Ui;

/// <summary>최근 목록 추리기 — 빈 줄, 같은 자리의 겹침(대소문자·끝의 나눔표만 다른 것), 지금은 없는 것을 뺍니다.</summary>
public static class RecentFiles
{
    /// <summary>받은 차례(새것이 앞)를 지킨 채 보일 만한 것만 남깁니다.</summary>
    public static List<string> Prune(List<string> candidates, Func<string, bool> exists)
    {
        var kept = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in candidates)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            if (!seen.Add(path.TrimEnd('\\', '/'))) continue;
            if (exists(path)) kept.Add(path);
        }
        return kept;
    }
}
