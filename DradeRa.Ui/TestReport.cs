/*
 * Turns the result of one archive check (an extraction run, a direct ZIP or RAR check, a full read
 * of a compressed stream, or a 7-Zip run) into a TestOutcome holding a verdict, a process exit
 * code and one Korean sentence. Extraction and ZIP results are first sorted into a private Tally.
 * Say then reduces the Tally to one outcome in a fixed priority: damage first, then locked
 * entries, then unwritable names, then sound. Failures that end a check early go through Stopped,
 * which sorts file-access errors and non-archives as unchecked and everything else as damage.
 * Small helpers format counts with the invariant culture and build the "and N others" suffixes and
 * trailing notes.
 */
using DradeRa.Core.Formats;
using DradeRa.Core.Ops;
using DradeRa.Core.Safety;

namespace DradeRa.Ui;

/// <summary>
/// 검사 한 번의 답을 판정·종료 코드·한 문장으로 엮습니다.
/// </summary>
public static class TestReport
{
    /// <summary>
    /// Appended to several unchecked outcomes so the sentence says that whether the content is
    /// damaged cannot be known.
    /// </summary>
    private const string CannotKnow = "⚠ 상했는지 아닌지는 알 수 없습니다.";

    /// <summary>풀기를 시켜 한 검사의 답을 엮습니다.</summary>
    public static TestOutcome OfExtract(ExtractResult r, TestPlan plan, string archivePath)
    {
        // Cancellation is tested before the error, so a cancelled run that also carries an error
        // is still reported as stopped, with OkCount showing how far it got.
        if (r.Cancelled)
        {
            return Make(TestVerdict.Stopped, 2,
                $"멈췄습니다: {Num(r.OkCount)}개까지 검사했습니다");
        }

        // Tail adds " · " plus VolumeNote only when the note is non-empty, so an empty note leaves
        // the error sentence unchanged.
        if (r.Error is not null)
        {
            TestOutcome stopped = OfExtractError(r, plan, archivePath);
            stopped.Sentence += Tail(r.VolumeNote);
            return stopped;
        }

        // A hand-off to 7-Zip is reported as sound with exit code 0 without looking at any of the
        // counts below.
        if (r.HandedToSevenZip)
        {
            return Make(TestVerdict.Sound, 0, "이상 없습니다 (2GB 가 넘어 이 기계의 7-Zip 이 검사했습니다)");
        }

        // VerifiedFolders is capped at OkCount so Ok cannot go negative: OkCount 10 with
        // VerifiedFolders 3 gives 7, and with VerifiedFolders 12 it gives 0.
        Tally t = new Tally
        {
            Ok = r.OkCount - Math.Min(r.VerifiedFolders, r.OkCount),
        };
        // TestTally.Of sorts the failures into groups; only the damaged group is turned into name
        // and label pairs here, while the other groups are copied as they are.
        TestTally sorted = TestTally.Of(r, Labels.ErrorText);
        t.Archive.AddRange(sorted.Archive);
        t.Locked.AddRange(sorted.Locked);
        t.Unwritable.AddRange(sorted.Unwritable);
        foreach (ExtractFailure f in sorted.Damaged)
        {
            t.Damaged.Add(new KeyValuePair<string, string>(f.Name, Labels.ErrorText(f.Reason)));
        }

        // Failures counted in FailCount but without their own entry count as unnamed damage;
        // FailCount 5 with 3 listed failures gives 2, and Max keeps the result at 0 if more
        // failures are listed than counted.
        t.UnnamedDamaged = Math.Max(0, r.FailCount - r.Failures.Count);
        // Only renamed entries whose NameFixed flag is set are listed, each written as "name →
        // saved name".
        for (int i = 0; i < r.Renamed.Count; i++)
        {
            if (r.Renamed[i].NameFixed)
            {
                t.WillRename.Add(r.Renamed[i].Name + " → " + r.Renamed[i].SavedAs);
            }
        }

        // The Bandizip note is added only when Say found the archive sound, so it never softens a
        // damaged or locked sentence.
        TestOutcome said = Say(t, plan.Caveat, plan.IsTar, archivePath);
        if (r.HandedToBandizip && said.Verdict == TestVerdict.Sound)
        {
            said.Sentence += " (럭스집 읽개가 읽지 않는 꼴이라 이 기계의 반디집이 풀어 보았습니다)";
        }

        // The volume note is added only to non-sound answers, while the format note below is added
        // in every case.
        if (said.Verdict != TestVerdict.Sound)
        {
            said.Sentence += Tail(r.VolumeNote);
        }

        said.Sentence += Tail(r.FormatNote);
        return said;
    }

