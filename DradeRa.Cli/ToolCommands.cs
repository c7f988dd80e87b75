/*
 * Runs the convert, rename, rename-undo and repair tool commands. Run dispatches on the first
 * argument, and each handler parses its own flags, checks its inputs, calls one Core operation,
 * prints the outcome and returns an exit code: 2 for bad usage, higher codes for failed or partial
 * work. Rename and rename-undo share the journal file at RenameJournal.DefaultPath. Rename writes
 * it after changing at least one name, and undo reads it, applies the reverse plan and deletes it,
 * so only the latest batch can be undone.
 */
using System.Globalization;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;
using DradeRa.Ui;

namespace DradeRa.Cli;

/// <summary>도구 명령 입구:
/// <c>dradera convert 파일 -fmt:tgz [-o:…] [-p:암호]</c>,
/// <c>dradera rename [파일…] [-by:방법] [-new:기본이름] [-start:숫자] [-digits:숫자] [-dry]</c>,
/// <c>dradera rename-undo</c>,
/// <c>dradera repair 부서진.zip [-o:살린것.zip]</c>.</summary>
public static class ToolCommands
{
    /// <summary>
    /// The most entry-level convert failures listed by name; the rest are reported as a count.
    /// </summary>
    private const int ConvertFailureLines = 3;

    /// <summary>
    /// These four names are the only ones Run handles; any other first argument makes Run return 2.
    /// </summary>
    public static bool IsToolCommand(string command) =>
        command == "convert" || command == "rename" || command == "rename-undo" || command == "repair";

    public static int Run(string[] args)
    {
        // With no arguments there is no command to dispatch, so this is a usage error.
        if (args.Length == 0) return 2;
        switch (args[0])
        {
            case "convert": return RunConvert(args);
            case "rename": return RunRename(args);
            case "rename-undo": return RunRenameUndo();
            case "repair":
            {
                // Repair parsing sets the output from -o: (the last one wins) and silently ignores
                // other dash flags, unlike convert and rename, which reject unknown flags.
                List<string> rest = new List<string>();
                string? output = null;
                for (int a = 1; a < args.Length; a++)
                {
                    if (args[a].StartsWith("-o:", StringComparison.Ordinal)) output = args[a].Substring(3);
                    else if (!args[a].StartsWith("-", StringComparison.Ordinal)) rest.Add(args[a]);
                }
                // Any number of positional arguments is passed on; RunRepair insists on exactly
                // one.
                return RunRepair(rest, output);
            }
        }
        // An unknown first argument is a usage error.
        return 2;
    }

    /// <summary>와일드카드(* ?)가 든 인자를 맞는 파일들로 펼친다 — 맞는 것이 없거나 못 읽으면 인자 그대로.</summary>
    private static IEnumerable<string> ExpandWildcards(string arg)
    {
        // An argument without * or ? is returned unchanged, without touching the file system.
        if (arg.IndexOf('*') < 0 && arg.IndexOf('?') < 0) return new[] { arg };

        // A bare mask such as "*.jpg" has no directory part, so the current directory is searched.
        string dir = Path.GetDirectoryName(arg) ?? string.Empty;
        if (dir.Length == 0) dir = ".";
        // Only the file-name part can hold wildcards; the directory part is used literally.
        string mask = Path.GetFileName(arg);
        try
        {
            List<string> found = new List<string>(Directory.GetFiles(dir, mask));
            // Sorting ignoring case gives a stable order for numbering, e.g. "b.jpg" and "A.jpg"
            // become "A.jpg", "b.jpg".
            found.Sort(StringComparer.OrdinalIgnoreCase);
            // With no match, the original argument is kept so that it still reaches the rename
            // planner.
            return found.Count > 0 ? found : new List<string> { arg };
        }
        catch
        {
            // Any failure while listing the directory (missing folder, bad mask) also falls back
            // to the argument as given.
            return new[] { arg };
        }
    }

