using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DradeRa.Core.Io;

/// <summary>
/// 이름 바꾸기 계획을 세운다 — 파일마다 새 이름을 짓고, 지을 수 없거나 겹치면 까닭(Problem)을 단다.
/// 파일은 건드리지 않는다. 옛 이름(From)·새 이름(To)은 전체 경로이고(상대 경로는 지금 폴더에서 편다), 바뀌지 않는 파일은 To 가 From 과 같다.
/// </summary>
public static class RenamePlanner
{
    private const string Clash = "이 계획 안에서 이름이 겹칩니다";

    private static readonly char[] InvalidChars = BulkRename.InvalidChars;

    private static readonly (string Key, string Label)[] TagFields =
    {
        ("{artist}", "가수"), ("{title}", "제목"), ("{album}", "앨범"), ("{track}", "번호"), ("{year}", "해"),
    };

    public static RenamePlan Plan(IReadOnlyList<string> paths, RenameRecipe recipe, RenameSources sources)
    {
        var plan = new RenamePlan();
        var exists = sources.Exists ?? File.Exists;
        var claimed = new Dictionary<string, List<RenamePlanItem>>(StringComparer.OrdinalIgnoreCase);
        int number = Math.Max(1, recipe.StartNumber);
        string digits = "D" + Math.Clamp(recipe.NumberDigits, 1, 9).ToString(CultureInfo.InvariantCulture);

        foreach (string path in paths.Select(Path.GetFullPath))
        {
            var item = new RenamePlanItem { From = path, To = path };
            plan.Items.Add(item);
            if (!exists(path)) { item.Problem = "파일이 없습니다"; continue; }

            string? stem = BaseStem(path, recipe, sources, out string? problem);
            if (stem != null) stem = ApplyRules(stem, recipe.Rules, out problem);
            if (stem == null) { item.Problem = problem; continue; }
            if (recipe.Numbering) stem += "_" + (number++).ToString(digits, CultureInfo.InvariantCulture);

            string ext = Path.GetExtension(path);
            if (recipe.Rules.ExtensionCase == "lower") ext = ext.ToLowerInvariant();
            if (stem.Trim().Length == 0) { item.Problem = "이름이 비게 됩니다"; continue; }
            if ((stem + ext).IndexOfAny(InvalidChars) >= 0) { item.Problem = "쓸 수 없는 글자가 들어갑니다"; continue; }

            string dir = Path.GetDirectoryName(path) ?? string.Empty;
            string to = Path.Combine(dir, stem + ext);
            if (string.Equals(to, path, StringComparison.Ordinal)) continue;

            // 이 PC 에 이미 있는 이름(대소문자만 바꾸는 제 자신은 빼고)이나 앞서 잡힌 이름과 부딪히는지 본다.
            bool Taken(string name) => claimed.ContainsKey(name)
                || (!string.Equals(name, path, StringComparison.OrdinalIgnoreCase) && exists(name));
            if (recipe.AutoNumberCollisions)
            {
                for (int n = 2; Taken(to); n++)
                    to = Path.Combine(dir, stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")" + ext);
            }
            else if (!claimed.ContainsKey(to) && Taken(to))
            {
                item.Problem = "그 이름이 이미 있습니다";
                continue;
            }

            item.To = to;
            if (!claimed.TryGetValue(to, out var rows)) claimed[to] = rows = new List<RenamePlanItem>();
            rows.Add(item);
        }

        // 같은 새 이름을 잡은 것이 둘 이상이면 모두 막는다 — 어느 쪽이 그 이름을 가질지 정할 수 없다.
        foreach (var rows in claimed.Values)
        {
            if (rows.Count < 2) continue;
            foreach (var row in rows) row.Problem = Clash;
        }

        foreach (var it in plan.Items) { if (it.Problem == null) plan.OkCount++; else plan.ProblemCount++; }
        return plan;
    }

