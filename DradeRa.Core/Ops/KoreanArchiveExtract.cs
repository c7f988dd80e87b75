/*
 * Lists and extracts ALZ and EGG archives by loading the whole file into memory and passing it to
 * AlzReader or EggReader. The format is chosen by name: IsAlz and IsEgg look at the name
 * FormatRoute returns, and ALZ split-part names are recognised but refused before any read.
 * ReadEntries only lists entries as KoreanEntry. Run lists them the same way, then walks the
 * entries in order, checks selector, path guard and existing files through ExtractOperation, and
 * writes through SafeWrite and EntryStamp. Reader errors of other types are rewrapped as
 * InvalidDataException with a short message, and per-entry failures go into the result without
 * stopping the run.
 */
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Alz;
using DradeRa.Core.Formats.Egg;
using DradeRa.Core.Safety;

namespace DradeRa.Core.Ops;

/// <summary>알집(ALZ)·EGG 묶음 속 항목 하나.</summary>
public sealed class KoreanEntry
{
    public string Name { get; set; } = string.Empty;

    public bool IsDirectory { get; set; }

    public long Size { get; set; }

    public long CompressedSize { get; set; }

    public DateTime? Modified { get; set; }

    public bool IsEncrypted { get; set; }
}

/// <summary>알집(ALZ)·EGG 묶음을 풉니다.</summary>
public static class KoreanArchiveExtract
{
    /// <summary>
    /// Thrown when a reader returns zero entries, by both ReadEntries and Run.
    /// </summary>
    public const string NothingInside = "안에 든 것을 하나도 읽지 못했습니다 — 빈 압축파일이거나 망가진 파일입니다";

    /// <summary>
    /// FoundDamage looks for these three texts inside failure reasons using ordinal comparison, so
    /// a reason is only detected if it contains one of them exactly.
    /// </summary>
    private const string DamageMark = "(지문 불일치)";

    private const string SizeMark = "크기가 적힌 것과 다릅니다";

    private const string BiggerMark = "적힌 크기보다 크게 풀립니다";

    /// <summary>알집(ALZ)인지 — 나눠 담은 조각 이름도 봅니다.</summary>
    public static bool IsAlz(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string logical = FormatRoute.Routed(path);
        // If Routed returns the same string instance, the path was not rerouted. A different
        // instance is a routed name; only its .alz ending counts, and the volume-name check is
        // skipped.
        if (!ReferenceEquals(logical, path))
            return logical.EndsWith(".alz", StringComparison.OrdinalIgnoreCase);
        return path.EndsWith(".alz", StringComparison.OrdinalIgnoreCase) || IsAlzVolume(path);
    }

    /// <summary>알집 조각 이름이고, 다른 형식이 분명하지 않은지.</summary>
    public static bool IsAlzVolume(string path) =>
        IsAlzVolumeName(path) && !VolumeNameSniff.IsClearlyAnotherFormat(path, "ALZ");

    /// <summary>확장자의 겉모습만 봅니다 — "무엇"인지의 판단이 아닙니다.</summary>
    public static bool IsAlzVolumeName(string path)
    {
        // At least four characters are needed for a suffix such as ".a01".
        if (string.IsNullOrEmpty(path) || path.Length < 4) return false;
        int n = path.Length;
        char letter = char.ToLowerInvariant(path[n - 3]);
        // For example "x.a00" and "x.B12" match, while "x.c01" and "x.a1" do not.
        return path[n - 4] == '.'
            && (letter == 'a' || letter == 'b')
            && char.IsAsciiDigit(path[n - 2])
            && char.IsAsciiDigit(path[n - 1]);
    }