    /// <summary>
    /// 부서진 ZIP을 살린다 — 읽히는 항목을 새 ZIP(-o:를 안 주면 {이름}_살린것.zip)에 담고,
    /// 못 살린 항목은 까닭과 함께 적는다.
    /// </summary>
    private static int RunRepair(List<string> files, string? output)
    {
        // Exactly one archive is required; zero or several give a usage error.
        if (files.Count != 1)
        {
            Console.WriteLine("살릴 압축파일을 하나 주세요: dradera repair 망가진.zip [-o:살린것.zip]");
            return 2;
        }
        if (!File.Exists(files[0]))
        {
            Console.WriteLine("파일이 없습니다: {0}", files[0]);
            return 2;
        }

        // Without -o:, the output goes next to the source, e.g. "x/a.zip" becomes "x/a" +
        // RepairPlan.Suffix + ".zip".
        string target = string.IsNullOrEmpty(output)
            ? Path.Combine(Path.GetDirectoryName(files[0]) ?? ".", Path.GetFileNameWithoutExtension(files[0]) + RepairPlan.Suffix + ".zip")
            : output;
        RepairResult r = ZipRepair.Recover(files[0], target);

        // When recovery fails as a whole, the entries that could not be saved are still listed,
        // and the exit code is 4.
        if (r.Error is not null)
        {
            Console.WriteLine("살리지 못했습니다: {0}", r.Error);
            foreach (RepairItem lost in r.Items)
                if (!lost.Saved)
                    Console.WriteLine("  못 살림: {0} ({1})", lost.Name, lost.Reason);
            return 4;
        }

        Console.WriteLine("살렸습니다: {0} → {1}", RepairPlan.CountSaid(r), target);
        foreach (RepairItem lost in r.Items)
            if (!lost.Saved)
                Console.WriteLine("  못 살림: {0} ({1})", lost.Name, lost.Reason);

        // A partial recovery exits with 6 so that scripts can tell it from a full one (0).
        return r.Lost > 0 ? 6 : 0;
    }

    private static int RunConvert(string[] args)
    {
        List<string> files = new List<string>();
        string? output = null;
        string? format = null;
        string? password = null;
        // A later occurrence of -fmt:, -o: or -p: overrides an earlier one, and any other dash
        // argument stops with 2.
        for (int a = 1; a < args.Length; a++)
        {
            string arg = args[a];
            if (!arg.StartsWith("-")) files.Add(arg);
            else if (arg.StartsWith("-fmt:")) format = arg.Substring(5);
            else if (arg.StartsWith("-o:")) output = arg.Substring(3);
            else if (arg.StartsWith("-p:")) password = arg.Substring(3);
            else
            {
                Console.WriteLine("모르는 칸입니다: " + arg);
                return 2;
            }
        }

        // Exactly one source archive is accepted.
        if (files.Count != 1)
        {
            Console.WriteLine("압축파일을 하나 주세요");
            return 2;
        }
        // There is no default format; the message lists the accepted ids.
        if (format is null)
        {
            Console.WriteLine("형식을 주세요 (-fmt:zip 7z tgz tzst txz tbz2 tar)");
            return 2;
        }

        // 이 형식으로는 못 내보낸다는 말 — Core가 판단한다
        string? refusal = ArchiveConvert.Refusal(files[0], format);
        // Core's refusal is checked before any work, and a refusal returns 3.
        if (refusal is not null)
        {
            Console.WriteLine(refusal);
            return 3;
        }
        // 지도를 못 읽었으면 그 까닭을 적는 말
        using (FormatRoute.Lease probe = FormatRoute.Open(files[0]))
            if (probe.Note is not null) Console.WriteLine(probe.Note);

        // 암호를 다시 걸 수 없는 형식이면 바꾸지 않는다
        string? targetPassword = null;
        // A password means the source is locked. If the target format cannot be locked again,
        // conversion is refused with 3 rather than writing an unlocked copy.
        if (password is not null)
        {
            if (!CompressOperation.PasswordSupported(format))
            {
                Console.WriteLine("잠긴 압축파일은 " + format + " 로 다시 잠글 수 없어 바꾸지 않았습니다");
                return 3;
            }
            targetPassword = password;
        }

        // The password opens the source, and TargetPassword, which stays null when no password was
        // given, locks the output. An empty OutputPath and level 5 are passed, with no progress
        // callback.
        ArchiveConvertResult result = ArchiveConvert.Run(new ArchiveConvertRequest
        {
            SourcePath = files[0],
            TargetFormat = format,
            OutputPath = output ?? string.Empty,
            Password = password,
            TargetPassword = targetPassword,
            Level = 5,
        }, null, CliCancel.Token);
        // Cancellation and failure both exit with 4; only failure lists its reasons.
        if (result.Cancelled)
        {
            Console.WriteLine("멈췄습니다");
            return 4;
        }
        if (result.Error is not null)
        {
            Console.WriteLine("바꾸지 못했습니다: " + ConvertSummary.Why(result));
            SayConvertFailures(result);
            return 4;
        }

        // Sizes are printed as plain invariant byte counts, e.g. "1048576B".
        Console.WriteLine("바꿨습니다: " + result.OutputPath + " · " + result.SourceBytes.ToString(CultureInfo.InvariantCulture) +
                          "B → " + result.OutputBytes.ToString(CultureInfo.InvariantCulture) + "B");
        // 지움 표시 항목은 옮기지 않았다고 알린다
        if (result.SkippedAntiItems.Count > 0)
            Console.WriteLine("⚠ 지움 표시 항목 {0}개는 옮기지 않았습니다 (파일이 아니라 「이 이름을 지워라」는 표시입니다): {1}",
                result.SkippedAntiItems.Count, string.Join(", ", result.SkippedAntiItems));
        // Core's notices are printed after the summary, one per line.
        for (int i = 0; i < result.Notices.Count; i++)
            Console.WriteLine(result.Notices[i]);
        return 0;
    }

