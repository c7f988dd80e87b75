/*
 * Rewrites a ZIP archive from a seekable stream into an output stream. It drops entries named for
 * removal, renames others, and appends new files or folders, and it copies each surviving entry's
 * compressed body byte for byte without inflating it. Edit reads the whole archive into memory and
 * parses the central directory itself. A planning pass then decides each entry's fate and refuses
 * ambiguous or unsafe requests before any output is written. After that, kept entries are copied,
 * added items are compressed and appended, and the central directory, an optional ZIP64 tail and
 * the end record close the archive. Name matching converts backslashes to slashes, trims trailing
 * slashes and NFC-normalizes the requested names.
 */
using System.Globalization;
using System.IO.Compression;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;
using DradeRa.Core.Safety;
using DradeRa.Core.Text;

namespace DradeRa.Core.Formats.Zip;

/// <summary>ZIP 을 고쳐 다시 묶는 통로 — <b>압축을 다시 풀지 않고</b> 남는 항목을 **그대로** 옮겨(UTF-8·Deflate64 까지 실은 채) 다시 묶습니다.</summary>
/// <remarks>
/// 이름만 고치는 심부름과 지우는 심부름은 이 한 가닥으로만 치릅니다.
/// </remarks>
public static class ZipArchiveEditor
{
    /// <summary>
    /// Upper limit for loading the whole archive, or one added file, into a single byte array; it
    /// stays just under int.MaxValue so the length can be cast to int.
    /// </summary>
    private const long MaxInMemory = int.MaxValue - 64;

    /// <summary>풀지 않고 옮길 항목의 「주머니」에서 ZIP64 값 칸을 걷어냅니다 — 새로 적을 ZIP64 칸과 겹치지 않게 합니다.</summary>
    public static byte[] StripZip64Extra(ReadOnlyMemory<byte> extra)
    {
        // The extra field is split into its records; each kept record is written back in the
        // standard layout of a 16-bit id, a 16-bit data length, then the data.
        List<ZipExtraFieldEntry> list = ZipExtraField.Parse(extra);
        List<byte> kept = new List<byte>();
        foreach (ZipExtraFieldEntry entry in list)
        {
            // ZIP64 records are dropped because Edit builds a fresh one for every carried entry
            // and prepends it, so an old one would duplicate it.
            if (entry.HeaderId == ZipModels.ExtraHeaderZip64)
                continue;
            // Id and length are emitted little-endian; for example id 0x1234 with 5 data bytes
            // becomes 34 12 05 00 followed by the 5 bytes.
            kept.Add((byte)(entry.HeaderId & 0xFFu));
            kept.Add((byte)((entry.HeaderId >> 8) & 0xFFu));
            kept.Add((byte)(entry.Data.Length & 0xFF));
            kept.Add((byte)((entry.Data.Length >> 8) & 0xFF));
            foreach (byte b in entry.Data.Span)
                kept.Add(b);
        }
        // An extra field with nothing left returns the shared empty array rather than a new
        // zero-length one.
        return kept.Count == 0 ? Array.Empty<byte>() : kept.ToArray();
    }

    /// <summary>이름이 적힌 것과 같거나, 이름 뒤로 「하위 항목」이 이어질 때(정확한 묶이름/) 참입니다.</summary>
    private static bool NameMatches(string entryName, string wanted, out string rest)
    {
        // rest stays empty unless the entry lies under the wanted name, in which case it carries
        // the tail beginning with the slash.
        rest = string.Empty;
        if (entryName == null || wanted == null)
            return false;
        // Only the wanted name is NFC-normalized here; the entry name is compared as it was
        // resolved by the caller.
        string name = entryName.Replace("\\", "/").TrimEnd('/');
        string goal = PathGuard.Nfc(wanted).Replace("\\", "/").TrimEnd('/');
        // An empty or slash-only request never matches, so it cannot select every entry through
        // the prefix rule below.
        if (goal.Length == 0)
            return false;
        if (string.Equals(name, goal, StringComparison.Ordinal))
            return true;
        // A child match needs a slash right after the wanted text: "docs" matches "docs/a.txt"
        // with rest "/a.txt" but not "docs2/a.txt"; the length check requires at least one
        // character after that slash.
        if (name.Length > goal.Length + 1 && name[goal.Length] == '/' && name.StartsWith(goal, StringComparison.Ordinal))
        {
            rest = name.Substring(goal.Length);
            return true;
        }

        return false;
    }

    /// <summary>원하는 이름 모두와 견주어 맞은 줄을 모두 표시하고, 처음 맞은 번호를 돌려줍니다.</summary>
    private static int MarkMatches(List<string> wantedList, string entryName, bool[] hits, out string rest)
    {
        // Every matching request is flagged in hits so Edit can later report the unmatched ones as
        // missing; the returned index and rest come from the first match only.
        int first = -1;
        rest = string.Empty;
        for (int i = 0; i < wantedList.Count; i++)
        {
            if (NameMatches(entryName, wantedList[i], out string r))
            {
                hits[i] = true;
                if (first < 0)
                {
                    first = i;
                    rest = r;
                }
            }
        }

        return first;
    }

