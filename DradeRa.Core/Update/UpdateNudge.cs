using System;
using System.Globalization;

namespace DradeRa.Core.Update;

/// <summary>
/// 럭스집에 새 판이 나왔는지 곁에서 한 번씩 살펴볼 때 쓰는 자리
/// 알림의 문장 짓기, 언제 살펴볼지 셈하기를 맡는다
/// </summary>
public static class UpdateNudge
{
    /// <param name="lastCheckedIso">마지막으로 살펴본 때(비어 있으면 한 번도 살펴보지 않았다)</param>
    /// <param name="nowUtc">지금(협정 세계시)</param>
    /// <param name="enabled">자동으로 살펴보기를 켜 두었는가</param>
    /// <remarks>살펴본 때가 없거나, 읽을 수 없거나, 미래이거나, 20시간이 지났으면(hours&gt;=20) 살펴본다</remarks>
    public static bool ShouldCheck(string? lastCheckedIso, DateTime nowUtc, bool enabled)
    {
        if (!enabled) return false;
        if (string.IsNullOrEmpty(lastCheckedIso)) return true;

        // RoundtripKind reads back the "o" format written by Stamp.
        if (!DateTime.TryParse(lastCheckedIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime checkedUtc))
            return true;

        // A stamp in the future, for example after the clock was turned back, triggers a check
        // rather than blocking checks until that time.
        if (checkedUtc > nowUtc) return true;
        // Example: checked at 08:00, now 04:00 the next day is 20 hours, so a check runs.
        return (nowUtc - checkedUtc).TotalHours >= 20;
    }

    /// <returns>기록해 둘 글자(문화권 없는 형식, 주고받기(roundtrip))</returns>
    public static string Stamp(DateTime nowUtc)
    {
        return nowUtc.ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 새 판 알림 한 줄
    /// 넘기셨거나 새 판이 없으면 null(조용히 넘긴다)
    /// </summary>
    /// <param name="nowVersion">지금 이것의 판</param>
    /// <param name="newVersion">알림표의 새 판</param>
    /// <param name="skipVersion">넘긴 판(비어 있으면 그대로 보여 준다)</param>
    public static string? Line(string nowVersion, string? newVersion, string? skipVersion)
    {
        if (string.IsNullOrEmpty(newVersion)) return null;

        string now = nowVersion.Trim();
        string nxt = newVersion.Trim();
        string skip = skipVersion?.Trim() ?? "";

        // An older or equal version is dropped before the skip test.
        if (!IsNewer(nxt, now)) return null;
        if (nxt == skip) return null;
        return $"새 판이 나왔습니다: {nxt} (지금 {now}) — dradera update 로 보십시오";
    }

    /// <summary>a가 b보다 높으면 true, 점으로 나눠 숫자 기준으로 견준다(모자라는 칸은 0)</summary>
    public static bool IsNewer(string a, string b)
    {
        int[] va = ParseVersion(a);
        int[] vb = ParseVersion(b);
        int count = Math.Max(va.Length, vb.Length);
        for (int i = 0; i < count; i++)
        {
            int x = i < va.Length ? va[i] : 0;
            int y = i < vb.Length ? vb[i] : 0;
            // Parts are compared as numbers, so "1.10" is newer than "1.9". "1.2" and "1.2.0" are
            // equal.
            if (x > y) return true;
            if (x < y) return false;
        }
        return false;
    }

    private static int[] ParseVersion(string? version)
    {
        if (string.IsNullOrEmpty(version)) return new[] { 0 };
        string[] parts = version.Split('.');
        var result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // A part that does not parse, such as "v1", counts as 0.
            result[i] = int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
        }
        return result;
    }
}
