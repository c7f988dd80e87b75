using System.Globalization;
using System.IO.Compression;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Bzip2;
using DradeRa.Core.Formats.Gzip;
using DradeRa.Core.Formats.Lzma;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Formats.Tar;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Formats.Zstd;
using DradeRa.Core.Io;
using DradeRa.Core.Safety;
using DradeRa.Core.Text;

namespace DradeRa.Core.Ops;

/// <summary>
/// 압축파일을 풉니다. 형식을 가려 ZIP·7z·tar 계열·한 흐름 누름(gz·bz2·xz·lzma·zst)·알집·EGG·RAR 의 읽개에 맡기고,
/// 이름마다 경로 지킴이를 거치며, 있는 파일을 어떻게 할지(덮기·건너뛰기·둘 다 두기)를 지킵니다.
/// 우리 읽개가 다루기엔 너무 큰 것은 이 기계의 7-Zip 에 넘깁니다.
/// </summary>
public static class ExtractOperation
{
    /// <summary>이보다 큰 항목·묶음은 메모리에 올리지 않고 흘려 읽습니다.</summary>
    internal const long HugeEntryBytes = 256L * 1024 * 1024;

    /// <summary>이보다 큰 압축파일은 통째로 읽는 우리 읽개가 다루지 못합니다(2GB).</summary>
    private const long TooBigBytes = int.MaxValue;

    /// <summary>풀 압축파일이 없을 때.</summary>
    internal const string MissingText = "파일을 찾을 수 없습니다";

    /// <summary>ZIP 목록을 끝까지 읽지 못했을 때의 두루 쓰는 말.</summary>
    internal const string ReadFailText = "압축파일을 읽지 못했습니다";

    /// <summary>ZIP 의 끝 표시가 없을 때.</summary>
    internal const string NotZipText = "끝 표시를 찾지 못했습니다 — ZIP 압축파일이 아닙니다";

    /// <summary>넣은 암호가 맞지 않아 멈췄을 때.</summary>
    public const string WrongPasswordText = "암호가 틀립니다";

    /// <summary>암호가 걸린 항목인데 암호를 받지 못했을 때.</summary>
    public const string NeedPasswordText = "암호가 필요합니다";

    /// <summary>건너뛴 항목이 잠시 실패로 적혀 있다가 끝에 빠질 때의 표시.</summary>
    private const string SkippedText = "이미 있는 파일이라 건너뛰었습니다";

    private const string CutShortText = "파일이 중간에 끊겼습니다";

    private const string HandedText = "2GB 가 넘어 이 기계의 7-Zip 에 넘겼습니다 — ";

    /// <summary>
    /// 한 항목이 디스크에 자리를 잡는 동안의 표. 자리를 잡을 때 열고, 항목이 다 풀리면(<see cref="EntryLanded"/>)
    /// 덮은 것·새 이름으로 둔 것을 결과에 옮깁니다. 풀지 못한 항목의 표는 다음 항목이 올 때 버려집니다.
    /// </summary>
    internal sealed class EntryTicket
    {
        public EntryTicket(string entry)
        {
            Entry = entry;
        }

        /// <summary>압축파일 속 이름.</summary>
        public string Entry { get; }

        /// <summary>쓰기로 한 자리. 아직 안 정했으면 null.</summary>
        public string? Target { get; set; }

        /// <summary>경로 지킴이가 고친 이름.</summary>
        public ExtractRename? Fixed { get; set; }

        /// <summary>같은 이름을 피해 번호를 붙인 이름(있던 파일 옆이면 KeptBeside).</summary>
        public ExtractRename? Moved { get; set; }

        /// <summary>있던 파일을 덮어씁니다.</summary>
        public bool Replaces { get; set; }
    }

