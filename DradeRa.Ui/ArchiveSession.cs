namespace DradeRa.Ui;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Tar;
using DradeRa.Core.Formats.Rar;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;
using DradeRa.Core.Text;

/// <summary>
/// Opens one archive for browsing: metadata only, no extraction. Everything
/// the window needs is computed here so that opening and reopening are the
/// same code path.
/// </summary>
public sealed class ArchiveSession
{
    /// <summary>
    /// When we did not read the size of a .gz/.bz2/.xz/.zst from its end.
    /// </summary>
    public const string PackedSizeUnknownNote =
        "풀린 크기는 풀어 봐야 압니다 (큰 파일이라 미리 세지 않았습니다)";

    /// <summary>
    /// When we read it from the 4 bytes at the end, which cannot hold a real
    /// size of 4GB or more — an estimate, said differently from
    /// <see cref="PackedSizeUnknownNote"/>.
    /// </summary>
    public const string PackedSizeApproximateNote =
        "풀린 크기는 어림입니다 (4GB 가 넘으면 실제와 다를 수 있습니다)";

    /// <summary>Shown on the row for a RAR (4 이하) listed through 7-Zip;
    /// the suffix names the reading engine.</summary>
    public const string Rar4KindLabel =
        "RAR (4 이하) — 옛 판 RAR 이라 이 기계의 7-Zip 이 목록을 읽었습니다";

    /// <summary>Shown when a RAR (4 이하) is found and 7-Zip is not installed: an honest
    /// "not yet" with the way forward, never a lie about the contents.</summary>
    public const string Rar4NeedsSevenZip =
        "옛 판 RAR(4 이하)은 럭스집이 직접 읽지 못합니다. 이 기계에 7-Zip 이 깔려 있으면 그것으로 보여 드립니다 (https://www.7-zip.org)";

    public ArchiveKind Kind { get; set; }

    /// <summary>The archive name we actually read, as the format route names it.</summary>
    public string RoutedName { get; set; } = string.Empty;

    /// <summary>The shown explanation for the route, when there is one.</summary>
    public string FormatNote { get; set; } = string.Empty;

    public bool HasEncrypted { get; set; }

    /// <summary>Honest explanation that this view could not be built (wrong password, damaged archive, etc.).</summary>
    public string? Error { get; set; }

    /// <summary>True when this .exe carried one of OUR .zip bodies.</summary>
    public bool IsSelfExtracting { get; set; }

    public long SfxZipOffset { get; set; }

    public long SfxZipLength { get; set; }

    /// <summary>True when the name charset decision is only a guess.</summary>
    public bool EncodingIsGuess { get; set; }

    public int CodePage { get; set; }

    /// <summary>The archive could not be read; <see cref="Error"/> says why.</summary>
    public bool ReadBlocked { get; set; }

    /// <summary>The ZIP body would not read; the operations lane still offers «Repair copy…».</summary>
    public bool OffersRepair { get; set; }

    /// <summary>The file is an .exe carrying an archive body — shown as such.</summary>
    public bool IsExecutable { get; set; }

    /// <summary>The name left the kind to the bytes.</summary>
    public bool OpenedByContentOnly { get; set; }

    public string Path { get; set; } = string.Empty;

    /// <summary>Friendlier summary of the archive type (ZIP/TAR/7Z/RAR).</summary>
    public string KindLabel { get; set; } = string.Empty;

    /// <summary>Human readable encoding summary (CP949/UTF-8).</summary>
    public string EncodingLine { get; set; } = string.Empty;

    public List<ArchiveEntryInput> Entries { get; set; } = new();

    public ArchiveNode Root { get; set; } = new();

    public ArchiveStats Stats { get; set; } = new();

    /// <summary>One honest line about what the archive holds, for the status bar.</summary>
    public string SummaryLine { get; set; } = string.Empty;

    /// <summary>Non-blocking notes that should stay visible.</summary>
    public List<string> Notes { get; } = new();