    /// <summary>
    /// The exit code depends on the route: tar read errors get 3, big-stream and 7-Zip routes get
    /// 2, and any other route either reports a locked archive with exit code 1 or falls through to
    /// Stopped.
    /// </summary>
    private static TestOutcome OfExtractError(ExtractResult r, TestPlan plan, string archivePath)
    {
        string raw = r.Error ?? string.Empty;
        switch (plan.Route)
        {
            case TestRoute.Tar:
                return Make(TestVerdict.Unchecked, 3, "압축파일을 읽지 못했습니다: " + Labels.ErrorText(raw));

            case TestRoute.BigStream:
                return Make(TestVerdict.Unchecked, 2, "검사하지 못했습니다: " + Labels.ErrorText(raw));

            case TestRoute.SevenZipTool:
                return Make(TestVerdict.Unchecked, 2, "검사 실패: " + Labels.ErrorText(raw));

            default:
                if (ZipVerify.IsLockedReason(raw))
                {
                    return Make(TestVerdict.Locked, 1,
                        "암호가 걸려 있어 검사하지 못했습니다 " + CannotKnow);
                }

                return Stopped(raw, archivePath);
        }
    }

    /// <summary>ZIP 을 직접 열어 본 검사의 답을 엮습니다.</summary>
    public static TestOutcome OfZip(ZipVerifyResult v, string archivePath)
    {
        // Every kind except the default ends the check without entry counts; all of them are
        // unchecked with exit code 2, except Stopped, which reports a halt and the number checked
        // so far.
        switch (v.Kind)
        {
            case ZipVerifyKind.Missing:
                return Make(TestVerdict.Unchecked, 2, "검사하지 못했습니다: 파일을 찾을 수 없습니다");
            case ZipVerifyKind.File:
                return Make(TestVerdict.Unchecked, 2,
                    "검사하지 못했습니다: " + ReadTrouble(v.Error) + " " + CannotKnow);
            case ZipVerifyKind.NotArchive:
                return Make(TestVerdict.Unchecked, 2,
                    "검사하지 못했습니다 — 압축파일을 읽지 못했습니다: " + v.Error);
            // Truncated passes a fixed English message through Labels.ErrorText, so it gets the
            // same wording as the matching extraction error, and then suggests the repair command.
            case ZipVerifyKind.Truncated:
                return Make(TestVerdict.Unchecked, 2,
                    "검사하지 못했습니다 — 압축파일을 읽지 못했습니다: "
                    + Labels.ErrorText("Central directory extends beyond end of file.")
                    + ". 「망가진 것 살리기」로 살려 볼 수 있습니다");
            case ZipVerifyKind.Unreadable:
                return Make(TestVerdict.Unchecked, 2,
                    "검사하지 못했습니다 — 압축파일을 읽지 못했습니다: " + Labels.ErrorText(v.Error));
            case ZipVerifyKind.Stopped:
                return Make(TestVerdict.Stopped, 2,
                    "멈췄습니다: " + Num(v.Normal) + "개까지 검사했습니다");
            default:
                // A finished ZIP check is reduced through the same Tally and Say path as
                // extraction, with no caveat and treated as non-tar.
                Tally t = new Tally { Ok = v.Normal };
                for (int i = 0; i < v.Damaged.Count; i++)
                {
                    t.Damaged.Add(new KeyValuePair<string, string>(
                        v.Damaged[i].Name, Labels.ErrorText(v.Damaged[i].Reason)));
                }

                t.Locked.AddRange(v.Locked);
                t.Unwritable.AddRange(v.Unwritable);
                t.WillRename.AddRange(v.WillRename);
                return Say(t, string.Empty, false, archivePath);
        }
    }

