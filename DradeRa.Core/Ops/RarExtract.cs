/*
 * Extracts a RAR archive into the request's target directory and records counts, failures and
 * progress on the result object. RAR5 archives are read whole and parsed in process. Older RAR
 * archives are listed through the external 7-Zip helper, or else refused. Each entry goes through
 * the same chain: the selection filter, flattening when paths are not preserved, the path guard,
 * then a write. Entries the built-in reader cannot unpack are extracted once, all together, by
 * 7-Zip into a temporary folder, and read back from there. That folder is deleted in a finally
 * block whatever the outcome.
 */
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Rar;
using DradeRa.Core.Io;
using DradeRa.Core.Safety;
// 반디집에 딸린 7z.exe 는 SevenZipLocator 가 함께 찾는다 (Program Files\Bandizip\7z.exe).
using BandizipLocator = DradeRa.Core.Ops.SevenZipLocator;
using BandizipTool = DradeRa.Core.Ops.SevenZipTool;

namespace DradeRa.Core.Ops;

public static class RarExtract
{
    /// <summary>
    /// Accepts names ending in ".rar" in any case, or in a volume suffix of a dot, 'r' or 'R' and
    /// two ASCII digits. For example "part.r07" and "x.R12" pass, while "x.r7" and "x.rx1" fail.
    /// Null or empty input gives false.
    /// </summary>
    public static bool IsRarName(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        if (path.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
            return true;
        var len = path.Length;
        return len >= 4 && path[len - 4] == '.'
            && (path[len - 3] == 'r' || path[len - 3] == 'R')
            && char.IsAsciiDigit(path[len - 2]) && char.IsAsciiDigit(path[len - 1]);
    }

    /// <summary>
    /// The name to judge comes from FormatRoute.Routed, and the original path is still used for
    /// sniffing the file's content.
    /// </summary>
    public static bool IsRarFile(string path)
        => IsRarFile(FormatRoute.Routed(path), path);

    /// <summary>
    /// A ".rar" name is accepted on its name alone. A ".rNN" name is accepted unless sniffing the
    /// file at path shows it clearly belongs to another format.
    /// </summary>
    public static bool IsRarFile(string name, string path)
    {
        if (!IsRarName(name))
            return false;
        if (name.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
            return true;
        return !VolumeNameSniff.IsClearlyAnotherFormat(path, "RAR");
    }

    /// <summary>
    /// Builds entry info from the 7-Zip listing, turning backslashes into '/' so that later steps,
    /// which split on '/', see one separator. Any non-empty error from the listing means null, with
    /// error passed up to the caller.
    /// </summary>
    private static RarArchiveInfo? ListRar4ViaHelper(ExtractRequest request, out string error)
    {
        var listed = SevenZipTool.List(request.ArchivePath, request.Password, out error);
        if (error.Length > 0)
            return null;
        var info = new RarArchiveInfo();
        for (var i = 0; i < listed.Count; i++)
        {
            info.Entries.Add(new RarEntry
            {
                Name = listed[i].Name.Replace('\\', '/'),
                IsDirectory = listed[i].IsDirectory,
                UnpackedSize = listed[i].Size,
                Method = 1,
            });
            if (!listed[i].IsDirectory)
                info.CompressedCount++;
        }
        return info;
    }

    /// <summary>
    /// 우리 읽개가 볼 바이트 — 옛 RAR 은 7-Zip 에 맡기므로 머리 7바이트만, RAR5 는 통째로 읽습니다.
    /// </summary>
    internal static byte[] ReadForUs(string path)
    {
        // A file shorter than seven bytes does not throw here, and the unread tail of head stays
        // zero.
        var head = new byte[7];
        using (var file = File.OpenRead(path))
            file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        return Rar5Reader.IsRar4(head) ? head : File.ReadAllBytes(path);
    }

    public static void Run(ExtractRequest request, ExtractResult r, OpProgress? progress, CancellationToken token)
    {
        var bytes = ReadForUs(request.ArchivePath);
        RarArchiveInfo info;
        if (Rar5Reader.IsRar4(bytes))
        {
            // For old RAR only the listing comes from 7-Zip. The entries then go through the
            // normal loop below.
            if (SevenZipLocator.Find().Ok)
            {
                var helped = ListRar4ViaHelper(request, out var listWhy);
                if (helped is null)
                {
                    r.Error = "옛 판 RAR(4 이하)이라 이 기계의 7-Zip 에 넘겼습니다 — " + listWhy;
                    return;
                }
                info = helped;
            }
            else if (request.PreservePaths && BandizipLocator.Find().Ok)
            {
                var handed = BandizipTool.Extract(request.ArchivePath, r.TargetDirectory, request.Password, 0);
                if (!handed.Ok)
                {
                    r.Error = "옛 판 RAR(4 이하)이라 이 기계의 반디집에 넘겼습니다 — " + handed.Error;
                    return;
                }
                // On success the helper's file count fills both totals and the method returns
                // without handling each entry.
                r.TotalCount = handed.FileCount;
                r.OkCount = handed.FileCount;
                r.HandedToBandizip = true;
                return;
            }
            else
            {
                r.Error = "옛 판 RAR(4 이하)은 럭스집이 직접 풀지 못합니다 — 이 기계에 7-Zip 이 깔려 있으면 그것으로 풉니다 (https://www.7-zip.org)";
                return;
            }
        }
        else
        {
            info = Rar5Reader.Read(bytes);
        }

        // Checked before anything is written, so nothing is created when the listing itself is
        // encrypted.
        if (info.IsEncryptedHeaders)
        {
            r.Error = "목록까지 암호가 걸려 있어 풀 수 없습니다";
            return;
        }

        r.TotalCount = info.Entries.Count;

        var helperDecided = false;
        string? helperDir = null;
        var helperWhy = string.Empty;
        try
        {
            // Only file sizes are summed, so the byte counter's total matches the amounts added
            // per entry below, where directories add 0.
            var totalBytes = 0L;
            foreach (var item in info.Entries)
                if (!item.IsDirectory)
                    totalBytes += item.UnpackedSize;
            request.Bytes?.SetTotal(totalBytes);

            var index = 0;
            foreach (var entry in info.Entries)
            {
                if (token.IsCancellationRequested)
                {
                    r.Cancelled = true;
                    return;
                }
                var safeName = entry.Name;
                var root = r.TargetDirectory;

                // An entry filtered out here is passed over without changing index, the byte
                // counter or progress.
                if (!ExtractOperation.Wanted(request, r, safeName))
                    continue;

                bool viaHelper = false;
                if (!entry.IsDirectory && !entry.CanExtract)
                {
                    // The helper is run at most once: the first entry that needs it collects every
                    // such entry and extracts them in one 7-Zip call. Later entries reuse
                    // helperDir and helperWhy.
                    if (!helperDecided)
                    {
                        helperDecided = true;
                        var onlyThese = new List<string>();
                        foreach (var item in info.Entries)
                            if (!item.IsDirectory && !item.CanExtract)
                                onlyThese.Add(item.Name);
                        helperDir = TryHelper(request, onlyThese, out helperWhy);
                    }
                    if (helperDir is not null)
                    {
                        viaHelper = true;
                    }
                    else
                    {
                        // Picks the failure reason. For an encrypted or split entry, the entry's
                        // own reason comes first, with 7-Zip's message added when 7-Zip is
                        // installed. For any other entry, the helper's message is used, falling
                        // back to the entry's reason when that message is empty.
                        var why = helperWhy;
                        if (entry.IsEncrypted || entry.IsSplit)
                        {
                            why = entry.WhyNot;
                            if (helperWhy.Length > 0 && SevenZipLocator.Find().Ok)
                                why += " (7-Zip: " + helperWhy + ")";
                        }
                        else if (string.IsNullOrEmpty(why))
                            why = entry.WhyNot;
                        r.FailCount++;
                        r.Failures.Add(new ExtractFailure { Name = entry.Name, Reason = why });
                        index++;
                        request.Bytes?.Add(entry.IsDirectory ? 0 : entry.UnpackedSize);
                        if (progress is not null) progress(index, r.TotalCount, entry.Name);
                        continue;
                    }
                }

                // Flat mode keeps only the text after the last '/', so "a/b/c.txt" becomes
                // "c.txt". FlatSkips can then drop the entry, and it is counted neither as success
                // nor as failure.
                if (!request.PreservePaths)
                {
                    var slash = safeName.LastIndexOf('/');
                    if (slash >= 0)
                        safeName = safeName.Substring(slash + 1);
                    if (ExtractOperation.FlatSkips(safeName, entry.IsDirectory))
                    {
                        index++;
                        request.Bytes?.Add(entry.IsDirectory ? 0 : entry.UnpackedSize);
                        if (progress is not null) progress(index, r.TotalCount, entry.Name);
                        continue;
                    }
                }

                // A rejected name is recorded as a failure under its possibly flattened name, and
                // nothing is written for it.
                var guard = PathGuard.ForExtract(safeName);
                if (!guard.Allowed)
                {
                    r.FailCount++;
                    r.Failures.Add(new ExtractFailure { Name = safeName, Reason = guard.Reason });
                    index++;
                    request.Bytes?.Add(entry.IsDirectory ? 0 : entry.UnpackedSize);
                    if (progress is not null) progress(index, r.TotalCount, safeName);
                    continue;
                }
                ExtractOperation.NoteFixedName(r, safeName, guard);

                // The guard's relative path uses '/', which is converted to the platform separator
                // before joining it under the target directory.
                var combined = Path.Combine(root, guard.SafeRelativePath.Replace('/', Path.DirectorySeparatorChar));

                try
                {
                    if (entry.IsDirectory)
                    {
                        EntryStamp.MakeDirectory(r, combined);
                        EntryStamp.NoteDirectory(r, combined, new EntryMeta(EntryStamp.FromClock(entry.Modified), FileAttributes.None));
                        r.OkCount++;
                    }
                    else
                    {
                        ExtractOperation.SkipExistingBeforeRead(r, request, safeName, combined);
                        // The helper's copy is looked up by the unflattened entry.Name, because
                        // 7-Zip extracted with the archive's own paths.
                        var unpacked = viaHelper ? ReadFromHelper(helperDir!, entry.Name) : Rar5Reader.ExtractStored(bytes, entry);
                        var written = SafeWrite.Bytes(r, request, safeName, combined, unpacked);
                        EntryStamp.StampFile(r, written, new EntryMeta(EntryStamp.FromClock(entry.Modified), FileAttributes.None));
                        r.OkCount++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one entry is recorded and the loop goes on to the next entry.
                    r.FailCount++;
                    r.Failures.Add(new ExtractFailure { Name = safeName, Reason = ex.Message });
                }
                index++;
                request.Bytes?.Add(entry.IsDirectory ? 0 : entry.UnpackedSize);
                if (progress is not null) progress(index, r.TotalCount, safeName);
            }
        }
        finally
        {
            // Runs on normal completion, on the cancellation return and on exceptions, so the
            // temporary folder does not outlive the call.
            CleanHelper(helperDir);
        }
    }
    private static string? TryHelper(ExtractRequest request, IReadOnlyList<string> onlyThese, out string error)
    {
        error = string.Empty;
        string dir;
        try
        {
            // A GUID in "N" format, which is 32 hex digits, gives each run its own folder under
            // the system temp path.
            dir = Path.Combine(Path.GetTempPath(), "dradera-rar-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }
        catch
        {
            error = "임시 폴더를 만들 수 없어 눌린 RAR 을 풀지 못했습니다";
            return null;
        }
        // Only the listed entry names are extracted. On failure the half-filled folder is removed
        // and 7-Zip's error is passed back.
        var helper = SevenZipTool.Extract(request.ArchivePath, dir, request.Password, 0, onlyThese);
        if (!helper.Ok)
        {
            CleanHelper(dir);
            error = helper.Error;
            return null;
        }
        return dir;
    }

    private static byte[] ReadFromHelper(string helperDir, string entryName)
    {
        // Both separators are mapped to the platform one. A missing file throws IOException, which
        // Run's per-entry catch turns into a failure.
        var rel = entryName.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        var path = Path.Combine(helperDir, rel);
        if (!File.Exists(path))
            throw new IOException("7-Zip 이 이 항목을 내놓지 않았습니다");
        return File.ReadAllBytes(path);
    }

    private static void CleanHelper(string? dir)
    {
        if (string.IsNullOrEmpty(dir))
            return;
        // Cleanup errors are swallowed so that they never replace the extraction result.
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch
        {
        }
    }
}
