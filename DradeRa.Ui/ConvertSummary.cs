/*
 * Builds the status line for a format conversion. Null and cancelled results return fixed
 * sentences. An error result leads with Why, lists file failures separately from archive-level
 * reasons, adds password and name-problem hints, and ends with a note that the source is
 * unchanged. A success line gives the output file name, source → output sizes, the skipped
 * delete-marker entries and each notice.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DradeRa.Core.Ops;

namespace DradeRa.Ui
{
    /// <summary>
    /// 형식 바꾸기의 결과를 한 줄로 적습니다.
    /// 옮기지 않은 지움 표시는 숨기지 않고 헤아려 적습니다.
    /// </summary>
    public static class ConvertSummary
    {
        /// <summary>이름을 적을 수(나머지는 헤아림).</summary>
        public const int Shown = 3;

        /// <summary>지움 표시 항목을 부르는 말.</summary>
        public const string AntiWord = "지움 표시";

        /// <summary>옮기지 않은 것의 꼬리말.</summary>
        public const string NotCarriedWord = "옮기지 않았습니다";

        public static string Render(ArchiveConvertResult r)
        {
            // Unlike the compress summary, a null result here produces a failure sentence rather
            // than an empty string.
            if (r == null) return "바꾸지 못했습니다 (원본은 그대로 있습니다)";
            if (r.Cancelled) return "멈췄습니다. 새 압축파일을 만들지 않았습니다";

            var text = new StringBuilder();
            if (r.Error != null)
            {
                text.Append("바꾸지 못했습니다: ");
                text.Append(Why(r));
                AppendFailures(text, r.Failures);
                if (r.NeedsPassword)
                    text.Append(" · 암호를 넣고 다시 해 주세요");
                // Name blocks or case clashes add a hint that plain extraction can still open the
                // archive.
                if (r.NameBlocks.Count > 0 || r.CaseClashes.Count > 0)
                    text.Append(" · 풀기로는 풀 수 있습니다");
                // Every error path ends with this note, placed after all the hints.
                text.Append(" (원본은 그대로 있습니다)");
                return text.ToString();
            }

            text.Append("바꿨습니다: ").Append(System.IO.Path.GetFileName(r.OutputPath));
            text.Append(" · ").Append(ByteFormat.Human(r.SourceBytes));
            text.Append(" → ").Append(ByteFormat.Human(r.OutputBytes));
            if (r.SkippedAntiItems.Count > 0)
            {
                text.Append(" · ").Append(AntiWord).Append(' ')
                    .Append(Num(r.SkippedAntiItems.Count)).Append("개는 ")
                    .Append(NotCarriedWord).Append(" (파일이 아니라 지우라는 표시입니다: ");
                AppendNames(text, r.SkippedAntiItems);
                text.Append(')');
            }
            // Notices are appended exactly as given. Empty ones are neither trimmed nor skipped.
            for (int i = 0; i < r.Notices.Count; i++)
            {
                text.Append(" · ");
                text.Append(r.Notices[i]);
            }
            return text.ToString();
        }

        /// <summary>
        /// A source read error takes precedence over Error. When ReadErrors.FromMessage recognizes
        /// it, the result is that text, prefixed with the source name when the name is non-empty.
        /// Otherwise the generic label follows an extract-failed prefix.
        /// </summary>
        public static string Why(ArchiveConvertResult r)
        {
            // 원본을 읽지 못해 멈춘 것이면 그 이유를 앞세웁니다.
            if (r.SourceError != null)
            {
                // 손상을 알아본 이유가 있으면 원본 이름과 함께 적습니다.
                string corrupt = ReadErrors.FromMessage(r.SourceError);
                if (corrupt != null)
                    return r.SourceName.Length > 0 ? r.SourceName + " — " + corrupt : corrupt;
                return "풀지 못했습니다: " + Labels.ErrorText(r.SourceError);
            }
            return Labels.ErrorText(r.Error);
        }

        /// <summary>실패 이유를 사람의 말로 옮깁니다. 암호 때문이면 암호가 필요하다고 적습니다.</summary>
        public static string Reason(string reason)
        {
            // Reasons that ArchiveConvert.SaysLocked flags become a fixed password-needed phrase.
            // All other reasons go through Labels.ErrorText.
            if (ArchiveConvert.SaysLocked(reason))
                return "암호가 필요합니다";
            return Labels.ErrorText(reason);
        }

        /// <summary>
        /// 압축파일 자체에 대한 이유와 옮기지 못한 파일을 나누어 적습니다.
        /// </summary>
        private static void AppendFailures(StringBuilder text, IReadOnlyList<ExtractFailure> failures)
        {
            // files counts every file-level failure, while shown stops at Shown. The difference
            // between them becomes the trailing count.
            int files = 0;
            int shown = 0;
            var serverReasons = new List<string>();
            var fileNames = new StringBuilder();
            for (int i = 0; i < failures.Count; i++)
            {
                ExtractFailure failure = failures[i];
                // Archive-level reasons are only collected here and are written after the file
                // list.
                if (failure.AboutArchive)
                {
                    serverReasons.Add(Reason(failure.Reason));
                    continue;
                }
                files++;
                if (shown >= Shown) continue;
                if (shown > 0) fileNames.Append(", ");
                fileNames.Append(failure.Name);
                string why = Reason(failure.Reason);
                if (why.Length > 0) fileNames.Append(" (").Append(why).Append(')');
                shown++;
            }
            if (files > 0)
            {
                text.Append(" · 옮기지 못한 것 ").Append(Num(files)).Append("개: ");
                text.Append(fileNames);
                if (files > shown) text.Append(" 외 ").Append(Num(files - shown)).Append("개");
            }
            // Only the first Shown archive-level reasons are considered. Empty ones among them are
            // skipped, and any beyond Shown are dropped without a count.
            for (int i = 0; i < serverReasons.Count && i < Shown; i++)
            {
                if (serverReasons[i].Length > 0) text.Append(" · ").Append(serverReasons[i]);
            }
        }

        /// <summary>
        /// Example: five names with Shown 3 give three names separated by commas, followed by a
        /// count of 2.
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

        private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
    }
}
