using System.Globalization;

namespace DradeRa.Core.Media.Encode;

/// <summary>화면에 보여 줄 길이 글.</summary>
public static class MediaPreview
{
    /// <summary>「2:05」·「1:02:05」 꼴. 모르는 길이(0 이하)는 빈 글.</summary>
    public static string Duration(double seconds)
    {
        if (double.IsNaN(seconds) || seconds <= 0) return string.Empty;
        long s = (long)Math.Floor(seconds);
        return s >= 3600
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", s / 60, s % 60);
    }
}
