using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Rar;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Io;
using DradeRa.Core.Safety;
using DradeRa.Core.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace DradeRa.Core.Ops;

public static class ArchiveConvert
{
    private const int MaxFileNameLength = 255;
    private static readonly int WorkFileTail = ".dradera-".Length + 8 + ".part".Length;

    public static string ExtensionFor(string format) => format.ToLowerInvariant() switch
    {
        "zip" => ".zip",
        "7z" => ".7z",
        "tgz" => ".tar.gz",
        "tzst" => ".tar.zst",
        "txz" => ".tar.xz",
        "tbz2" => ".tar.bz2",
        "tar" => ".tar",
        _ => "",
    };

    public static string BaseNameOf(string archivePath)
    {
        var name = Path.GetFileName(archivePath);
        var lower = name.ToLowerInvariant();
        if (lower.EndsWith(".tar.gz")) return name[..^".tar.gz".Length];
        if (lower.EndsWith(".tar.zst")) return name[..^".tar.zst".Length];
        if (lower.EndsWith(".tar.xz")) return name[..^".tar.xz".Length];
        if (lower.EndsWith(".tar.bz2")) return name[..^".tar.bz2".Length];
        var splitPart = Regex.Match(name, @"^(.+)\.(7z|zip|rar|tar|gz|bz2|xz|zst)\.\d{3}$", RegexOptions.IgnoreCase);
        if (splitPart.Success) return splitPart.Groups[1].Value;
        var rarPart = Regex.Match(name, @"^(.+)\.part\d+\.rar$", RegexOptions.IgnoreCase);
        if (rarPart.Success) return rarPart.Groups[1].Value;
        foreach (var foreign in new[]
        {
            ".zip", ".7z", ".rar", ".tar", ".tgz", ".tbz2", ".txz", ".tzst", ".gz", ".bz2", ".xz", ".zst",
            ".alz", ".egg", ".cab", ".cbz", ".cbr", ".epub",
        })
            if (lower.EndsWith(foreign)) return name[..^foreign.Length];
        return Path.GetFileNameWithoutExtension(archivePath);
    }

