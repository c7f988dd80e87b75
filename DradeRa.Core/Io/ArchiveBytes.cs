/*
 * Works out which file, or which set of split parts, a path stands for, and returns their bytes as
 * one stream or one array. Volumes does the grouping: numbered `.001` names go through
 * SegmentFinder, VolumeProbe and NumberedZipTail, while `.zip` and `.zNN` names go through
 * ZipVolumes and the last-disk record that ZipSpanFix reads. OpenZip and ReadAll join the chosen
 * files in order. When the last part is named `.zip`, they let ZipSpanFix swap in a rewritten tail
 * from TailStart on. The VolumeSet result holds the joined files, any parts left out as Unused,
 * and a note for the user.
 */
using System.Globalization;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Ops;

namespace DradeRa.Core.Io;

// 파일 하나(또는 나눠 담은 조각 묶음)의 바이트. 조각 묶음은 하나로 이어 읽는다.
public static class ArchiveBytes
{
    /// <summary>
    /// Prefers the path as given. Only when it is missing and a `.001` sibling exists does it
    /// return that first part, so "a.7z" becomes "a.7z.001". Null gives an empty string.
    /// </summary>
    public static string Resolve(string archivePath)
    {
        if (string.IsNullOrEmpty(archivePath)) return archivePath ?? string.Empty;
        if (File.Exists(archivePath)) return archivePath;
        var first = archivePath + ".001";
        return File.Exists(first) ? first : archivePath;
    }

    // 이름이 `.001`~`.999` 처럼 점과 숫자 세 자리로 끝나는가.
    public static bool LooksLikeVolumeName(string path)
    {
        // The length check needs at least one character before the dot, so ".001" alone is false
        // while "a.001" is true.
        if (string.IsNullOrEmpty(path) || path.Length < 5) return false;
        var L = path.Length;
        return path[L - 4] == '.' && char.IsDigit(path[L - 3]) && char.IsDigit(path[L - 2]) && char.IsDigit(path[L - 1]);
    }

    /// <summary>
    /// Drops a trailing dot and three digits, then takes the alias FormatRoute gives for that stem,
    /// or the stem when it gives none. So "x.tar.003" is looked up as "x.tar".
    /// </summary>
    public static string LogicalName(string path)
    {
        if (string.IsNullOrEmpty(path)) return path ?? string.Empty;
        var stem = StripVolumeNumber(path);
        return Formats.FormatRoute.AliasOf(stem) ?? stem;
    }

    // .001을 떼어 단일 파일 꼴로.
    internal static string StripVolumeNumber(string path)
    {
        // Cuts exactly four characters: the dot and the three digits.
        return LooksLikeVolumeName(path) ? path.Substring(0, path.Length - 4) : path;
    }

    // .z01·.Z02 짧은 표기의 zip 조각.
    public static bool LooksLikeZipPartName(string path)
    {
        // Matches a dot, a z in either case and two digits, so "a.z01" is true and "a.zip" is
        // false.
        if (string.IsNullOrEmpty(path) || path.Length < 5) return false;
        var L = path.Length;
        return path[L - 4] == '.' && (path[L - 3] == 'z' || path[L - 3] == 'Z') && char.IsDigit(path[L - 2]) && char.IsDigit(path[L - 1]);
    }

    private static bool NamedZip(string path) => path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the parts with Volumes and refuses a lone `.zNN` part whose `.zip` is missing. It then
    /// opens one stream over all parts: SegmentedStream for several, otherwise a plain
    /// random-access file stream on the given path when Volumes returned nothing.
    /// </summary>
    public static Stream OpenZip(string path)
    {
        var vols = Volumes(path).Files;
        RequireLastZipPart(path, vols);
        Stream whole = vols.Count > 1 ? new SegmentedStream(vols) : new FileStream(vols.Count == 1 ? vols[0] : path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.RandomAccess);
        // When the last part is named `.zip` and ZipSpanFix returns a plan, the caller gets a view
        // whose bytes from TailStart on are the plan's Tail. Otherwise the stream is rewound to 0,
        // because TryPlan was given it to read. Any failure disposes the stream before rethrowing,
        // so the caller never holds a half-built one.
        try { if (vols.Count > 0 && NamedZip(vols[vols.Count - 1]) && ZipSpanFix.TryPlan(whole, StartsOf(vols)) is { } plan) return new TailReplacedStream(whole, plan.TailStart, plan.Tail); whole.Position = 0; return whole; }
        catch { whole.Dispose(); throw; }
    }