    /// <summary>손질 전의 이름 몸 — 찍은 날짜, 노래 정보, 새 이름, 아니면 원래 이름. 지을 수 없으면 null 과 까닭.</summary>
    private static string? BaseStem(string path, RenameRecipe recipe, RenameSources sources, out string? problem)
    {
        problem = null;
        string original = Path.GetFileNameWithoutExtension(path);
        if (recipe.DatePattern.Length > 0)
        {
            DateTime? taken = sources.TakenAt?.Invoke(path);
            if (taken is { } when) return when.ToString(recipe.DatePattern, CultureInfo.InvariantCulture);
            if (recipe.SkipWhenNoDate) problem = "찍은 날짜가 없습니다";
            return recipe.SkipWhenNoDate ? null : original;
        }

        if (recipe.TagPattern.Length > 0)
        {
            var tags = sources.SongTags?.Invoke(path);
            if (tags == null || !tags.Any) { problem = "노래 정보가 없습니다"; return null; }
            string made = recipe.TagPattern;
            foreach (var (key, label) in TagFields)
            {
                if (made.IndexOf(key, StringComparison.Ordinal) < 0) continue;
                string value = key switch
                {
                    "{artist}" => tags.Artist,
                    "{title}" => tags.Title,
                    "{album}" => tags.Album,
                    "{track}" => int.TryParse(tags.Track, NumberStyles.Integer, CultureInfo.InvariantCulture, out int t)
                        ? t.ToString("D2", CultureInfo.InvariantCulture) : tags.Track,
                    _ => tags.Year,
                };
                if (value.Trim().Length == 0) { problem = "노래 정보에 " + label + "이(가) 없습니다"; return null; }
                made = made.Replace(key, Scrub(value.Trim()), StringComparison.Ordinal);
            }
            return made;
        }

        return recipe.Numbering && recipe.NewName.Length > 0 ? recipe.NewName : original;
    }

    /// <summary>규칙을 차례로 건다. 정규식이 틀렸으면 null 과 까닭.</summary>
    private static string? ApplyRules(string stem, RenameRuleSet rules, out string? problem)
    {
        problem = null;
        if (rules.RemoveFirst > 0) stem = rules.RemoveFirst >= stem.Length ? string.Empty : stem.Substring(rules.RemoveFirst);
        if (rules.RemoveLast > 0) stem = rules.RemoveLast >= stem.Length ? string.Empty : stem.Substring(0, stem.Length - rules.RemoveLast);
        if (rules.Find.Length > 0)
        {
            if (!rules.UseRegex) stem = stem.Replace(rules.Find, rules.Replace, StringComparison.Ordinal);
            else
            {
                try { stem = Regex.Replace(stem, rules.Find, rules.Replace); }
                catch (ArgumentException) { problem = "찾을 글의 정규식이 맞지 않습니다: " + rules.Find; return null; }
            }
        }
        if (rules.TidySpaces) stem = Regex.Replace(stem, @"\s{2,}", " ").Trim();
        if (rules.SwapSeparator.Length > 0)
        {
            int at = stem.IndexOf(rules.SwapSeparator, StringComparison.Ordinal);
            if (at >= 0) stem = stem.Substring(at + rules.SwapSeparator.Length) + rules.SwapSeparator + stem.Substring(0, at);
        }
        stem = rules.CaseMode switch
        {
            "lower" => stem.ToLowerInvariant(),
            "upper" => stem.ToUpperInvariant(),
            "title" => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(stem.ToLowerInvariant()),
            "sentence" => stem.Length == 0 ? stem : char.ToUpperInvariant(stem[0]) + stem.Substring(1).ToLowerInvariant(),
            _ => stem,
        };
        return rules.Prefix + stem + rules.Suffix;
    }

    /// <summary>꼬리표 값 안의 파일 이름에 못 쓰는 글자를 _ 로.</summary>
    private static string Scrub(string value)
    {
        var sb = new StringBuilder(value);
        for (int i = 0; i < sb.Length; i++)
            if (Array.IndexOf(InvalidChars, sb[i]) >= 0 || char.IsControl(sb[i])) sb[i] = '_';
        return sb.ToString();
    }
}