    public static bool IsEgg(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string logical = FormatRoute.Routed(path);
        return logical.EndsWith(".egg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>지문·크기가 맞지 않아 못 푼 항목이 있는지.</summary>
    public static bool FoundDamage(ExtractResult r)
    {
        if (r is null) return false;
        for (int i = 0; i < r.Failures.Count; i++)
        {
            string reason = r.Failures[i].Reason ?? string.Empty;
            // Each reason is searched in order, and the first one holding any of the three marks
            // returns true.
            if (reason.Contains(DamageMark, StringComparison.Ordinal)
                || reason.Contains(SizeMark, StringComparison.Ordinal)
                || reason.Contains(BiggerMark, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    public static string Explain(Exception ex, bool alz)
    {
        // These four exception types keep their own message. Any other exception gets a generic
        // "file is damaged" text for the format.
        if (ex is InvalidDataException || ex is NotSupportedException) return ex.Message;
        if (ex is IOException || ex is UnauthorizedAccessException) return ex.Message;
        return alz ? "alz 파일이 망가졌습니다" : "egg 파일이 망가졌습니다";
    }

    private static byte[] ReadAllOrExplain(string path)
    {
        // A split part is refused before the file is read, so no memory is spent loading it.
        if (IsAlzVolume(path))
            throw new NotSupportedException("나눠 담은 alz 의 조각입니다 — 나눠 담은 alz 는 아직 이어 읽지 못합니다 (반디집으로 첫 조각 .alz 를 여십시오)");
        // The whole archive is kept in memory, and entry bytes are later sliced from this same
        // array.
        return File.ReadAllBytes(path);
    }

    private static List<KoreanEntry> ToEntries(List<AlzEntry> rawEntries)
    {
        var entries = new List<KoreanEntry>(rawEntries.Count);
        for (int i = 0; i < rawEntries.Count; i++)
        {
            AlzEntry item = rawEntries[i];
            entries.Add(new KoreanEntry
            {
                Name = item.Name,
                IsDirectory = item.IsDirectory,
                Size = item.Size,
                CompressedSize = item.CompressedSize,
                Modified = item.Modified,
                IsEncrypted = item.IsEncrypted,
            });
        }
        return entries;
    }

    private static List<KoreanEntry> ToEntries(List<EggEntry> rawEntries)
    {
        var entries = new List<KoreanEntry>(rawEntries.Count);
        for (int i = 0; i < rawEntries.Count; i++)
        {
            EggEntry item = rawEntries[i];
            entries.Add(new KoreanEntry
            {
                Name = item.Name,
                IsDirectory = item.IsDirectory,
                Size = item.Size,
                CompressedSize = item.CompressedSize,
                // 시각은 지어내지 않고 빈 자리로 둡니다.
                Modified = null,
                IsEncrypted = item.IsEncrypted,
            });
        }
        return entries;
    }

    public static List<KoreanEntry> ReadEntries(string path)
    {
        bool alz = IsAlz(path);
        // Anything that is neither ALZ nor EGG by name is rejected before the file is read.
        if (!alz && !IsEgg(path)) throw new InvalidDataException("alz 도 egg 도 아닙니다");
        byte[] bytes = ReadAllOrExplain(path);
        List<KoreanEntry> entries;
        try
        {
            entries = alz ? ToEntries(AlzReader.ReadEntries(bytes)) : ToEntries(EggReader.ReadEntries(bytes));
        }
        catch (Exception ex) when (ex is not InvalidDataException && ex is not NotSupportedException)
        {
            // Rewrapping means callers only have to catch InvalidDataException and
            // NotSupportedException.
            throw new InvalidDataException(Explain(ex, alz));
        }
        if (entries.Count == 0) throw new InvalidDataException(NothingInside);
        return entries;
    }

    public static void Run(ExtractRequest request, ExtractResult r, OpProgress? progress, CancellationToken token)
    {
        // Unlike ReadEntries, Run does not check IsEgg, so any path that is not ALZ is read as
        // EGG.
        bool alz = IsAlz(request.ArchivePath);
        byte[] bytes = ReadAllOrExplain(request.ArchivePath);
        // The raw entry lists are kept because ReadEntryBytes needs the raw entry. ToEntries keeps
        // order one-to-one, so the same index finds the matching raw entry.
        List<AlzEntry>? alzEntries = null;
        List<EggEntry>? eggEntries = null;
        List<KoreanEntry> entries;
        try
        {
            if (alz)
            {
                alzEntries = AlzReader.ReadEntries(bytes);
                entries = ToEntries(alzEntries);
            }
            else
            {
                eggEntries = EggReader.ReadEntries(bytes);
                entries = ToEntries(eggEntries);
            }
        }
        catch (Exception ex) when (ex is not InvalidDataException && ex is not NotSupportedException)
        {
            throw new InvalidDataException(Explain(ex, alz));
        }
        if (entries.Count == 0) throw new InvalidDataException(NothingInside);

        r.TotalCount = entries.Count;
        int done = 0;
        // The total sums declared sizes of file entries only, e.g. files of 100 and 250 bytes plus
        // a folder give 350.
        long totalBytes = 0;
        for (int i = 0; i < entries.Count; i++)
            if (!entries[i].IsDirectory) totalBytes += entries[i].Size;
        request.Bytes?.SetTotal(totalBytes);
        for (int index = 0; index < entries.Count; index++)
        {
            // Cancellation is checked before each entry. Entries already written stay, and the
            // rest are not counted.
            if (token.IsCancellationRequested) { r.Cancelled = true; return; }
            KoreanEntry entry = entries[index];
            string logicalName = entry.Name;
            // Unwanted entries are skipped without advancing done or the byte meter, so with a
            // selector the progress may end below TotalCount.
            if (!ExtractOperation.Wanted(request, r, logicalName)) continue;

            if (!request.PreservePaths)
            {
                // Only the text after the last slash of either kind is kept, e.g. "a/b\c.txt"
                // becomes "c.txt". Folders and names ending in a slash are counted as done and
                // skipped.
                int slash = Math.Max(logicalName.LastIndexOf('/'), logicalName.LastIndexOf('\\'));
                if (slash >= 0) logicalName = logicalName[(slash + 1)..];
                if (string.IsNullOrEmpty(logicalName) || entry.IsDirectory) { done++; progress?.Invoke(done, r.TotalCount, entry.Name); continue; }
            }

            PathGuardResult guard = PathGuard.ForExtract(logicalName);
            if (!guard.Allowed)
            {
                // A refused name counts as a failure, but its size still goes to the byte meter so
                // the meter can reach its total.
                r.FailCount++;
                r.Failures.Add(new ExtractFailure { Name = logicalName, Reason = guard.Reason });
                done++;
                request.Bytes?.Add(entry.IsDirectory ? 0 : entry.Size);
                if (progress is not null) progress.Invoke(done, r.TotalCount, logicalName);
                continue;
            }

            ExtractOperation.NoteFixedName(r, logicalName, guard);
            // The guard's relative path uses '/', which is converted to the platform separator
            // before it is joined to TargetDirectory.
            string target = Path.Combine(r.TargetDirectory, guard.SafeRelativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                if (entry.IsDirectory)
                {
                    if (!request.VerifyOnly)
                    {
                        // In verify mode, folders are not created but still count as successes.
                        EntryStamp.MakeDirectory(r, target);
                        EntryStamp.NoteDirectory(r, target,
                            new EntryMeta(EntryStamp.FromClock(entry.Modified), FileAttributes.None));
                    }
                    r.OkCount++;
                }
                else
                {
                    // 있는 파일을 읽기 전에 먼저 봅니다 — 안 그러면 "건너뛰었습니다"라고 말하고도
                    // 묶음은 읽힌 채 지나갑니다.
                    ExtractOperation.SkipExistingBeforeRead(r, request, logicalName, target);
                    byte[] data;
                    try
                    {
                        data = alz
                            ? AlzReader.ReadEntryBytes(bytes, alzEntries![index])
                            : EggReader.ReadEntryBytes(bytes, eggEntries![index]);
                    }
                    catch (Exception)
                    {
                        // The read failure is counted, then rethrown so the outer catch records it
                        // as this entry's failure.
                        r.UnreadByOurReader++;
                        throw;
                    }
                    // 검산까지만 — 읽기만 하고 쓰지 않습니다.
                    if (request.VerifyOnly)
                    {
                        r.OkCount++;
                        done++;
                        request.Bytes?.Add(entry.Size);
                        if (progress is not null) progress.Invoke(done, r.TotalCount, logicalName);
                        continue;
                    }
                    // The returned path is where the data actually went, and the timestamp is
                    // applied there rather than to target.
                    string placed = SafeWrite.Bytes(r, request, logicalName, target, data);
                    EntryStamp.StampFile(r, placed, new EntryMeta(EntryStamp.FromClock(entry.Modified), FileAttributes.None));
                    r.OkCount++;
                }
            }
            catch (Exception ex)
            {
                // Any failure in this entry, including rethrown read errors, is recorded with
                // Explain's text, and the loop moves on.
                r.FailCount++;
                r.Failures.Add(new ExtractFailure { Name = logicalName, Reason = Explain(ex, alz) });
            }
            // Done and the byte meter advance for both successful and failed entries.
            done++;
            request.Bytes?.Add(entry.IsDirectory ? 0 : entry.Size);
            if (progress is not null) progress.Invoke(done, r.TotalCount, logicalName);
        }
    }
}