    private static void RequireLastZipPart(string path, List<string> volumes)
    {
        // Throws only when all three conditions hold: the name is `.zNN`, no `.zip` with the same
        // stem exists, and the file opens with a zip signature. A `.zNN` file that is not zip data
        // passes through.
        if (LooksLikeZipPartName(path) && !File.Exists(Path.ChangeExtension(path, ".zip")) && StartsLikeZipPart(path))
            throw new InvalidDataException("나눠 담은 조각의 마지막(" + Path.GetFileNameWithoutExtension(path) + ".zip)이 없습니다 — 목록이 그 안에 있습니다");
    }

    /// <summary>
    /// Gives each part's offset within the joined bytes: sizes 100, 50 and 30 give 0, 100 and 150.
    /// Lengths are read from disk at call time.
    /// </summary>
    internal static long[] StartsOf(List<string> volumes)
    {
        var arr = new long[volumes.Count];
        long off = 0;
        for (var i = 0; i < volumes.Count; i++) { arr[i] = off; off += new FileInfo(volumes[i]).Length; }
        return arr;
    }

    /// <summary>
    /// Array form of OpenZip's tail swap: keeps the first TailStart bytes and appends Tail, so the
    /// result can be shorter or longer than the input. The input comes back unchanged when there
    /// are no parts, the last part is not named `.zip`, or no plan is found.
    /// </summary>
    private static byte[] FixZipSpan(byte[] all, List<string> volumes)
    {
        if (volumes.Count == 0 || !NamedZip(volumes[volumes.Count - 1])) return all;
        ZipSpanFix.Plan? fix; using (var ms = new MemoryStream(all, writable: false)) fix = ZipSpanFix.TryPlan(ms, StartsOf(volumes));
        if (fix == null) return all;
        // Checked before the int casts, because the result must fit one int-indexed array.
        if (fix.TailStart + fix.Tail.Length > int.MaxValue) throw new IOException("Archive is too large for this version.");
        var res = new byte[(int)fix.TailStart + fix.Tail.Length]; Array.Copy(all, 0, res, 0, (int)fix.TailStart); Array.Copy(fix.Tail, 0, res, (int)fix.TailStart, fix.Tail.Length); return res;
    }

    private static VolumeSet Single(string path) => new VolumeSet(new List<string> { path });

    /// <summary>
    /// An empty or null path gives an empty set. For a numbered name the three digits are read as a
    /// number, so ".012" gives 12. A later part that VolumeProbe finds complete by itself opens
    /// alone with Alone set, and so does a `.001` that is complete by itself while more parts
    /// exist. Otherwise NumberedZipTail decides how many parts the set needs.
    /// </summary>
    public static VolumeSet Volumes(string path)
    {
        if (string.IsNullOrEmpty(path)) return new VolumeSet(new List<string>());
        if (LooksLikeVolumeName(path))
        {
            var found = SegmentFinder.FindVolumes(path);
            if (found.Count == 0) return Single(path);
            var L = path.Length;
            var n = ((path[L - 3] - '0') * 100) + ((path[L - 2] - '0') * 10) + (path[L - 1] - '0');
            if (n >= 2 && VolumeProbe.StandsAlone(path, found[0])) return new VolumeSet(new List<string> { path }) { Alone = true };
            if (n == 1 && found.Count > 1 && VolumeProbe.FirstStandsAlone(path)) return new VolumeSet(new List<string> { path }) { Alone = true };
            return TrimNumberedZip(found, path);
        }
        if (NamedZip(path)) return ZipVolumes(path);
        if (LooksLikeZipPartName(path))
        {
            var mainZip = Path.ChangeExtension(path, ".zip");
            // A `.zNN` name defers to its `.zip`. The `.zip`'s joined set is used unless this part
            // was left out as Unused. An unjoined set is still returned when the last-disk record
            // names a disk above 0. Anything else opens the pointed file alone.
            if (File.Exists(mainZip)) { var vs = ZipVolumes(mainZip); if (vs.Joined && !IsUnused(vs, path)) return vs; if (!vs.Joined) { var lastDisk = ReadLastDiskOf(mainZip); if (lastDisk != null && lastDisk.ThisDisk > 0) return vs; } }
            return Single(path);
        }
        return Single(path);
    }