    /// <summary>RAR 검사의 답을 엮습니다.</summary>
    public static TestOutcome OfRar(RarVerifyResult v, string archivePath)
    {
        // Every branch here takes its exit code from v.ExitCode, except StartBroken, which uses
        // whatever Stopped picks.
        switch (v.Kind)
        {
            case RarVerifyKind.Missing:
                return Make(TestVerdict.Unchecked, v.ExitCode, "검사하지 못했습니다: 파일을 찾을 수 없습니다");
            case RarVerifyKind.File:
                return Make(TestVerdict.Unchecked, v.ExitCode,
                    "검사하지 못했습니다: " + ReadTrouble(v.Error) + " " + CannotKnow);
            case RarVerifyKind.Stopped:
                return Make(TestVerdict.Stopped, v.ExitCode,
                    "멈췄습니다: " + Num(v.Ok) + "개까지 검사했습니다");
            case RarVerifyKind.Legacy:
                return Make(TestVerdict.Unchecked, v.ExitCode,
                    "검사하지 못했습니다: 옛 판 RAR(4 이하)은 럭스집이 직접 읽지 못합니다"
                    + " — 이 기계에 7-Zip 이 깔려 있으면 그것으로 검사합니다 " + CannotKnow);
            // For an old RAR that 7-Zip checked, the helper's result alone decides between sound
            // and unchecked, and HelperWhy gives the reason when it failed.
            case RarVerifyKind.HelperLegacy:
            {
                if (!v.HelperOk)
                {
                    return Make(TestVerdict.Unchecked, v.ExitCode,
                        "검사 실패: 옛 판 RAR(4 이하)이라 이 기계의 7-Zip 이 대신 검사했습니다 — " + v.HelperWhy);
                }

                return Make(TestVerdict.Sound, v.ExitCode,
                    "이상 없습니다 (옛 판 RAR(4 이하)이라 이 기계의 7-Zip 이 대신 검사했습니다)");
            }
            case RarVerifyKind.Error:
                return Make(TestVerdict.Unchecked, v.ExitCode,
                    "검사하지 못했습니다: " + Labels.ErrorText(v.Error) + " " + CannotKnow);
            case RarVerifyKind.StartBroken:
                return Stopped(v.Error, archivePath);
            case RarVerifyKind.Damaged:
                return Make(TestVerdict.Damaged, v.ExitCode, "손상되었습니다: RAR 파일이 망가졌습니다");
            case RarVerifyKind.Locked:
                return Make(TestVerdict.Unchecked, v.ExitCode,
                    "검사하지 못했습니다: 목록까지 암호가 걸려 있습니다 " + CannotKnow);
            // When some entries were checked directly and 7-Zip checked the rest, the sentence
            // gives both counts, Ok and Cannot.
            case RarVerifyKind.HelperDone:
            {
                if (!v.HelperOk)
                {
                    return Make(TestVerdict.Unchecked, v.ExitCode,
                        "검사 실패: 럭스집이 직접 본 " + Num(v.Ok) + "개는 이상 없고, 나머지 "
                        + Num(v.Cannot) + "개는 이 기계의 7-Zip 이 통째로 검사했습니다 — " + v.HelperWhy);
                }

                return Make(TestVerdict.Sound, v.ExitCode,
                    "이상 없습니다: 럭스집이 직접 본 것 " + Num(v.Ok) + "개 · 나머지 " + Num(v.Cannot)
                    + "개는 이 기계의 7-Zip 이 통째로 검사했습니다");
            }
            // The reason list names only categories with a positive count, joined with " · "; for
            // example, Compressed 2 and Locked 1 give two parts inside the parentheses.
            default:
                string cannot = string.Empty;
                if (v.Cannot > 0)
                {
                    List<string> why = new List<string>();
                    if (v.Compressed > 0)
                    {
                        why.Add("눌려 있음 " + Num(v.Compressed) + "개 — 7-Zip 을 설치하시면 그것으로 검사합니다");
                    }

                    if (v.Locked > 0)
                    {
                        why.Add("암호가 걸림 " + Num(v.Locked) + "개");
                    }

                    if (v.Split > 0)
                    {
                        why.Add("조각에 걸침 " + Num(v.Split) + "개");
                    }

                    if (v.Unsigned > 0)
                    {
                        why.Add("지문(CRC)이 안 적힘 " + Num(v.Unsigned) + "개 — 견줄 것이 없습니다");
                    }

                    cannot = "검사하지 못한 것 " + Num(v.Cannot) + "개 (" + string.Join(" · ", why) + ")"
                        + " — 상했는지 아닌지는 알 수 없습니다";
                }

                // Bad entries outrank unchecked ones: with Bad 3 and at least one name, the first
                // name is shown followed by " 외 2개", and any unchecked note and the ok count come
                // after it.
                if (v.Bad > 0)
                {
                    string who = v.BadNames.Count > 0 ? " (" + v.BadNames[0] + Others(v.Bad) + ")" : string.Empty;
                    return Make(TestVerdict.Damaged, v.ExitCode,
                        "손상된 항목이 있습니다: " + Num(v.Bad) + "개" + who
                        + (cannot.Length > 0 ? " · " + cannot : string.Empty)
                        + " · 이상 없는 것 " + Num(v.Ok) + "개");
                }

                // With nothing bad but some entries unchecked, the verdict is Unchecked even
                // though every entry that was checked passed.
                if (v.Cannot > 0)
                {
                    return Make(TestVerdict.Unchecked, v.ExitCode,
                        cannot + " · 검사한 것 " + Num(v.Ok) + "개는 이상 없습니다");
                }

                return Make(TestVerdict.Sound, v.ExitCode, "이상 없습니다: " + Num(v.Ok) + "개 모두 정상");
        }
    }

