/*
 * Turns a CompressResult into one status line. A null result gives an empty string, and a
 * cancelled or failed run gives a single sentence. Otherwise a headline with the written count and
 * uncompressed → compressed sizes is followed by optional " · " segments in a fixed order:
 * not-found sources, per-item failures, renamed duplicates, split volumes, then notices. Lists
 * longer than NamesShown show the first names plus a count of the rest. File names of the archive
 * and its volumes inside notices are wrapped in 「」.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DradeRa.Core.Ops;

namespace DradeRa.Ui
{
    /// <summary>
    /// 압축 결과를 한 줄로 적는 일.
    /// 무엇이 빠졌는지·왜 빠졌는지를 숨기지 않고 적습니다.
    /// </summary>
    public static class CompressSummary
    {
        /// <summary>이름은 이만큼만 적고 나머지는 셉니다.</summary>
        public const int NamesShown = 2;

        public const string CancelledText = "그만두었습니다. 압축파일을 만들지 않았습니다";

        public static string Render(CompressResult result)
        {
            if (result == null) return string.Empty;
            // Cancelled is checked before Error, so a cancelled run that also carries an error
            // still reads as cancelled.
            if (result.Cancelled) return CancelledText;
            if (result.Error != null) return "만들지 못했습니다: " + Labels.ErrorText(result.Error);

            var text = new StringBuilder();
            // Any per-item failure switches to the partial headline wording. The count and sizes
            // follow it either way.
            bool messy = result.Failures.Count > 0;
            text.Append(messy ? "일부를 담지 못했습니다: 담은 것 " : "만들었습니다: ");
            text.Append(Count(result.Written)).Append("개 · ")
                .Append(ByteFormat.Human(result.TotalUncompressed)).Append(" → ")
                .Append(ByteFormat.Human(result.TotalCompressed));

            if (result.NotFound.Count > 0)
                text.Append(" · 못 찾은 것 ").Append(Count(result.NotFound.Count))
                    .Append("개 (").Append(FirstNames(result.NotFound, false)).Append(')');

            if (messy)
            {
                text.Append(" · 담지 못한 것 ").Append(Count(result.Failures.Count)).Append("개 — ");
                // Example: with 4 failures and NamesShown 2, the first two appear as name: reason,
                // separated by " / ", and the remaining 2 are added as a count.
                int shown = Math.Min(NamesShown, result.Failures.Count);
                for (int i = 0; i < shown; i++)
                {
                    if (i > 0) text.Append(" / ");
                    text.Append(result.Failures[i].Name).Append(": ")
                        .Append(SourceReason(result.Failures[i].Reason));
                }
                if (result.Failures.Count > shown)
                    text.Append(" 외 ").Append(Count(result.Failures.Count - shown)).Append("개");
            }

            if (result.Adjusted.Count > 0)
                text.Append(" · 같은 이름 ").Append(Count(result.Adjusted.Count))
                    .Append("개는 폴더 이름을 붙여 담았습니다 (")
                    .Append(FirstNames(result.Adjusted, true)).Append(')');

            // Only a split result with more than one volume gets this segment. The extension shown
            // comes from the first volume path alone.
            if (result.Volumes.Count > 1)
                text.Append(" · 조각 ").Append(Count(result.Volumes.Count))
                    .Append("개로 나눠 담았습니다 (풀 때는 조각을 한 폴더에 모아 ")
                    .Append(System.IO.Path.GetExtension(result.Volumes[0])).Append(" 을 여세요)");

            // 알림 앞의 경고 표시는 떼고, 빈 알림은 싣지 않습니다.
            for (int i = 0; i < result.Notices.Count; i++)
            {
                // A null notice becomes empty and is skipped by the length check. A leading ⚠ is
                // stripped once, together with the whitespace after it.
                string note = (result.Notices[i] ?? string.Empty).Trim();
                if (note.StartsWith("⚠", StringComparison.Ordinal))
                    note = note.Substring(1).TrimStart();
                if (note.Length == 0) continue;
                text.Append(" · ").Append(QuoteOwnNames(note, result));
            }
            return text.ToString();
        }

        /// <summary>알림 속에 든 새 압축파일·조각의 이름을 「…」로 둘러 적습니다.</summary>
        private static string QuoteOwnNames(string notice, CompressResult result)
        {
            // The archive path is quoted first, then each volume path in order, each pass working
            // on the text the previous one returned.
            string value = QuoteName(notice, result.ArchivePath);
            for (int i = 0; i < result.Volumes.Count; i++) value = QuoteName(value, result.Volumes[i]);
            return value;
        }

        /// <summary>원본 파일을 읽지 못한 이유를 사람의 말로 옮깁니다(공용 표).</summary>
        public static string SourceReason(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return string.Empty;
            return ReadErrors.Text(reason);
        }

        /// <summary>
        /// Returns the notice unchanged when the path is empty, when GetFileName throws
        /// ArgumentException, when the name is empty, or when the name is absent. Otherwise every
        /// ordinal occurrence of the name is wrapped in 「」.
        /// </summary>
        private static string QuoteName(string notice, string path)
        {
            if (string.IsNullOrEmpty(path)) return notice;
            string name;
            try { name = System.IO.Path.GetFileName(path); }
            catch (ArgumentException) { return notice; }
            if (name.Length == 0) return notice;
            if (notice.IndexOf(name, StringComparison.Ordinal) < 0) return notice;
            // 이미 「…」로 둘러 적힌 이름은 다시 두르지 않습니다.
            if (notice.IndexOf("「" + name + "」", StringComparison.Ordinal) >= 0) return notice;
            return notice.Replace(name, "「" + name + "」", StringComparison.Ordinal);
        }

        private static string Count(int n) =>
            n.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Joins up to NamesShown names with ", ", wrapping each in 「」 when quoted is true, then
        /// appends a count of the rest. Example: three names give the first two and then a count of
        /// 1.
        /// </summary>
        private static string FirstNames(IReadOnlyList<string> names, bool quoted)
        {
            var text = new StringBuilder();
            int shown = Math.Min(NamesShown, names.Count);
            for (int i = 0; i < shown; i++)
            {
                if (i > 0) text.Append(", ");
                if (quoted) text.Append('「').Append(names[i]).Append('」');
                else text.Append(names[i]);
            }
            if (names.Count > shown)
                text.Append(" 외 ").Append(Count(names.Count - shown)).Append("개");
            return text.ToString();
        }
    }
}