    /// <summary>
    /// Keeps only the first `need` parts and marks the rest Unused. If the user pointed at one of
    /// those leftovers, that file is opened by itself instead.
    /// </summary>
    private static VolumeSet TrimNumberedZip(List<string> found, string pointed)
    {
        var need = NumberedZipTail.PartsNeeded(found);
        if (need >= found.Count) return new VolumeSet(found);
        var joined = new VolumeSet(found.GetRange(0, need));
        joined.Unused.AddRange(found.GetRange(need, found.Count - need));
        return IsUnused(joined, pointed) ? Single(pointed) : joined;
    }

    /// <summary>
    /// Compares file names only, ignoring folder and case.
    /// </summary>
    private static bool IsUnused(VolumeSet set, string path) { for (var i = 0; i < set.Unused.Count; i++) if (string.Equals(Path.GetFileName(set.Unused[i]), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)) return true; return false; }

    /// <summary>
    /// With 5 found parts and a last-disk record of disk 2, the set is found[0], found[1] and the
    /// `.zip`, with found[2] and found[3] marked Unused. Disk 0 means the `.zip` claims no earlier
    /// parts, so it stands alone when WholeAlone says so. When no record can be read, every found
    /// part is kept.
    /// </summary>
    private static VolumeSet ZipVolumes(string zipPath)
    {
        var found = SegmentFinder.FindVolumes(zipPath);
        if (found.Count <= 1) return Single(zipPath);
        var lastDisk = ReadLastDiskOf(zipPath);
        if (lastDisk == null) return new VolumeSet(found);
        if (lastDisk.ThisDisk == 0) return lastDisk.WholeAlone ? Single(zipPath) : new VolumeSet(found);
        var last = found.Count - 1;
        if (lastDisk.ThisDisk < (ulong)last) { var n = (int)lastDisk.ThisDisk; var need = found.GetRange(0, n); need.Add(zipPath); var j = new VolumeSet(need); j.Unused.AddRange(found.GetRange(n, last - n)); return j; }
        return new VolumeSet(found);
    }