    /// <summary>압축파일을 풉니다(또는 풀지 않고 끝까지 읽어 맞춰 봅니다).</summary>
    public static ExtractResult Run(ExtractRequest request, OpProgress? progress, CancellationToken cancellation)
    {
        var r = new ExtractResult
        {
            Overwrite = request.Overwrite,
            RestoreAttributes = request.RestoreAttributes ?? true,
        };
        try
        {
            r.TargetDirectory = Path.GetFullPath(string.IsNullOrEmpty(request.DestinationRoot) ? "." : request.DestinationRoot);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            r.Error = ex.Message;
            return r;
        }

        string path = ArchiveBytes.Resolve(request.ArchivePath);
        if (!File.Exists(path))
        {
            r.Error = MissingText;
            return r;
        }

        // 조각의 가운데를 받아도 첫 조각부터 읽습니다.
        path = ArchiveBytes.EntryPoint(path);
        if (!string.Equals(path, request.ArchivePath, StringComparison.Ordinal))
        {
            r.SplitFirstVolume = path;
            request = new ExtractRequest
            {
                ArchivePath = path,
                DestinationRoot = request.DestinationRoot,
                PreservePaths = request.PreservePaths,
                Overwrite = request.Overwrite,
                Password = request.Password,
                ForcedCodePage = request.ForcedCodePage,
                Bytes = request.Bytes,
                VerifyOnly = request.VerifyOnly,
                RestoreAttributes = request.RestoreAttributes,
                Selector = request.Selector,
            };
        }

        // 받아 온 표시는 NTFS 의 딸린 흐름이라 윈도우에만 있습니다.
        if (!request.VerifyOnly && OperatingSystem.IsWindows())
        {
            try { r.ZoneMark = File.ReadAllBytes(path + ":Zone.Identifier"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        using FormatRoute.Lease lease = FormatRoute.Open(path);
        r.FormatNote = lease.Rerouted ? FormatRoute.Explain(path, out _) : lease.Note ?? string.Empty;
        try
        {
            string logical = ArchiveBytes.LogicalName(path).ToLowerInvariant();
            if (TooBigForUs(path) && !IsStreamableBig(path) && !IsStreamableBig7z(path) && !IsStreamableSinglePacked(path))
                HandToSevenZip(request, r, path);
            else if (KoreanArchiveExtract.IsAlz(path) || KoreanArchiveExtract.IsEgg(path))
                KoreanArchiveExtract.Run(request, r, progress, cancellation);
            else if (RarExtract.IsRarFile(path))
                RarExtract.Run(request, r, progress, cancellation);
            else if (ArchiveConvert.EndsLikeTar(logical))
                ExtractTar(request, r, path, progress, cancellation);
            else if (PackedStream.PackingOf(path) != PackedStream.Packing.None)
                ExtractSinglePacked(request, r, path, progress, cancellation);
            else if (logical.EndsWith(".7z", StringComparison.Ordinal) || (SfxBuilder.LooksLikeExe(path) && SevenZipReader.IsSfx(path)))
                SevenZipExtract.Run(request, r, progress!, cancellation);
            else
                ExtractZip(request, r, path, progress, cancellation);
        }
        catch (OperationCanceledException)
        {
            r.Cancelled = true;
        }
        catch (Exception ex)
        {
            r.Error = ex.Message;
        }
        finally
        {
            // 건너뛴 항목은 읽기 전에 멈추려고 실패처럼 빠져나왔습니다 — 실패에서 뺍니다.
            r.FailCount -= r.Failures.RemoveAll(f => f.Reason == SkippedText);
            StampDirectories(r);
        }

        if (r.VolumeNote.Length == 0
            && (ArchiveBytes.SaysCutShort(r.Error) || r.Failures.Exists(f => ArchiveBytes.SaysCutShort(f.Reason))))
        {
            r.VolumeNote = VolumeNoteFor(path);
        }

        return r;
    }

    /// <summary>항목 하나가 다 풀렸습니다 — 열린 표를 결과에 옮깁니다.</summary>
    internal static void EntryLanded(ExtractResult r)
    {
        EntryTicket? ticket = r.OpenTicket;
        if (ticket?.Target is not { } target)
        {
            return;
        }

        r.OpenTicket = null;
        r.WrittenPaths.Add(target);
        if (ticket.Replaces)
        {
            r.Replaced.Add(ticket.Entry);
            r.ReplacedFiles.Add(new ExtractRename { Name = ticket.Entry, SavedAs = Shown(r, target), WrittenTo = target });
        }

        if (ticket.Moved is { } moved)
        {
            (moved.KeptBeside ? r.KeptBoth : r.Renamed).Add(moved);
        }

        if (ticket.Fixed is { } fix)
        {
            fix.WrittenTo = target;
            fix.KeptBeside = ticket.Moved?.KeptBeside == true;
        }
    }

    /// <summary>
    /// 고른 항목만 풀 때 이 이름이 드는지. 새 항목이 왔으니 앞 항목의 표가 아직 열려 있으면 버립니다.
    /// 고르지 않은 항목은 모두의 수에서도 뺍니다.
    /// </summary>
    internal static bool Wanted(ExtractRequest request, ExtractResult r, string name)
    {
        RetireTicket(r);
        if (request.Selector == null || request.Selector.Matches(name))
        {
            return true;
        }

        r.TotalCount--;
        return false;
    }

    /// <summary>폴더 없이 한데 풀 때 건너뛸 항목 — 폴더와 빈 이름.</summary>
    internal static bool FlatSkips(string name, bool isDir) => isDir || string.IsNullOrEmpty(name);

    /// <summary>풀 곳 그 자체를 가리키는 이름(tar 의 ./ 같은 것).</summary>
    public static bool IsDestinationItself(string name) =>
        (name ?? string.Empty).Replace('\\', '/').Split('/').All(part => part.Length == 0 || part == ".");

    /// <summary>풀 곳 그 자체인 폴더 항목은 풀 것이 없으니 모두의 수에서 뺍니다.</summary>
    internal static void SkipDestinationItself(ExtractResult r) => r.TotalCount--;

    /// <summary>경로 지킴이가 이름을 고쳤으면 적어 둡니다 — 검사만 할 때도 「풀 때 바꿀 이름」으로 알립니다.</summary>
    internal static void NoteFixedName(ExtractResult r, string name, PathGuardResult guard)
    {
        if (!guard.Changed)
        {
            return;
        }

        var fix = new ExtractRename
        {
            Name = name,
            SavedAs = guard.SafeRelativePath.TrimEnd('/'),
            Why = guard.ChangeNote,
            NameFixed = true,
        };
        r.Renamed.Add(fix);
        RetireTicket(r);
        r.OpenTicket = new EntryTicket(name) { Fixed = fix };
    }

    /// <summary>
    /// 건너뛰기로 했고 그 자리에 이미 파일이 있으면, 항목을 읽기 전에 건너뜁니다(읽고 나서 버리지 않도록).
    /// 건너뛴 것은 예외로 빠져나가고, 풀기를 마칠 때 실패에서 빠집니다.
    /// </summary>
    internal static void SkipExistingBeforeRead(ExtractResult r, ExtractRequest request, string name, string target)
    {
        if (request.VerifyOnly || r.Overwrite != ExtractOverwrite.Skip)
        {
            return;
        }

        string full = Path.GetFullPath(target);
        if (File.Exists(full) && !r.WrittenPaths.Contains(full))
        {
            Skip(r, name, full);
        }
    }

    /// <summary>
    /// 항목을 쓸 자리를 정합니다. 이번에 이미 쓴 자리(압축파일 속 같은 이름)나, 둘 다 두기로 한 있는 파일이면
    /// 번호를 붙인 새 이름을, 덮어쓰기면 그 자리를 냅니다. 건너뛰기면 여기서 멈춥니다.
    /// </summary>
    internal static string ReserveTarget(ExtractResult r, string entry, string full)
    {
        full = Path.GetFullPath(full);
        EntryTicket ticket = r.OpenTicket is { Target: null } open && open.Entry == entry ? open : new EntryTicket(entry);
        if (!ReferenceEquals(ticket, r.OpenTicket))
        {
            RetireTicket(r);
        }

        string target = full;
        if (r.WrittenPaths.Contains(full))
        {
            target = FreeName(r, full);
            ticket.Moved = new ExtractRename
            {
                Name = entry,
                SavedAs = Shown(r, target),
                WrittenTo = target,
                Why = "압축파일 안에 같은 이름이 또 있어 번호를 붙였습니다",
            };
        }
        else if (File.Exists(full))
        {
            switch (r.Overwrite ?? ExtractOverwrite.Overwrite)
            {
                case ExtractOverwrite.Skip:
                    Skip(r, entry, full);
                    break;
                case ExtractOverwrite.KeepBoth:
                    target = FreeName(r, full);
                    ticket.Moved = new ExtractRename
                    {
                        Name = entry,
                        SavedAs = Shown(r, target),
                        WrittenTo = target,
                        KeptBeside = true,
                        NameFixed = ticket.Fixed != null,
                        Why = ticket.Fixed?.Why ?? string.Empty,
                    };
                    break;
                default:
                    ticket.Replaces = true;
                    break;
            }
        }

        ticket.Target = target;
        r.LastReserved = target;
        r.OpenTicket = ticket;
        return target;
    }

    /// <summary>경로를 견줄 때 쓰는 열쇠 — 온전한 경로를 모아 쓴 꼴로, 끝의 구분자는 뗍니다.</summary>
    internal static string PathKey(string path)
    {
        try
        {
            return PathGuard.Nfc(Path.GetFullPath(path)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>못 푼 항목 한 줄 — 있던 파일을 그대로 둔 것이면 그 말을 「 — 」 뒤에 붙입니다.</summary>
    public static string FailureLine(ExtractResult r, ExtractFailure failure, string reason)
    {
        string line = failure.Name + (string.IsNullOrEmpty(reason) ? string.Empty : " (" + reason + ")");
        return r.KeptOldHas(failure.Name) ? line + " — " + SafeWrite.KeptOldText : line;
    }

    /// <summary>우리 읽개가 통째로 다루기엔 큰 압축파일인지(조각은 모두 더한 크기).</summary>
    public static bool TooBigForUs(string path)
    {
        try
        {
            string actual = ArchiveBytes.Resolve(path);
            return File.Exists(actual) && ArchiveBytes.TotalLength(actual) > TooBigBytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>큰 ZIP 인데 항목을 하나씩 흘려 읽을 수 있는지 — 흘려 읽지 못하는 항목은 작아야 합니다.</summary>
    public static bool IsStreamableBigZip(string path)
    {
        if (!TooBigForUs(path))
        {
            return false;
        }

        string logical = ArchiveBytes.LogicalName(path).ToLowerInvariant();
        if (!logical.EndsWith(".zip", StringComparison.Ordinal) && !logical.EndsWith(".cbz", StringComparison.Ordinal)
            && !ArchiveBytes.LooksLikeZipPartName(path))
        {
            return false;
        }

        try
        {
            using Stream zip = ArchiveBytes.OpenZip(ArchiveBytes.Resolve(path));
            return ZipRaws(zip).TrueForAll(e => e.IsDirectory || ZipEntryReader.CanStream(e)
                || (e.UncompressedSize <= HugeEntryBytes && e.CompressedSize <= HugeEntryBytes));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>큰 tar(누른 것도)를 풀어 가며 흘려 읽을 수 있는지.</summary>
    public static bool IsStreamableBigTar(string path) =>
        TooBigForUs(path) && ArchiveConvert.EndsLikeTar(ArchiveBytes.LogicalName(path).ToLowerInvariant());

    /// <summary>7z 인지 — 우리 7z 읽개는 큰 묶음을 흘려 읽으므로 크기와 상관없이 맡습니다(조각 이름도).</summary>
    public static bool IsStreamableBig7z(string path) =>
        !string.IsNullOrEmpty(path) && ArchiveBytes.LogicalName(path).EndsWith(".7z", StringComparison.OrdinalIgnoreCase);

    /// <summary>tar 를 감싸지 않은 한 흐름 누름(gz·bz2·xz·lzma·zst)이라 흘려 풀 수 있는지.</summary>
    public static bool IsStreamableSinglePacked(string path) =>
        PackedStream.CanStream(path) && !ArchiveConvert.EndsLikeTar(ArchiveBytes.LogicalName(path).ToLowerInvariant());

    /// <summary>큰 ZIP 이나 tar 를 흘려 읽을 수 있는지.</summary>
    public static bool IsStreamableBig(string path) => IsStreamableBigZip(path) || IsStreamableBigTar(path);

    /// <summary>이름이 .001 처럼 조각 번호로 끝나는지.</summary>
    public static bool LooksLikeVolumeName(string path) => ArchiveBytes.LooksLikeVolumeName(path);

    /// <summary>tar 를 풀어 가며 읽는 흐름 — 메모리에 올리지 않습니다.</summary>
    public static Stream OpenBigTarStream(string path)
    {
        path = ArchiveBytes.Resolve(path);
        return PackedStream.PackingOf(path) switch
        {
            PackedStream.Packing.Gzip => new GZipStream(ArchiveBytes.OpenRead(path), CompressionMode.Decompress, leaveOpen: false),
            PackedStream.Packing.Bzip2 => new Bzip2ReadStream(PackedSource.OpenFile(path)),
            PackedStream.Packing.Xz => new XzReadStream(PackedSource.OpenFile(path)),
            PackedStream.Packing.LzmaAlone => LzmaAlone.OpenStream(PackedSource.OpenFile(path)),
            PackedStream.Packing.Zstd => new ZstdReadStream(PackedSource.OpenFile(path)),
            _ => ArchiveBytes.OpenRead(path),
        };
    }

    /// <summary>조각으로 나뉜 것을 읽다 끝이 모자랐을 때 덧붙일 말 — 뒤 조각이 빠졌을 수 있다는 것. 없으면 빈 문자열.</summary>
    public static string VolumeNoteFor(string path) => ArchiveBytes.VolumeHint(path) ?? string.Empty;

    /// <summary>한 흐름 누름 파일 속 파일의 이름 — 누름 확장자를 떼고, .tgz 따위는 .tar 로.</summary>
    public static string SinglePackedName(string path)
    {
        string name = Path.GetFileName(ArchiveBytes.LogicalName(path));
        string ext = Path.GetExtension(name).ToLowerInvariant();
        string stem = Path.GetFileNameWithoutExtension(name);
        if (ext is ".tgz" or ".tbz2" or ".tbz" or ".txz" or ".tlz" or ".tzst")
        {
            return stem + ".tar";
        }

        return stem.Length > 0 ? stem : name + ".out";
    }

    /// <summary>
    /// gzip 끝에 적힌 CRC·크기가 풀린 내용과 맞는지. 마디가 여럿이거나 뒤에 군더더기가 붙은 것은 마디마다 다시 봅니다.
    /// 맞으면 null, 아니면 그 까닭.
    /// </summary>
    internal static string? GzipTrailerProblem(string path, long total, uint crc)
    {
        var tail = new byte[8];
        using (Stream file = ArchiveBytes.OpenRead(path))
        {
            if (file.Length < 18)
            {
                return "gzip: 파일이 너무 짧습니다";
            }

            file.Position = file.Length - 8;
            file.ReadExactly(tail);
        }

        uint wantCrc = LittleEndian.ReadUInt32(tail, 0);
        uint wantSize = LittleEndian.ReadUInt32(tail, 4);
        if ((wantCrc == crc && wantSize == (uint)total) || GzipIntegrity.IntactWithTail(path, total, crc))
        {
            return null;
        }

        if (total < 4294967296L && wantSize > total)
        {
            return "gzip: 도중에 끊겼습니다 — " + ((long)wantSize).ToString("N0", CultureInfo.InvariantCulture) + "바이트여야 하는데 "
                + total.ToString("N0", CultureInfo.InvariantCulture) + "바이트만 나왔습니다";
        }

        return "gzip: 내용이 손상됐습니다 (검사값이 맞지 않습니다)";
    }

    /// <summary>tar 이름의 견줄 꼴 — 모아 쓴 글자, / 구분, 빈 마디와 ./ 는 뺍니다.</summary>
    internal static string NormalizeTarName(string name) => ArchiveConvert.TidyName(name ?? string.Empty);

    /// <summary>
    /// tar 링크가 가리키는 항목의 견줄 이름. 하드링크는 압축파일 맨 위에서, 심볼릭 링크는 제 폴더에서 셉니다.
    /// 압축파일 밖(절대 경로, 맨 위보다 위)을 가리키면 null.
    /// </summary>
    internal static string? TarLinkKey(TarEntry entry)
    {
        if (string.IsNullOrEmpty(entry.LinkName))
        {
            return null;
        }

        string link = PathGuard.Nfc(entry.LinkName).Replace('\\', '/');
        if (link.StartsWith('/'))
        {
            return null;
        }

        var parts = new List<string>();
        if (entry.Type == TarEntryType.SymLink)
        {
            parts.AddRange(NormalizeTarName(entry.Name).Split('/').SkipLast(1));
        }

        foreach (string part in link.Split('/'))
        {
            if (part.Length == 0 || part == ".")
            {
                continue;
            }

            if (part == "..")
            {
                if (parts.Count == 0)
                {
                    return null;
                }

                parts.RemoveAt(parts.Count - 1);
                continue;
            }

            parts.Add(part);
        }

        return parts.Count == 0 ? null : string.Join('/', parts);
    }

    /// <summary>ZIP 을 엽니다 — 스스로 풀리는 파일이면 그 안의 ZIP 만, 나눠 담은 것이면 이어서.</summary>
    internal static Stream OpenZipStream(string path) =>
        SfxBuilder.LooksLikeExe(path) && SfxBuilder.TryFindInnerZip(path, out long offset, out long length)
            ? new SubStream(File.OpenRead(path), offset, length)
            : ArchiveBytes.OpenZip(path);

    /// <summary>ZIP 목록을 날것 그대로 읽습니다. 끝 표시가 없으면 <see cref="NotZipText"/> 입니다.</summary>
    internal static List<ZipEntryRaw> ZipRaws(Stream stream)
    {
        long length = stream.Length;
        if (length < ZipEocd.MinEocdLength)
        {
            throw new InvalidDataException(NotZipText);
        }

        int tailLength = (int)Math.Min(length, ZipEocd.MinEocdLength + ZipEocd.MaxCommentLength);
        byte[] tail = ReadAt(stream, length - tailLength, tailLength);
        int at = ZipEocd.FindInTail(tail, length - tailLength, length);
        if (at < 0)
        {
            throw new InvalidDataException(NotZipText);
        }

        ZipEndOfCentralDirectory eocd = ZipEocd.ParseAt(tail, at, length - tailLength);
        long zip64 = ZipEocd.FindZip64EocdOffset(tail, at);
        if (zip64 >= 0 && zip64 <= length - 56)
        {
            byte[] record = ReadAt(stream, zip64, 56);
            if (LittleEndian.ReadUInt32(record, 0) == ZipEocd.Zip64EocdSignature)
            {
                ZipEocd.ApplyZip64(eocd, record);
            }
        }

        if (eocd.CentralDirectorySize == 0)
        {
            return ZipEocd.RequireAllRead(eocd, new List<ZipEntryRaw>());
        }

        if (eocd.CentralDirectorySize > int.MaxValue || eocd.CentralDirectoryOffset > (ulong)length
            || eocd.CentralDirectorySize > (ulong)length - eocd.CentralDirectoryOffset)
        {
            throw new InvalidDataException("Central directory extends beyond end of file.");
        }

        byte[] directory = ReadAt(stream, (long)eocd.CentralDirectoryOffset, (int)eocd.CentralDirectorySize);
        return ZipEocd.RequireAllRead(eocd, ZipCentralDirectory.Read(directory));
    }

    /// <summary>ZIP 목록이 잘려 끝까지 읽지 못한 것인지.</summary>
    internal static bool SaysTruncated(Exception ex) =>
        ex is EndOfStreamException || ex.Message == "Central directory extends beyond end of file.";

    /// <summary>넣은 암호가 틀렸다는 ZIP 읽개의 말인지.</summary>
    internal static bool SaysWrongPassword(Exception ex) => ex.Message == "Wrong password.";

    /// <summary>ZIP 읽개의 말 가운데 암호를 받지 못한 것은 우리 말로.</summary>
    internal static string ReasonOf(Exception ex) =>
        ex.Message == "This entry is encrypted. A password is required." ? NeedPasswordText : ex.Message;

    private static void ExtractZip(ExtractRequest request, ExtractResult r, string path, OpProgress? progress, CancellationToken token)
    {
        using Stream zip = OpenZipStream(path);
        List<ZipEntryRaw> raws;
        try
        {
            raws = ZipRaws(zip);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException && SaysTruncated(ex))
        {
            r.Error = ReadFailText;
            return;
        }

        CodePageDecision decision = ZipNames.Decide(raws, request.ForcedCodePage);
        r.NameEncoding = decision;
        r.TotalCount = raws.Count;
        long totalBytes = 0;
        foreach (ZipEntryRaw raw in raws)
        {
            totalBytes += raw.IsDirectory ? 0 : (long)Math.Min(raw.UncompressedSize, long.MaxValue);
        }

        request.Bytes?.SetTotal(totalBytes);
        int done = 0;
        foreach (ZipEntryRaw raw in raws)
        {
            if (token.IsCancellationRequested)
            {
                r.Cancelled = true;
                return;
            }

            string name = ZipNames.Resolve(raw, decision.CodePage);
            if (!Wanted(request, r, name))
            {
                continue;
            }

            long size = raw.IsDirectory ? 0 : (long)Math.Min(raw.UncompressedSize, long.MaxValue);
            long added = 0;
            string? full = Settle(request, r, ref name, raw.IsDirectory);
            try
            {
                if (full == null)
                {
                    continue;
                }

                var meta = new EntryMeta(EntryStamp.ZipModifiedUtc(raw), AttributesOf(raw));
                if (request.VerifyOnly)
                {
                    ZipEntryReader.VerifyEntry(zip, raw, request.Password ?? string.Empty);
                    if (raw.IsDirectory)
                    {
                        r.VerifiedFolders++;
                    }
                }
                else if (raw.IsDirectory)
                {
                    EntryStamp.MakeDirectory(r, full);
                    EntryStamp.NoteDirectory(r, full, meta);
                }
                else
                {
                    SkipExistingBeforeRead(r, request, name, full);
                    string written = ZipEntryReader.CanStream(raw)
                        ? SafeWrite.Stream(r, request, name, full, 65536, fs => ZipEntryReader.CopyEntry(zip, raw, fs, n =>
                        {
                            added += n;
                            request.Bytes?.Add(n);
                        }, token, request.Password))
                        : SafeWrite.Bytes(r, request, name, full, ZipEntryReader.ReadEntryBytes(zip, raw, true, request.Password));
                    EntryStamp.StampFile(r, written, meta);
                }

                r.OkCount++;
            }
            catch (OperationCanceledException)
            {
                r.Cancelled = true;
                return;
            }
            catch (Exception ex) when (SaysWrongPassword(ex))
            {
                // 암호는 압축파일 하나에 하나입니다 — 틀렸으면 나머지도 풀리지 않으니 여기서 멈춥니다.
                r.Error = WrongPasswordText;
                return;
            }
            catch (Exception ex)
            {
                r.FailCount++;
                r.Failures.Add(new ExtractFailure { Name = name, Reason = ReasonOf(ex) });
            }
            finally
            {
                request.Bytes?.Add(Math.Max(0, size - added));
                done++;
                progress?.Invoke(done, r.TotalCount, name);
            }
        }
    }

    private static void ExtractTar(ExtractRequest request, ExtractResult r, string path, OpProgress? progress, CancellationToken token)
    {
        byte[]? whole = null;
        Stream Open()
        {
            if (IsStreamableBigTar(path))
            {
                return OpenBigTarStream(path);
            }

            if (PackedStream.PackingOf(path) == PackedStream.Packing.None)
            {
                return ArchiveBytes.OpenRead(path);
            }

            whole ??= PackedStream.Unpack(path);
            return new MemoryStream(whole, writable: false);
        }

        List<TarEntry> entries;
        TarReadEnd end;
        using (Stream list = Open())
        {
            entries = TarArchive.ReadEntries(list, request.ForcedCodePage, out end);
        }

        r.NameEncoding = end.NameCodePage;
        r.TotalCount = entries.Count;
        request.Bytes?.SetTotal(entries.Sum(e => e.IsRegularFile ? e.Size : 0));

        // 풀어 놓은 자리(링크가 가리킬 것)와, 끝에 복사본으로 풀 링크.
        var placed = new Dictionary<string, string>(StringComparer.Ordinal);
        var links = new List<(int Index, string Name, string Full)>();
        int index = -1;
        int done = 0;
        using (Stream walk = Open())
        {
            TarArchive.WalkAll(walk, (_, body) =>
            {
                if (++index >= entries.Count)
                {
                    return;
                }

                token.ThrowIfCancellationRequested();
                TarEntry entry = entries[index];
                string name = entry.Name;
                if (!Wanted(request, r, name))
                {
                    return;
                }

                if (entry.Type == TarEntryType.VolumeLabel)
                {
                    r.TotalCount--;
                    return;
                }

                string? full = Settle(request, r, ref name, entry.IsDirectory);
                if (full != null && entry.Type is TarEntryType.HardLink or TarEntryType.SymLink)
                {
                    links.Add((index, name, full));
                    return;
                }

                try
                {
                    if (full == null)
                    {
                        return;
                    }

                    if (entry.IsDirectory)
                    {
                        if (request.VerifyOnly)
                        {
                            r.VerifiedFolders++;
                        }
                        else
                        {
                            EntryStamp.MakeDirectory(r, full);
                            EntryStamp.NoteDirectory(r, full, EntryStamp.FromTar(entry));
                        }

                        placed[NormalizeTarName(entry.Name)] = full;
                    }
                    else if (entry.Type == TarEntryType.GnuSparse)
                    {
                        throw new NotSupportedException("성긴 파일(GNU sparse)은 아직 못 풉니다");
                    }
                    else if (entry.Type != TarEntryType.File)
                    {
                        if (!request.VerifyOnly)
                        {
                            throw new NotSupportedException("tar 의 특수 항목이라 풀지 않습니다");
                        }
                    }
                    else if (request.VerifyOnly)
                    {
                        CopyBody(body, Stream.Null, entry.Size, request.Bytes, token);
                    }
                    else
                    {
                        SkipExistingBeforeRead(r, request, name, full);
                        string written = SafeWrite.Stream(r, request, name, full, 65536,
                            fs => CopyBody(body, fs, entry.Size, request.Bytes, token));
                        EntryStamp.StampFile(r, written, EntryStamp.FromTar(entry));
                        placed[NormalizeTarName(entry.Name)] = written;
                    }

                    r.OkCount++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    r.FailCount++;
                    r.Failures.Add(new ExtractFailure { Name = name, Reason = ex.Message });
                }
                finally
                {
                    done++;
                    progress?.Invoke(done, r.TotalCount, name);
                }
            });
        }

        // 폴더를 가리키는 링크는 맨 뒤에 — 그 폴더 안의 링크가 먼저 풀려 있어야 복사본에 듭니다.
        links.Sort((a, b) => PointsToFolder(a.Index).CompareTo(PointsToFolder(b.Index)));
        bool PointsToFolder(int at) => TarLinkKey(entries[at]) is { } key && placed.TryGetValue(key, out string? to) && Directory.Exists(to);
        foreach (var (at, name, full) in links)
        {
            token.ThrowIfCancellationRequested();
            RetireTicket(r);
            try
            {
                if (!request.VerifyOnly)
                {
                    CopyLink(request, r, entries, at, name, full, placed);
                }

                r.OkCount++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                r.FailCount++;
                r.Failures.Add(new ExtractFailure { Name = name, Reason = ex.Message });
            }

            done++;
            progress?.Invoke(done, r.TotalCount, name);
        }

        if (end.BadHeader || !end.EndSeen)
        {
            r.FailCount++;
            r.Failures.Add(new ExtractFailure
            {
                Name = Path.GetFileName(path),
                Reason = end.BadHeader ? TarArchive.BadHeaderText : TarArchive.MissingEndText,
                AboutArchive = true,
            });
            r.VolumeNote = VolumeNoteFor(path);
        }
    }

    /// <summary>
    /// tar 링크를 가리키는 것의 복사본으로 풉니다(진짜 링크는 만들지 않습니다). 링크가 링크를 가리키면 따라갑니다.
    /// </summary>
    private static void CopyLink(ExtractRequest request, ExtractResult r, List<TarEntry> entries, int at, string name, string full,
        Dictionary<string, string> placed)
    {
        TarEntry link = entries[at];
        string? key = TarLinkKey(link);
        for (int hops = 0; key != null && !placed.ContainsKey(key) && hops < 32; hops++)
        {
            int next = entries.FindLastIndex(e => e.Type is TarEntryType.HardLink or TarEntryType.SymLink
                && NormalizeTarName(e.Name) == key);
            key = next < 0 || next == at ? null : TarLinkKey(entries[next]);
        }

        if (key == null || !placed.TryGetValue(key, out string? source))
        {
            throw new InvalidDataException(link.Type == TarEntryType.HardLink
                ? "하드링크의 원본이 압축파일 안에 없습니다 (가리키는 곳: " + link.LinkName + ")"
                : "심볼릭 링크는 만들지 않습니다 (가리키는 곳: " + link.LinkName + ")");
        }

        var copy = new ExtractLinkCopy { Name = name, PointsTo = link.LinkName };
        if (File.Exists(source))
        {
            string written = SafeWrite.Copy(r, request, name, full, source);
            EntryStamp.StampFile(r, written, EntryStamp.FromTar(link));
            EntryLanded(r);
            copy.FileCount = 1;
        }
        else
        {
            string from = PathKey(source);
            string into = PathKey(full);
            if (into == from || into.StartsWith(from + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("링크가 제가 든 폴더를 가리켜 복사하지 않았습니다 (가리키는 곳: " + link.LinkName + ")");
            }

            EntryStamp.MakeDirectory(r, full);
            copy.IsFolder = true;
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(source, file);
                SafeWrite.Copy(r, request, name + "/" + relative.Replace('\\', '/'), Path.Combine(full, relative), file);
                EntryLanded(r);
                copy.FileCount++;
            }
        }

        r.LinkCopies.Add(copy);
    }

    private static void ExtractSinglePacked(ExtractRequest request, ExtractResult r, string path, OpProgress? progress, CancellationToken token)
    {
        r.SinglePacked = true;
        r.TotalCount = 1;
        string name = SinglePackedName(path);
        if (!Wanted(request, r, name))
        {
            return;
        }

        string? full = Settle(request, r, ref name, false);
        try
        {
            if (full == null)
            {
                return;
            }

            Action<int>? onBytes = request.Bytes == null ? null : n => request.Bytes.Add(n);
            if (request.VerifyOnly)
            {
                PackedStream.CopyStreaming(path, null, onBytes, token);
            }
            else
            {
                SkipExistingBeforeRead(r, request, name, full);
                string written = SafeWrite.Stream(r, request, name, full, 65536, fs => PackedStream.CopyStreaming(path, fs, onBytes, token));
                EntryStamp.StampFile(r, written, new EntryMeta(File.GetLastWriteTimeUtc(path), FileAttributes.None));
            }

            r.OkCount++;
        }
        catch (OperationCanceledException)
        {
            r.Cancelled = true;
        }
        catch (Exception ex)
        {
            r.FailCount++;
            r.Failures.Add(new ExtractFailure { Name = name, Reason = ex.Message });
        }
        finally
        {
            progress?.Invoke(1, r.TotalCount, name);
        }
    }

    /// <summary>우리 읽개가 다루지 못하는 큰 압축파일을 이 기계의 7-Zip 에 맡깁니다(덮어쓴 수는 세지 못합니다).</summary>
    private static void HandToSevenZip(ExtractRequest request, ExtractResult r, string path)
    {
        string password = request.Password ?? string.Empty;
        List<string>? picked = null;
        if (request.Selector != null)
        {
            // 고른 항목만 넘기도록 7-Zip 의 목록을 우리 고르개로 거릅니다(맞은 이름도 거기서 적힙니다).
            picked = SevenZipTool.List(path, password, out string listError).ConvertAll(e => e.Name).FindAll(request.Selector.Matches);
            if (listError.Length > 0)
            {
                r.Error = HandedText + listError;
                return;
            }

            if (picked.Count == 0)
            {
                return;
            }
        }

        SevenZipToolResult run = request.VerifyOnly
            ? SevenZipTool.Test(path, password)
            : SevenZipTool.Extract(path, r.TargetDirectory, password, 0, picked, request.PreservePaths);
        if (!run.Ok)
        {
            r.Error = HandedText + run.Error;
            return;
        }

        r.HandedToSevenZip = true;
        r.TotalCount = run.FileCount;
        r.OkCount = run.FileCount;
    }

    /// <summary>
    /// 항목 이름을 풀 자리로 바꿉니다. 한데 풀 때 건너뛸 것, 풀 곳 그 자체, 경로 지킴이가 거절한 이름이면
    /// 그렇게 처리하고 null 을 냅니다. <paramref name="name"/> 은 결과에 적을 이름이 됩니다.
    /// </summary>
    private static string? Settle(ExtractRequest request, ExtractResult r, ref string name, bool isDir)
    {
        if (!request.PreservePaths)
        {
            name = name.Replace('\\', '/').TrimEnd('/');
            name = name[(name.LastIndexOf('/') + 1)..];
            if (FlatSkips(name, isDir))
            {
                return null;
            }
        }

        if (isDir && IsDestinationItself(name))
        {
            if (request.VerifyOnly)
            {
                r.OkCount++;
            }
            else
            {
                SkipDestinationItself(r);
            }

            return null;
        }

        PathGuardResult guard = PathGuard.ForExtract(name);
        if (!guard.Allowed)
        {
            r.FailCount++;
            r.Failures.Add(new ExtractFailure { Name = name, Reason = guard.Reason });
            if (request.VerifyOnly)
            {
                r.NameRefusedInVerify++;
            }

            return null;
        }

        NoteFixedName(r, name, guard);
        return Path.Combine(r.TargetDirectory, guard.SafeRelativePath.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>tar 항목 본문을 적힌 크기만큼 옮깁니다 — 모자라면 끊긴 것입니다.</summary>
    private static void CopyBody(Stream body, Stream target, long size, ByteMeter? bytes, CancellationToken token)
    {
        var buffer = new byte[1 << 20];
        long left = size;
        while (left > 0)
        {
            token.ThrowIfCancellationRequested();
            int got = body.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (got <= 0)
            {
                throw new InvalidDataException(CutShortText);
            }

            target.Write(buffer, 0, got);
            bytes?.Add(got);
            left -= got;
        }
    }

    private static void Skip(ExtractResult r, string name, string full)
    {
        r.Skipped.Add(name);
        r.SkippedOver.Add(new ExtractRename { Name = name, SavedAs = Shown(r, full), WrittenTo = full });
        throw new IOException(SkippedText);
    }

    /// <summary>풀지 못하고 지나간 항목의 표는 버립니다.</summary>
    private static void RetireTicket(ExtractResult r)
    {
        if (r.OpenTicket is { } open)
        {
            r.DeadTickets.Add(open);
            r.OpenTicket = null;
        }
    }

    /// <summary>이름 뒤에 (1)·(2)… 를 붙여 비어 있는 자리를 찾습니다.</summary>
    private static string FreeName(ExtractResult r, string full)
    {
        string folder = Path.GetDirectoryName(full) ?? r.TargetDirectory;
        string stem = Path.GetFileNameWithoutExtension(full);
        string ext = Path.GetExtension(full);
        for (int n = 1; ; n++)
        {
            string candidate = Path.Combine(folder, stem + "(" + n.ToString(CultureInfo.InvariantCulture) + ")" + ext);
            if (!File.Exists(candidate) && !Directory.Exists(candidate) && !r.WrittenPaths.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>풀 곳에서 본 자리(/ 구분).</summary>
    private static string Shown(ExtractResult r, string path) => Path.GetRelativePath(r.TargetDirectory, path).Replace('\\', '/');

    /// <summary>윈도우·DOS 에서 만든 ZIP 항목의 파일 속성.</summary>
    private static FileAttributes AttributesOf(ZipEntryRaw raw) =>
        (raw.VersionMadeBy >> 8) is 0 or 10 or 11 or 14 ? (FileAttributes)(raw.ExternalAttributes & 0x27) : FileAttributes.None;

    /// <summary>폴더의 때는 안의 파일이 다 들어간 뒤에 붙입니다 — 깊은 폴더부터.</summary>
    private static void StampDirectories(ExtractResult r)
    {
        foreach (var pending in r.PendingDirectories.OrderByDescending(p => p.Key.Length))
        {
            try
            {
                if (pending.Value.ModifiedUtc is { } modified && Directory.Exists(pending.Key))
                {
                    Directory.SetLastWriteTimeUtc(pending.Key, modified);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
            {
            }
        }
    }

    private static byte[] ReadAt(Stream stream, long offset, int count)
    {
        var buffer = new byte[count];
        stream.Position = offset;
        stream.ReadExactly(buffer);
        return buffer;
    }
}
