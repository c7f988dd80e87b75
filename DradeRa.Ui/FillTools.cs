/*
 * Maps each FillTool value to a stored key, a Korean label, a hint shown when the tool is picked,
 * a starting size and behaviour flags. It also formats a day as the text the Date tool inserts.
 * Every switch sends values it does not name to the Select case, so Select is the fallback
 * throughout.
 */
using System;
using System.Globalization;

namespace DradeRa.Ui;

public static class FillTools
{
    /// <summary>
    /// Key and Parse are inverses for the eight named tools, so a tool written out with Key reads
    /// back unchanged. Any other value is written as "select".
    /// </summary>
    public static string Key(FillTool tool) => tool switch
    {
        FillTool.Text => "text",
        FillTool.Date => "date",
        FillTool.Check => "check",
        FillTool.Cross => "cross",
        FillTool.Dot => "dot",
        FillTool.Rect => "rect",
        FillTool.Line => "line",
        FillTool.Image => "image",
        _ => "select",
    };

    /// <summary>
    /// Null becomes empty, and the key is trimmed and lower-cased first, so " Rect " and "RECT"
    /// both give Rect. An empty or unknown key gives Select.
    /// </summary>
    public static FillTool Parse(string? key) => (key ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "text" => FillTool.Text,
        "date" => FillTool.Date,
        "check" => FillTool.Check,
        "cross" => FillTool.Cross,
        "dot" => FillTool.Dot,
        "rect" => FillTool.Rect,
        "line" => FillTool.Line,
        "image" => FillTool.Image,
        _ => FillTool.Select,
    };

    /// <summary>
    /// Labels follow the same fallback: any tool not named here shows the Select label.
    /// </summary>
    public static string Label(FillTool tool) => tool switch
    {
        FillTool.Text => "글",
        FillTool.Date => "날짜",
        FillTool.Check => "체크",
        FillTool.Cross => "가위표",
        FillTool.Dot => "점",
        FillTool.Rect => "네모",
        FillTool.Line => "줄",
        FillTool.Image => "도장 · 서명 그림",
        _ => "고르기",
    };

    /// <summary>도구를 골랐을 때 보여 줄 안내 글.</summary>
    public static string Hint(FillTool tool) => tool switch
    {
        FillTool.Text => "글을 넣을 자리를 누르세요",
        FillTool.Date => "오늘 날짜를 넣을 자리를 누르세요",
        FillTool.Check => "체크할 자리를 누르세요 (여러 번 누를 수 있습니다)",
        FillTool.Cross => "가위표 할 자리를 누르세요 (여러 번 누를 수 있습니다)",
        FillTool.Dot => "점 찍을 자리를 누르세요 (여러 번 누를 수 있습니다)",
        FillTool.Rect => "네모를 그릴 자리에서 끌거나 누르세요",
        FillTool.Line => "줄을 그을 자리에서 끌거나 누르세요",
        FillTool.Image => "도장 · 서명 그림을 놓을 자리를 누르세요",
        _ => "얹은 것을 눌러 고르고 끌어서 옮깁니다. 글은 두 번 눌러 고칩니다",
    };

    /// <summary>새로 놓을 것의 첫 너비. 고르기·글·날짜는 0.</summary>
    public static double DefaultWidth(FillTool tool) => tool switch
    {
        FillTool.Check or FillTool.Cross => 16,
        FillTool.Dot => 12,
        FillTool.Rect or FillTool.Line or FillTool.Image => 120,
        _ => 0,
    };

    /// <summary>
    /// Only Check, Cross, Dot and Rect get a starting height. Line and Image return 0 here even
    /// though DefaultWidth gives them 120.
    /// </summary>
    public static double DefaultHeight(FillTool tool) => tool switch
    {
        FillTool.Check or FillTool.Cross => 16,
        FillTool.Dot => 12,
        FillTool.Rect => 36,
        _ => 0,
    };

    /// <summary>크기를 바꿀 때 가로세로 비율을 지키는가.</summary>
    public static bool KeepsRatio(FillTool tool) =>
        tool == FillTool.Check || tool == FillTool.Cross || tool == FillTool.Dot || tool == FillTool.Image;

    /// <summary>놓고 나서도 그 도구로 머무는가 — 표시들은 여러 번 눌러 얹는다.</summary>
    public static bool StaysActive(FillTool tool) =>
        tool == FillTool.Check || tool == FillTool.Cross || tool == FillTool.Dot;

    /// <summary>"연. 월. 일." 모양의 날짜 글.</summary>
    public static string DateText(DateTime day) =>
        day.Year.ToString(CultureInfo.InvariantCulture) + ". " +
        day.Month.ToString(CultureInfo.InvariantCulture) + ". " +
        day.Day.ToString(CultureInfo.InvariantCulture) + ".";
}
