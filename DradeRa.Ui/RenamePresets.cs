/*
 * Holds the fixed list of rename presets shown in the menu, and for each preset id gives the input
 * fields it reads and the options of its "Choice" pick. DefaultFor picks the first preset from the
 * file extensions, and Build turns a preset id plus the user's RenameInputs into a RenameRecipe.
 * Build takes its fallback "Choice" patterns from ChoicesFor, so both must keep the same values.
 * An unknown id gives empty field and choice lists and a recipe left at its defaults.
 */
using System.Collections.Generic;
using System.Linq;

namespace DradeRa.Ui;

/// <summary>
/// The canned ways to rename, and the fields each way reads.
/// </summary>
public static class RenamePresets
{
    /// <summary>Every preset, in the order the menu shows them.</summary>
    public static IReadOnlyList<RenamePreset> All { get; } =
    [
        new RenamePreset { Id = "number",  Label = "번호 붙이기",   Icon = "ListOrdered",  Hint = "이름 뒤에 _001 처럼 번호를 붙입니다" },
        new RenamePreset { Id = "date",    Label = "찍은 날짜로",   Icon = "Calendar",     Hint = "사진·영상을 찍은 날짜로 이름을 짓습니다" },
        new RenamePreset { Id = "song",    Label = "노래 정보로",   Icon = "Music",        Hint = "MP3 에 적힌 가수·제목으로 이름을 짓습니다" },
        new RenamePreset { Id = "replace", Label = "찾아 바꾸기",   Icon = "Replace",      Hint = "이름 안의 글을 다른 글로 바꿉니다" },
        new RenamePreset { Id = "case",    Label = "대소문자",      Icon = "CaseSensitive", Hint = "영어 이름의 대문자·소문자를 맞춥니다" },
        new RenamePreset { Id = "brackets", Label = "괄호 지우기",   Icon = "Brackets",      Hint = "(2019) [HD] 처럼 괄호와 그 안의 글을 지웁니다" },
        new RenamePreset { Id = "swap",     Label = "앞뒤 맞바꾸기", Icon = "ArrowLeftRight", Hint = "「가수 - 제목」을 「제목 - 가수」로 바꿉니다" },
        new RenamePreset { Id = "trim",     Label = "자르기·붙이기", Icon = "Scissors",      Hint = "앞이나 뒤에서 글자를 지우거나 붙입니다" },
    ];

    /// <summary>
    /// Which fields a preset reads, named the way <see cref="RenameInputs"/> carries them.
    /// </summary>
    public static IReadOnlyList<string> FieldsFor(string presetId) => presetId switch
    {
        "number" => ["NewName", "StartNumber", "Digits"],
        "date" => ["Choice"],
        "song" => ["Choice"],
        "replace" => ["Find", "Replace", "UseRegex"],
        "case" => ["Choice", "ExtensionLower"],
        "brackets" => ["TidySpaces"],
        "swap" => ["Separator"],
        "trim" => ["RemoveFirst", "RemoveLast", "Prefix", "Suffix"],
        _ => System.Array.Empty<string>(),
    };

    /// <summary>The wordings a preset's "Choice" pick offers — empty when the preset takes none.</summary>
    public static IReadOnlyList<RenameChoice> ChoicesFor(string presetId) => presetId switch
    {
        "date" =>
        [
            new RenameChoice { Value = "yyyy-MM-dd_HHmmss", Label = "2024-05-06_070809" },
            new RenameChoice { Value = "yyyyMMdd_HHmmss", Label = "20240506_070809" },
            new RenameChoice { Value = "yyyy-MM-dd HH.mm.ss", Label = "2024-05-06 07.08.09" },
            new RenameChoice { Value = "yyyy-MM-dd", Label = "2024-05-06 (날짜만)" },
        ],
        "song" =>
        [
            new RenameChoice { Value = "{artist} - {title}", Label = "가수 - 제목" },
            new RenameChoice { Value = "{track} {artist} - {title}", Label = "번호 가수 - 제목" },
            new RenameChoice { Value = "{track} {title}", Label = "번호 제목" },
            new RenameChoice { Value = "{title}", Label = "제목만" },
        ],
        "case" =>
        [
            new RenameChoice { Value = "title", Label = "낱말 첫 글자만 크게" },
            new RenameChoice { Value = "lower", Label = "모두 소문자" },
            new RenameChoice { Value = "upper", Label = "모두 대문자" },
            new RenameChoice { Value = "sentence", Label = "문장 첫 글자만 크게" },
        ],
        _ => System.Array.Empty<RenameChoice>(),
    };

