/*
 * Extracts chosen archive entries, previews one entry, and tests passwords, all on top of
 * ExtractOperation.Run. Run builds an exact selector from the requested names and folders,
 * extracts with it, and then reports each name the selector never matched as a failure. ReadOne
 * extracts a single entry into a fresh temp folder. It watches the spill through a byte meter and
 * a 100 ms folder-size sampler, and cancels through a linked token once the limit is passed; it
 * then reads up to MaxBytes of the chosen file. PasswordOpens extracts or only verifies one entry
 * into its own temp folder, and DropFolder removes both kinds of temp folder.
 */
using DradeRa.Core.Formats;
using DradeRa.Core.Io;
using DradeRa.Core.Safety;

namespace DradeRa.Core.Ops;

public static class PickOperation
{
    public const string NotInArchiveText = "압축파일 안에 없습니다";

    public const string NothingPickedText = "고른 항목이 없습니다";
    public const string StoppedText = "멈췄습니다";

    /// <summary>
    /// Headroom added to MaxBytes when no explicit SpillLimitBytes is given; for example, MaxBytes
    /// of 1 MiB gives SpillLimitOf a limit of 1,048,576 + 67,108,864 = 68,157,440 bytes.
    /// </summary>
    public const long PeekSpillSlackBytes = 64L * 1024 * 1024;

    /// <summary>전체 크기를 모를 때의 자리표(<see cref="ByteMeter"/>) — 이만큼 오는 일은 없다.</summary>
    private const long NoPlan = long.MaxValue;

    /// <summary>쪽창 미리보기가 받기를 멈췄다는 말.</summary>
    public const string TooBigToPeekText = "목록에 적힌 크기보다 훨씬 커서 미리 보지 않았습니다";

    /// <summary>
    /// Only reports errors through the returned ExtractResult; an empty DestinationRoot becomes
    /// ".", and Flatten is passed on inverted as PreservePaths.
    /// </summary>
    public static ExtractResult Run(PickRequest request, OpProgress? progress, CancellationToken token)
    {
        if (request is null)
            return new ExtractResult { Error = "요청이 비었습니다" };
        var sel = EntrySelector.Exact(request.Names, request.Folders);
        // A selector holding nothing skips extraction entirely, and the result names the
        // destination as given, or an empty string.
        if (sel.Count == 0)
            return new ExtractResult { TargetDirectory = request.DestinationRoot ?? string.Empty, Error = NothingPickedText };
        var res = ExtractOperation.Run(new ExtractRequest
        {
            ArchivePath = request.ArchivePath,
            DestinationRoot = string.IsNullOrEmpty(request.DestinationRoot) ? "." : request.DestinationRoot,
            PreservePaths = !request.Flatten,
            ForcedCodePage = request.ForcedCodePage,
            Password = request.Password,
            RestoreAttributes = request.RestoreAttributes,
            Selector = sel,
            Overwrite = request.Overwrite,
            Bytes = request.Bytes,
        }, progress, token);
        // Unmatched names are added only after a run that neither failed nor was cancelled, so a
        // stopped run does not report entries it never reached as absent; each one adds a Failure
        // and raises FailCount by one.
        if (res.Error is null && !res.Cancelled)
        {
            var unmatched = sel.Unmatched();
            for (var u = 0; u < unmatched.Count; u++)
            {
                res.Failures.Add(new ExtractFailure { Name = unmatched[u], Reason = NotInArchiveText });
                res.FailCount++;
            }
        }
        return res;
    }

    /// <summary>결과에 적힌 경로 가운데 실제로 있는 파일만.</summary>
    public static List<string> WrittenFiles(ExtractResult? result)
    {
        var files = new List<string>();
        if (result is null)
            return files;
        // Paths that no longer exist on disk are dropped, so the list can be shorter than
        // WrittenPaths; a null result gives an empty list.
        foreach (var path in result.WrittenPaths)
            if (File.Exists(path))
                files.Add(path);
        return files;
    }

    /// <summary>미리보기가 풀어 놓을 수 있는 한도 — 0 이면 한도가 없다.</summary>
    internal static long SpillLimitOf(PeekRequest request)
        => request.SpillLimitBytes > 0 ? request.SpillLimitBytes
            : request.MaxBytes > 0 ? request.MaxBytes + PeekSpillSlackBytes
            : 0;

