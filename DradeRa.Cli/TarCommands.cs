/*
 * Runs the tar-family commands: create, list and test, for plain tar or tar wrapped in gzip, zstd,
 * xz or bzip2. Create turns the chosen wrapping into a format id, hands the job to
 * CompressOperation, and lets CreateSay pick the exit code. List opens the archive through
 * OpenRead, reads every header with TarArchive.ReadEntries, prints one filtered row per entry, and
 * ends with a warning if reading stopped early. Test runs a verify-only extract and sorts its
 * failures through TestTally. List and Test both run inside Guarded, so an exception thrown while
 * reading becomes one message and exit code 3.
 */
using System.Globalization;
using DradeRa.Core.Formats.Tar;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;
using DradeRa.Core.Safety;
using DradeRa.Ui;

namespace DradeRa.Cli;

/// <summary>
/// tar 계열(tar.gz·tgz·tar 단독)을 다루는 명령. 압축·푸는 길 자체는 ZIP과 한 벌이다 — 형식만
/// tar로 고정해서 Core의 작업을 그대로 부른다.
/// </summary>
internal static class TarCommands
{
    /// <summary>tar 계열인지 판정 — 판단은 GUI의 검사 계획과 한 벌이다.</summary>
    public static bool LooksLikeTar(string path) => TestPlan.LooksLikeTar(path);

    /// <summary>gzip 으로 감싼 tar인가 — 확장자가 .tgz·.tar.gz인 것.</summary>
    public static bool LooksLikeGzip(string path)
    {
        // A null or empty path is rejected here, before ArchiveBytes.LogicalName is called.
        if (string.IsNullOrEmpty(path)) return false;

        // The name is lower-cased once so that the ordinal suffix checks ignore case, e.g.
        // "Backup.TAR.GZ" matches ".tar.gz". The check uses the name that LogicalName returns, not
        // the raw path.
        string name = ArchiveBytes.LogicalName(path).ToLowerInvariant();
        return name.EndsWith(".tgz", StringComparison.Ordinal) || name.EndsWith(".tar.gz", StringComparison.Ordinal);
    }

    /// <summary>tar 흐름을 연다 — 붙은 게 없으면 본디 그대로이고, 감싼 것·쪼개진 것이면 풀어서
    /// 메모리에 올린다. <see cref="ExtractOperation.IsStreamableBigTar"/>에 맞는 큰 tar는 흘려 읽는다.</summary>
    private static Stream OpenRead(string path, bool gzip) =>
        ExtractOperation.IsStreamableBigTar(path)
            ? ExtractOperation.OpenBigTarStream(path)
            : PackedStream.PackingOf(path) == PackedStream.Packing.None && !ArchiveBytes.LooksSplitApart(path)
                ? ArchiveBytes.OpenRead(path)
                : new MemoryStream(PackedStream.Unpack(path), writable: false);

    /// <summary>tar로 묶는다 — <paramref name="gzip"/>이면 gzip으로 감싼다(압축 정도는 기본 5).</summary>
    public static int RunCreate(string archivePath, List<string> sources, bool gzip) =>
        RunCreate(archivePath, sources, gzip ? PackedStream.Packing.Gzip : PackedStream.Packing.None);

    /// <summary>고른 감싸기 형식으로 묶는다 — 진행과 멈춤은 CLI의 것을 쓴다.</summary>
    public static int RunCreate(string archivePath, List<string> sources, PackedStream.Packing packing, int level = 5)
        => RunCreate(archivePath, sources, packing, level, CliCancel.Progress, CliCancel.Token);

    /// <summary>진행을 그릴 델리게이트와 멈춤 토큰을 받아 쓰는 자리.</summary>
    public static int RunCreate(string archivePath, List<string> sources, PackedStream.Packing packing, int level, OpProgress progress, CancellationToken token)
    {
        // With nothing to pack, the command exits with 7 before CompressOperation is called, so no
        // archive file is started.
        if (sources.Count == 0)
        {
            Console.WriteLine("넣을 파일이나 폴더를 지정해 주세요");
            return 7;
        }

        // The wrapping picks the format id, and any other value, including None, falls back to
        // plain "tar". The level arrives unchanged from the caller, and the shorter overloads
        // default it to 5.
        CompressResult result = CompressOperation.Run(new CompressRequest
        {
            ArchivePath = archivePath,
            Sources = sources,
            Level = level,
            Format = packing switch
            {
                PackedStream.Packing.Zstd => "tzst",
                PackedStream.Packing.Xz => "txz",
                PackedStream.Packing.Bzip2 => "tbz2",
                PackedStream.Packing.Gzip => "tgz",
                _ => "tar",
            },
        }, progress, token);

        // NotMade gives an exit code when the archive was not produced. A null result means it was
        // made and the report continues.
        int? stop = CreateSay.NotMade(result);
        if (stop is { } refused) return refused;

        Console.WriteLine("만들었습니다: " + archivePath);
        Console.WriteLine($"담은 항목: {result.Written}개");
        return CreateSay.Tail(result, false);
    }