    private static void CountHit(Dictionary<string, int> hits, string key)
    {
        // TryGetValue leaves n at 0 for a new key, so the first call stores 1.
        hits.TryGetValue(key, out int n);
        hits[key] = n + 1;
    }

    /// <summary>모양만 다른 같은 이름이 둘 — 어느 쪽이든 고르는 것을 꺼려 한 바퀴를 시작하지 않습니다.</summary>
    internal static string TwinRefusal(string name, int count, string verb, string why)
    {
        // Builds the refusal text only; the caller throws it.
        return "같은 이름으로 보이는 항목이 " + count.ToString(CultureInfo.InvariantCulture) + "개 있어 어느 것을 " + verb + "지 알 수 없습니다: " + name +
               " (" + why + " — 압축파일을 바꾸지 않았습니다)";
    }

    /// <summary>항목에 적힌 이름 — 선언된 이름이 있으면 그것을, 없으면 정한 코드 페이지로 풀어 씁니다.</summary>
    internal static string StoredName(ZipEntryRaw raw, int legacyCodePage)
    {
        // A name declared by the entry itself is used when ZipNames.DeclaredName returns one;
        // otherwise the raw name bytes are decoded.
        string declared = ZipNames.DeclaredName(raw);
        if (declared != null)
            return declared.Replace('\\', '/');
        // A code page of 0 falls back to UTF-8; either way backslashes become slashes so stored
        // names use ZIP separators.
        int cp = legacyCodePage == 0 ? ZipNames.Utf8CodePage : legacyCodePage;
        return CodePageDetector.Decode(raw.NameBytes, cp).Replace('\\', '/');
    }

    /// <summary>
    /// Maps the normalized safe path of each add item that can really be added to whether it is a
    /// folder; Edit uses it to decide when an existing file is replaced instead of carried.
    /// </summary>
    private static Dictionary<string, bool> AddKindsOf(ZipEditPlan plan, string[] addBlocked)
    {
        Dictionary<string, bool> kinds = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < plan.Add.Count; i++)
        {
            ZipSourceItem item = plan.Add[i];
            PathGuardResult g = PathGuard.Check(item.EntryName);
            // Eligible items pass PathGuard and are folders, have in-memory data, or have a disk
            // source whose probe did not fail.
            if (g.Allowed && (item.IsDirectory || item.Data != null || (addBlocked[i] == null && !string.IsNullOrEmpty(item.SourcePath))))
            {
                string nfc = PathGuard.Nfc(g.SafeRelativePath).Replace('\\', '/').TrimEnd('/');
                // The dictionary ignores case, and the first item for a name wins.
                if (nfc.Length > 0 && !kinds.ContainsKey(nfc))
                    kinds[nfc] = item.IsDirectory;
            }
        }

