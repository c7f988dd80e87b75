/*
 * Turns a dotted version text of one to four all-digit parts, with an optional leading v, into a
 * value ordered part by part as numbers, so 10.0.0 ranks above 2.9. Parse fills missing parts with
 * zero, and ToString prints three parts unless Revision is above zero.
 */
using System;

namespace DradeRa.Core.Update;

/// <summary>
/// 판 번호 비교는 숫자부터
/// JS 엔진은 "10.0.0"을 문자열로 비교해 2.9를 10보다 크다고 한다
/// </summary>
public readonly record struct AppVersion(int Major, int Minor, int Build, int Revision) : IComparable<AppVersion>
{
    public static AppVersion? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        string t = s.Trim();
        if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase)) t = t[1..];

        string[] parts = t.Split('.');
        if (parts.Length is < 1 or > 4) return null;

        // Parts not given stay zero, so "1.2" becomes 1.2.0.0.
        var nums = new int[4];
        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i];
            if (p.Length == 0) return null;
            // Signs, spaces and letters are refused here, and TryParse then refuses values too
            // large for int.
            foreach (char c in p) if (c < '0' || c > '9') return null;
            if (!int.TryParse(p, out int n) || n < 0) return null;
            nums[i] = n;
        }
        return new AppVersion(nums[0], nums[1], nums[2], nums[3]);
    }

    public int CompareTo(AppVersion other)
    {
        // Example: 1.10.0 against 1.9.5 is decided at Minor, because 10 is greater than 9.
        if (Major != other.Major) return Major.CompareTo(other.Major);
        if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
        if (Build != other.Build) return Build.CompareTo(other.Build);
        return Revision.CompareTo(other.Revision);
    }

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;

    /// <summary>알림표의 version 문자열 — 앞에 v를 붙이지 않는다</summary>
    public override string ToString()
    {
        return Revision > 0 ? $"{Major}.{Minor}.{Build}.{Revision}" : $"{Major}.{Minor}.{Build}";
    }
}