    /// <summary>뜯어 놓은 묶음의 크기 — 미리보기가 쓴 찌꺼기 한도를 재려고 든다.</summary>
    internal static long FolderBytes(string folder)
    {
        long total = 0;
        try
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return 0;
            // Files that vanish or deny access during the walk are skipped, so the sum can
            // undercount; a missing folder gives 0.
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                try { total += new FileInfo(file).Length; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        return total;
    }

    /// <summary>뜯어 놓은 파일 가운데 골라 보려던 것 — 못 짚으면 경로가 가장 짧은 것.</summary>
    internal static string FirstWritten(IReadOnlyList<string> files, string folder, string entryName)
    {
        try
        {
            // The expected path is the entry name normalised with PathGuard.Nfc, with '/' mapped
            // to the platform separator under folder; it is compared case-insensitively after
            // full-path normalisation, and path errors fall through to the fallback below.
            var expected = Path.GetFullPath(Path.Combine(folder,
                PathGuard.Nfc(entryName).Replace('/', Path.DirectorySeparatorChar)));
            for (var i = 0; i < files.Count; i++)
                if (string.Equals(Path.GetFullPath(files[i]), expected, StringComparison.OrdinalIgnoreCase))
                    return files[i];
        }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException) { }
        // Needs at least one file, which ReadOne guarantees. The fallback picks the shortest path
        // and breaks ties by ordinal order, so temp\b.txt wins over temp\a\x.txt.
        var first = files[0];
        for (var i = 1; i < files.Count; i++)
            if (files[i].Length < first.Length || files[i].Length == first.Length
                && string.CompareOrdinal(files[i], first) < 0)
                first = files[i];
        return first;
    }

    /// <summary>
    /// Every exception raised inside the try becomes result.Error, so callers read either Error or
    /// Data; the temp folder is removed on every path that reaches the try.
    /// </summary>
    public static PeekResult ReadOne(PeekRequest request, OpProgress? progress, CancellationToken token)
    {
        var result = new PeekResult();
        if (request is null)
        {
            result.Error = "요청이 비었습니다";
            return result;
        }
        if (string.IsNullOrEmpty(request.EntryName))
        {
            result.Error = "항목을 골라 주세요";
            return result;
        }

        // A new GUID per call gives each preview its own folder, so the size sampler and
        // DropFolder touch only this call's spill.
        var temp = Path.Combine(Path.GetTempPath(), "dradera-peek-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A single-name pick with attributes left unrestored; the entry lands under temp,
            // where FirstWritten looks for it.
            var spill = new PickRequest
            {
                ArchivePath = request.ArchivePath,
                Names = new[] { request.EntryName },
                DestinationRoot = temp,
                Password = request.Password,
                ForcedCodePage = request.ForcedCodePage,
                RestoreAttributes = false,
            };
            var limit = SpillLimitOf(request);
            // A 0/1 flag shared by the meter callback and the timer thread; it records that the
            // limit was crossed, even after tooMuch is gone.
            int spilled = 0;
            ExtractResult run;
            using (var tooMuch = new CancellationTokenSource())
            {
                void overLimit()
                {
                    // The Exchange lets only the first caller cancel, so the meter and the sampler
                    // can both report overflow without cancelling twice.
                    if (Interlocked.Exchange(ref spilled, 1) != 0)
                        return;
                    // A late callback may arrive after tooMuch is disposed, because the wait for
                    // the timer below is capped at 2000 ms.
                    try { tooMuch.Cancel(); } catch (ObjectDisposedException) { }
                }
                // Run sees one token that fires on either the caller's cancellation or the
                // overflow signal.
                using (var gate = CancellationTokenSource.CreateLinkedTokenSource(token, tooMuch.Token))
                {
                    if (limit > 0)
                    {
                        // Acts only while the meter's total is still NoPlan; once an extractor
                        // sets a real total, done is no longer compared here and only the folder
                        // sampler enforces the limit.
                        var meter = new ByteMeter((done, total) =>
                        {
                            if (total == NoPlan && done > limit)
                                overLimit();
                        });
                        meter.SetTotal(NoPlan);
                        spill.Bytes = meter;
                    }
                    // Measures the folder on disk every 100 ms, starting after 100 ms, which also
                    // catches writes the meter never counts; it stops measuring once spilled is
                    // set.
                    var sampler = limit <= 0 ? null : new Timer(_ =>
                    {
                        if (Volatile.Read(ref spilled) == 0 && FolderBytes(temp) > limit)
                            overLimit();
                    }, null, dueTime: 100, period: 100);
                    try
                    {
                        run = Run(spill, progress, gate.Token);
                    }
                    finally
                    {
                        if (sampler is not null)
                        {
                            using var stopped = new ManualResetEvent(false);
                            // Dispose(WaitHandle) signals once queued callbacks finish, so no
                            // FolderBytes scan is still walking temp when tooMuch is disposed and
                            // the folder is deleted.
                            if (sampler.Dispose(stopped))
                                stopped.WaitOne(2000);
                        }
                    }
                }
            }
            // A final measurement catches writes that landed after the last sample. If the caller
            // also cancelled, the stopped message wins over the too-big message.
            if (Volatile.Read(ref spilled) != 0 || limit > 0 && FolderBytes(temp) > limit)
            {
                result.Error = token.IsCancellationRequested ? StoppedText : TooBigToPeekText;
                return result;
            }
            if (run.Cancelled)
            {
                result.Error = StoppedText;
                return result;
            }
            if (run.Error is not null)
            {
                result.Error = run.Error;
                return result;
            }

            var files = WrittenFiles(run);
            if (files.Count == 0)
            {
                // With nothing on disk, the first failure reason is reported, for example
                // NotInArchiveText from Run's unmatched names.
                result.Error = run.Failures.Count > 0 ? run.Failures[0].Reason : "그런 항목이 없습니다";
                return result;
            }

            var chosen = FirstWritten(files, temp, request.EntryName);
            var info = new FileInfo(chosen);
            result.FullSize = info.Length;
            result.ModifiedUtc = info.LastWriteTimeUtc;
            // For example, a 10 MiB file with MaxBytes of 1 MiB reads 1 MiB and sets Truncated,
            // while MaxBytes of 0 reads the whole file.
            var take = request.MaxBytes > 0 ? Math.Min(info.Length, request.MaxBytes) : info.Length;
            // Keeps the cast to int below and the array size inside the runtime's array limit.
            if (take > int.MaxValue - 64)
            {
                result.Error = "파일이 너무 커서 한 번에 읽지 못합니다";
                return result;
            }
            var buffer = new byte[(int)take];
            using (var fs = File.OpenRead(chosen))
            {
                var at = 0;
                // Read may return fewer bytes than asked, so the loop repeats until the buffer is
                // full or the stream ends; a file that shrank leaves trailing zeros.
                while (at < buffer.Length)
                {
                    var got = fs.Read(buffer, at, buffer.Length - at);
                    if (got <= 0)
                        break;
                    at += got;
                }
            }
            result.Data = buffer;
            result.Truncated = info.Length > take;
            return result;
        }
        catch (OperationCanceledException)
        {
            result.Error = StoppedText;
            return result;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            return result;
        }
        finally
        {
            DropFolder(temp);
        }
    }