        return kinds;
    }

    /// <summary>
    /// Indexes file add items under two keys, the guarded shaped path and the plain normalized
    /// name, so a removal match can find its replacement by either form; folders are skipped and
    /// the first index per key wins.
    /// </summary>
    private static Dictionary<string, int> AddFileIndexOf(ZipEditPlan plan)
    {
        Dictionary<string, int> found = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < plan.Add.Count; i++)
        {
            ZipSourceItem item = plan.Add[i];
            if (item.IsDirectory)
                continue;
            string shaped = ShapedKey(item.EntryName == null ? string.Empty : item.EntryName);
            if (shaped.Length > 0 && !found.ContainsKey(shaped))
                found[shaped] = i;
            string raw = PathGuard.Nfc(item.EntryName ?? string.Empty).Replace('\\', '/').TrimEnd('/');
            if (raw.Length > 0 && !found.ContainsKey(raw))
                found[raw] = i;
        }

        return found;
    }

    /// <summary>
    /// Produces the comparison key used across Edit: the guarded relative path when PathGuard
    /// allows the name, otherwise the raw name, then NFC, forward slashes and no trailing slash.
    /// </summary>
    private static string ShapedKey(string entryName)
    {
        string raw = entryName ?? string.Empty;
        PathGuardResult g = PathGuard.Check(raw);
        return PathGuard.Nfc(g.Allowed ? g.SafeRelativePath : raw).Replace('\\', '/').TrimEnd('/');
    }

    /// <summary>
    /// Opens each disk-backed add source once, before anything is written, and closes it at once; a
    /// slot stays null when the item is a folder, has in-memory data, has no path, or opened fine,
    /// and otherwise holds a readable reason.
    /// </summary>
    private static string[] ProbeAddSources(ZipEditPlan plan)
    {
        string[] reasons = new string[plan.Add.Count];
        for (int i = 0; i < plan.Add.Count; i++)
        {
            ZipSourceItem item = plan.Add[i];
            if (item.IsDirectory || item.Data != null || string.IsNullOrEmpty(item.SourcePath))
                continue;
            try
            {
                using FileStream probe = OpenShared(item.SourcePath);
            }
            catch (Exception ex)
            {
                reasons[i] = ReadFailureReason(ex);
            }
        }

        return reasons;
    }

    internal static FileStream OpenShared(string path)
    {
        // Other processes may keep reading, writing or deleting the file while it is open here;
        // the buffer is 64 KiB and reading is marked sequential.
        const FileShare share = FileShare.Read | FileShare.Write | FileShare.Delete;
        return new FileStream(path, FileMode.Open, FileAccess.Read, share, 1 << 16, FileOptions.SequentialScan);
    }

    private static byte[] ReadShared(string path)
    {
        using FileStream fs = OpenShared(path);
        // Files above the in-memory limit are refused rather than truncated to an int length.
        long len = fs.Length;
        if (len > MaxInMemory)
            throw new NotSupportedException("2GB 를 넘는 파일은 아직 이 길로 더하지 못합니다");
        byte[] buffer = new byte[(int)len];
        int at = 0;
        // Read may return fewer bytes than asked, so it loops until the buffer is full or the
        // stream ends.
        while (at < buffer.Length)
        {
            int n = fs.Read(buffer, at, buffer.Length - at);
            if (n <= 0)
                break;
            at += n;
        }

        // If the file yielded fewer bytes than its length at open, the buffer is shrunk to what
        // was actually read.
        if (at != buffer.Length)
            Array.Resize(ref buffer, at);
        return buffer;
    }

    internal static string ReadFailureReason(Exception ex)
    {
        // Missing file, missing folder and missing drive all share one message.
        if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is DriveNotFoundException)
            return "파일을 찾을 수 없습니다";
        if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            return "읽을 권한이 없습니다";
        // An IOException whose low 16 bits of HResult are 32 or 33 is reported as a file held by
        // another program.
        if (ex is IOException && (ex.HResult & 0xFFFF) is 32 or 33)
            return "다른 프로그램이 쓰고 있습니다";
        // Any other failure falls back to the exception's own message.
        return ex.Message;
    }

    /// <summary>쓰기 쪽 실패(입출력·권한·메모리)인지 — 이런 실패는 옮겨 담기 실패로 바꾸지 않고 그대로 넘깁니다.</summary>
    private static bool IsWriteSideFailure(Exception ex)
    {
        // Edit's carry loop throws InvalidDataException for its own checks on the in-memory bytes,
        // so those are excluded here and get wrapped; output I/O, access and memory failures pass
        // through unchanged.
        return (ex is IOException && !(ex is InvalidDataException)) || ex is UnauthorizedAccessException || ex is OutOfMemoryException;
    }

    private static string SourceLabel(ZipSourceItem item)
    {
        // Prefers the source file's own name in messages; falls back to the entry name when there
        // is no path or it has no file-name part.
        if (!string.IsNullOrEmpty(item.SourcePath))
        {
            string fileName = Path.GetFileName(item.SourcePath);
            if (!string.IsNullOrEmpty(fileName))
                return fileName;
        }

        return item.EntryName;
    }

    private static string CarryRefusal(string entryName, string why)
    {
        return entryName + " 을(를) 옮겨 담지 못했습니다 — " + why + " (압축파일을 바꾸지 않았습니다 · 상한 압축파일은 「살리기」로 건져 보세요)";
    }

    /// <summary>
    /// When one side is empty the other array itself is returned, so callers must not assume a
    /// fresh copy.
    /// </summary>
    private static byte[] Concat(byte[] a, byte[] b)
    {
        if (a.Length == 0)
            return b;
        if (b.Length == 0)
            return a;
        byte[] combined = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, combined, 0, a.Length);
        Buffer.BlockCopy(b, 0, combined, a.Length, b.Length);
        return combined;
    }

    /// <summary>지우기와 이름 바꾸기를 한 번에 — 남는 항목은 압축 본체를 확인받지 않고 바이트 단위로 옮깁니다.</summary>
    public static ZipWriteReport Edit(Stream source, Stream output, ZipEditPlan plan)
    {
        // Same edit with no notes collected.
        return Edit(source, output, plan, null);
    }

    /// <summary>같은 일을 하면서, 암호 항목이 있었는지와 암호 없이 더한 항목을 <paramref name="notes" /> 에 적습니다.</summary>
    public static ZipWriteReport Edit(Stream source, Stream output, ZipEditPlan plan, ZipEditNotes? notes)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (output == null)
            throw new ArgumentNullException(nameof(output));
        if (plan == null)
            throw new ArgumentNullException(nameof(plan));
        // Seeking is required because the stream is read twice from position 0: once for the
        // directory encoding and once for the raw bytes.
        if (!source.CanSeek)
            throw new ArgumentException("Stream must be seekable.");
        // RenameFrom[i] pairs with RenameTo[i], so both lists must line up.
        if (plan.RenameFrom.Count != plan.RenameTo.Count)
            throw new ArgumentException("Rename lists must have the same length.");

        ZipWriteReport report = new ZipWriteReport();
        List<ZipWriteEntry> toWrite = new List<ZipWriteEntry>();

        source.Position = 0;
        // Only the code page of the detected (or forced) encoding is kept; it decodes names of
        // entries that declare no name of their own.
        int legacyCodePage = ZipArchiveReader.ReadDirectory(source, plan.ForcedCodePage).Encoding.CodePage;

        // 묶음 전체를 읽는 길이다 — 2^31-1 을 넘기면 앞서기 전에 분명하게 멈춥니다.
        if (source.Length > MaxInMemory)
            throw new NotSupportedException("2GB 를 넘는 ZIP 은 아직 안을 고치지 못합니다 (풀어서 고친 뒤 다시 묶어 주세요)");
        // The first read moved the position, so it is reset before the full copy.
        source.Position = 0;
        byte[] raw = new byte[(int)source.Length];
        int filled = 0;
        // Read may return partial counts, so it loops until the array is full or the stream
        // reports end.
        while (filled < raw.Length)
        {
            int read = source.Read(raw, filled, raw.Length - filled);
            if (read <= 0)
                break;
            filled += read;
        }

        // 고칠 목록을 이 자리에서 다시 읽습니다 — 바깥에서 만든 목록에 기대지 않습니다.
        int eocdOffset = ZipEocd.FindInTail(raw, 0, raw.Length);
        if (eocdOffset < 0)
            throw new InvalidDataException("Not a ZIP file (EOCD not found).");
        ZipEndOfCentralDirectory eocd = ZipEocd.ParseWithZip64(raw, eocdOffset);
        long directoryOffset = (long)eocd.CentralDirectoryOffset;
        long directorySize = (long)eocd.CentralDirectorySize;
        // The directory range must lie inside the array before it is sliced; otherwise the cast
        // slice below would fail or read the wrong bytes.
        if (directoryOffset < 0 || directorySize < 0 || directoryOffset > raw.Length || directorySize > raw.Length - directoryOffset)
            throw new InvalidDataException("압축파일을 읽지 못했습니다 (목록 자리가 파일 밖을 가리킵니다)");
        // The entries read from that slice are passed with the end record to
        // ZipEocd.RequireAllRead before use.
        List<ZipEntryRaw> rawEntries = ZipEocd.RequireAllRead(
            eocd, ZipCentralDirectory.Read(new ReadOnlyMemory<byte>(raw, (int)directoryOffset, (int)directorySize)));

        // hitRemove and hitRename flag which requests matched anything; a null in finalNames means
        // the entry is not carried; renamedHere marks entries whose name came from a rename.
        bool[] hitRemove = new bool[plan.Remove.Count];
        bool[] hitRename = new bool[plan.RenameFrom.Count];
        string[] finalNames = new string[rawEntries.Count];
        bool[] renamedHere = new bool[rawEntries.Count];
        string[] addBlocked = ProbeAddSources(plan);
        Dictionary<string, bool> addKinds = AddKindsOf(plan, addBlocked);
        Dictionary<string, int> addFileAt = AddFileIndexOf(plan);
        bool hadEncrypted = false;
        // One encrypted file entry is enough to set the flag, so the scan stops at the first.
        for (int i = 0; i < rawEntries.Count; i++)
        {
            if (!rawEntries[i].IsDirectory && (rawEntries[i].Flags & ZipModels.FlagEncrypted) != 0)
            {
                hadEncrypted = true;
                break;
            }
        }

        if (notes != null)
            notes.HadEncrypted = hadEncrypted;

        // 갈아 끼울 새 파일이나 지울 이름이 모양만 다른 여러 항목에 걸리면 어느 것인지 알 수 없어 멈춥니다.
        HashSet<string> absentRelpaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> usedAddFile = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        HashSet<string>[] wantedOwners = new HashSet<string>[plan.Remove.Count];
        int[] wantedHits = new int[plan.Remove.Count];
        for (int i = 0; i < rawEntries.Count; i++)
        {
            ZipEntryRaw raw2 = rawEntries[i];
            string stored;
            try
            {
                // A name that cannot be resolved stops the whole edit and reports the entry by its
                // 1-based position.
                stored = ZipNames.Resolve(raw2, legacyCodePage);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException(CarryRefusal((i + 1).ToString(CultureInfo.InvariantCulture) + "번째 항목",
                    "이름을 읽지 못했습니다 (" + ex.Message + ")"));
            }

            string nameRest;
            // Removal is checked before renaming, so an entry matched by both is removed and never
            // renamed.
            int removeMark = MarkMatches(plan.Remove, stored, hitRemove, out nameRest);
            if (removeMark >= 0)
            {
                bool dropUnderIt = false;
                int underAt = -1;
                if (!raw2.IsDirectory)
                {
                    // 지우기가 아니라 그리로 「고친 파일」로 바꾸는 일이었다 — 옮겨 담지 않고 새 파일을 바꿔 끼웁니다.
                    if (addFileAt.TryGetValue(stored.TrimEnd('/'), out underAt) || addFileAt.TryGetValue(ShapedKey(stored), out underAt))
                    {
                        // The probe result is reused, so an unreadable replacement stops the edit
                        // before any output is written.
                        if (addBlocked[underAt] != null)
                            throw new InvalidOperationException("갈아 끼울 새 파일을 읽지 못했습니다: " + SourceLabel(plan.Add[underAt]) + " — " + addBlocked[underAt] + " (압축파일을 바꾸지 않았습니다)");
                        absentRelpaths.Add(ShapedKey(plan.Add[underAt].EntryName));
                        dropUnderIt = true;
                        // Only direct hits count toward usedAddFile; entries under a removed
                        // folder do not.
                        if (nameRest.Length == 0)
                            CountHit(usedAddFile, ShapedKey(plan.Add[underAt].EntryName));
                    }
                }

                // For a plain removal of a file, each distinct stored name is collected; two
                // entries that resolve alike but are stored differently leave two names and
                // trigger a refusal.
                if (!dropUnderIt && !raw2.IsDirectory && nameRest.Length == 0)
                {
                    // 지울 이름에 바로 맞은 파일 — 모양만 다른 항목이 여럿 걸렸는지 셉니다.
                    wantedHits[removeMark]++;
                    (wantedOwners[removeMark] ?? (wantedOwners[removeMark] = new HashSet<string>(StringComparer.Ordinal)))
                        .Add(StoredName(raw2, legacyCodePage));
                }

                // Replaced and folder-matched entries are counted as removed too, and continue
                // leaves their finalNames slot null so they are not carried.
                report.Removed++;
                continue;
            }

            string renameRest;
            int renameMark = MarkMatches(plan.RenameFrom, stored, hitRename, out renameRest);
            if (renameMark >= 0)
            {
                string renameTo = plan.RenameTo[renameMark];
                if (renameRest.Length > 0)
                    renameTo = renameTo.Replace('\\', '/').TrimEnd('/') + renameRest;
                // An unsafe target stops the edit with no output written.
                PathGuardResult safeDest = PathGuard.Check(renameTo);
                if (!safeDest.Allowed)
                    throw new InvalidOperationException("쓸 수 없는 이름입니다: " + renameTo + " — " + safeDest.Reason + " (이름을 바꾸지 않았습니다)");
                stored = safeDest.SafeRelativePath;
                // Folders keep their trailing slash after the guarded path is taken.
                if (raw2.IsDirectory && !stored.EndsWith("/", StringComparison.Ordinal))
                    stored += "/";
                renamedHere[i] = true;
                report.Renamed++;
            }
            else if (!raw2.IsDirectory)
            {
                string shape = stored.TrimEnd('/');
                // An untouched file whose name, ignoring case, equals a file add item is replaced:
                // it is not carried and waits for that item in absentRelpaths; if the add is a
                // folder the file is carried and the add later fails as a duplicate.
                if (addKinds.TryGetValue(shape, out bool wasDirectory) && !wasDirectory)
                {
                    // 더할 것에 같은 이름이 있고, 새 것도 파일이면 — 그리로 갈아 끼웁니다.
                    report.Replaced++;
                    absentRelpaths.Add(shape);
                    CountHit(usedAddFile, shape);
                    continue;
                }
            }

            finalNames[i] = stored;
        }

        // One new file consuming two or more existing entries means the target is ambiguous, so
        // the edit stops before writing.
        foreach (KeyValuePair<string, int> used in usedAddFile)
        {
            if (used.Value > 1)
                throw new InvalidOperationException(TwinRefusal(used.Key, used.Value, "바꿀", "큰/작은 글자나 자모 꼴만 다르거나 같은 이름이 거듭 들어 있습니다"));
        }

        // Counts here come from wantedHits, while the refusal is decided by the number of distinct
        // stored names.
        for (int i = 0; i < wantedOwners.Length; i++)
        {
            if (wantedOwners[i] != null && wantedOwners[i].Count > 1)
                throw new InvalidOperationException(TwinRefusal(plan.Remove[i], wantedHits[i], "지울", "자모 꼴만 다른 서로 다른 항목입니다"));
        }

        // Unmatched removal and rename requests are reported as missing, not treated as errors.
        for (int i = 0; i < hitRemove.Length; i++)
        {
            if (!hitRemove[i])
                report.Missing.Add(plan.Remove[i]);
        }

        for (int i = 0; i < hitRename.Length; i++)
        {
            if (!hitRename[i])
                report.Missing.Add(plan.RenameFrom[i]);
        }

        // 바꾼 이름이 남은 항목과 부딪히는지 새 갈래를 열기 전에 가립니다.
        EditNameRules? renameRules = null;
        // The collision check runs only when something was renamed or will be added; otherwise
        // renameRules stays null and the later ?. calls do nothing.
        if (report.Renamed > 0 || plan.Add.Count > 0)
        {
            List<KeyValuePair<string, bool>> ledger = new List<KeyValuePair<string, bool>>();
            List<KeyValuePair<string, bool>> claimed = new List<KeyValuePair<string, bool>>();
            for (int i = 0; i < rawEntries.Count; i++)
            {
                if (finalNames[i] == null)
                    continue;
                (renamedHere[i] ? claimed : ledger).Add(new KeyValuePair<string, bool>(finalNames[i], rawEntries[i].IsDirectory));
            }

            string whyRenames = EditNameRules.CheckRenames(ledger, claimed, "이름을 바꾸지 않았습니다", out renameRules);
            if (whyRenames != null)
                throw new InvalidOperationException(whyRenames);
        }

        // Final names of carried entries, ignoring case and trailing slash, with their folder
        // flag; the add loop uses it to refuse names already present.
        Dictionary<string, bool> taken = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rawEntries.Count; i++)
        {
            if (finalNames[i] != null)
                taken[finalNames[i].TrimEnd('/')] = rawEntries[i].IsDirectory;
        }

        for (int i = 0; i < rawEntries.Count; i++)
        {
            if (finalNames[i] == null)
                continue;
            ZipEntryRaw e = rawEntries[i];
            string name = finalNames[i];
            try
            {
                // 항목 머리와 몸통 자리가 파일 안에 있는지 확인한 뒤 옮깁니다.
                if (e.LocalHeaderOffset > (ulong)raw.Length || (ulong)(raw.Length - (long)e.LocalHeaderOffset) < 30)
                    throw new InvalidDataException("항목 머리가 있어야 할 자리가 파일 밖입니다");
                int at = (int)e.LocalHeaderOffset;
                if (LittleEndian.ReadUInt32(raw, at) != ZipSignatures.LocalFileHeader)
                    throw new InvalidDataException("항목 머리가 깨져 있습니다");
                // Name and extra lengths come from the local header at offsets 26 and 28, since
                // they can differ from the central record and fix where the body starts.
                int localNameLength = LittleEndian.ReadUInt16(raw, at + 26);
                int localExtraLength = LittleEndian.ReadUInt16(raw, at + 28);
                // Computed as long so a large offset plus lengths cannot overflow before the
                // bounds check.
                long dataStart = at + 30L + localNameLength + localExtraLength;
                if (e.CompressedSize > (ulong)raw.Length || dataStart > raw.Length || (long)e.CompressedSize > raw.Length - dataStart)
                    throw new InvalidDataException("내용이 있어야 할 자리에 없습니다");
                int dataAt = (int)dataStart;
                int dataLength = (int)e.CompressedSize;
                ZipWriteEntry write = new ZipWriteEntry
                {
                    NameBytes = System.Text.Encoding.UTF8.GetBytes(renamedHere[i] ? name : StoredName(e, legacyCodePage)),
                    ExtraBytes = StripZip64Extra(e.ExtraBytes),
                    CommentBytes = e.CommentBytes,
                    Flags = (ushort)(e.Flags | ZipModels.FlagUtf8),
                    Method = e.Method,
                    DosTime = e.DosTime,
                    DosDate = e.DosDate,
                    Crc32 = e.Crc32,
                    CompressedSize = e.CompressedSize,
                    UncompressedSize = e.UncompressedSize,
                    LocalHeaderOffset = (ulong)output.Position,
                    ExternalAttributes = e.ExternalAttributes,
                    IsDirectory = e.IsDirectory,
                    HostSystem = (byte)(e.VersionMadeBy >> 8)
                };
                byte[] preservedExtra = write.ExtraBytes;
                // The local header gets a freshly built ZIP64 record (second argument false)
                // placed before the remaining original extras.
                write.ExtraBytes = Concat(ZipArchiveWriter.BuildZip64Extra(write, false), preservedExtra);
                byte[] local = ZipRecordWriter.WriteLocalHeader(write);
                output.Write(local, 0, local.Length);
                // 몸통을 이어서 그대로 옮깁니다.
                output.Write(raw, dataAt, dataLength);
                // Only the compressed body was copied, so an entry flagged as having a trailing
                // data descriptor gets a new one written here.
                if ((e.Flags & ZipArchiveWriter.FlagSizesFollow) != 0)
                {
                    // 꼬리표 깃발이 선 항목은 꼬리표도 새로 씁니다 — 깃발은 ZipCrypto 암호 확인 바이트를 정하므로 그대로 둡니다.
                    bool wide = write.CompressedSize >= 0xFFFFFFFFUL || write.UncompressedSize >= 0xFFFFFFFFUL;
                    byte[] tail = new byte[wide ? 24 : 16];
                    // Data descriptor signature from the ZIP format.
                    LittleEndian.WriteUInt32(tail, 0, 0x08074b50u);
                    LittleEndian.WriteUInt32(tail, 4, write.Crc32);
                    if (wide)
                    {
                        LittleEndian.WriteUInt64(tail, 8, write.CompressedSize);
                        LittleEndian.WriteUInt64(tail, 16, write.UncompressedSize);
                    }
                    else
                    {
                        LittleEndian.WriteUInt32(tail, 8, (uint)write.CompressedSize);
                        LittleEndian.WriteUInt32(tail, 12, (uint)write.UncompressedSize);
                    }
                    output.Write(tail, 0, tail.Length);
                }
                // The central record gets its own ZIP64 record built with the second argument
                // true, ahead of the same preserved extras.
                write.ExtraBytes = Concat(ZipArchiveWriter.BuildZip64Extra(write, true), preservedExtra);
                toWrite.Add(write);
                report.Written++;
                report.TotalUncompressed += (long)e.UncompressedSize;
                report.TotalCompressed += (long)e.CompressedSize;
            }
            catch (Exception ex) when (!IsWriteSideFailure(ex))
            {
                // 읽기 쪽 실패만 옮겨 담기 실패로 바꿉니다 — 쓰기 쪽 실패는 그대로 넘깁니다.
                throw new InvalidDataException(CarryRefusal(name, ex.Message));
            }
        }

        for (int i = 0; i < plan.Add.Count; i++)
        {
            ZipSourceItem item = plan.Add[i];
            try
            {
                // Each add problem below is recorded in FailedPaths and FailedReasons and the loop
                // moves on rather than aborting.
                PathGuardResult safeEntry = PathGuard.Check(item.EntryName);
                if (!safeEntry.Allowed)
                {
                    report.FailedPaths.Add(item.EntryName);
                    report.FailedReasons.Add(safeEntry.Reason);
                    continue;
                }

                string entryName = safeEntry.SafeRelativePath;
                if (item.IsDirectory)
                {
                    // Folders always end in a slash; a file name ending in one is refused.
                    if (!entryName.EndsWith("/"))
                        entryName += "/";
                }
                else if (entryName.EndsWith("/"))
                {
                    report.FailedPaths.Add(item.EntryName);
                    report.FailedReasons.Add("폴더가 아닌데 이름이 슬래시로 끝납니다");
                    continue;
                }

                byte[] data;
                if (item.IsDirectory)
                    data = Array.Empty<byte>();
                else if (item.Data != null)
                    data = item.Data;
                else
                {
                    if (item.SourcePath == null || item.SourcePath.Length == 0)
                    {
                        report.FailedPaths.Add(item.EntryName);
                        report.FailedReasons.Add("읽을 내용이 없습니다");
                        continue;
                    }

                    // The probe's reason is reused so the failure text matches what the earlier
                    // check saw.
                    if (addBlocked[i] != null)
                    {
                        // 미리 열어 보다 실패한 것은 그 까닭으로 실패를 적습니다.
                        report.FailedPaths.Add(item.EntryName);
                        report.FailedReasons.Add(addBlocked[i]);
                        continue;
                    }

                    // Read failures here reach the catch at the end of the loop and are recorded
                    // there.
                    data = ReadShared(item.SourcePath);
                }

                string shaped = PathGuard.Nfc(entryName).TrimEnd('/');
                if (taken.TryGetValue(shaped, out bool takenIsDirectory))
                {
                    // 이미 있는 폴더에 폴더를 더하는 것은 조용히 넘기고, 그 밖에는 실패로 적습니다.
                    if (!(item.IsDirectory && takenIsDirectory))
                    {
                        report.FailedPaths.Add(item.EntryName);
                        report.FailedReasons.Add("같은 이름의 항목이 이미 있습니다");
                    }

                    continue;
                }

                // 바꾼 이름과의 관계 때문에 더할 수 없는지 봅니다.
                string relation = renameRules?.WhyNotAdd(shaped, item.IsDirectory);
                if (relation != null)
                {
                    report.FailedPaths.Add(item.EntryName);
                    report.FailedReasons.Add(relation);
                    continue;
                }

                // Registering the name makes a later add with the same name fail as a duplicate,
                // so the first add wins.
                taken[shaped] = item.IsDirectory;
                renameRules?.Add(shaped, item.IsDirectory);

                ushort method;
                ZipCompressedBlock packed;
                if (item.IsDirectory)
                    method = ZipModels.MethodStored;
                else
                {
                    method = ZipModels.MethodDeflate;
                    // 이미 압축된 형식(jpg·png·zip·mp4 …)은 압축해 봐도 줄지 않으므로 그런 파일은 저장만 합니다.
                    int sampleLength = Math.Min(data.Length, 65536);
                    if (CompressionProbe.Advise(entryName, data.AsSpan(0, sampleLength)) == CompressionAdvice.Store)
                        method = ZipModels.MethodStored;
                }

                // Packed at level 5; the header then takes the method Pack reports instead of the
                // one requested.
                packed = ZipDeflate.Pack(data, method, ZipDeflate.LevelFromNumber(5));
                DosDateTime.FromDateTime(item.LastModified, out ushort dosDate, out ushort dosTime);
                ZipWriteEntry write = new ZipWriteEntry
                {
                    NameBytes = System.Text.Encoding.UTF8.GetBytes(entryName),
                    Flags = ZipModels.FlagUtf8,
                    Method = packed.Method,
                    DosDate = dosDate,
                    DosTime = dosTime,
                    Crc32 = packed.Crc32,
                    CompressedSize = (ulong)packed.CompressedSize,
                    UncompressedSize = (ulong)packed.UncompressedSize,
                    LocalHeaderOffset = (ulong)output.Position,
                    IsDirectory = item.IsDirectory
                };
                // 원본 파일의 디스크 정보 칸은 ZIP64 칸 다음에 붙입니다.
                byte[] addDisk = ZipArchiveWriter.ApplyDiskMeta(write, item);
                // ApplyDiskMeta supplies the disk-metadata extras, which follow the local ZIP64
                // record.
                write.ExtraBytes = Concat(ZipArchiveWriter.BuildZip64Extra(write, false), addDisk);

                byte[] addLocal = ZipRecordWriter.WriteLocalHeader(write);
                output.Write(addLocal, 0, addLocal.Length);
                output.Write(packed.Data, 0, packed.Data.Length);
                // 가운데 목록 기록에 쓸 ZIP64 칸을 다시 만듭니다.
                write.ExtraBytes = Concat(ZipArchiveWriter.BuildZip64Extra(write, true), addDisk);

                toWrite.Add(write);
                report.Written++;
                report.Added++;
                // A successful add clears any pending replacement under the same key.
                absentRelpaths.Remove(shaped.Replace('\\', '/'));

                report.TotalUncompressed += packed.UncompressedSize;
                report.TotalCompressed += packed.CompressedSize;
                // 암호가 걸린 압축파일에 암호 없이 더한 항목을 적어 둡니다.
                if (hadEncrypted && !item.IsDirectory && notes != null)
                    notes.PlainInEncrypted.Add(entryName);
            }
            catch (Exception ex)
            {
                // 찾을 수 없음·권한·잠김은 알기 쉬운 말로 적습니다.
                report.FailedPaths.Add(item.EntryName);
                // Any add failure is recorded, not thrown, so the remaining items still get their
                // chance.
                report.FailedReasons.Add(ReadFailureReason(ex));
            }
        }

        // By now entries have already been written to output, so throwing here leaves the output
        // partly written.
        if (absentRelpaths.Count > 0)
        {
            // 갈아 끼우려던 새 파일을 담지 못했으면 전체를 멈추고, 적힌 실패 까닭이 있으면 붙입니다.
            string stuckName = string.Empty;
            // Only the first leftover name, in set enumeration order, is reported.
            foreach (string name in absentRelpaths)
            {
                stuckName = name;
                break;
            }

            string stuckWhy = string.Empty;
            // The first recorded failure whose shaped key matches supplies the reason; otherwise
            // none is added.
            for (int i = 0; i < report.FailedPaths.Count && i < report.FailedReasons.Count; i++)
            {
                if (string.Equals(ShapedKey(report.FailedPaths[i]), stuckName, StringComparison.OrdinalIgnoreCase))
                {
                    stuckWhy = " — " + report.FailedReasons[i];
                    break;
                }
            }

            throw new InvalidOperationException("갈아 끼울 새 파일을 담지 못했습니다: " + stuckName + stuckWhy + " (압축파일을 바꾸지 않았습니다)");
        }

        // Central records follow all bodies, in the same order as the local records were written.
        long directoryStart = output.Position;
        foreach (ZipWriteEntry entry in toWrite)
        {
            byte[] header = ZipRecordWriter.WriteCentralHeader(entry);
            output.Write(header, 0, header.Length);
        }

        long directorySize2 = output.Position - directoryStart;
        // Zip64Tail.Needed decides from the entry count, directory size and start whether ZIP64
        // end records are needed; they are built from those values and the position just after the
        // directory.
        if (Zip64Tail.Needed(toWrite.Count, directorySize2, directoryStart))
        {
            byte[] tailFiles = Zip64Tail.Build(toWrite.Count, directorySize2, directoryStart, output.Position);
            output.Write(tailFiles, 0, tailFiles.Length);
        }

        // Values that do not fit 32 bits are clamped to 0xFFFFFFFF, which tells readers to use the
        // ZIP64 record; a directory starting at 5,000,000,000 is recorded as uint.MaxValue.
        uint sizeClaim = directorySize2 >= 0xFFFFFFFFL ? uint.MaxValue : (uint)directorySize2;
        uint offsetClaim = directoryStart >= 0xFFFFFFFFL ? uint.MaxValue : (uint)directoryStart;
        // The end record is written with null for its last argument.
        byte[] eocdBytes = ZipRecordWriter.WriteEocd(toWrite.Count, sizeClaim, offsetClaim, null);
        output.Write(eocdBytes, 0, eocdBytes.Length);
        // The output is flushed but not closed; the caller still owns it.
        output.Flush();
        return report;
    }
}