    /// <summary>tar 목록을 적는다 — 항목마다 크기·날짜·이름을 한 줄씩, 끝에 합계를 적는다. 머리가
    /// 깨졌거나 끝 표시가 없으면 그것도 알린다.</summary>
    public static int RunList(string archivePath)
    {
        return Guarded(() =>
        {
            // A missing file returns 2 here, so it is not reported as a read failure (3) by
            // Guarded.
            if (!File.Exists(archivePath))
            {
                Console.WriteLine("파일을 찾을 수 없습니다: " + archivePath);
                return 2;
            }

            using Stream raw = OpenRead(archivePath, LooksLikeGzip(archivePath));
            // Reading starts at offset 0. `end` records whether a header failed its checksum and
            // whether the end marker was reached; both are used after the table.
            IReadOnlyList<TarEntry> entries = TarArchive.ReadEntries(raw, 0, out TarReadEnd end);

            Console.WriteLine("압축파일: " + archivePath);
            // This count covers every entry read, including those that the ListWanted filter hides
            // below.
            Console.WriteLine($"항목: {entries.Count}개");

            Console.WriteLine();
            Console.WriteLine("           원래 크기  고친 날짜            이름");
            Console.WriteLine(new string('-', 60));

            // The totals count only rows that pass the filter, and directories add nothing to the
            // byte total.
            long totalSize = 0;
            int dirs = 0;
            int files = 0;

            foreach (TarEntry entry in entries)
            {
                if (!Program.ListWanted(entry.Name)) continue;

                string size;
                if (entry.IsDirectory)
                {
                    size = "-".PadLeft(12);
                    dirs++;
                }
                else
                {
                    // "N0" with the invariant culture groups digits with commas, e.g. 1234567
                    // becomes "1,234,567", right-aligned in 12 characters.
                    size = entry.Size.ToString("N0", CultureInfo.InvariantCulture).PadLeft(12);
                    totalSize += entry.Size;
                    files++;
                }

                // The 16 blanks keep the name column aligned when ShownLocalFromUnix gives no time
                // for the entry.
                string stamp = new string(' ', 16);
                DateTime? shown = EntryStamp.ShownLocalFromUnix(entry.ModifiedUnix);
                if (shown.HasValue)
                    stamp = shown.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture).PadLeft(16);
                // The name is NFC-normalised before display, and the kind label (link target,
                // device, FIFO and so on) is appended.
                string marker = PathGuard.Nfc(entry.Name) + KindMark(entry);

                Console.WriteLine($"{size}  {stamp}  {marker}");
            }

            Console.WriteLine();
            Console.WriteLine($"합계: {totalSize.ToString("N0", CultureInfo.InvariantCulture)}바이트 · 폴더 {dirs}개 · 파일 {files}개");
            // A bad header takes priority in the message; a missing end marker alone suggests a
            // truncated file.
            if (end.BadHeader || !end.EndSeen)
            {
                Console.WriteLine("⚠ " + (end.BadHeader
                    ? "tar 머리가 손상됐습니다 (검사합이 맞지 않습니다) — 그 뒤는 읽지 못했습니다"
                    : "tar 의 끝 표시가 없습니다 — 뒤가 잘려 나갔을 수 있습니다"));
                // VolumeNoteFor returns an empty string when it has nothing to add.
                string volume = ExtractOperation.VolumeNoteFor(archivePath);
                if (volume.Length > 0) Console.WriteLine(volume);
            }

            return 0;
        });
    }

    /// <summary>항목 한 줄 오른쪽에 붙이는 종류 이름표 — tar 고유의 종류가 목록에서도 드러나게(심볼릭 링크의
    /// 대상, 하드링크의 원본). 보통 파일·폴더는 이름표가 없다.</summary>
    private static string KindMark(TarEntry entry) => entry.Type switch
    {
        TarEntryType.HardLink => "  [하드링크 → " + entry.LinkName + "]",
        TarEntryType.SymbolicLink => "  [심볼릭 링크 → " + entry.LinkName + "]",
        TarEntryType.SparseFile => "  [성긴 파일 — 아직 못 풉니다]",
        TarEntryType.BlockDevice or TarEntryType.CharDevice => "  [장치]",
        TarEntryType.Fifo => "  [FIFO]",
        TarEntryType.VolumeHeader => "  [볼륨 이름표]",
        TarEntryType.Unknown => "  [특수 항목]",
        _ => string.Empty,
    };

    /// <summary>온전한지 검사한다 — 깨진 항목·잠긴 항목이 있으면 알려 준다.</summary>
    public static int RunTest(string archivePath)
    {
        return Guarded(() =>
        {
            // A missing file returns 2 before any extraction is attempted.
            if (!File.Exists(archivePath))
            {
                Console.WriteLine("파일을 찾을 수 없습니다: " + archivePath);
                return 2;
            }

            // 검사만 하는 풀기로 끝까지 훑어, 못 읽은 것을 받아 적는다
            ExtractResult result = ExtractOperation.Run(new ExtractRequest
            {
                ArchivePath = archivePath,
                DestinationRoot = Path.GetTempPath(),
                PreservePaths = true,
                VerifyOnly = true,
            }, CliCancel.Progress, CliCancel.Token);
            // On cancellation the exit code is 2, and the message reports how many entries passed
            // before the stop.
            if (result.Cancelled)
            {
                Console.WriteLine("멈췄습니다: {0}개까지 검사했습니다", result.OkCount);
                return 2;
            }
            // An error that stops the whole archive from being read gives exit code 3, unlike
            // damaged entries, which give 1.
            if (result.Error is not null)
            {
                Console.WriteLine("압축파일을 읽지 못했습니다: {0}", Labels.ErrorText(result.Error));
                return 3;
            }

            // TestTally separates damaged entries, password-locked entries, archive-level reasons
            // and names that cannot be written.
            TestTally tally = TestTally.Of(result, Labels.ErrorText);

            List<string> visibleBad = new List<string>();
            List<string> archiveReasons = tally.Archive;
            foreach (ExtractFailure bad in tally.Damaged)
                visibleBad.Add(bad.Name + " (" + Labels.ErrorText(bad.Reason) + ")");
            foreach (string locked in tally.Locked)
                visibleBad.Add(locked + " (암호가 걸려 있습니다)");
            int total = result.TotalCount;
            int okCount = result.OkCount;
            // Locked entries are counted as damaged here, because visibleBad holds both kinds.
            int damagedCount = visibleBad.Count;

            Console.WriteLine($"검사한 항목: {total}개");
            Console.WriteLine($"정상: {okCount}개");
            Console.WriteLine($"손상: {damagedCount}개");
            bool caveat = Labels.TestCaveat(archivePath).Length > 0;
            // Any damaged or locked entry, or any archive-level reason, makes the test fail with
            // exit code 1. Unwritable names are listed alongside.
            if (damagedCount > 0 || archiveReasons.Count > 0)
            {
                foreach (string name in visibleBad) Console.WriteLine("  - " + name);
                foreach (string name in archiveReasons) Console.WriteLine("손상되었습니다: " + name);
                // The caveat line is printed only when entries are damaged, not for archive-level
                // reasons alone.
                if (caveat && damagedCount > 0) Console.WriteLine(Labels.TestCaveat(archivePath));
                // 실제로 못 푸는 이름을 지적한다 — 겉으로는 정상이지만 다른 OS에서 안 열린다
                ZipNameNotes.PrintUnwritable(tally.Unwritable);
                return 1;
            }

            // Names that will be renamed on extraction are reported only when nothing was damaged.
            ZipNameNotes.PrintWillRename(ZipNameNotes.WillRenameOf(result));
            // 겉으로는 정상인데 다른 OS에서 못 여는 이름 — 「이상 없습니다」 앞에 적어 둘 말
            if (tally.Unwritable.Count > 0)
            {
                // Names that cannot be written do not fail the test: they are printed and the exit
                // code stays 0.
                ZipNameNotes.PrintUnwritable(tally.Unwritable);
                if (caveat) Console.WriteLine(Labels.TestCaveat(archivePath));
                return 0;
            }

            // With a caveat for this archive, the headers are reported as intact, followed by the
            // caveat and a suggestion to store the tar compressed.
            if (caveat)
            {
                Console.WriteLine("머리 정보는 이상 없습니다.");
                Console.WriteLine(Labels.TestCaveat(archivePath));
                Console.WriteLine("   확실히 하려면 .tar.gz · .tar.zst 처럼 눌러서 두십시오.");
                return 0;
            }

            Console.WriteLine("이상 없습니다.");
            return 0;
        });
    }

    /// <summary>읽는 도중 난 예외를 「읽지 못했습니다」 한 줄로 바꾼다.</summary>
    private static int Guarded(Func<int> body)
    {
        // Every exception from the body is caught, so List and Test return 3 instead of crashing.
        try
        {
            return body();
        }
        catch (Exception ex)
        {
            Console.WriteLine("압축파일을 읽지 못했습니다: {0}", Labels.ErrorText(ex.Message));
            return 3;
        }
    }
}
