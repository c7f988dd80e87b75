/*
 * Defines a fixed catalogue of video adjustments in four groups: rotate, speed, fps and fit. It
 * offers lookups by group and by id, plus a short summary label. Each preset sets only its own
 * group's field and leaves the others neutral (0, 1.0, 0, ""). A preset is therefore a single
 * choice within one group, and Summary names only the fields that differ from neutral.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DradeRa.Ui;

// 영상 손보기 모음 한 항목. 돌림·빠르기·장수·화면 모양을 하나로 묶음.
public sealed class TweakPreset
{
    public string Id { get; }
    public string Label { get; }
    public string Hint { get; }
    public string Group { get; }           // rotate / speed / fps / fit
    public string Icon { get; }            // 아이콘 이름
    public int Rotate { get; }             // 오른쪽으로 0/90/180/270
    public double Speed { get; }           // 배속(1 = 그대로)
    public int Fps { get; }                // 0 = 그대로, 24/30/60
    public string Fit { get; }             // "" / square / vertical / wide

    /// <summary>
    /// Stores the values exactly as given, with no checks on them.
    /// </summary>
    public TweakPreset(string id, string label, string hint, string group, string icon,
                       int rotate, double speed, int fps, string fit)
    {
        Id = id; Label = label; Hint = hint; Group = group; Icon = icon;
        Rotate = rotate; Speed = speed; Fps = fps; Fit = fit;
    }
}

public static class VideoTweak
{
    public static IReadOnlyList<TweakPreset> All => _all;

    /// <summary>
    /// The group match is exact and case-sensitive. Each call builds a new list, and an unknown
    /// group gives an empty list.
    /// </summary>
    public static IReadOnlyList<TweakPreset> InGroup(string group)
    {
        if (group == null) return Array.Empty<TweakPreset>();
        return _all.Where(p => p.Group == group).ToList();
    }

    public static TweakPreset ById(string id)
    {
        if (id == null) return null;
        // The id match ignores case and returns the first match, or null if none matches.
        return _all.FirstOrDefault(p => string.Equals(p.Id, id, System.StringComparison.OrdinalIgnoreCase));
    }

    // 지정하지 않은 빈칸은 뺀 한낱말 묶음 — 결과표·단추 이름표용.
    public static string Summary(TweakPreset p)
    {
        if (p == null) return "그대로";
        var parts = new List<string>();
        // For example, rotate.right gives "90도 돌리기".
        if (p.Rotate != 0) parts.Add($"{p.Rotate}도 돌리기");
        // Speed is compared exactly with 1. The "0.##" format turns 0.5 into "0.5배" and 2.0 into
        // "2배".
        if (p.Speed != 1) parts.Add(p.Speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "배");
        if (p.Fps != 0) parts.Add($"{p.Fps}fps");
        if (!string.IsNullOrEmpty(p.Fit))
            parts.Add(p.Fit switch { "square" => "정사각", "vertical" => "세로", "wide" => "가로", _ => p.Fit });
        // Each "none" preset has only neutral fields, so it summarises as "그대로", the same as null.
        return parts.Count == 0 ? "그대로" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Each group starts with its "none" entry. Rotation counts rightward only, so a left turn is
    /// stored as 270.
    /// </summary>
    private static readonly IReadOnlyList<TweakPreset> _all = new List<TweakPreset>
    {
        // 돌리기
        new("rotate.none", "그대로", "", "rotate", "Check", 0, 1.0, 0, ""),
        new("rotate.right", "오른쪽으로 90도", "세로로 찍힌 영상 바로 세우기", "rotate", "RotateCw", 90, 1.0, 0, ""),
        new("rotate.left", "왼쪽으로 90도", "", "rotate", "RotateCcw", 270, 1.0, 0, ""),
        new("rotate.half", "뒤집기 (180도)", "거꾸로 찍힌 것", "rotate", "FlipVertical", 180, 1.0, 0, ""),
        // 빠르기
        new("speed.none", "그대로", "", "speed", "Check", 0, 1.0, 0, ""),
        new("speed.half", "절반 느리게", "자세히 보여 줄 때", "speed", "Rewind", 0, 0.5, 0, ""),
        new("speed.double", "두 배 빠르게", "", "speed", "FastForward", 0, 2.0, 0, ""),
        new("speed.quad", "네 배 빠르게", "긴 영상을 훑을 때", "speed", "FastForward", 0, 4.0, 0, ""),
        // 장수
        new("fps.none", "그대로", "", "fps", "Check", 0, 1.0, 0, ""),
        new("fps.24", "영화처럼 (24)", "", "fps", "Film", 0, 1.0, 24, ""),
        new("fps.30", "보통 (30)", "", "fps", "Film", 0, 1.0, 30, ""),
        new("fps.60", "부드럽게 (60)", "게임·스포츠", "fps", "Film", 0, 1.0, 60, ""),
        // 화면 모양
        new("fit.none", "그대로", "", "fit", "Check", 0, 1.0, 0, ""),
        new("fit.square", "정사각으로", "인스타그램", "fit", "Square", 0, 1.0, 0, "square"),
        new("fit.vertical", "세로로 (9:16)", "쇼츠·릴스", "fit", "Smartphone", 0, 1.0, 0, "vertical"),
        new("fit.wide", "가로로 (16:9)", "유튜브", "fit", "Monitor", 0, 1.0, 0, "wide"),
    };
}