    /// <summary>Non-empty when we opened a split volume and read the group from its first volume instead.</summary>
    public string SplitFirstVolume { get; set; } = string.Empty;

    public static bool CanOpen(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        if (KindOf(path) != ArchiveKind.Unknown)
        {
            // A foreign multipart name (`.z01`…) is a piece of OTHER archive families, not ours.
            return !OpenProbe.IsForeignZipPartName(path);
        }

        if (!File.Exists(path) || !NameLeavesItToContent(path))
        {
            return false;
        }

        // Content may still tell us this is an archive body wearing an `.exe` name.
        if (SfxBuilder.LooksLikeExe(path))
        {
            return OpenProbe.ExePayloadOf(path, out _, out _) != ExePayload.None;
        }

        return OpenProbe.HeadSaysArchive(OpenProbe.Head(path, 512));
    }

    /// <summary>Whether `path` is one of the names FileTypes.KindOf leaves to the content.</summary>
    private static bool NameLeavesItToContent(string path)
    {
        FileKind kind = FileTypes.KindOf(path);
        return kind == FileKind.Other || FileTypes.IsArchiveWeCannotOpen(path);
    }

    /// <summary>
    /// The kind as a FILE: the name decides when it names a kind, otherwise the
    /// bytes do. No file at the path keeps the name-only answer.
    /// </summary>
    public static ArchiveKind KindOfFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return KindOf(path);
        }

        using (FormatRoute.Open(EntryOf(path)))
        {
            ArchiveKind named = KindOf(path);
            if (named != ArchiveKind.Unknown)
            {
                return OpenProbe.IsForeignZipPartName(path) ? ArchiveKind.Unknown : named;
            }
        }

        return KindByContentOnly(path, out _, out _, out _);
    }

    /// <summary>The entry point of the archive bytes; the path itself when it cannot be placed.</summary>
    private static string EntryOf(string path)
    {
        try
        {
            return ArchiveBytes.EntryPoint(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The router has no entry to answer for, and the name's prediction is then the only one there is.
            return path;
        }
    }

    /// <summary>What the bytes say for a name that leaves the kind to content: an .exe
    /// carrying a ZIP or 7z body, or ZIP content behind another name.</summary>
    static ArchiveKind KindByContentOnly(string path, out ExePayload payload, out long zipAt, out long zipLength)
    {
        payload = ExePayload.None;
        zipAt = 0;
        zipLength = 0;
        if (!NameLeavesItToContent(path))
        {
            return ArchiveKind.Unknown;
        }

        if (SfxBuilder.LooksLikeExe(path))
        {
            payload = OpenProbe.ExePayloadOf(path, out zipAt, out zipLength);
            return payload switch
            {
                ExePayload.OurZip or ExePayload.Zip => ArchiveKind.Zip,
                ExePayload.SevenZip => ArchiveKind.SevenZip,
                _ => ArchiveKind.Unknown,
            };
        }

        if (FormatRoute.KindOf(OpenProbe.Head(path, 512)) != ArchiveContent.Zip)
        {
            return ArchiveKind.Unknown;
        }

        return ArchiveKind.Zip;
    }

    /// <summary>The kind the file's logical name suggests.</summary>
    public static ArchiveKind KindOf(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return ArchiveKind.Unknown;
        }

        return KindOfLower(ArchiveBytes.LogicalName(path).ToLowerInvariant());
    }

    /// <summary>
    /// The bare NAME predicate — a volume spelling is read by the name beneath it.
    /// </summary>
    public static ArchiveKind NameOnlyKind(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return ArchiveKind.Unknown;
        }

        string body = ArchiveBytes.LooksLikeVolumeName(path) ? path[..^4] : path;
        return KindOfLower(body.ToLowerInvariant());
    }

    static ArchiveKind KindOfLower(string lower)
    {
        if (ArchiveBytes.LooksLikeZipPartName(lower) ||
            lower.EndsWith(".zip", StringComparison.Ordinal) ||
            lower.EndsWith(".zipx", StringComparison.Ordinal) ||
            lower.EndsWith(".cbz", StringComparison.Ordinal) ||
            lower.EndsWith(".epub", StringComparison.Ordinal))
        {
            return ArchiveKind.Zip;
        }

        if (lower.EndsWith(".tar", StringComparison.Ordinal) ||
            lower.EndsWith(".tgz", StringComparison.Ordinal) ||
            lower.EndsWith(".tar.gz", StringComparison.Ordinal) ||
            lower.EndsWith(".tbz2", StringComparison.Ordinal) ||
            lower.EndsWith(".tbz", StringComparison.Ordinal) ||
            lower.EndsWith(".tar.bz2", StringComparison.Ordinal) ||
            lower.EndsWith(".tzst", StringComparison.Ordinal) ||
            lower.EndsWith(".tar.zst", StringComparison.Ordinal) ||
            lower.EndsWith(".txz", StringComparison.Ordinal) ||
            lower.EndsWith(".tar.xz", StringComparison.Ordinal) ||
            lower.EndsWith(".tlz", StringComparison.Ordinal) ||
            lower.EndsWith(".tar.lzma", StringComparison.Ordinal))
        {
            return ArchiveKind.Tar;
        }

        if (lower.EndsWith(".alz", StringComparison.Ordinal) || lower.EndsWith(".egg", StringComparison.Ordinal))
        {
            return ArchiveKind.Korean;
        }

        if (lower.EndsWith(".7z", StringComparison.Ordinal) ||
            lower.EndsWith(".cb7", StringComparison.Ordinal))
        {
            return ArchiveKind.SevenZip;
        }

        if (lower.EndsWith(".rar", StringComparison.Ordinal) ||
            lower.EndsWith(".cbr", StringComparison.Ordinal) ||
            RarExtract.IsRarName(lower))
        {
            return ArchiveKind.Rar;
        }

        if (lower.EndsWith(".bz2", StringComparison.Ordinal) ||
            lower.EndsWith(".xz", StringComparison.Ordinal) ||
            lower.EndsWith(".lzma", StringComparison.Ordinal) ||
            lower.EndsWith(".zst", StringComparison.Ordinal) ||
            lower.EndsWith(".gz", StringComparison.Ordinal))
        {
            return ArchiveKind.Bzip2;
        }

        return ArchiveKind.Unknown;
    }

    /// <summary>
    /// The suffix the TYPE label shows for how a TAR is packed.
    /// </summary>
    static string PackingLabel(string path)
    {
        return PackedStream.PackingOf(path) switch
        {
            PackedStream.Packing.Gzip => " (gzip 으로 눌림)",
            PackedStream.Packing.Bzip2 => " (bzip2 로 눌림)",
            PackedStream.Packing.Xz => " (xz 로 눌림)",
            PackedStream.Packing.LzmaAlone => " (lzma 로 눌림)",
            PackedStream.Packing.Zstd => " (zstd 로 눌림)",
            _ => " (안 눌림 · 알맹이 검사값 없음)"
        };
    }

    public static string SizeText(ArchiveEntryInput entry)
    {
        if (entry == null || entry.IsDirectory)
        {
            return "-";
        }

        if (entry.SizeUnknown)
        {
            return "?";
        }

        if (!entry.SizeApproximate)
        {
            return ByteFormat.Human(entry.Size);
        }

        // An estimate from the 4 bytes at the end, not a measurement.
        return "약 " + ByteFormat.Human(entry.Size);
    }

    /// <summary>
    /// The compressed-size column: a directory has none of its own, and an
    /// entry without a known size and without a read compressed size shows "?".
    /// </summary>
    public static string PackedText(ArchiveEntryInput entry)
    {
        if (entry == null || entry.IsDirectory)
        {
            return "-";
        }

        if (entry.SizeUnknown && entry.CompressedSize == 0)
        {
            return "?";
        }

        return ByteFormat.Human(entry.CompressedSize);
    }

    /// <summary>
    /// One line for the status bar: the encrypted marker and every non-empty
    /// note, joined by " · ".
    /// </summary>
    public static string NoteLine(ArchiveSession? session)
    {
        if (session == null)
        {
            return string.Empty;
        }

        List<string> parts = new();
        if (session.HasEncrypted)
        {
            parts.Add("잠긴 항목이 있습니다");
        }

        for (int i = 0; i < session.Notes.Count; i++)
        {
            string note = session.Notes[i];
            if (!string.IsNullOrEmpty(note))
            {
                parts.Add(note);
            }
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// One line counting the entries whose malformed size was shown as "?".
    /// </summary>
    public static string WrongSizeNote(int count)
    {
        return "크기가 말이 안 되게 적힌 항목이 " +
               count.ToString(CultureInfo.InvariantCulture) +
               "개 있습니다(? 로 적었습니다) — 목록이 손상됐습니다";
    }

    public static string AntiItemNote(int count)
    {
        // anti는 «없던 일로 하라»는 목록이지 파일이 아니다. 개수와 뜻을 숨기지 말고 세션 노트로 말해 준다.
        return "지움 표시 항목이 " +
               count.ToString(CultureInfo.InvariantCulture) +
               "개 있습니다 — 파일이 아니라 「이 이름을 지워라」는 표시입니다";
    }

    static void FillRar4ViaSevenZip(ArchiveSession s, string path, string? password)
    {
        s.EncodingLine = "-";
        if (!SevenZipLocator.Find().Ok)
        {
            s.KindLabel = "RAR (4 이하)";
            s.Error = Rar4NeedsSevenZip;
            return;
        }

        string? why;
        List<SevenZipListedEntry> listed = SevenZipTool.List(path, password, out why);
        if (why.Length > 0)
        {
            s.KindLabel = "RAR (4 이하)";
            s.Error = "옛 판 RAR(4 이하)이라 이 기계의 7-Zip 에 물었습니다. " + why;
            return;
        }

        foreach (SevenZipListedEntry listing in listed)
        {
            s.Entries.Add(new ArchiveEntryInput
            {
                Path = listing.Name.Replace('\\', '/'),
                IsDirectory = listing.IsDirectory,
                Size = listing.Size,
                CompressedSize = 0,
                Modified = null,
            });
        }

        s.KindLabel = Rar4KindLabel;
    }

    /// <summary>
    /// Decides the code page for TAR names that are not marked as UTF-8; when
    /// every name is, the archive reads as UTF-8.
    /// </summary>
    static void NoteTarNames(ArchiveSession s, List<TarEntry> list, int forcedCodePage)
    {
        List<byte[]>? raw = null;
        for (int i = 0; i < list.Count; i++)
        {
            if (!list[i].NameIsUtf8 && list[i].NameBytes.Length > 0)
            {
                (raw ??= new List<byte[]>()).Add(list[i].NameBytes);
            }
        }

        if (raw == null)
        {
            s.CodePage = 65001;
            return;
        }

        CodePageDecision outcome = CodePageDetector.Detect(raw, false, forcedCodePage);
        s.CodePage = outcome.CodePage;
        s.EncodingIsGuess = CodePageChoice.IsGuess(outcome, list.Count);
        s.EncodingLine = CodePageChoice.Line(outcome, list.Count);
    }

    /// <summary>Notes the bytes after the packed data that the opener will not unpack.</summary>
    static void NoteTrailing(ArchiveSession s, string path)
    {
        long count = PackedTail.TrailingOf(path);
        if (count > 0)
        {
            s.Notes.Add(PackedTail.TrailingText(count));
        }
    }

    /// <summary>Whether the head sniffs as a format other than ZIP or LZMA.</summary>
    static bool ContentIsAnotherFormat(string path)
    {
        string guess = FormatSniffer.Guess(OpenProbe.Head(path, 512));
        return guess.Length > 0 && guess != "ZIP" && guess != "LZMA";
    }

    public static ArchiveSession Open(string path, int forcedCodePage) => Open(path, forcedCodePage, null);

    /// <summary>
    /// Lists an archive too big for the built-in readers through the installed 7-Zip.
    /// </summary>
    private static ArchiveSession OpenBigViaSevenZip(ArchiveSession s, string path, string? password)
    {
        string? why;
        List<SevenZipListedEntry> listed = SevenZipTool.List(path, password, out why);
        if (why.Length > 0)
        {
            s.Error = "2GB 가 넘어 럭스집이 통째로 읽지 못합니다. " + why;
            return s;
        }

        foreach (SevenZipListedEntry listing in listed)
        {
            s.Entries.Add(new ArchiveEntryInput
            {
                Path = listing.Name.Replace('\\', '/'),
                IsDirectory = listing.IsDirectory,
                Size = listing.Size,
                CompressedSize = 0,
                Modified = null,
            });
        }

        s.KindLabel = "2GB 가 넘어 이 기계의 7-Zip 이 목록을 읽었습니다";
        return s;
    }

    public static ArchiveSession Open(string path, int forcedCodePage, string? password)
    {
        ArchiveSession s = new();
        if (ArchiveBytes.LooksSplitApart(path))
        {
            s.SplitFirstVolume = ArchiveBytes.Resolve(path);
            path = s.SplitFirstVolume;
        }

        s.Path = path ?? string.Empty;
        s.RoutedName = s.Path;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            s.Error = "파일을 찾을 수 없습니다";
            return s;
        }

        // Surface the volume group's note once, at open time, before any kind-specific reading runs.
        try
        {
            string? partsNote = ArchiveBytes.Volumes(path).Note;
            if (partsNote != null)
            {
                s.Notes.Add(partsNote);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A vanished file cannot give a parts note; the readers below still speak for themselves.
        }

        using (FormatRoute.Lease entry = FormatRoute.Open(EntryOf(path)))
        {
            string? formatNote = entry.Note;
            if (formatNote == null && entry.Rerouted)
            {
                formatNote = FormatRoute.Explain(path, out _);
            }

            if (!string.IsNullOrEmpty(formatNote))
            {
                s.FormatNote = formatNote!;
                s.Notes.Add(formatNote!);
            }

            s.RoutedName = FormatRoute.Routed(path);
            return OpenRouted(s, path, forcedCodePage, password);
        }
    }

    /// <summary>The open body once the route is settled.</summary>
    static ArchiveSession OpenRouted(ArchiveSession s, string path, int forcedCodePage, string? password)
    {
        s.Kind = KindOf(path);
        if (ExtractOperation.LooksLikeVolumeName(path) && ExtractOperation.IsStreamableBig7z(path))
        {
            s.Kind = ArchiveKind.SevenZip;
        }

        // Not every `volume.zip.NNN` household may borrow the plain ZIP surface.
        if (s.Kind == ArchiveKind.Zip && OpenProbe.IsForeignZipPartName(path))
        {
            s.Kind = ArchiveKind.Unknown;
        }

        if (s.Kind == ArchiveKind.Unknown)
        {
            s.Kind = KindByContentOnly(path, out ExePayload sfxPayload, out long reloadAt, out long reloadLength);
            if (sfxPayload != ExePayload.None)
            {
                s.IsExecutable = true;
            }

            if (sfxPayload == ExePayload.OurZip)
            {
                s.IsSelfExtracting = true;
                s.SfxZipOffset = reloadAt;
                s.SfxZipLength = reloadLength;
            }
        }

        if (s.Kind == ArchiveKind.Unknown)
        {
            s.Error = "아직 열 수 없는 형식입니다";
            return s;
        }

        s.OpenedByContentOnly = NameOnlyKind(path) == ArchiveKind.Unknown;

        // Too big for the built-in readers: only the streamable cases stay here,
        // everything else is listed through 7-Zip.
        if (ExtractOperation.TooBigForUs(path))
        {
            bool zipEscalates = s.Kind != ArchiveKind.Zip || s.IsSelfExtracting ||
                                !ExtractOperation.IsStreamableBigZip(path);
            bool tarToStream = s.Kind == ArchiveKind.Tar &&
                               ExtractOperation.IsStreamableBigTar(path);
            bool packedToStream = ExtractOperation.IsStreamableSinglePacked(path);
            bool bigToStream = s.Kind == ArchiveKind.SevenZip &&
                               ExtractOperation.IsStreamableBig7z(path);
            if (zipEscalates && !tarToStream && !packedToStream && !bigToStream)
            {
                return OpenBigViaSevenZip(s, path, password);
            }
        }

        try
        {
            if (s.Kind == ArchiveKind.Zip)
            {
                s.KindLabel = s.IsSelfExtracting || s.IsExecutable ? "ZIP (스스로 풀리는 파일)" : "ZIP";
                using (Stream zip = s.IsSelfExtracting
                           ? new SubStream(File.OpenRead(path), s.SfxZipOffset, s.SfxZipLength)
                           : ArchiveBytes.OpenZip(path))
                {
                    ZipArchiveInfo info = ZipArchiveReader.ReadDirectory(zip, forcedCodePage);
                    s.CodePage = info.Encoding.CodePage;
                    s.EncodingIsGuess = CodePageChoice.IsGuess(info.Encoding, info.Entries.Count);
                    s.EncodingLine = CodePageChoice.Line(info.Encoding, info.Entries.Count);
                    int wrongSizes = 0;
                    foreach (ZipEntryInfo e in info.Entries)
                    {
                        bool unknown = e.SizeLooksWrong;
                        if (unknown)
                        {
                            wrongSizes++;
                        }

                        s.Entries.Add(new ArchiveEntryInput
                        {
                            Path = e.Name,
                            IsDirectory = e.IsDirectory,
                            Size = unknown ? 0 : (long)e.UncompressedSize,
                            CompressedSize = unknown ? 0 : (long)e.CompressedSize,
                            SizeUnknown = unknown,
                            Modified = e.LastModified,
                        });
                        if (e.IsEncrypted)
                        {
                            s.HasEncrypted = true;
                        }
                    }

                    if (wrongSizes > 0)
                    {
                        s.Notes.Add(WrongSizeNote(wrongSizes));
                    }
                }
            }
            else if (s.Kind == ArchiveKind.Tar)
            {
                s.KindLabel = "TAR" + PackingLabel(path);
                s.EncodingLine = "유니코드(UTF-8)";
                using (Stream raw = ExtractOperation.IsStreamableBigTar(path)
                           ? ExtractOperation.OpenBigTarStream(path)
                           : PackedStream.PackingOf(path) == PackedStream.Packing.None &&
                             !ArchiveBytes.LooksSplitApart(path)
                               ? ArchiveBytes.OpenRead(path)
                               : (Stream)new MemoryStream(PackedStream.Unpack(path), writable: false))
                {
                    List<TarEntry> list = TarArchive.ReadEntries(raw, forcedCodePage, out TarReadEnd end);
                    NoteTarNames(s, list, forcedCodePage);
                    // A damaged header and a missing end marker are different explanations.
                    if (end.BadHeader || !end.EndSeen)
                    {
                        s.Notes.Add(end.BadHeader
                            ? "tar 머리가 손상됐습니다 (검사합이 맞지 않습니다) — 그 뒤는 읽지 못했습니다"
                            : "tar 의 끝 표시가 없습니다 — 뒤가 잘려 나갔을 수 있습니다");
                        string volumeNote = ExtractOperation.VolumeNoteFor(path);
                        if (volumeNote.Length > 0)
                        {
                            s.Notes.Add(volumeNote);
                        }
                    }

                    foreach (TarEntry entry in list)
                    {
                        s.Entries.Add(new ArchiveEntryInput
                        {
                            Path = entry.Name,
                            IsDirectory = entry.IsDirectory,
                            Size = entry.Size,
                            CompressedSize = entry.Size,
                            Modified = EntryStamp.ShownLocalFromUnix(entry.ModifiedUnix),
                        });
                    }
                }

                NoteTrailing(s, path);
            }
            else if (s.Kind == ArchiveKind.SevenZip)
            {
                s.KindLabel = s.IsExecutable ? "7Z (스스로 풀리는 파일)" : "7Z";
                s.EncodingLine = "유니코드(UTF-16)";
                SevenZipArchiveInfo info = SevenZipReader.ReadInfo(path, password);
                int antiItems = 0;
                for (int i = 0; i < info.Entries.Count; i++)
                {
                    SevenZipEntry listing = info.Entries[i];
                    if (listing.IsAnti)
                    {
                        antiItems++;
                    }

                    if (listing.FolderIndex >= 0 && listing.FolderIndex < info.Folders.Count)
                    {
                        List<SevenZipCoder> coders = info.Folders[listing.FolderIndex].Coders;
                        for (int c = 0; c < coders.Count; c++)
                        {
                            if (SevenZipAes.IsAesCoder(coders[c].MethodId))
                            {
                                s.HasEncrypted = true;
                                break;
                            }
                        }
                    }

                    s.Entries.Add(new ArchiveEntryInput
                    {
                        Path = listing.Name,
                        IsDirectory = listing.IsDirectory,
                        Size = (long)listing.Size,
                        CompressedSize = (long)listing.Size,
                        Modified = EntryStamp.ShownLocal(listing.Modified),
                    });
                }

                if (antiItems > 0)
                {
                    s.Notes.Add(AntiItemNote(antiItems));
                }
            }
            else if (s.Kind == ArchiveKind.Rar &&
                     Rar5Reader.IsRar4(OpenProbe.Head(path, 16)))
            {
                // RAR 4.x is listed read-only through 7-Zip when it is installed.
                FillRar4ViaSevenZip(s, path, password);
                if (s.Error != null)
                {
                    return s;
                }
            }
            else if (s.Kind == ArchiveKind.Rar)
            {
                s.KindLabel = "RAR";
                s.EncodingLine = "유니코드(UTF-8)";
                RarArchiveInfo info = Rar5Reader.Read(File.ReadAllBytes(path));
                for (int i = 0; i < info.Entries.Count; i++)
                {
                    RarEntry listing = info.Entries[i];
                    s.Entries.Add(new ArchiveEntryInput
                    {
                        Path = listing.Name,
                        IsDirectory = listing.IsDirectory,
                        Size = listing.UnpackedSize,
                        CompressedSize = listing.PackedSize,
                        Modified = listing.Modified ?? default,
                    });
                    if (listing.IsEncrypted)
                    {
                        s.HasEncrypted = true;
                    }
                }

                if (info.IsEncryptedHeaders)
                {
                    s.KindLabel = "RAR (목록까지 암호가 걸림)";
                }
                else if (info.CompressedCount > 0)
                {
                    // The label says directly whether the compressed members can be unpacked here.
                    string count = info.CompressedCount.ToString(CultureInfo.InvariantCulture);
                    s.KindLabel = SevenZipLocator.Find().Ok
                        ? "RAR (" + count + "개는 눌려 있어 이 기계의 7-Zip 으로 풉니다)"
                        : "RAR (" + count + "개는 눌려 있어 풀지 못합니다 - 7-Zip 이 있으면 풀 수 있습니다)";
                }

                if (info.IsMultiVolume)
                {
                    s.KindLabel += " · 여러 조각으로 나뉜 것";
                }
            }
            else if (s.Kind == ArchiveKind.Korean)
            {
                bool isAlz = KoreanArchiveExtract.IsAlz(path);
                s.KindLabel = isAlz ? "ALZ" : "EGG";
                s.EncodingLine = isAlz ? "완성형(CP949)" : "파일이 밝힘";
                List<KoreanEntry> list = KoreanArchiveExtract.ReadEntries(path);
                for (int i = 0; i < list.Count; i++)
                {
                    KoreanEntry koreanEntry = list[i];
                    s.Entries.Add(new ArchiveEntryInput
                    {
                        Path = koreanEntry.Name,
                        IsDirectory = koreanEntry.IsDirectory,
                        Size = koreanEntry.Size,
                        CompressedSize = koreanEntry.CompressedSize,
                        Modified = koreanEntry.Modified,
                    });
                    if (koreanEntry.IsEncrypted)
                    {
                        s.HasEncrypted = true;
                    }
                }
            }
            else if (s.Kind == ArchiveKind.Bzip2)
            {
                PackedStream.Packing packing = PackedStream.PackingOf(path);
                s.KindLabel = packing switch
                {
                    PackedStream.Packing.Zstd => "ZSTD",
                    PackedStream.Packing.LzmaAlone => "LZMA",
                    PackedStream.Packing.Xz => "XZ",
                    PackedStream.Packing.Gzip => "GZIP",
                    _ => "BZIP2",
                };
                s.EncodingLine = "-";
                PackedSizeGuess guessed = OpenProbe.SinglePackedSize(path, CancellationToken.None);
                long unpacked = guessed.Known ? guessed.Bytes : 0;
                string entryName = ExtractOperation.SinglePackedName(path);
                s.Entries.Add(new ArchiveEntryInput
                {
                    Path = entryName,
                    IsDirectory = false,
                    Size = unpacked,
                    SizeUnknown = !guessed.Known,
                    SizeApproximate = guessed.Known && guessed.Approximate,
                    CompressedSize = new FileInfo(path).Length,
                    Modified = File.GetLastWriteTime(path),
                });
                if (!guessed.Known)
                {
                    s.Notes.Add(PackedSizeUnknownNote);
                }
                else if (guessed.Approximate)
                {
                    s.Notes.Add(PackedSizeApproximateNote);
                }

                // Bytes after the packed stream are not unpacked, so say that honestly.
                NoteTrailing(s, path);
            }
        }
        catch (Exception ex)
        {
            // Whatever a format body added before it threw goes with it: a failed
            // open keeps the list and notes clean.
            s.Entries.Clear();
            s.Notes.Clear();
            string? blocked = ReadErrors.From(ex);
            if (blocked != null)
            {
                s.ReadBlocked = true;
                s.Error = blocked;
                return s;
            }

            s.Error = ex.Message;
            s.OffersRepair = s.Kind == ArchiveKind.Zip && !s.IsExecutable &&
                             !ContentIsAnotherFormat(path);
            return s;
        }

        if (s.EncodingIsGuess)
        {
            s.Notes.Add("이름 글자표는 짐작한 것입니다. 이름이 이상하면 설정의 「글자표」에서 바꾼 뒤 다시 열어 주세요");
        }

        s.Root = ArchiveTreeModel.Build(s.Entries);
        s.Stats = ArchiveTreeModel.Summarize(s.Root);

        long files = 0;
        int fileCount = 0, dirCount = 0;
        foreach (ArchiveEntryInput e in s.Entries)
        {
            if (e.IsDirectory)
            {
                dirCount++;
            }
            else
            {
                fileCount++;
                files += e.Size;
            }
        }

        string summary = fileCount.ToString(CultureInfo.InvariantCulture) + "개 · " + ByteFormat.Human(files);
        if (dirCount > 0)
        {
            summary += " · 폴더 " + dirCount.ToString(CultureInfo.InvariantCulture) + "개";
        }

        if (s.HasEncrypted)
        {
            summary += " · 잠긴 항목 있음";
        }

        s.SummaryLine = summary;
        return s;
    }
}
