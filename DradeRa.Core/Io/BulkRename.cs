/*
 * Plans renames for a list of files, then carries them out with File.Move. Plan works out each
 * target from the options itself, while PlanWithDate hands date-based naming to RenamePlanner and
 * keeps only file names as targets. Each plan item holds either a target or a Problem. The apply
 * methods move only items that have no Problem and whose target differs, and they record each
 * failure as text and go on with the rest.
 */
using System.Globalization;

namespace DradeRa.Core.Io;

// 파일 하나의 계획. Problem이 비어 있지 않으면 옮기지 않는다.
public sealed class RenamePlanItem
{
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string? Problem { get; set; }
}

public sealed class RenamePlan
{
    public List<RenamePlanItem> Items { get; set; } = new();
    public int OkCount { get; set; }
    public int ProblemCount { get; set; }
}

public sealed class RenameOptions
{
    public string Prefix { get; set; } = string.Empty;
    public string Find { get; set; } = string.Empty;
    public string Replace { get; set; } = string.Empty;
    public bool Numbering { get; set; }
    public int StartNumber { get; set; } = 1;
    // 비워 두면 PlanWithDate 는 날짜 없이 Plan 으로 계획한다.
    public string DatePattern { get; set; } = "";
    public bool SkipWhenNoDate { get; set; } = true;
}

// 계획을 세우는 일과 실행하는 일을 가른다.
public static class BulkRename
{
    /// <summary>
    /// Falls back to Plan when options are missing or DatePattern is empty. The taken time comes
    /// from EXIF in the bytes readFile returns. A throwing reader, a missing or failed EXIF read,
    /// or out-of-range fields such as month 13 all give null. Exists answers only for the given
    /// paths, ignoring case.
    /// </summary>
    public static RenamePlan PlanWithDate(IReadOnlyList<string> paths, RenameOptions? options, Func<string, byte[]?>? readFile)
    {
        if (paths == null || paths.Count == 0) return new RenamePlan { Items = new(), OkCount = 0, ProblemCount = 0 };
        if (options == null || string.IsNullOrEmpty(options.DatePattern)) return Plan(paths, options);

        var recipe = new RenameRecipe
        {
            DatePattern = options.DatePattern,
            SkipWhenNoDate = options.SkipWhenNoDate,
            Numbering = options.Numbering,
            StartNumber = options.StartNumber,
            Rules = new RenameRuleSet
            {
                Find = options.Find,
                Replace = options.Replace,
                Prefix = options.Prefix,
            },
        };

        var mine = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        var sources = new RenameSources
        {
            TakenAt = path =>
            {
                byte[]? bytes;
                try { bytes = readFile?.Invoke(path); } catch { bytes = null; }
                if (bytes == null) return null;
                var exif = DradeRa.Core.Formats.Images.ExifDate.Read(bytes);
                if (exif == null || !exif.Ok) return null;
                try
                {
                    return new DateTime(exif.Year, exif.Month, exif.Day, exif.Hour, exif.Minute, exif.Second);
                }
                catch { return (DateTime?)null; }
            },
            Exists = p => mine.Contains(p),
        };

        var plan = RenamePlanner.Plan(paths, recipe, sources);

        // 이름만 바꾼다 — 폴더는 있는 곳 그대로.
        foreach (var it in plan.Items)
            it.To = Path.GetFileName(it.To);

        return plan;
    }

