using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DradeRa.Core.Ops;

namespace DradeRa.Ui
{
    /// <summary>
    /// Honest facts about THIS run's extraction, captured on the job thread and read on the
    /// result thread - never re-derived from text a later reader has to parse.
    /// </summary>
    public sealed class StartupBatchFacts
    {
        public int Extracted { get; set; }
        public int Failed { get; set; }
        public int Replaced { get; set; }
        public int Skipped { get; set; }
        public int KeptBoth { get; set; }
        public int FixedNames { get; set; }
        public int SameNames { get; set; }
        public string Target { get; set; } = string.Empty;
    }

    /// <summary>
    /// Job id -> facts. Ids, never the shared progress text; bounded and first-in-first-out
    /// so a wedged job cannot grow it.
    /// </summary>
    public sealed class StartupFactsBook
    {
        public const int Kept = 8192;
        private readonly int _kept;

        public StartupFactsBook() : this(Kept) { }

        public StartupFactsBook(int kept)
        {
            // A limit below one is raised to one. Zero or a negative limit would otherwise evict
            // every record the moment it was noted.
            _kept = kept < 1 ? 1 : kept;
        }

        private readonly Dictionary<string, StartupBatchFacts> _byJob = new Dictionary<string, StartupBatchFacts>(StringComparer.Ordinal);
        private readonly Queue<string> _order = new Queue<string>();

        /// <summary>
        /// Reads under the same lock as Note and Take, so it never sees a half-done eviction.
        /// </summary>
        public int Count { get { lock (_byJob) return _byJob.Count; } }

        public void Note(string jobId, StartupBatchFacts facts)
        {
            if (string.IsNullOrEmpty(jobId) || facts == null) return;
            lock (_byJob)
            {
                // Only a new id is queued. A repeat note replaces the facts in place and keeps its
                // first place in the queue. Eviction trims by queue length, oldest id first, and
                // removing an id that Take already took does nothing.
                if (!_byJob.ContainsKey(jobId)) _order.Enqueue(jobId);
                _byJob[jobId] = facts;
                while (_order.Count > _kept) _byJob.Remove(_order.Dequeue());
            }
        }

