/*
 * Produces the user-facing text for archive edits: the result line after an edit, the confirmation
 * question and progress title before an add, and the message when nothing can be added. Render
 * picks an error line, a nothing-changed line or a done line with counts. It then appends missing,
 * not-found and failed items, and adds adjusted names and notices only when something changed.
 * Edits handed to 7-Zip skip the counts, the missing list and the adjusted list. Not-found paths
 * are shortened to leaf names before listing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DradeRa.Core.Ops;

namespace DradeRa.Ui
{
    /// <summary>
    /// 고치기 결과를 적는 일.
    /// 무엇을 하지 못했고 무엇을 그대로 두었는지를 읽을 수 있게 적습니다.
    /// </summary>
    public static class EditReport
    {
        /// <summary>고친 뒤의 말.</summary>
        public const string DoneWord = "고쳤습니다";
        /// <summary>무엇도 바뀌지 않았을 때의 말.</summary>
        public const string NothingWord = "바뀐 것이 없습니다";
        /// <summary>
        /// Shared by every not-done segment in Render and NothingToAdd, where it sits between the
        /// verb and the count.
        /// </summary>
        public const string NotDoneWord = "못한 것";
        /// <summary>압축파일을 건드리지 않았을 때의 말.</summary>
        public const string UntouchedWord = "바꾸지 않았습니다";

        // 이름을 적는 수.
        public const int Shown = 3;

        /// <summary>고치기 결과 한 줄.</summary>
        public static string Render(ArchiveEditResult r)
        {
            // A null result reads as a failure that left the archive unchanged.
            if (r == null) return "고치지 못했습니다 (압축파일을 바꾸지 않았습니다)";
            if (r.Error != null)
            {
                string reason = Labels.ErrorText(r.Error);
                // 이유에 이미 그대로라는 말이 있으면 덧붙이지 않습니다.
                bool untouched = reason.Contains(UntouchedWord, System.StringComparison.Ordinal)
                    || reason.Contains("그대로 있습니다", System.StringComparison.Ordinal)
                    || reason.Contains("그대로입니다", System.StringComparison.Ordinal);
                // A reason that already contains one of the three unchanged phrases gets only the
                // prefix. Any other reason also gets the source-unchanged note appended.
                return "고치지 못했습니다: " + reason
                    + (untouched ? string.Empty : " (원본은 그대로 있습니다)");
            }

            var text = new StringBuilder();
            // A nothing-changed result skips the counts and the remaining total. The missing,
            // not-found and failure lists below still follow.
            if (r.NothingChanged)
            {
                text.Append(NothingWord);
                text.Append(" — 압축파일을 ");
                text.Append(UntouchedWord);
            }
            else
            {
                text.Append(DoneWord);
                AppendCounts(text, r);
                text.Append(" · 남은 항목 ");
                // Written is reported as the number of items left in the archive after the edit.
                text.Append(Num(r.Written));
                text.Append("개");
            }

            if (!r.HandedToSevenZip && r.Missing.Count > 0)
            {
                text.Append(" · 그런 항목이 없어 하지 ").Append(NotDoneWord).Append(' ')
                    .Append(Num(r.Missing.Count)).Append("개: ");
                AppendNames(text, r.Missing);
            }
            if (r.NotFound.Count > 0)
            {
                text.Append(" · 찾을 수 없어 더하지 ").Append(NotDoneWord).Append(' ')
                    .Append(Num(r.NotFound.Count)).Append("개: ");
                // Not-found entries are paths, so only their leaf names are listed.
                AppendNames(text, LeafNames(r.NotFound));
            }
            if (r.Failures.Count > 0)
            {
                text.Append(" · 하지 ").Append(NotDoneWord).Append(' ')
                    .Append(Num(r.Failures.Count)).Append("개: ");
                AppendFailures(text, r.Failures);
            }
            // Adjusted names and notices are reported only when something changed.
            if (!r.NothingChanged)
            {
                if (!r.HandedToSevenZip && r.Adjusted.Count > 0)
                {
                    text.Append(" · 같은 이름이 겹쳐 ").Append(Num(r.Adjusted.Count))
                        .Append("개는 폴더 이름을 살려 담았습니다: ");
                    AppendNames(text, r.Adjusted);
                }
                for (int i = 0; i < r.Notices.Count; i++)
                {
                    text.Append(" · ");
                    text.Append(r.Notices[i]);
                }
            }
            return text.ToString();
        }

    /// <summary>
    /// 더하기 전에 묻는 말.
    /// </summary>
    public static string AddQuestion(string? archiveName, EditAddPlan built) =>
        AddQuestion(archiveName, built, true);

    /// <summary>
    /// 더하기 전에 묻는 말. 같은 이름 조정은 직접 쓸 때만 적습니다.
    /// </summary>
    public static string AddQuestion(string? archiveName, EditAddPlan built, bool weWrite)
    {
        var text = new StringBuilder();
        // A null archive name appends nothing, so the question then begins directly with the
        // particle.
        text.Append(archiveName);
        text.Append(" 에 파일 ").Append(Num(built.Files)).Append("개");
        if (built.Folders > 0) text.Append(" · 폴더 ").Append(Num(built.Folders)).Append("개");
        // Each part ends with a newline, so the question spans several lines and closes with the
        // rewrite notice.
        text.Append("를 더합니다.\n");
        if (built.NotFound.Count > 0)
        {
            text.Append("찾을 수 없는 것 ").Append(Num(built.NotFound.Count)).Append("개는 뺍니다: ");
            AppendNames(text, LeafNames(built.NotFound));
            text.Append('\n');
        }
        // Adjusted names appear only when weWrite is true. The two-argument overload passes true.
        if (weWrite && built.Adjusted.Count > 0)
        {
            text.Append("같은 이름이 겹쳐 ").Append(Num(built.Adjusted.Count))
                .Append("개는 폴더 이름을 살려 담습니다: ");
            AppendNames(text, built.Adjusted);
            text.Append('\n');
        }
        text.Append("압축파일을 다시 씁니다.");
        return text.ToString();
    }

    /// <summary>더할 것이 없을 때의 말.</summary>
    public static string NothingToAdd(EditAddPlan? built)
    {
        // built may be null, in which case only the untouched sentence is returned.
        var text = new StringBuilder("더할 것이 하나도 없습니다 — 압축파일을 ");
        text.Append(UntouchedWord);
        if (built != null && built.NotFound.Count > 0)
        {
            text.Append(" · 찾을 수 없어 더하지 ").Append(NotDoneWord).Append(' ')
                .Append(Num(built.NotFound.Count)).Append("개: ");
            AppendNames(text, LeafNames(built.NotFound));
        }
        return text.ToString();
    }

    /// <summary>더하는 동안 보일 제목.</summary>
    public static string AddTitle(EditAddPlan built)
    {
        // Folders are mentioned only when the count is non-zero. Example: 4 files and 0 folders
        // give just the file count.
        string title = "더하는 중: 파일 " + Num(built.Files) + "개";
        if (built.Folders > 0) title += " · 폴더 " + Num(built.Folders) + "개";
        return title;
    }

    private static void AppendCounts(StringBuilder text, ArchiveEditResult r)
    {
        // 7-Zip에 맡긴 고치기는 수를 적지 않습니다. 0개인 줄도 적지 않습니다.
        if (r.HandedToSevenZip) return;
        // Parts are gathered first so zero counts drop out and the separator goes only between
        // present parts. If none remain, no colon is written.
        var parts = new List<string>();
        if (r.Removed > 0) parts.Add("지운 것 " + Num(r.Removed) + "개");
        if (r.Renamed > 0) parts.Add("이름 바꾼 것 " + Num(r.Renamed) + "개");
        if (r.Added > 0)
        {
            string piece = "더한 것 " + Num(r.Added) + "개";
            // Example: 3 added with 1 replaced gives the added count, followed by a parenthetical
            // saying 1 of them replaced a same-named entry.
            if (r.Replaced > 0) piece += "(그중 같은 이름을 새것으로 바꿔 넣은 것 " + Num(r.Replaced) + "개)";
            parts.Add(piece);
        }
        if (parts.Count > 0)
        {
            text.Append(": ");
            text.Append(string.Join(" · ", parts));
        }
    }

    /// <summary>
    /// 앞의 몇 이름만 적고 나머지는 셉니다.
    /// </summary>
    private static void AppendNames(StringBuilder text, IReadOnlyList<string> names)
    {
        for (int i = 0; i < names.Count && i < Shown; i++)
        {
            if (i > 0) text.Append(", ");
            text.Append(names[i]);
        }
        if (names.Count > Shown)
            text.Append(" 외 ").Append(Num(names.Count - Shown)).Append("개");
    }

    /// <summary>못 한 항목과 그 이유를 적습니다.</summary>
    private static void AppendFailures(StringBuilder text, IReadOnlyList<ExtractFailure> failures)
    {
        // Each failure is its name plus its ErrorText reason in parentheses when that reason is
        // non-empty. The list is capped at Shown, with the rest counted.
        for (int i = 0; i < failures.Count && i < Shown; i++)
        {
            if (i > 0) text.Append(", ");
            text.Append(failures[i].Name);
            string reason = Labels.ErrorText(failures[i].Reason);
            if (reason.Length > 0) text.Append(" (").Append(reason).Append(')');
        }
        if (failures.Count > Shown)
            text.Append(" 외 ").Append(Num(failures.Count - Shown)).Append("개");
    }

    /// <summary>
    /// 경로에서 마지막 이름만 떼어 냅니다.
    /// </summary>
    private static List<string> LeafNames(IReadOnlyList<string> paths)
    {
        var leaves = new List<string>(paths.Count);
        for (int i = 0; i < paths.Count; i++)
        {
            // Trailing slashes are trimmed first so a folder path yields its own name. Example:
            // a/b/ becomes a/b, the cut lands at index 1, and b is kept. A null entry becomes
            // empty, and a path without separators stays whole.
            string path = (paths[i] ?? string.Empty).TrimEnd('/', '\\');
            int cut = System.Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            leaves.Add(cut >= 0 && cut < path.Length - 1 ? path.Substring(cut + 1) : path);
        }
        return leaves;
    }

    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}


    /// <summary>꺼내 고친 파일을 되돌려 넣을 판.</summary>
    public sealed class EditSavePlan
    {
        public bool Ok { get; set; }
        public string ArchivePath { get; set; } = string.Empty;
        public string EntryName { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        /// <summary>
        /// Makes ForPutBack add the ReadOnly attribute back to the re-added entry.
        /// </summary>
        public bool WasReadOnly { get; set; }
        public string Refusal { get; set; } = string.Empty;
    }
}