    /// <summary>누름 줄기를 끝까지 읽어 본 검사의 답을 엮습니다.</summary>
    public static TestOutcome OfPacked(long plainLength, string archivePath)
    {
        // Formats without a stored checksum get a softer lead; the length uses N0 with the
        // invariant culture, so 1234567 prints as "1,234,567".
        bool unverified = PackedTail.IsUnverified(archivePath);
        string lead = unverified ? "구조는 이상 없습니다: " : "이상 없습니다: ";
        return Make(TestVerdict.Sound, 0,
            lead + plainLength.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
            + "바이트" + PackedNotes(archivePath));
    }

    /// <summary>검사하지 못한 답을 까닭과 함께 냅니다.</summary>
    public static TestOutcome Unchecked(string rawWhy, int exitCode)
    {
        return Make(TestVerdict.Unchecked, exitCode, "검사하지 못했습니다: " + Labels.ErrorText(rawWhy));
    }

    /// <summary>7-Zip 에 맡긴 검사의 답.</summary>
    public static TestOutcome OfSevenZipTool(SevenZipToolResult run)
    {
        // On failure, the whole prefix plus the tool's error goes through Labels.ErrorText as one
        // message.
        if (run.Ok)
        {
            return Make(TestVerdict.Sound, 0, "이상 없습니다 (2GB 가 넘어 이 기계의 7-Zip 이 검사했습니다)");
        }

        return Make(TestVerdict.Unchecked, 2,
            "검사 실패: " + Labels.ErrorText(
                "2GB 가 넘어 이 기계의 7-Zip 에 검사를 넘겼습니다 — " + run.Error));
    }

    /// <summary>멈춘 검사의 답 — 파일을 읽지 못한 것은 손상이 아니라 검사하지 못한 것으로 받습니다.</summary>
    public static TestOutcome Stopped(string? rawMessage, string archivePath)
    {
        // The checks run in this order: file access errors (unchecked), then not an archive
        // (unchecked), then password messages, then everything else as damage with exit code 1.
        string raw = rawMessage ?? string.Empty;
        if (raw.StartsWith(ReadForbidden, StringComparison.Ordinal)
            || raw.StartsWith(ReadDenied, StringComparison.Ordinal))
        {
            return Make(TestVerdict.Unchecked, 2, "검사하지 못했습니다: " + ReadTrouble(raw) + " " + CannotKnow);
        }

        string why = Labels.ErrorText(raw);
        // FormatSniffer is asked what the file's head looks like; any exception, including from
        // reading, leaves want empty and the extra clause is left out.
        if (IsNotAnArchive(why))
        {
            string want = string.Empty;
            try
            {
                want = FormatSniffer.ExplainMismatch(ReadHead(archivePath), archivePath);
            }
            catch (Exception)
            {
                want = string.Empty;
            }

            return Make(TestVerdict.Unchecked, 2,
                "검사하지 못했습니다 — 압축파일이 아닙니다: " + why + (want.Length > 0 ? " · " + want : string.Empty));
        }

        // Password messages are returned word for word as Damaged with exit code 1, without the
        // damage prefix.
        if (why.StartsWith("암호가", StringComparison.Ordinal))
        {
            return Make(TestVerdict.Damaged, 1, why); // extract의 두 멈춤("암호가 틀립니다/필요합니다")을 그대로
        }

        return Make(TestVerdict.Damaged, 1, "손상되었습니다: " + why);
    }

    /// <summary>다른 프로그램이 쥐고 있어 읽지 못했다는 시스템 문구의 머리.</summary>
    private const string ReadForbidden = "The process cannot access the file";

    /// <summary>
    /// Start of the system message for a permission failure, matched ordinally as a prefix.
    /// </summary>
    private const string ReadDenied = "Access to the path";