    /// <summary>
    /// Only IO and access errors become null; any other exception from ReadLastDisk reaches the
    /// caller.
    /// </summary>
    private static ZipSpanFix.LastDisk? ReadLastDiskOf(string zipPath)
    {
        try { using var s = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read); return ZipSpanFix.ReadLastDisk(s); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static bool StartsLikeZipPart(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Accepts the `PK\x07\x08` split marker or the `PK\x03\x04` local file header. A file
            // shorter than four bytes is not a part.
            var h = new byte[4]; if (fs.Read(h, 0, 4) != 4 || h[0] != 'P' || h[1] != 'K') return false;
            return (h[2] == 7 && h[3] == 8) || (h[2] == 3 && h[3] == 4);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Groups only names that look numbered, `.zNN` or `.zip`, and returns files only for a set
    /// with more than one. Null tells TotalLength and OpenRead to use the single file.
    /// </summary>
    private static List<string>? VolumesOf(string path) => LooksLikeVolumeName(path) || LooksLikeZipPartName(path) || NamedZip(path) ? Volumes(path) is { Joined: true } set ? set.Files : null : null;

    public static long TotalLength(string path)
    {
        var vs = VolumesOf(path);
        if (vs == null) return new FileInfo(path).Length;
        long total = 0; for (var i = 0; i < vs.Count; i++) total += new FileInfo(vs[i]).Length; return total;
    }

    /// <summary>
    /// Unlike OpenZip, this does no tail swap, and the single-file stream is opened for sequential
    /// reading.
    /// </summary>
    public static Stream OpenRead(string path)
    {
        var vs = VolumesOf(path);
        return vs != null ? new SegmentedStream(vs) : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan);
    }

    public static string EntryPoint(string path)
    {
        // For a numbered name, returns the first file of its set, or the name itself when the set
        // is empty or the file stands alone.
        if (string.IsNullOrEmpty(path) || !LooksLikeVolumeName(path)) return path ?? string.Empty;
        var set = Volumes(path);
        return set.Files.Count > 0 && !set.Alone ? set.Files[0] : path;
    }

    public static string? VolumeHint(string path)
    {
        // Gives no hint for non-numbered names, empty sets or a file that stands alone. Otherwise
        // it reports the part count and the last part's name.
        if (string.IsNullOrEmpty(path) || !LooksLikeVolumeName(path)) return null;
        var set = Volumes(path);
        return set.Files.Count == 0 || set.Alone ? null : "나눠 담은 조각 " + set.Files.Count.ToString(CultureInfo.InvariantCulture) + "개를 이어 읽었습니다 (마지막 " + Path.GetFileName(set.Files[set.Files.Count - 1]) + ") — 뒤 조각이 빠졌을 수 있습니다";
    }

    // 실패 글이 끊기거나 잘린 입력을 가리키는가.
    public static bool SaysCutShort(string? message)
    {
        // Matching is ordinal and case-sensitive, which is why the cue list holds both casings.
        if (string.IsNullOrEmpty(message)) return false;
        string[] cues = { "끊겼", "끊겨", "잘려", "잘렸", "끝 표시", "끝까지 풀지 못", "끝까지 읽지 못", "꼬리가 없", "Unexpected end", "unexpected end", "end of stream", "End of stream" };
        for (var i = 0; i < cues.Length; i++) if (message.IndexOf(cues[i], StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    /// <summary>
    /// True only when the path itself is missing but its `.001` exists, the same test Resolve uses
    /// to switch names.
    /// </summary>
    public static bool LooksSplitApart(string archivePath)
        => !string.IsNullOrEmpty(archivePath) && !File.Exists(archivePath) && File.Exists(archivePath + ".001");

    public static byte[] ReadAll(string archivePath, out int volumeCount)
    {
        // For a self-extracting executable with an inner zip, only that inner range is read, and
        // it counts as one part. Read may return fewer bytes than asked, hence the loop. A short
        // file throws instead of returning partial data.
        if (SfxBuilder.LooksLikeExe(archivePath) && SfxBuilder.TryFindInnerZip(archivePath, out var zipOffset, out var zipLength))
        {
            volumeCount = 1;
            if (zipLength > int.MaxValue) throw new IOException("Archive is too large for this version.");
            var inner = new byte[(int)zipLength];
            using var fs = File.OpenRead(archivePath);
            fs.Seek(zipOffset, SeekOrigin.Begin);
            var total = 0;
            while (total < inner.Length)
            {
                var got = fs.Read(inner, total, inner.Length - total);
                if (got <= 0) break;
                total += got;
            }
            if (total != inner.Length) throw new IOException("스스로 풀리는 파일 안쪽을 끝까지 읽지 못했습니다");
            return inner;
        }

        // Zero or one part reads a single file, the given path when Volumes found none. Several
        // parts are sized first so that one array holds them in order before the tail swap.
        var files = Volumes(archivePath).Files; volumeCount = files.Count;
        RequireLastZipPart(archivePath, files);
        if (files.Count <= 1) return FixZipSpan(System.IO.File.ReadAllBytes(files.Count == 1 ? files[0] : archivePath), files);
        long total0 = 0;
        for (var i = 0; i < files.Count; i++) total0 += new FileInfo(files[i]).Length;
        if (total0 > int.MaxValue) throw new IOException("Archive is too large for this version.");
        var combined = new byte[(int)total0];
        long pos = 0;
        for (var i = 0; i < files.Count; i++) { var part = System.IO.File.ReadAllBytes(files[i]); Array.Copy(part, 0, combined, (int)pos, part.Length); pos += part.Length; }
        return FixZipSpan(combined, files);
    }

    /// <summary>
    /// Joined means more than one file. Alone marks a numbered name kept by itself because it is a
    /// complete archive. Note mentions only the first Unused part.
    /// </summary>
    public sealed class VolumeSet
    {
        public VolumeSet(List<string> files) { Files = files; }
        public List<string> Files { get; }
        public List<string> Unused { get; } = new List<string>();
        public bool Joined => Files.Count > 1;
        public bool Alone { get; set; }
        public string? Note
        {
            get
            {
                if (Alone && Files.Count == 1) return "조각 꼴 이름이지만 혼자 온전한 압축파일이라 이 파일만 엽니다 (" + Path.GetFileName(Files[0]) + ")";
                if (!Joined) return null;
                var note = "조각 " + Files.Count.ToString(CultureInfo.InvariantCulture) + "개를 이어서 읽습니다 (첫 조각 " + Path.GetFileName(Files[0]) + ")";
                if (Unused.Count > 0) note += " · 남는 " + Path.GetFileName(Unused[0]) + " 은(는) 이 묶음의 조각이 아니라 쓰지 않았습니다";
                return note;
            }
        }
    }
}