    /// <summary>
    /// The preset picked first: a list made only of pictures and movies picks the date, one made
    /// only of songs picks the song, anything else numbers.
    /// </summary>
    public static string DefaultFor(IReadOnlyList<string> paths)
    {
        // A null or empty list must return here, because with no paths the loop never clears
        // either flag and "date" would be picked.
        if (paths == null || paths.Count == 0)
        {
            return "number";
        }
        // Both flags start true and are ANDed once per path, so one file of another kind clears a
        // flag for good; for example [a.jpg, b.mp3] clears both and ends at "number".
        var photoVideoOnly = true;
        var audioOnly = true;
        foreach (var path in paths)
        {
            // A null path is read as empty, which gives an empty extension that matches neither
            // kind; lowercasing lets "IMG.JPG" count as a picture.
            var ext = System.IO.Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
            var isPhotoVideo = ext is ".jpg" or ".jpeg" or ".mp4" or ".mov" or ".m4v" or ".3gp";
            var isAudio = ext == ".mp3";
            photoVideoOnly &= isPhotoVideo;
            audioOnly &= isAudio;
        }
        // With at least one path, the two flags cannot both stay true, so checking the date first
        // takes nothing away from the song case.
        if (photoVideoOnly)
        {
            return "date";
        }
        if (audioOnly)
        {
            return "song";
        }
        return "number";
    }

    /// <summary>
    /// The rename recipe a preset builds from its inputs. Assigned members only: the others keep
    /// the recipe's defaults.
    /// </summary>
    public static DradeRa.Core.Io.RenameRecipe Build(string presetId, RenameInputs inputs)
    {
        var recipe = new DradeRa.Core.Io.RenameRecipe();
        switch (presetId)
        {
            case "number":
                recipe.Numbering = true;
                // A start number below 1 is raised to 1, so 0 or -5 both start at 1.
                recipe.StartNumber = inputs.StartNumber < 1 ? 1 : inputs.StartNumber;
                // The digit count is kept within 1 to 6, so 9 becomes 6 and 0 becomes 1.
                recipe.NumberDigits = System.Math.Clamp(inputs.Digits, 1, 6);
                recipe.NewName = inputs.NewName.Trim();
                break;
            case "date":
                var dateChoices = ChoicesFor("date");
                // A Choice that matches no offered value, including an empty one, falls back to
                // the first pattern, "yyyy-MM-dd_HHmmss". ChoicesFor("date") is never empty, so
                // index 0 always exists.
                recipe.DatePattern = dateChoices.FirstOrDefault(c => c.Value == inputs.Choice)?.Value ?? dateChoices[0].Value;
                // Files with no date are skipped unless the caller asked to keep them.
                recipe.SkipWhenNoDate = !inputs.KeepNoDate;
                // Files that share a date produce the same name, so this preset turns on collision
                // numbering.
                recipe.AutoNumberCollisions = true;
                break;
            case "song":
                var songChoices = ChoicesFor("song");
                // Same fallback as for the date: an unknown Choice gets "{artist} - {title}".
                recipe.TagPattern = songChoices.FirstOrDefault(c => c.Value == inputs.Choice)?.Value ?? songChoices[0].Value;
                recipe.AutoNumberCollisions = true;
                break;
            case "replace":
                recipe.Rules.Find = inputs.Find;
                recipe.Rules.Replace = inputs.Replace;
                recipe.Rules.UseRegex = inputs.UseRegex;
                break;
            case "case":
                var caseChoices = ChoicesFor("case");
                // An unknown Choice falls back to "title".
                recipe.Rules.CaseMode = caseChoices.FirstOrDefault(c => c.Value == inputs.Choice)?.Value ?? caseChoices[0].Value;
                // When ExtensionLower is false, ExtensionCase stays empty.
                recipe.Rules.ExtensionCase = inputs.ExtensionLower ? "lower" : string.Empty;
                break;
            case "brackets":
                // The pattern takes optional leading whitespace, one opening bracket of any of the
                // three kinds, text with no bracket in it, and one closing bracket, and the two
                // brackets need not be of the same kind. For example, "Song (2019) [HD]" has both
                // groups removed and leaves "Song". In "a (b (c))" only the innermost " (c)" can
                // match.
                recipe.Rules.Find = @"\s*[\(\[\{][^\(\)\[\]\{\}]*[\)\]\}]";
                recipe.Rules.UseRegex = true;
                // The replacement is empty, so each matched bracket group is deleted outright.
                recipe.Rules.Replace = string.Empty;
                recipe.Rules.TidySpaces = inputs.TidySpaces;
                break;
            case "swap":
                // A null or empty separator falls back to " - ".
                recipe.Rules.SwapSeparator = string.IsNullOrEmpty(inputs.Separator) ? " - " : inputs.Separator;
                break;
            case "trim":
                // Negative counts are raised to 0, so RemoveFirst -3 removes nothing.
                recipe.Rules.RemoveFirst = System.Math.Max(0, inputs.RemoveFirst);
                recipe.Rules.RemoveLast = System.Math.Max(0, inputs.RemoveLast);
                recipe.Rules.Prefix = inputs.Prefix;
                recipe.Rules.Suffix = inputs.Suffix;
                break;
        }
        // An id that matches no case returns a recipe with every member left at its default.
        return recipe;
    }
}