    /// <summary>실패를 적는다 — 항목 실패는 몇 개까지만 적고 나머지는 개수로 말한다.</summary>
    private static void SayConvertFailures(ArchiveConvertResult result)
    {
        // Archive-level failures are always printed. Entry failures are printed up to
        // ConvertFailureLines and the rest counted, e.g. 5 entry failures give 3 lines and "… 외
        // 2개".
        int shown = 0;
        int readFails = 0;   // 압축파일 자체가 아닌 항목 실패만 센다
        foreach (ExtractFailure fail in result.Failures)
        {
            if (fail.AboutArchive)
                Console.WriteLine("⚠ {0}", ConvertReason(fail.Reason));
            else
            {
                readFails++;
                if (shown < ConvertFailureLines)
                {
                    Console.WriteLine("  - {0} ({1})", fail.Name, ConvertReason(fail.Reason));
                    shown++;
                }
            }
        }
        // The tail line appears only when some entry failures were not shown.
        if (readFails > shown) Console.WriteLine("  … 외 {0}개", readFails - shown);
        // The hint repeats the flag that supplies a password for a locked source.
        if (result.NeedsPassword) Console.WriteLine("-p:암호 로 암호를 알려 주세요");
        if (result.NameBlocks.Count > 0)
            Console.WriteLine("원본은 그대로입니다. 풀기(x)로는 풀 수 있습니다 — 풀 때는 이름을 고쳐 저장하고 무엇을 바꿨는지 알려 드립니다");
        if (result.CaseClashes.Count > 0)
            Console.WriteLine("원본은 그대로입니다. 풀기(x)로는 풀 수 있습니다");
    }

    /// <summary>실패 까닭을 사람이 읽는 말로.</summary>
    private static string ConvertReason(string? reason) => ConvertSummary.Reason(reason);

