using System;
using System.Collections.Generic;
using System.Globalization;

namespace DradeRa.Ui;

/// <summary>
/// Video work mode: one setting set for every listed file / one setup per file / join every listed file into one video.
/// The dedicated "Join video" action is replaced by MediaWorkMode.Join mode here.
/// </summary>
public static class MediaModes
{
    /// <summary>The short label — badge line and ranking.</summary>
    public static string Label(MediaWorkMode m)
    {
        switch (m)
        {
            case MediaWorkMode.Same: return "기본 모드";
            case MediaWorkMode.PerFile: return "개별 모드";
            case MediaWorkMode.Join: return "합치기 모드";
            // Any value outside the three defined modes throws.
            default: throw new ArgumentOutOfRangeException("m");
        }
    }

    /// <summary>A short reminder of what the mode does — drawn where the manager can always glance at it.</summary>
    public static string Hint(MediaWorkMode m)
    {
        switch (m)
        {
            case MediaWorkMode.Same: return "목록의 모든 파일에 같은 설정을 먹입니다.";
            case MediaWorkMode.PerFile: return "파일마다 다른 설정을 줍니다 — 목록에서 고르고 「빠른 설정」이나 오른쪽 단추를 누르세요.";
            case MediaWorkMode.Join: return "목록 차례대로 하나로 잇습니다 — 「위로 · 아래로」로 차례를 바꿉니다.";
            default: throw new ArgumentOutOfRangeException("m");
        }
    }

    /// <summary>Onto the confirmation button, with the count when there is one — enough for the manager to see what his files get.</summary>
    public static string StartLabel(MediaWorkMode m, int count)
    {
        string label = m == MediaWorkMode.Join ? "합치기 시작" : "인코딩 시작";
        // A count of zero or below shows the bare label.
        if (count <= 0) return label;
        // N0 with invariant culture groups thousands with commas, so 1234 files gives "인코딩 시작
        // (1,234개)".
        return label + " (" + count.ToString("N0", CultureInfo.InvariantCulture) + "개)";
    }

    /// <summary>The settings button's label — it works the selected files in per-file mode, the whole list in the other two.</summary>
    public static string DetailLabel(MediaWorkMode m)
    {
        return m == MediaWorkMode.PerFile ? "고른 파일 빠른 설정" : "빠른 설정";
    }

    /// <summary>The key a mode is ranked under.</summary>
    public static string RankKey(MediaWorkMode m)
    {
        switch (m)
        {
            case MediaWorkMode.Same: return "media.same";
            case MediaWorkMode.PerFile: return "media.perfile";
            case MediaWorkMode.Join: return "media.join";
            default: throw new ArgumentOutOfRangeException("m");
        }
    }

    /// <summary>The mode's stored key, independent of the text shown to users.</summary>
    public static string Key(MediaWorkMode m)
    {
        switch (m)
        {
            // "same" is not matched in Parse, but it still reads back as Same through the default
            // branch.
            case MediaWorkMode.Same: return "same";
            case MediaWorkMode.PerFile: return "perfile";
            case MediaWorkMode.Join: return "join";
            default: throw new ArgumentOutOfRangeException("m");
        }
    }

    /// <summary>Parse a stored key; anything unknown reads as Same mode.</summary>
    public static MediaWorkMode Parse(string text)
    {
        // Null reads as empty, and case and surrounding spaces are ignored, so " Join " parses as
        // Join. Every case here must match a string returned by Key for stored modes to read back.
        switch ((text ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "perfile": return MediaWorkMode.PerFile;
            case "join": return MediaWorkMode.Join;
            default: return MediaWorkMode.Same;
        }
    }

    /// <summary>
    /// The actions available in a work mode, in their given order and without duplicates.
    /// The reorder controls are kept only in Join mode, where list order is the join order.
    /// </summary>
    public static IReadOnlyList<string> FilterActions(MediaWorkMode m, IReadOnlyList<string> ids)
    {
        // A null list yields an empty list rather than throwing.
        if (ids == null) return Array.Empty<string>();
        List<string> result = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string id in ids)
        {
            // "Join video" is replaced by Join mode, in any mode.
            if (id == "video.join") continue;
            // Only Join mode has an order to change.
            if (m != MediaWorkMode.Join && (id == "media.up" || id == "media.down")) continue;
            // Set.Add returns false on a repeat, so only the first occurrence keeps its place.
            // Comparison is ordinal, so ids differing only in case both stay.
            if (seen.Add(id)) result.Add(id);
        }
        return result;
    }
}
