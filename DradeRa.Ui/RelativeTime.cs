/*
 * Formats how long ago a time was, in Korean. It moves from minutes and hours to calendar days,
 * then to a dated form as the gap grows.
 */
using System;
using System.Globalization;

namespace DradeRa.Ui;

public static class RelativeTime
{
    public static string Format(DateTime when, DateTime now)
    {
        var elapsed = now - when;
        if (elapsed < TimeSpan.FromMinutes(1)) return "방금";
        if (elapsed < TimeSpan.FromMinutes(60)) return ((int)Math.Floor(elapsed.TotalMinutes)).ToString(CultureInfo.InvariantCulture) + "분 전";
        // Hours show only while both times fall on the same calendar day. From 23:30 yesterday to
        // 00:40 now is 70 minutes, yet it gives the yesterday word.
        if (when.Date == now.Date) return ((int)Math.Floor(elapsed.TotalHours)).ToString(CultureInfo.InvariantCulture) + "시간 전";
        if (when.Date == now.Date.AddDays(-1)) return "어제";
        var days = (now.Date - when.Date).Days;
        if (days < 7) return days.ToString(CultureInfo.InvariantCulture) + "일 전";
        return when.Year == now.Year
            ? when.Month.ToString(CultureInfo.InvariantCulture) + "월 " + when.Day.ToString(CultureInfo.InvariantCulture) + "일"
            : when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