    /// <summary>항목별로 센 결과를 한 문장의 답으로 엮습니다.</summary>
    private static TestOutcome Say(Tally t, string caveat, bool isTar, string archivePath)
    {
        // Named and unnamed damage are added together, so the count can be higher than the number
        // of names shown.
        int broken = t.Damaged.Count + t.UnnamedDamaged;
        string lockedNote = t.Locked.Count == 0
            ? string.Empty
            : " · 암호가 걸려 검사하지 못한 것 " + Num(t.Locked.Count) + "개 (" + t.Locked[0] + Others(t.Locked.Count)
              + ") — 상했는지 아닌지는 알 수 없습니다";
        string unwritable = t.Unwritable.Count == 0
            ? string.Empty
            : " · 풀 수 없는 이름 " + Num(t.Unwritable.Count) + "개 (" + t.Unwritable[0]
              + Others(t.Unwritable.Count) + ") — 내용이 성해도 풀 때 건너뜁니다";
        // Any entry damage or archive-level damage makes the verdict Damaged with exit code 1, and
        // the locked and unwritable notes are added after the head.
        if (broken > 0 || t.Archive.Count > 0)
        {
            string head;
            if (broken > 0)
            {
                string who = t.Damaged.Count > 0
                    ? " (" + t.Damaged[0].Key + ": " + t.Damaged[0].Value + Others(broken) + ")" : string.Empty;
                head = "손상된 항목이 있습니다: " + Num(broken) + "개" + who;
                // At most two archive-level messages are added after the entry damage.
                for (int i = 0; i < t.Archive.Count && i < 2; i++)
                {
                    head += " · 압축파일도 손상되었습니다: " + t.Archive[i];
                }
            }
            else
            {
                // With only archive-level damage, the first two messages (or fewer) are joined.
                head = "손상되었습니다: " + string.Join(" · ", t.Archive.GetRange(0, Math.Min(2, t.Archive.Count)));
            }

            string detail = head + lockedNote + unwritable;
            // The caveat is added only when entries are broken, not for archive-level damage
            // alone.
            if (caveat.Length > 0 && broken > 0)
            {
                detail += " " + caveat;
            }

            return Make(TestVerdict.Damaged, 1, detail);
        }

        // Locked entries come next; the unwritable note is still added so that neither problem is
        // hidden.
        if (t.Locked.Count > 0)
        {
            return Make(TestVerdict.Locked, 1, "암호가 걸려 검사하지 못한 것이 있습니다: " + Num(t.Locked.Count)
                + "개 (" + t.Locked[0] + Others(t.Locked.Count) + ") — 상했는지 아닌지는 알 수 없습니다"
                + " · 검사한 것 " + Num(t.Ok) + "개는 이상 없습니다" + unwritable);
        }

        if (t.Unwritable.Count > 0)
        {
            // Names that cannot be written give exit code 0 for tar and 1 for other formats; the
            // caveat and rename note are added.
            return Make(TestVerdict.Names, isTar ? 0 : 1, "풀 수 없는 이름이 있습니다: " + Num(t.Unwritable.Count)
                + "개 (" + t.Unwritable[0] + Others(t.Unwritable.Count) + ") — 내용이 성해도 풀 때 건너뜁니다"
                + " · 검사한 것 " + Num(t.Ok) + "개는 이상 없습니다" + (caveat.Length > 0 ? " " + caveat : string.Empty)
                + RenameNote(t));
        }

        string note = RenameNote(t);
        // A non-empty caveat changes the sound line to say that only the header information
        // passed.
        string soundLine = caveat.Length > 0
            ? "머리 정보는 이상 없습니다: " + Num(t.Ok) + "개 " + caveat
            : "이상 없습니다: " + Num(t.Ok) + "개 모두 정상";
        return Make(TestVerdict.Sound, 0, soundLine + note + PackedNotes(archivePath));
    }

    /// <summary>
    /// Returns empty when no entry will be renamed; otherwise it gives the count, the first name
    /// and an "others" suffix.
    /// </summary>
    private static string RenameNote(Tally t)
    {
        if (t.WillRename.Count == 0)
        {
            return string.Empty;
        }

        return " · 풀 때 이름을 바꿔 저장할 항목 " + Num(t.WillRename.Count)
            + "개 (윈도우에서 쓸 수 없거나 속기 쉬운 이름입니다 — 파일은 성합니다: "
            + t.WillRename[0] + Others(t.WillRename.Count) + ")";
    }