    public static RenamePlan Plan(IReadOnlyList<string> paths, RenameOptions? options)
    {
        var plan = new RenamePlan();
        if (paths == null || paths.Count == 0) return plan;
        // A StartNumber below 1 becomes 1.
        var start = options?.StartNumber ?? 1;
        if (start <= 0) start = 1;
        var number = start;

        var items = new List<RenamePlanItem>();
        foreach (var full in paths)
        {
            var item = new RenamePlanItem { From = full };
            string? problem = null;

            // A missing file keeps an empty To and counts as a problem.
            if (!File.Exists(full))
            {
                problem = "파일이 없습니다";
            }
            else
            {
                var dir = Path.GetDirectoryName(full) ?? "";
                var name = Path.GetFileName(full);
                var stem = Path.GetFileNameWithoutExtension(full);
                var ext = Path.GetExtension(full);

                var newStem = stem;
                if (options != null)
                {
                    // Find is replaced in the stem only, ordinal and case-sensitive; then the
                    // prefix goes in front, then the number. With prefix "p_" and numbering from
                    // 7, "cat.jpg" becomes "p_cat_007.jpg". D3 pads to three digits but never
                    // cuts, so 1000 stays "1000".
                    if (!string.IsNullOrEmpty(options.Find)) newStem = newStem.Replace(options.Find, options.Replace);
                    if (!string.IsNullOrEmpty(options.Prefix)) newStem = options.Prefix + newStem;
                    if (options.Numbering)
                    {
                        newStem = newStem + "_" + number.ToString("D3");
                        // The number advances only for existing files, so missing files leave no
                        // gap.
                        number++;
                    }
                }
                var newName = newStem + ext;
                var newPath = Path.Combine(dir, newName);

                if (string.IsNullOrEmpty(newName)) problem = "이름이 비게 됩니다";
                else if (newName.IndexOfAny(InvalidChars) >= 0) problem = "쓸 수 없는 글자가 들어갑니다";
                else if (newPath != full && File.Exists(newPath)) problem = "그 이름이 이미 있습니다";

                item.To = newPath;
                item.Problem = problem;
            }

            items.Add(item);
        }

        // 계획 안에서 이름이 겹치면 막는다.
        var seen = new Dictionary<string, int>();
        foreach (var it in items)
        {
            // Keys compare exactly. The first item keeps its target and each later item with the
            // same To gets the problem. Items already flagged or unchanged are skipped.
            if (it.Problem != null || it.From == it.To) continue;
            var key = it.To;
            if (seen.ContainsKey(key)) it.Problem = "이 계획 안에서 이름이 겹칩니다";
            else seen[key] = 1;
        }

        // 같은 목표를 가진 일이 둘 이상이면 모두 막는다.
        var byTo = new Dictionary<string, List<RenamePlanItem>>();
        foreach (var it in items)
        {
            if (it.Problem != null || it.From == it.To) continue;
            var key = it.To;
            if (!byTo.TryGetValue(key, out var rows)) { rows = new(); byTo[key] = rows; }
            rows.Add(it);
        }
        foreach (var kv in byTo)
        {
            if (kv.Value.Count <= 1) continue;
            foreach (var it in kv.Value) it.Problem = "이 계획 안에서 이름이 겹칩니다";
        }

        plan.Items = items;
        foreach (var it in items) { if (it.Problem == null) plan.OkCount++; else plan.ProblemCount++; }
        return plan;
    }

    /// <summary>
    /// These characters are checked against the new name only, not the folder.
    /// </summary>
    internal static readonly char[] InvalidChars = new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

    // 실행하면서 되돌리기용 묶음 한 벌을 세운다.
    public static int ApplyWithJournal(RenamePlan plan, List<string> failures, out RenameBatch batch)
    {
        // The batch Id and finish time both come from the UTC clock at the start, and the batch
        // exists even for a null plan. Items whose file name is unchanged are skipped. To is
        // joined to From's folder, so a bare name from PlanWithDate works, and a rooted To comes
        // back from Path.Combine as is. Only successful moves enter the batch, with full paths.
        batch = new RenameBatch { Id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), DoneAtUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) };
        if (plan == null) return 0;
        int ok = 0;
        foreach (var it in plan.Items)
        {
            if (it.Problem == null && !string.Equals(Path.GetFileName(it.From), Path.GetFileName(it.To), StringComparison.Ordinal))
            {
                var dest = Path.Combine(Path.GetDirectoryName(it.From) ?? "", it.To);
                try { System.IO.File.Move(it.From, dest); ok++; batch.Items.Add(new RenameRecord { From = it.From, To = dest }); }
                catch (Exception ex) { failures.Add(it.To + ": " + ex.Message); }
            }
        }
        return ok;
    }

    public static int Undo(UndoPlan plan, List<string> failures)
    {
        if (plan == null) return 0;
        int ok = 0;
        // Steps run in list order; a failure is recorded and the rest continue.
        foreach (var s in plan.Steps)
        {
            if (s.Problem != null || s.From == s.To) continue;
            try { System.IO.File.Move(s.From, s.To); ok++; }
            catch (Exception ex) { failures.Add(s.To + ": " + ex.Message); }
        }
        return ok;
    }

    public static int Apply(RenamePlan plan, List<string> failures)
    {
        if (plan == null) return 0;
        int ok = 0;
        foreach (var it in plan.Items)
        {
            // Moves to To exactly as given, comparing full paths, and reports each failure by the
            // source file name.
            if (it.Problem == null && !(it.From == it.To))
            {
                try { System.IO.File.Move(it.From, it.To); ok++; }
                catch (Exception ex) { var name = Path.GetFileName(it.From); failures.Add(name + ": " + ex.Message); }
            }
        }
        return ok;
    }
}