        /// <summary>Takes once: a parked facts record must not follow a later job.</summary>
        public StartupBatchFacts Take(string jobId)
        {
            // Null or empty ids never match, because Note refuses them.
            if (string.IsNullOrEmpty(jobId)) return null;
            lock (_byJob)
            {
                StartupBatchFacts found;
                if (_byJob.TryGetValue(jobId, out found))
                {
                    // Removing on read makes a second Take for the same id return null.
                    _byJob.Remove(jobId);
                    return found;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Shell extraction action that was handed SEVERAL archives at once.
    /// </summary>
    public sealed class StartupBatchPlan
    {
        public bool IsBatch { get; set; }
        public List<string> Archives { get; set; } = new List<string>();
        public List<string> Others { get; set; } = new List<string>();
    }

    /// <summary>One archive's verdict: the path and its said-sentence.</summary>
    public sealed class StartupBatchItem
    {
        public string Path { get; set; } = string.Empty;
        public string Said { get; set; } = string.Empty;
        /// <summary>Present only for a real run (not a refusal); <see cref="StartupBatch.Plan"/> never sets it.</summary>
        public StartupBatchFacts Facts { get; set; }
    }

    /// <summary>
    /// One status line for a many-files right-click. Pure text building, so the tests keep
    /// it honest without WinForms or a window.
    /// </summary>
    public static class StartupBatch
    {
        /// <summary>
        /// FactsTail writes this mark and WithoutPlace cuts at it, so both must use the same text.
        /// </summary>
        internal const string PlaceMark = "위치:";

        public static bool NeedsOpenArchive(StartupAction action)
        {
            return action == StartupAction.ExtractHere || action == StartupAction.ExtractToFolder || action == StartupAction.Test;
        }

        public static string VerbName(StartupAction action)
        {
            switch (action)
            {
                case StartupAction.ExtractHere: return "여기서 풀기";
                case StartupAction.ExtractToFolder: return "폴더에 풀기";
                case StartupAction.Test: return "무결성 검사";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// True when the path, taken as a drop, is exactly one file (no folder) that opens
        /// as an archive.
        /// </summary>
        public static bool OpensAsArchive(string path, Func<string, bool> isDirectory)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            DropResult one = DropInbox.Accept(new[] { path }, isDirectory);
            // The drop must come back as exactly one file and no folder. A path the drop logic
            // expands or filters does not count as one archive.
            return one.Files.Count == 1 && one.Folders.Count == 0 && ArchiveSession.CanOpen(one.Files[0]);
        }

        /// <summary>
        /// Which set an archive belongs to: a split archive's parts all go on together, so
        /// "set.zip.003" and "set.zip.004" are the same answer, not two. A ZIP part is keyed
        /// under its set's .zip name.
        /// </summary>
        public static string SetKey(string path)
        {
            string name = (path ?? string.Empty).Trim();
            // The volume check runs first. For "set.zip.003" it drops the last four characters and
            // keys the part under "set.zip".
            if (DradeRa.Core.Io.ArchiveBytes.LooksLikeVolumeName(name)) return name.Substring(0, name.Length - 4);
            // A ZIP part loses its last four characters and takes ".zip", so every part of one set
            // shares a key.
            if (DradeRa.Core.Io.ArchiveBytes.LooksLikeZipPartName(name)) return name.Substring(0, name.Length - 4) + ".zip";
            return name;
        }

        /// <summary>
        /// A folder goes to Others before canOpen is asked. A null isDirectory treats nothing as a
        /// folder, and a null canOpen sends every non-folder to Others. Blank paths are dropped
        /// from both lists. One archive plus one other path is a batch, but two non-archives are
        /// not.
        /// </summary>
        public static StartupBatchPlan Plan(StartupPlan plan, Func<string, bool> canOpen, Func<string, bool> isDirectory)
        {
            StartupBatchPlan result = new StartupBatchPlan();
            // A null plan or a verb that needs no archive gives an empty plan that is not a batch.
            if (plan == null || !NeedsOpenArchive(plan.Action)) return result;
            for (int i = 0; i < plan.Paths.Count; i++)
            {
                string path = plan.Paths[i];
                if (string.IsNullOrWhiteSpace(path)) continue;
                if (isDirectory != null && isDirectory.Invoke(path)) result.Others.Add(path);
                else if (canOpen != null && canOpen.Invoke(path)) result.Archives.Add(path);
                else result.Others.Add(path);
            }
            // A single path on its own is not a batch.
            result.IsBatch = result.Archives.Count >= 1 && result.Archives.Count + result.Others.Count >= 2;
            return result;
        }

        /// <summary>
        /// The status line for a run whose archive could NOT be opened: the reason, and that
        /// the action was not done.
        /// </summary>
        public static string NotOpenedLine(StartupAction action, string whyNotOpened)
        {
            // A blank reason falls back to the generic not-opened sentence.
            string why = string.IsNullOrWhiteSpace(whyNotOpened) ? _cannotSummaryNotOpened : whyNotOpened.Trim();
            string verb = VerbName(action);
            // An action with no verb name gets the reason alone, with no "not done" clause.
            if (verb.Length == 0) return why;
            return why + " · 그래서 「" + verb + "」는 하지 않았습니다";
        }

        /// <summary>
        /// The status line for a run that stopped for unsaved page work: nothing ran, and the
        /// next step is saving.
        /// </summary>
        public static string PdfKeptLine(StartupAction action)
        {
            string verb = VerbName(action);
            string said = verb.Length == 0 ? "하려던 일은" : "「" + verb + "」는";
            return "PDF 손질을 먼저 저장하시도록 " + said + " 시작하지 않았습니다. 저장한 뒤 다시 눌러 주세요";
        }

        /// <summary>
        /// The first clause of a said-sentence: everything up to the first separator.
        /// It is NOT invertible - a tail with its own ": " in it counts as head here.
        /// </summary>
        public static string HeadOf(string said)
        {
            string text = (said ?? string.Empty).Trim();
            int cut = text.Length;
            string[] seps = { ": ", " · ", " (" };
            for (int i = 0; i < seps.Length; i++)
            {
                int at = text.IndexOf(seps[i], StringComparison.Ordinal);
                // The earliest separator wins. One at position 0 is ignored, so the head is never
                // empty on its account. "Done: 3 items (slow)" gives "Done".
                if (at > 0 && at < cut) cut = at;
            }
            return text.Substring(0, cut).Trim();
        }

        /// <summary>
        /// Groups by verdict head. A bad sentence whose head does not read as bad is grouped
        /// under a failure label and reported whole. When the line would not read as bad
        /// although a group is, the bad groups are put FIRST.
        /// </summary>
        public static string Summary(IReadOnlyList<StartupBatchItem> items, int others)
        {
            int total = items == null ? 0 : items.Count;
            List<Group> groups = new List<Group>();
            for (int i = 0; i < total; i++)
            {
                StartupBatchItem item = items[i];
                // Tone is judged on the whole sentence, while the group key is only its head.
                bool bad = StatusTones.Of(item.Said) == StatusTone.Bad;
                string key = HeadOf(item.Said);
                // A bad sentence whose head alone would read as good gets the failure label,
                // and the archive and its whole sentence are named below.
                bool whole = bad && StatusTones.Of(key) != StatusTone.Bad;
                string label = whole ? _cannotSummaryWhole : key;
                Group group = null;
                for (int g = 0; g < groups.Count; g++)
                {
                    // Groups match on tone as well as label, so one head with different tones
                    // makes two groups. Groups keep first-seen order.
                    if (groups[g].Bad == bad && string.Equals(groups[g].Label, label, StringComparison.Ordinal)) { group = groups[g]; break; }
                }
                if (group == null) { group = new Group { Label = label, Bad = bad, WholeSentence = whole }; groups.Add(group); }
                group.Items.Add(item);
            }
            string line = Compose(items, groups, total, others);
            // Recomposing is only worth it when there are several groups, at least one is bad, and
            // the first layout hid that.
            if (groups.Count > 1 && HasBad(groups) && StatusTones.Of(line) != StatusTone.Bad)
            {
                line = Compose(items, BadFirst(groups), total, others);
            }
            return line;
        }

        private static bool HasBad(List<Group> groups)
        {
            for (int i = 0; i < groups.Count; i++) if (groups[i].Bad) return true;
            return false;
        }

        private static List<Group> BadFirst(List<Group> groups)
        {
            List<Group> ordered = new List<Group>(groups.Count);
            for (int i = 0; i < groups.Count; i++) if (groups[i].Bad) ordered.Add(groups[i]);
            for (int i = 0; i < groups.Count; i++) if (!groups[i].Bad) ordered.Add(groups[i]);
            return ordered;
        }

        private static string Compose(IReadOnlyList<StartupBatchItem> items, List<Group> groups, int total, int others)
        {
            StringBuilder sb = new StringBuilder();
            // With one archive its own sentence is used as is, with no group label and no facts
            // tail.
            if (total == 0) sb.Append(_cannotSummaryNone);
            else if (total == 1) sb.Append((items[0].Said ?? string.Empty).Trim());
            else if (groups.Count == 1)
            {
                sb.Append("압축파일 ").Append(Number(total)).Append("개 모두 — ").Append(groups[0].Label);
                if (groups[0].Bad) sb.Append(Named(groups[0]));
            }
            else
            {
                int worst = 0;
                // The largest group wins, and the earliest one wins a tie. Only that group goes
                // unnamed, and only when it is good. With 4 good and 1 bad, the bad archive is
                // named and the good ones are not.
                for (int g = 1; g < groups.Count; g++) if (groups[g].Items.Count > groups[worst].Items.Count) worst = g;
                sb.Append("압축파일 ").Append(Number(total)).Append("개 — ");
                for (int g = 0; g < groups.Count; g++)
                {
                    if (g > 0) sb.Append(" · ");
                    sb.Append(groups[g].Label).Append(' ').Append(Number(groups[g].Items.Count)).Append('개');
                    if (g != worst || groups[g].Bad) sb.Append(Named(groups[g]));
                }
            }
            if (total > 1) sb.Append(FactsTail(items));
            // Skipped non-archives are reported even when no archive was handled.
            if (others > 0) sb.Append(" · 압축파일이 아닌 것 ").Append(Number(others)).Append("개는 건너뛰었습니다");
            return sb.ToString();
        }

        private const string _cannotSummaryNone = "압축파일이 없어 아무것도 하지 않았습니다";
        private const string _cannotSummaryNotOpened = "압축파일을 열지 못했습니다";
        private const string _cannotSummaryWhole = "실패가 있습니다";

        /// <summary>
        /// What one run's extraction actually said. Null for a run that was cancelled or
        /// ended in an error.
        /// </summary>
        public static StartupBatchFacts FactsOf(ExtractResult result)
        {
            // A cancelled or failed run gives no facts, so FactsTail leaves it out of every sum.
            if (result == null || result.Cancelled || result.Error != null) return null;
            StartupBatchFacts facts = new StartupBatchFacts();
            // A failure about the archive itself is not an item this run failed to extract,
            // so it is not counted among the failed items.
            int aboutArchive = 0;
            if (result.Failures != null)
            {
                for (int i = 0; i < result.Failures.Count; i++) if (result.Failures[i].AboutArchive) aboutArchive++;
            }
            facts.Extracted = Math.Max(0, result.OkCount);
            // Archive-level failures are taken out, and the floor of 0 keeps the count
            // non-negative when they outnumber FailCount.
            facts.Failed = Math.Max(0, result.FailCount - aboutArchive);
            facts.Replaced = result.Replaced == null ? 0 : result.Replaced.Count;
            facts.Skipped = result.Skipped == null ? 0 : result.Skipped.Count;
            facts.KeptBoth = result.KeptBoth == null ? 0 : result.KeptBoth.Count;
            if (result.Renamed != null)
            {
                for (int i = 0; i < result.Renamed.Count; i++)
                {
                    ExtractRename fix = result.Renamed[i];
                    // Renames kept beside the original are not counted as either kind of name
                    // change.
                    if (fix.KeptBeside) continue;
                    // A name that had to be fixed is counted apart from one changed only
                    // because the same name was already taken.
                    if (fix.NameFixed) facts.FixedNames++;
                    else facts.SameNames++;
                }
            }
            facts.Target = result.TargetDirectory ?? string.Empty;
            return facts;
        }

        /// <summary>
        /// The run's extraction facts, summed over every member that actually extracted.
        /// A member without facts is left out. Empty when no member ran at all.
        /// </summary>
        public static string FactsTail(IReadOnlyList<StartupBatchItem> items)
        {
            int ran = 0, extracted = 0, failed = 0, replaced = 0, skipped = 0, keptBoth = 0, namedSame = 0, namedFixed = 0;
            List<string> targets = new List<string>();
            // items must not be null. Summary calls this only when there are two or more items.
            for (int i = 0; i < items.Count; i++)
            {
                StartupBatchFacts facts = items[i].Facts;
                if (facts == null) continue;
                ran++;
                extracted += facts.Extracted;
                failed += facts.Failed;
                replaced += facts.Replaced;
                skipped += facts.Skipped;
                keptBoth += facts.KeptBoth;
                namedSame += facts.SameNames;
                namedFixed += facts.FixedNames;
                string target = (facts.Target ?? string.Empty).Trim();
                // An empty target is never listed. Targets are matched ignoring case, and the
                // first spelling seen is the one shown. Targets "A", "a" and "B" render as "A 외
                // 1곳".
                bool seen = target.Length == 0;
                for (int t = 0; t < targets.Count && !seen; t++) seen = string.Equals(targets[t], target, StringComparison.OrdinalIgnoreCase);
                if (!seen) targets.Add(target);
            }
            // No member with facts means no tail at all, not a row of zeros.
            if (ran == 0) return string.Empty;
            StringBuilder tail = new StringBuilder();
            // The extracted total is always shown once any member ran, even when it is 0.
            tail.Append(" · 푼 항목 모두 ").Append(Number(extracted)).Append('개');
            if (failed > 0) tail.Append(" · 풀지 못한 것 모두 ").Append(Number(failed)).Append('개');
            if (skipped > 0) tail.Append(" · 건너뜀 ").Append(Number(skipped)).Append("개(이미 있음 — 있던 파일은 그대로입니다)");
            if (keptBoth > 0) tail.Append(" · 새 이름으로 ").Append(Number(keptBoth)).Append("개(이미 있던 파일은 두었습니다)");
            // A name Windows could not keep was still saved, under a fixed name.
            if (namedFixed > 0) tail.Append(" · 윈도우에서 쓸 수 없거나 속기 쉬운 이름 ").Append(Number(namedFixed)).Append("개는 이름을 고쳐 저장했습니다");
            // A name changed only because the same name was already taken is said apart.
            if (namedSame > 0) tail.Append(" · 같은 이름 ").Append(Number(namedSame)).Append("개를 다른 이름으로 저장");
            if (replaced > 0) tail.Append(" · 이미 있던 파일 ").Append(Number(replaced)).Append("개를 덮었습니다");
            if (targets.Count == 1) tail.Append(" · ").Append(PlaceMark).Append(' ').Append(targets[0]);
            else if (targets.Count > 1) tail.Append(" · ").Append(PlaceMark).Append(' ').Append(targets[0]).Append(" 외 ").Append(Number(targets.Count - 1)).Append("곳");
            return tail.ToString();
        }

        /// <summary>The sentence with its place clause cut off.</summary>
        internal static string WithoutPlace(string said)
        {
            string text = said ?? string.Empty;
            int cut = text.IndexOf(PlaceMark, StringComparison.Ordinal);
            // Everything from the first mark onward is cut, and trailing spaces and separator dots
            // are trimmed.
            return cut < 0 ? text : text.Substring(0, cut).TrimEnd(' ', '·');
        }

        private sealed class Group
        {
            public string Label = string.Empty;
            public bool Bad;
            public bool WholeSentence;
            public List<StartupBatchItem> Items = new List<StartupBatchItem>();
        }

        private static string Named(Group group)
        {
            // The first archive stands for its group, and the rest are only counted.
            StartupBatchItem first = group.Items[0];
            string name = NameOf(first.Path);
            string rest = (first.Said ?? string.Empty).Trim();
            string reason = rest;
            if (!group.WholeSentence)
            {
                string head = HeadOf(rest);
                // Unless the whole sentence is kept, the head is stripped along with its separator
                // to leave the reason. A " (" tail loses its brackets only when it ends in ")".
                string after = rest.Length > head.Length ? rest.Substring(head.Length) : string.Empty;
                if (after.StartsWith(": ", StringComparison.Ordinal)) reason = after.Substring(2);
                else if (after.StartsWith(" · ", StringComparison.Ordinal)) reason = after.Substring(3);
                else if (after.StartsWith(" (", StringComparison.Ordinal) && after.EndsWith(")", StringComparison.Ordinal)) reason = after.Substring(2, after.Length - 3);
                else reason = after;
                reason = reason.Trim();
            }
            // The place is carried once for the whole line in the facts tail, not per archive.
            reason = WithoutPlace(reason);
            // Reasons longer than 90 characters are cut to 90 and end with an ellipsis.
            if (reason.Length > 90) reason = reason.Substring(0, 90).TrimEnd() + "…";
            StringBuilder sb = new StringBuilder("(");
            sb.Append(name);
            if (reason.Length > 0) sb.Append(" — ").Append(reason);
            if (group.Items.Count > 1) sb.Append(" · 외 ").Append(Number(group.Items.Count - 1)).Append('개');
            sb.Append(')');
            return sb.ToString();
        }

        private static string NameOf(string path)
        {
            // Trailing slashes are trimmed first, so "C:\dir\" names "dir". Both slash kinds count
            // as separators.
            string trimmed = (path ?? string.Empty).TrimEnd('\\', '/');
            int cut = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
            return cut < 0 ? trimmed : trimmed.Substring(cut + 1);
        }

        private static string Number(int value)
        {
            // Invariant culture keeps the digits the same on any machine, which the text-only
            // tests rely on.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