    public static string SuggestOutput(string sourcePath, string format, Func<string, bool> exists)
    {
        var dir = Path.GetDirectoryName(sourcePath) ?? "";
        var baseName = BaseNameOf(sourcePath);
        var ext = ExtensionFor(format);
        var first = Path.Combine(dir, baseName + ext);
        if (string.Equals(first, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            for (var n = 2;; n++)
            {
                var alt = Path.Combine(dir, $"{baseName} ({n}){ext}");
                if (!exists(alt)) return alt;
            }
        }
        if (!exists(first)) return first;
        for (var n = 2;; n++)
        {
            var alt = Path.Combine(dir, $"{baseName} ({n}){ext}");
            if (!exists(alt)) return alt;
        }
    }

    public static string? Refusal(string sourcePath, string format)
    {
        var ext = ExtensionFor(format);
        if (ext == "") return "그 형식으로는 바꿀 수 없습니다: " + format;
        if (string.IsNullOrEmpty(sourcePath)) return "바꿀 압축파일이 없습니다";
        // Judge by what the archive is, not by the name it wears: a file whose contents show another
        // format is compared under the name it is routed to.
        var actual = sourcePath;
        string? identifiedAs = null;
        var identifiedExt = string.Empty;
        if (!ArchiveBytes.LooksLikeVolumeName(sourcePath))
        {
            using var lease = FormatRoute.Open(sourcePath);
            if (lease.Rerouted)
            {
                actual = FormatRoute.Routed(sourcePath);
                identifiedAs = FormatRoute.Explain(sourcePath, out identifiedExt);
            }
        }
        var loweredFinal = actual.ToLowerInvariant();
        var wanted = ext.ToLowerInvariant();
        if (loweredFinal.EndsWith(wanted) ||
            (format.ToLowerInvariant() == "tgz" && loweredFinal.EndsWith(".tgz")))
            return identifiedAs == null
                ? "이미 " + format + " 입니다"
                : "이미 " + format + " 입니다 — " + identifiedAs
                  + " (이름을 " + identifiedExt + (identifiedExt == ".zip" ? " 으로" : " 로") + " 바꾸면 됩니다)";
        return null;
    }

    // nameGiven is false when the caller is leaving the new name up to this app (a "… (2)" when the
    // picked name is already taken). Then a folder carrying exactly that name is refused differently:
    // the word "name" must not be spoken — the person never typed or chose one.
    public static string? OutputRefusal(string sourcePath, string output)
        => OutputRefusal(sourcePath, output, nameGiven: true);

    public static string? OutputRefusal(string sourcePath, string output, bool nameGiven)
    {
        string full;
        string? directory;
        bool same;
        try
        {
            full = Path.GetFullPath(output);
            directory = Path.GetDirectoryName(full);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "새 파일 이름으로 쓸 수 없는 경로입니다: " + output;
        }
        // A "\\.\name" path with no further separator names a device.
        if (full.StartsWith(@"\\.\", StringComparison.Ordinal) && full.IndexOfAny(new[] { '\\', '/' }, 4) < 0)
            return "윈도우가 장치 이름으로 쓰는 말이라 새 파일 이름으로 쓸 수 없습니다: " + output;
        try
        {
            same = string.Equals(full, Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            same = false;
        }
        if (same) return "새 파일 이름이 원본과 같습니다. 다른 이름을 주세요: " + output;
        if (Directory.Exists(full))
        {
            if (!nameGiven)
                return "새 파일에 붙일 이름과 같은 이름의 폴더가 이미 있어 그 자리에 만들 수 없습니다 " +
                       "(새 파일 이름을 따로 정하면 됩니다): " + output;
            return "그 이름의 폴더가 이미 있어 그 자리에 새 파일을 만들 수 없습니다. 다른 이름을 주세요: " + output;
        }
        var fileName = full[(full.LastIndexOfAny(['\\', '/']) + 1)..];
        if (fileName.Length == 0 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "새 파일 이름으로 쓸 수 없는 경로입니다: " + output;
        if (fileName.Length + WorkFileTail > MaxFileNameLength)
            return "새 파일 이름이 너무 깁니다: " + output;
        if (File.Exists(full)) return "그 이름의 파일이 이미 있어 바꾸지 않았습니다 (있던 파일은 그대로입니다): " + output;
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            return "새 파일을 둘 폴더가 없습니다: " + directory;
        return null;
    }

    // The conversion assembles its archive under a fresh name next to the target and renames it into
    // place.
    internal static string FreshWorkFile(string output)
    {
        string work;
        do { work = output + ".dradera-" + Guid.NewGuid().ToString("N")[..8] + ".part"; }
        while (File.Exists(work) || Directory.Exists(work));
        return work;
    }

    // The minted work file must actually be creatable there: a name the file system refuses (a
    // reserved character, a trailing dot, a path too deep) would otherwise surface once packing is
    // done, after the whole source has been unpacked.
    internal static string? WriteRefusal(string output)
    {
        string probe;
        try
        {
            probe = FreshWorkFile(output);
            using var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                      or NotSupportedException or System.Security.SecurityException)
        {
            return "그 자리에는 새 파일을 만들 수 없습니다 (이름으로 쓸 수 없는 글이 있거나 쓸 권한이 없습니다): " + output;
        }
        try { File.Delete(probe); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }

    // Reads an error message and says whether it is about the password — so the caller can put the
    // password box up instead of leaving the user with a message that means nothing to them.
    public static bool SaysLocked(string? reason)
    {
        if (string.IsNullOrEmpty(reason)) return false;
        return reason.IndexOf("password is required", StringComparison.OrdinalIgnoreCase) >= 0
               || reason.IndexOf("암호가 걸", StringComparison.Ordinal) >= 0
               || reason.IndexOf("암호를 넣어", StringComparison.Ordinal) >= 0
               || reason.IndexOf("암호가 필요", StringComparison.Ordinal) >= 0;
    }

    internal static string FailureHeadline(List<ExtractFailure> failures, bool needsPassword)
    {
        var items = failures.Count(f => !f.AboutArchive);
        if (needsPassword)
        {
            var locked = failures.Count(f => !f.AboutArchive && SaysLocked(f.Reason));
            var others = items - locked;
            if (locked == 0)
                return items == 0
                    ? $"암호가 필요합니다 — 다 풀지 못해 바꾸지 않았습니다"
                    : $"암호가 필요합니다 — 다 풀지 못해 바꾸지 않았습니다 (못 푼 것 {items}개)";
            return others > 0
                ? $"암호가 필요합니다 — 암호가 걸린 항목 {locked}개와 다른 까닭으로 못 푼 항목 {others}개가 있어 바꾸지 않았습니다"
                : $"암호가 필요합니다 — 암호가 걸린 항목 {locked}개를 풀지 못해 바꾸지 않았습니다";
        }
        if (items == 0)
            return "압축파일이 온전하지 않아 바꾸지 않았습니다";
        return $"다 풀지 못해 바꾸지 않았습니다 (못 푼 것 {items}개)";
    }

    // A conversion repacks what the archive yields on disk, so a name this machine cannot keep as the
    // source wrote it, or one that collides with another, would be carried into the new archive under
    // an altered name. Refused rather than written out as an archive that differs from what it was
    // read from.
    internal static string NameRefusal(List<ExtractRename> blocks)
    {
        var sanitized = blocks.Count(b => b.NameFixed);
        var shadowed = blocks.Count - sanitized;
        var shown = new List<string>();
        var distinct = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in blocks)
            if (distinct.Add(b.Name) && shown.Count < 3) shown.Add(b.Name);
        var list = string.Join(" · ", shown);
        if (distinct.Count > shown.Count) list += $" 외 {distinct.Count - shown.Count}개";
        var cause = sanitized > 0 && shadowed > 0
            ? $"윈도우 폴더에 그대로 둘 수 없는 이름 {sanitized}개와 이름이 서로 겹치는 항목 {shadowed}개가"
            : sanitized > 0
                ? $"윈도우 폴더에 그대로 둘 수 없는 이름 {sanitized}개가"
                : $"이름이 서로 겹치는 항목 {shadowed}개가";
        return $"이 압축파일에는 {cause} 들어 있어 여기서는 형식을 바꿀 수 없습니다 — " +
               $"이름이나 내용이 바뀐 채 담기기 때문입니다 ({list})";
    }

    // Two entries whose names differ only in letter case cannot both be saved on a case-blind system:
    // whichever reaches the folder second writes over the other. Refused for the same reason as
    // NameRefusal — the repacked archive would keep one and lose the other.
    internal static string CaseRefusal(List<ExtractRename> pairs)
    {
        var shown = new List<string>();
        for (var i = 0; i < pairs.Count && i < 3; i++) shown.Add(pairs[i].SavedAs + " ↔ " + pairs[i].Name);
        var list = string.Join(" · ", shown);
        if (pairs.Count > shown.Count) list += $" 외 {pairs.Count - shown.Count}쌍";
        return $"이 압축파일에는 대소문자만 다른 이름 {pairs.Count}쌍이 들어 있어 여기서는 형식을 바꿀 수 없습니다 — " +
               $"윈도우 폴더는 둘을 함께 둘 수 없어 한 이름으로 합쳐지거나 바뀐 채 담기기 때문입니다 ({list})";
    }

    public static readonly string[] Targets = { "zip", "7z", "tgz", "tzst", "txz", "tbz2", "tar" };

    // Names that are read as tar, plain or compressed.
    internal static bool EndsLikeTar(string lowerName) =>
        Array.Exists(new[] { ".tgz", ".tar.gz", ".tbz2", ".tbz", ".tar.bz2", ".txz", ".tar.xz", ".tlz", ".tar.lzma", ".tzst", ".tar.zst", ".tar" },
            ext => lowerName.EndsWith(ext, StringComparison.Ordinal));

    /// <summary>The stored names of an archive, or null where they cannot be listed.
    /// <paramref name="forcedCodePage"/> overrides the code page used to decode ZIP and tar names.</summary>
    internal static List<ConvertSourceName>? SourceNames(string sourcePath, string? password)
        => SourceNames(sourcePath, password, forcedCodePage: 0);

    internal static List<ConvertSourceName>? SourceNames(string sourcePath, string? password, int forcedCodePage)
    {
        try
        {
            var path = sourcePath;
            if (ArchiveBytes.LooksSplitApart(path)) path = ArchiveBytes.Resolve(path);
            if (!File.Exists(path)) return null;
            path = ArchiveBytes.EntryPoint(path);
            // This machine's own engines must read it: the path's own spelling can lie about the format.
            using var lease = FormatRoute.Open(path);
            var lower = ArchiveBytes.LogicalName(path).ToLowerInvariant();
            var names = new List<ConvertSourceName>();
            if (ExtractOperation.LooksLikeVolumeName(path) && ExtractOperation.IsStreamableBig7z(path))
            {
                AddSevenZipNames(path, password, names);
            }
            else if (EndsLikeTar(lower))
                AddTarNames(path, names, forcedCodePage);
            else if (lower.EndsWith(".alz", StringComparison.Ordinal) ||
                     lower.EndsWith(".egg", StringComparison.Ordinal) || KoreanArchiveExtract.IsAlzVolume(path))
                return null; // no list path for these
            else if (lower.EndsWith(".7z", StringComparison.Ordinal) ||
                     (lower.EndsWith(".exe", StringComparison.Ordinal) && SevenZipReader.IsSfx(path)))
                AddSevenZipNames(path, password, names);
            else if (RarExtract.IsRarFile(lower, path) || lower.EndsWith(".bz2", StringComparison.Ordinal) ||
                     lower.EndsWith(".gz", StringComparison.Ordinal) || lower.EndsWith(".xz", StringComparison.Ordinal) ||
                     lower.EndsWith(".lzma", StringComparison.Ordinal) || lower.EndsWith(".zst", StringComparison.Ordinal))
                return null; // no list path for these
            else AddZipNames(path, names, forcedCodePage);
            return names;
        }
        catch (Exception) { return null; }
    }

    private static void AddTarNames(string path, List<ConvertSourceName> names, int forcedCodePage)
    {
        using Stream src = ExtractOperation.IsStreamableBigTar(path) ? ExtractOperation.OpenBigTarStream(path)
            : PackedStream.PackingOf(path) == PackedStream.Packing.None && !ArchiveBytes.LooksSplitApart(path)
                ? ArchiveBytes.OpenRead(path) // never materialized — tar reads sequentially from any Stream
                : new MemoryStream(PackedStream.Unpack(path), writable: false);
        foreach (var entry in DradeRa.Core.Formats.Tar.TarArchive.ReadEntries(src, forcedCodePage, out bool _))
            names.Add(new ConvertSourceName { Original = entry.Name, Name = entry.Name });
    }

    private static void AddSevenZipNames(string path, string? password, List<ConvertSourceName> names)
    {
        var info = SevenZipReader.ReadInfo(path, password);
        // Anti-items are the archive's own record of a deletion — not data to carry into the new file.
        foreach (var e in info.Entries)
            if (!e.IsAnti) names.Add(new ConvertSourceName { Original = e.Name, Name = e.Name });
    }

    private static void AddZipNames(string path, List<ConvertSourceName> names, int forcedCodePage)
    {
        List<ZipEntryRaw> entries;
        using (var f = ArchiveBytes.OpenZip(path))
            entries = ReadZipRaws(f);
        var decision = ZipNames.Decide(entries, forcedCodePage);
        var codePage = decision.CodePage == 0 ? 65001 : decision.CodePage;
        foreach (var e in entries)
        {
            var original = (ZipNames.DeclaredName(e) ?? CodePageDetector.Decode(e.NameBytes, codePage))
                .Replace('\\', '/');
            names.Add(new ConvertSourceName { Original = original, Name = ZipNames.Resolve(e, decision.CodePage) });
        }
    }

    private static byte[] ReadAt(Stream stream, long offset, int count)
    {
        var buffer = new byte[count];
        stream.Position = offset;
        var total = 0;
        while (total < count)
        {
            var read = stream.Read(buffer, total, count - total);
            if (read <= 0) throw new EndOfStreamException();
            total += read;
        }
        return buffer;
    }

    private static List<ZipEntryRaw> ReadZipRaws(Stream stream)
    {
        var length = stream.Length;
        if (length < 22) throw new InvalidDataException();
        var readSize = (int)Math.Min(length, 65557L);
        var tailOffset = length - readSize;
        var tail = ReadAt(stream, tailOffset, readSize);
        var eocdAt = ZipEocd.FindInTail(tail, tailOffset, length);
        if (eocdAt == -1) throw new InvalidDataException();
        var eocd = ZipEocd.ParseAt(tail, eocdAt, tailOffset);
        var zip64Locator = ZipEocd.FindZip64EocdOffset(tail, eocdAt);
        if (zip64Locator >= 0 && zip64Locator <= length - 56)
        {
            var z64 = ReadAt(stream, zip64Locator, 56);
            if (z64[0] == 0x50 && z64[1] == 0x4B && z64[2] == 0x06 && z64[3] == 0x06)
                ZipEocd.ApplyZip64(eocd, z64);
        }
        if (eocd.CentralDirectorySize == 0)
            return ZipEocd.RequireAllRead(eocd, new List<ZipEntryRaw>());
        if (eocd.CentralDirectorySize > int.MaxValue || eocd.CentralDirectoryOffset > (ulong)length
            || eocd.CentralDirectorySize > (ulong)(length - (long)eocd.CentralDirectoryOffset))
            throw new InvalidDataException();
        var cdBytes = ReadAt(stream, (long)eocd.CentralDirectoryOffset, (int)eocd.CentralDirectorySize);
        return ZipEocd.RequireAllRead(eocd, ZipCentralDirectory.Read(cdBytes));
    }

    // The name as it would be stored: composed, with '/' separators and no empty or '.' segments.
    internal static string TidyName(string name)
    {
        var parts = PathGuard.Nfc(name).Replace('\\', '/').Split('/');
        var tidy = new List<string>(parts.Length);
        foreach (var part in parts)
            if (part.Length > 0 && part != ".") tidy.Add(part);
        return string.Join("/", tidy);
    }

    internal static ConvertNameSurvey Survey(List<ConvertSourceName> names)
    {
        var survey = new ConvertNameSurvey();
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var clashReported = new HashSet<string>(StringComparer.Ordinal);
        var prefix = new StringBuilder();
        foreach (var n in names)
        {
            if (!string.Equals(PathGuard.Nfc(n.Original), n.Original, StringComparison.Ordinal)) survey.Decomposed++;
            var traced = PathGuard.ForExtract(n.Name);
            if (!traced.Allowed || traced.Changed) continue;
            var safe = traced.SafeRelativePath.TrimEnd('/');
            // A name the path guard would store differently from the source's own is carried out under
            // another name.
            if (!string.Equals(safe, TidyName(n.Original), StringComparison.Ordinal))
            {
                survey.Reshaped.Add(new ExtractRename { Name = n.Original, SavedAs = safe, NameFixed = true });
                continue;
            }
            var parts = safe.Split('/');
            prefix.Clear();
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0) prefix.Append('/');
                prefix.Append(parts[i]);
                var key = prefix.ToString();
                if (!seen.TryGetValue(key, out var first))
                    seen[key] = key;
                else if (!string.Equals(first, key, StringComparison.Ordinal))
                {
                    // Reported once per colliding pair: a name, or a folder it implies, that another
                    // entry spells with different letter case.
                    if (clashReported.Add(first + "\n" + key))
                        survey.CaseClashes.Add(new ExtractRename { Name = key, SavedAs = first });
                    break;
                }
            }
        }
        return survey;
    }

    private static string SafeFileName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        try { return Path.GetFileName(path); }
        catch (ArgumentException) { return string.Empty; }
    }

    public static ArchiveConvertResult Run(ArchiveConvertRequest req, OpProgress progress, CancellationToken token)
    {
        var result = new ArchiveConvertResult();
        string? tempDir = null;
        string? workPath = null;
        try
        {
            result.SourceName = SafeFileName(req.SourcePath);

            var refusal = Refusal(req.SourcePath, req.TargetFormat);
            if (refusal != null) { result.Error = refusal; return result; }

            if (req.TargetPassword != null && !CompressOperation.PasswordSupported(req.TargetFormat))
            {
                result.Error = "이 형식에는 암호를 걸 수 없습니다: " + req.TargetFormat;
                return result;
            }

            var output = string.IsNullOrEmpty(req.OutputPath)
                ? SuggestOutput(req.SourcePath, req.TargetFormat, File.Exists)
                : req.OutputPath;
            result.OutputPath = output;

            if (!File.Exists(req.SourcePath)) { result.Error = "압축파일이 없습니다"; return result; }
            result.SourceBytes = new FileInfo(req.SourcePath).Length;

            var outputRefusal = OutputRefusal(req.SourcePath, output, !string.IsNullOrEmpty(req.OutputPath))
                                ?? WriteRefusal(output);
            if (outputRefusal != null) { result.Error = outputRefusal; return result; }

            // Names that would not survive the round trip refuse the conversion before anything is
            // unpacked.
            var sourceNames = SourceNames(req.SourcePath, req.Password, req.ForcedCodePage);
            var survey = sourceNames is null ? null : Survey(sourceNames);
            if (token.IsCancellationRequested) { result.Cancelled = true; return result; }
            if (survey is { CaseClashes.Count: > 0 })
            {
                result.CaseClashes.AddRange(survey.CaseClashes);
                result.Error = CaseRefusal(survey.CaseClashes);
                return result;
            }

            if (survey is { Reshaped.Count: > 0 })
            {
                result.NameBlocks.AddRange(survey.Reshaped);
                result.Error = NameRefusal(survey.Reshaped);
                return result;
            }

            tempDir = Path.Combine(Path.GetTempPath(), "dradera-convert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            var extract = ExtractOperation.Run(new ExtractRequest
            {
                ArchivePath = req.SourcePath,
                DestinationRoot = tempDir,
                PreservePaths = true,
                ForcedCodePage = req.ForcedCodePage,
                Password = req.Password,
            }, progress, token);

            if (extract.Cancelled) { result.Cancelled = true; return result; }

            if (extract.Error != null)
            {
                result.NeedsPassword = string.IsNullOrEmpty(req.Password) && SaysLocked(extract.Error);
                result.Error = "풀지 못했습니다: " + extract.Error;
                // Keep the specific finding too, for callers that show it on its own.
                result.SourceError = extract.Error;
                return result;
            }

            // A delete-marked item is the archive's record of a deletion, not a failed item: it is
            // reported as skipped.
            var realFailures = new List<ExtractFailure>();
            foreach (var failure in extract.Failures)
            {
                if (string.Equals(failure.Reason, "지움 표시 항목입니다 — 파일을 만들지도 지우지도 않았습니다", StringComparison.Ordinal))
                    result.SkippedAntiItems.Add(failure.Name);
                else
                    realFailures.Add(failure);
            }
            if (realFailures.Count > 0)
            {
                result.Failures = realFailures;
                result.NeedsPassword = string.IsNullOrEmpty(req.Password) && realFailures.Any(f => SaysLocked(f.Reason));
                result.Error = FailureHeadline(realFailures, result.NeedsPassword);
                return result;
            }

            // Names the extraction had to change would be carried into the new archive altered.
            if (extract.Renamed.Count > 0)
            {
                result.NameBlocks.AddRange(extract.Renamed);
                result.Error = NameRefusal(extract.Renamed);
                return result;
            }

            // The unpacked tree's top-level entries, in a stable order.
            var sources = Directory.GetFileSystemEntries(tempDir)
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();

            if (sources.Count == 0) { result.Error = "압축파일이 비어 있습니다"; return result; }

            // Assembled under a fresh name next to the target and renamed in only once it is complete,
            // so a packing failure leaves nothing at the name the user chose.
            workPath = FreshWorkFile(output);

            var compress = CompressOperation.Run(new CompressRequest
            {
                ArchivePath = workPath,
                Sources = sources,
                Format = req.TargetFormat,
                Level = req.Level,
                FastArchiving = true,
                Password = req.TargetPassword,
                Threads = 0,
                VolumeSize = 0,
            }, progress, token);

            if (compress.Cancelled)
            {
                result.Cancelled = true;
                if (File.Exists(workPath)) File.Delete(workPath);
                return result;
            }

            if (compress.Error != null)
            {
                result.Error = "만들지 못했습니다: " + compress.Error;
                if (File.Exists(workPath)) File.Delete(workPath);
                return result;
            }

            if (compress.Failures.Count > 0)
            {
                result.Failures = compress.Failures;
                result.Error = $"다 담지 못해 바꾸지 않았습니다 (못 담은 것 {compress.Failures.Count}개)";
                if (File.Exists(workPath)) File.Delete(workPath);
                return result;
            }

            // The survey and the moment of writing are far apart — the whole payload may be unpacked
            // and repacked in between — so the name is checked one last time.
            if (File.Exists(output))
            {
                result.Error = "그 이름이 그새 생겼습니다: " + output;
                if (File.Exists(workPath)) File.Delete(workPath);
                return result;
            }
            try { File.Move(workPath, output); }
            catch (IOException) when (File.Exists(output))
            {
                // Another file took the name after the check.
                result.Error = "그 이름이 그새 생겼습니다: " + output;
                return result;
            }

            result.Written = compress.Written;
            result.OutputBytes = new FileInfo(output).Length;
            if (survey is { Decomposed: > 0 })
            {
                result.ComposedNames = survey.Decomposed;
                result.Notices.Add($"맥에서 만든 이름 {survey.Decomposed}개는 윈도우에서 쓰는 꼴(합친 글자)로 담았습니다");
            }
            if (extract.LinkCopies.Count > 0)
            {
                result.LinksCopied = extract.LinkCopies.Count;
                result.Notices.Add($"링크 {extract.LinkCopies.Count}개는 복사본으로 담았습니다");
            }
            return result;
        }
        catch (Exception e)
        {
            result.Error = e.Message;
            return result;
        }
        finally
        {
            if (tempDir != null && Directory.Exists(tempDir))
            {
                try { Directory.Delete(tempDir, recursive: true); } catch { }
            }
            if (workPath != null && File.Exists(workPath))
            {
                try { File.Delete(workPath); } catch { }
            }
        }
    }
}
