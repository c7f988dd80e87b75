/*
 * Supplies the volume-size presets for splitting archives, and converts between sizes and text.
 * TryParseSize reads a typed size with an optional binary unit into bytes. Describe turns a byte
 * count back into a one-decimal B/KB/MB/GB phrase. Presets carry a byte size, where 0 means no
 * splitting and -1 means the user types a size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DradeRa.Ui;

// 조각 나누기 칸에 쓸 모음과 크기 낱말.
public static class VolumeChoice
{
    public static IReadOnlyList<VolumePreset> All => _all;

    /// <summary>
    /// Linear search that ignores case; it returns null for a null or unknown id.
    /// </summary>
    public static VolumePreset ById(string id)
    {
        if (id == null) return null;
        foreach (var v in _all)
            if (string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }

    // "28MB" 같이 직접 쓴 수를 바이트로. 수를 못 읽거나 음수면 false.
    public static bool TryParseSize(string text, out long bytes)
    {
        bytes = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Accepts a plain or decimal number, optional spaces, and an optional unit letter in any
        // case, with nothing else around it; "28 MB", "1.5g" and "4096" all match.
        var m = Regex.Match(text.Trim(), @"^(\d+(?:\.\d+)?)\s*(b|kb|k|mb|m|gb|g)?$", RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return false;
        if (n < 0) return false;
        long mul = 1;
        switch (m.Groups[2].Value.ToLowerInvariant())
        {
            case "b": case "": mul = 1; break;
            case "kb": case "k": mul = 1024; break;
            case "mb": case "m": mul = 1024 * 1024; break;
            // The 1024L literal keeps the product in long arithmetic.
            case "gb": case "g": mul = 1024L * 1024 * 1024; break;
            default: return false;
        }
        // Any fraction of a byte is dropped. For example, "1.5k" gives 1536, while "0.5k" gives
        // 512 and is rejected below, as is "1000".
        var b = (long)(n * mul);
        if (b < 1024) return false;          // 1KiB 보다 작게 나누면 쓸모가 없음
        bytes = b;
        return true;
    }

    // 바이트 수를 읽기 좋은 크기 낱말로.
    public static string Describe(long bytes)
    {
        if (bytes <= 0) return "나누지 않음";
        if (bytes < 1024) return $"{bytes} B";
        // The largest unit that reaches 1 is used. For example, 734003200 B is 700.0 MB and 1536 B
        // is 1.5 KB.
        double kb = bytes / 1024.0, mb = bytes / 1048576.0, gb = bytes / 1073741824.0;
        if (gb >= 1) return Math.Round(gb, 1, MidpointRounding.AwayFromZero).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        if (mb >= 1) return Math.Round(mb, 1, MidpointRounding.AwayFromZero).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        return Math.Round(kb, 1, MidpointRounding.AwayFromZero).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
    }

    // 순서가 화면 순서. 바이트 수는 1 MB = 1048576 B 로 셈.
    private static readonly IReadOnlyList<VolumePreset> _all = new List<VolumePreset>
    {
        new("none", "나누지 않음", "한 덩어리로 만듭니다", 0, "Archive"),
        new("mail", "메일에 붙일 것", "20 MB — 메일 대부분 · 티스토리 · 공직자통합메일", 20L<<20, "Mail"),
        new("gmail", "지메일 · 다음 메일", "25 MB", 25L<<20, "Mail"),
        new("blog", "블로그에 올릴 것", "10 MB — 네이버 · 다음 블로그", 10L<<20, "Send"),
        new("cafe", "네이버 카페", "50 MB", 50L<<20, "Send"),
        new("chat", "메신저로 보낼 것", "100 MB", 100L<<20, "Send"),
        new("kakao", "카카오톡", "300 MB", 300L<<20, "Send"),
        new("navermail", "네이버 메일 대용량", "1.95 GB", 2093796557L, "Mail"),
        new("daummail", "다음 메일 대용량", "3.9 GB — 4 GB 까지 받습니다", 4187593113L, "Mail"),
        new("cd", "CD 한 장", "700 MB", 734003200L, "Disc"),
        new("dvd", "DVD 한 장", "4.4 GB", 4700372992L, "Disc"),
        new("usb", "USB 메모리 (FAT32)", "3.9 GB — FAT32 는 4 GB 를 못 넘습니다", 4187593113L, "Usb"),
        new("custom", "직접 넣기", "", -1, "Pencil"),
    };
}

public sealed class VolumePreset
{
    public string Id { get; }
    public string Label { get; }
    public string Hint { get; }
    /// <summary>
    /// Describe returns its no-split text for both sentinel values, since both are not positive.
    /// </summary>
    public long Bytes { get; }           // 0 = 나누지 않음, -1 = 직접 넣기
    public string Icon { get; }          // 아이콘 이름
    public VolumePreset(string id, string label, string hint, long bytes, string icon) { Id = id; Label = label; Hint = hint; Bytes = bytes; Icon = icon; }
}