    /// <summary>누름 줄기 뒤에 남은 바이트와 검사값이 없는 형식인지를 덧붙일 말로 냅니다.</summary>
    private static string PackedNotes(string archivePath)
    {
        string notes = string.Empty;
        // Trailing bytes after the compressed stream are mentioned only when their count is
        // positive, and formats without a checksum add a warning.
        long tail = PackedTail.TrailingOf(archivePath);
        if (tail > 0)
        {
            notes = notes + " · " + PackedTail.TrailingText(tail);
        }

        if (PackedTail.IsUnverified(archivePath))
        {
            notes += " ⚠ 검사값이 없는 형식이라 내용이 상했는지는 알 수 없습니다";
        }

        return notes;
    }

    /// <summary>실패 까닭이 경로 지킴이가 그 이름을 거절한 까닭과 같은지 봅니다.</summary>
    public static bool NameRefused(ExtractFailure failure)
    {
        // True only when PathGuard rejects the entry's name and its reason matches the failure's
        // reason exactly; an empty reason never counts.
        if (string.IsNullOrEmpty(failure.Reason))
        {
            return false;
        }

        PathGuardResult guard = PathGuard.ForExtract(failure.Name);
        return !guard.Allowed && string.Equals(guard.Reason, failure.Reason, StringComparison.Ordinal);
    }

    /// <summary>까닭이 「압축파일이 아닙니다」 꼴인지 봅니다(내용 손상은 빼고).</summary>
    public static bool IsNotAnArchive(string why)
    {
        // The "아닙니다" ending marks a not-an-archive message, and the "내용이 손상" prefix is excluded so
        // messages about damaged content stay out.
        return why.EndsWith("아닙니다", StringComparison.Ordinal)
            && !why.StartsWith("내용이 손상", StringComparison.Ordinal);
    }

    /// <summary>파일을 읽지 못한 까닭 — 다른 프로그램이 쓰고 있는지, 권한이 없는지로 나눕니다.</summary>
    internal static string ReadTrouble(string? raw)
    {
        // Uses the same two system prefixes as Stopped; any other message is labelled and wrapped
        // in parentheses.
        string message = raw ?? string.Empty;
        if (message.StartsWith(ReadForbidden, StringComparison.Ordinal))
        {
            return "다른 프로그램이 쓰고 있어 읽지 못했습니다 (그 프로그램을 닫고 다시 해 보세요)";
        }

        if (message.StartsWith(ReadDenied, StringComparison.Ordinal))
        {
            return "읽을 권한이 없어 읽지 못했습니다";
        }

        return "파일을 읽지 못했습니다 (" + Labels.ErrorText(message) + ")";
    }

    /// <summary>형식을 가려 보기 위한 앞머리를 읽습니다 — 읽지 못하면 빈 배열입니다.</summary>
    private static byte[] ReadHead(string path)
    {
        try
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // Reads at most 40960 bytes, or the whole file if it is shorter; the loop is
                // needed because Read may return fewer bytes than asked for, and it stops at end
                // of stream.
                int count = (int)Math.Min(stream.Length, 40960L);
                byte[] ahead = new byte[count];
                int total = 0;
                while (total < count)
                {
                    int got = stream.Read(ahead, total, count - total);
                    if (got <= 0)
                    {
                        break;
                    }

                    total += got;
                }

                return ahead;
            }
        }
        catch (Exception)
        {
            // Any failure to open or read gives an empty array instead of throwing.
            return Array.Empty<byte>();
        }
    }

    private static TestOutcome Make(TestVerdict verdict, int exitCode, string sentence)
    {
        return new TestOutcome { Verdict = verdict, ExitCode = exitCode, Sentence = sentence };
    }

    private static string Num(int n)
    {
        return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A total of 1 gives an empty string, and a total of 4 gives " 외 3개", since the first item is
    /// already named.
    /// </summary>
    private static string Others(int total)
    {
        return total > 1 ? " 외 " + Num(total - 1) + "개" : string.Empty;
    }

    private static string Tail(string? note)
    {
        return string.IsNullOrEmpty(note) ? string.Empty : " · " + note;
    }

    /// <summary>
    /// Per-entry counts for one check: Ok is the number of passed entries, UnnamedDamaged counts
    /// failures that have no name, and Damaged pairs each name with its labelled reason.
    /// </summary>
    private sealed class Tally
    {
        public int Ok;

        public int UnnamedDamaged;

        public readonly List<KeyValuePair<string, string>> Damaged = new List<KeyValuePair<string, string>>();

        public readonly List<string> Locked = new List<string>();

        public readonly List<string> Unwritable = new List<string>();

        public readonly List<string> Archive = new List<string>();

        public readonly List<string> WillRename = new List<string>();
    }
}