    /// <summary>
    /// rename: 파일 이름만 바꾼다(확장자는 그대로). 방식은 -by:로 고르고, 안 적으면 번호붙이기(number).
    /// 인자를 <see cref="RenameInputs"/>로 옮긴 뒤 묶음(RenamePresets)·이름 바꾸기(BulkRename)는
    /// GUI와 똑같이 쓴다. 뭐가 바뀌는지는 늘 먼저 말한다(-dry는 거기서 멈춘다).
    /// </summary>
    private static int RunRename(string[] args)
    {
        List<string> files = new List<string>();
        string? by = null;
        string? newName = null;
        // Defaults: numbering starts at 1 with 3 digits, spaces are tidied, and " - " is the
        // separator.
        int start = 1;
        int digits = 3;
        string? pattern = null;
        string? find = null;
        string? replacement = null;
        bool regex = false;
        bool extensionLower = false;
        bool tidy = true;
        string separator = " - ";
        int? cutFront = null;
        int? cutBack = null;
        string? prefix = null;
        string? suffix = null;
        bool dry = false;

        for (int a = 1; a < args.Length; a++)
        {
            string arg = args[a];
            // Positional arguments may hold wildcards and are expanded before the flags are
            // checked.
            if (!arg.StartsWith("-")) { files.AddRange(ExpandWildcards(arg)); continue; }

            if (arg.StartsWith("-by:")) by = arg.Substring(4);
            else if (arg.StartsWith("-new:")) newName = arg.Substring(5);
            else if (arg.StartsWith("-start:"))
            {
                // A number that does not parse ends the command with 2, so the value left in
                // `start` is never used.
                if (!int.TryParse(arg.Substring(7), out start)) { Console.WriteLine("숫자가 아닙니다: -start"); return 2; }
            }
            else if (arg.StartsWith("-digits:"))
            {
                if (!int.TryParse(arg.Substring(8), out digits)) { Console.WriteLine("숫자가 아닙니다: -digits"); return 2; }
            }
            else if (arg.StartsWith("-pattern:")) pattern = arg.Substring(9);
            else if (arg.StartsWith("-case:")) pattern = arg.Substring(6);   // -pattern과 같은 칸
            else if (arg.StartsWith("-find:")) find = arg.Substring(6);
            else if (arg.StartsWith("-replace:")) replacement = arg.Substring(9);
            else if (arg == "-regex") regex = true;
            else if (arg == "-ext-lower") extensionLower = true;
            else if (arg == "-no-tidy") tidy = false;
            else if (arg.StartsWith("-sep:")) separator = arg.Substring(5);
            else if (arg.StartsWith("-cut-front:"))
            {
                if (!int.TryParse(arg.Substring(11), out int v)) { Console.WriteLine("숫자가 아닙니다: -cut-front"); return 2; }
                cutFront = v;
            }
            else if (arg.StartsWith("-cut-back:"))
            {
                if (!int.TryParse(arg.Substring(10), out int v)) { Console.WriteLine("숫자가 아닙니다: -cut-back"); return 2; }
                cutBack = v;
            }
            else if (arg.StartsWith("-prefix:")) prefix = arg.Substring(8);
            else if (arg.StartsWith("-suffix:")) suffix = arg.Substring(8);
            else if (arg == "-dry") dry = true;
            else { Console.WriteLine("모르는 칸입니다: " + arg); return 2; }
        }

        // An empty list can also come from no arguments at all; wildcards that match nothing are
        // kept as given.
        if (files.Count == 0) { Console.WriteLine("이름을 바꿀 파일을 주세요"); return 2; }

        // The method defaults to "number" and must match an Id in RenamePresets.All. An unknown id
        // lists every valid id and exits with 2.
        string choice = by ?? "number";
        bool choiceKnown = false;
        foreach (RenamePreset preset in RenamePresets.All)
            if (preset.Id == choice) { choiceKnown = true; break; }
        if (!choiceKnown)
        {
            List<string> ids = new List<string>();
            foreach (RenamePreset preset in RenamePresets.All) ids.Add(preset.Id);
            Console.WriteLine("모르는 방법입니다: " + choice + " (쓸 수 있는 것: " + string.Join(", ", ids) + ")");
            return 2;
        }

        // 적지 않은 값은 빈 값·기본값으로 넘긴다
        RenameInputs inputs = new RenameInputs
        {
            NewName = newName ?? string.Empty,
            StartNumber = start,
            Digits = digits,
            Choice = pattern ?? string.Empty,
            Find = find ?? string.Empty,
            Replace = replacement ?? string.Empty,
            UseRegex = regex,
            ExtensionLower = extensionLower,
            TidySpaces = tidy,
            Separator = separator,
            RemoveFirst = cutFront ?? 0,
            RemoveLast = cutBack ?? 0,
            Prefix = prefix ?? string.Empty,
            Suffix = suffix ?? string.Empty,
        };

        // 찍은 날짜·노래 태그는 Core에서 읽는다
        RenameRecipe recipe = RenamePresets.Build(choice, inputs);
        RenameSources sources = new RenameSources
        {
            TakenAt = RenameMetadata.TakenAt,
            SongTags = RenameMetadata.SongTags,
            Exists = File.Exists,
        };
        // The planner receives the metadata readers and File.Exists, so each item comes back with
        // its target path or a problem.
        RenamePlan resolved = RenamePlanner.Plan(files, recipe, sources);

        int willChange = 0, alreadyThere = 0, blocked = 0;
        // Each item is sorted into exactly one group: blocked by a problem, unchanged because From
        // equals To, or renamed. The preview is printed before any change, whether or not -dry was
        // given.
        foreach (RenamePlanItem item in resolved.Items)
        {
            string fromName = Path.GetFileName(item.From);
            string toName = Path.GetFileName(item.To);
            if (item.Problem is not null) { Console.WriteLine("  그대로  " + fromName + "  (" + item.Problem + ")"); blocked++; }
            else if (item.From == item.To) { Console.WriteLine("  그대로  " + fromName); alreadyThere++; }
            else { Console.WriteLine("  " + fromName + "  →  " + toName); willChange++; }
        }
        Console.WriteLine("바뀌는 것 " + willChange.ToString(CultureInfo.InvariantCulture) +
                          " · 그대로 " + alreadyThere.ToString(CultureInfo.InvariantCulture) +
                          " · 못 바꾸는 것 " + blocked.ToString(CultureInfo.InvariantCulture));
        // With -dry, nothing is renamed and no journal is written.
        if (dry) return 0;   // -dry는 여기서 멈춘다

        // 바꾸고, 되돌리기 기록을 남긴다
        List<string> failures = new List<string>();
        RenameBatch? batch = null;
        // The call returns how many names changed, adds per-file failures to `failures`, and gives
        // back the batch to record.
        int changed = BulkRename.ApplyWithJournal(resolved, failures, out batch);
        // The journal is rewritten only when something changed, so a run that changes nothing
        // leaves the previous batch available for undo.
        if (changed > 0)
        {
            string journalPath = RenameJournal.DefaultPath();
            string dir = Path.GetDirectoryName(journalPath) ?? ".";
            // The journal folder is created first so that the write below does not fail for a
            // missing directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(journalPath, batch is null ? string.Empty : RenameJournal.ToText(batch));
            }
            catch (Exception ex)
            {
                // The renames stay in place if the journal cannot be written; this is reported as
                // a failure, so the exit code becomes 5.
                failures.Add("되돌리기 기록을 못 남겼습니다: " + Labels.ErrorText(ex.Message));
            }
        }
        Console.WriteLine("이름을 바꿨습니다: " + changed.ToString(CultureInfo.InvariantCulture) + "개");
        // Any failure turns the exit code into 5, even when some names changed.
        return failures.Count > 0 ? Failures("못 바꾼 것", failures) : 0;
    }

    /// <summary>가장 최근 이름 바꾸기 되돌리기 — GUI의 되돌리기 버튼과 같은 자리(Core.Io.RenameJournal).</summary>
    private static int RunRenameUndo()
    {
        string journalPath = RenameJournal.DefaultPath();
        // A missing or unreadable journal gives the same message and exit code 3.
        if (!File.Exists(journalPath)) { Console.WriteLine("되돌릴 이름 바꾸기가 없습니다"); return 3; }
        string? raw;
        try { raw = File.ReadAllText(journalPath); }
        catch { Console.WriteLine("되돌릴 이름 바꾸기가 없습니다"); return 3; }
        RenameBatch? batch = RenameJournal.FromText(raw ?? string.Empty);
        // Text that does not parse, or a batch with no items, is treated as nothing to undo.
        if (batch is null || batch.Items.Count == 0) { Console.WriteLine("되돌릴 이름 바꾸기가 없습니다"); return 3; }

        // 되돌릴 때 파일을 덮어쓰지 않는다 — 그동안 나타난 파일은 건너뛴다
        UndoPlan plan = RenameJournal.PlanUndo(batch, File.Exists);
        // When no step can run, only the first step's problem is shown, falling back to a general
        // message.
        if (plan.OkCount == 0)
        {
            const string fallback = "되돌릴 것이 없습니다";
            string detail = plan.Steps.Count > 0 && plan.Steps[0].Problem is not null
                ? plan.Steps[0].Problem ?? fallback
                : fallback;
            Console.WriteLine("되돌리지 못했습니다 - " + detail);
            return 3;
        }
        List<string> failures = new List<string>();
        // The planned steps are applied, and steps that fail at run time are collected in
        // `failures`.
        int changed = BulkRename.Undo(plan, failures);
        // The journal is deleted even after partial failures, so a second undo finds nothing; a
        // failed delete is ignored.
        try { File.Delete(journalPath); }
        catch { }
        string note = "옛 이름으로 되돌렸습니다: " + changed.ToString(CultureInfo.InvariantCulture) + "개";
        // Steps skipped at planning time are counted apart from run-time failures.
        if (plan.ProblemCount > 0) note += " · 건너뛴 것 " + plan.ProblemCount.ToString(CultureInfo.InvariantCulture) + "개";
        Console.WriteLine(note);
        return failures.Count > 0 ? Failures("못 되돌린 것", failures) : 0;
    }

    /// <summary>못 한 파일 수와 까닭을 적고 5 를 돌려준다.</summary>
    private static int Failures(string what, List<string> failures)
    {
        // The heading, the count and then each reason are printed, and the exit code is always 5.
        Console.WriteLine(" · " + what + " " + failures.Count.ToString(CultureInfo.InvariantCulture) + "개");
        foreach (string failure in failures) Console.WriteLine("  ! " + failure);
        return 5;
    }
}