    /// <summary>
    /// Returns true only when the run has no error, no cancellation and no failures, every name
    /// matched, and at least one entry beyond VerifiedFolders succeeded; any exception gives false.
    /// </summary>
    public static bool PasswordOpens(string archivePath, string entryName, string? password, int forcedCodePage, CancellationToken token)
    {
        if (string.IsNullOrEmpty(archivePath) || string.IsNullOrEmpty(entryName))
            return false;
        var sel = EntrySelector.Exact(new[] { entryName }, null);
        if (sel.Count == 0)
            return false;
        var target = Path.Combine(Path.GetTempPath(), "dradera-pwtry-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Formats for which WritesEvenWhenVerifying is true are fully extracted into target
            // rather than only verified, and target is dropped afterwards either way.
            var run = ExtractOperation.Run(new ExtractRequest
            {
                ArchivePath = archivePath,
                DestinationRoot = target,
                PreservePaths = true,
                ForcedCodePage = forcedCodePage,
                Password = password,
                RestoreAttributes = false,
                Selector = sel,
                VerifyOnly = !WritesEvenWhenVerifying(archivePath),
            }, null, token);
            // Subtracting VerifiedFolders means a run counted only on folders fails; OkCount 1
            // with VerifiedFolders 1 gives 0, so the result is false.
            return run.Error is null && !run.Cancelled && run.FailCount == 0
                && run.OkCount - run.VerifiedFolders > 0
                && sel.Unmatched().Count == 0;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            DropFolder(target);
        }
    }

    /// <summary>
    /// True for .alz or .egg logical names, ALZ volumes and RAR files; if the archive cannot be
    /// opened or checked, it returns true, so PasswordOpens falls back to a real extraction.
    /// </summary>
    public static bool WritesEvenWhenVerifying(string archivePath)
    {
        try
        {
            using var route = FormatRoute.Open(archivePath);
            var logical = ArchiveBytes.LogicalName(archivePath).ToLowerInvariant();
            return logical.EndsWith(".alz", StringComparison.Ordinal) || logical.EndsWith(".egg", StringComparison.Ordinal)
                || KoreanArchiveExtract.IsAlzVolume(archivePath) || RarExtract.IsRarFile(logical, archivePath);
        }
        catch (Exception)
        {
            return true;
        }
    }

    internal static void DropFolder(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return;
        // A plain recursive delete is tried first; every failure is swallowed, so the folder can
        // remain after both attempts.
        try { Directory.Delete(folder, true); return; } catch (Exception) { }
        // 지우지 못하면 모든 파일의 속성을 벗겨 다시 지운다.
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                try { File.SetAttributes(file, FileAttributes.Normal); } catch (Exception) { }
            Directory.Delete(folder, true);
        }
        catch (Exception) { }
    }
}
