/*
 * Works out a compression kind from a file's suffix, then either streams the decompressed bytes
 * out or decodes the whole file in memory, checking the gzip trailer in both cases. Alongside sit
 * a bounded parallel loop that swallows cancellation, and a parallel hasher built on it that keeps
 * results and error messages in arrays aligned with the input paths. PeekOperation reads one entry
 * from zip, tar or tar.gz archives through its own readers, and falls back to
 * PickOperation.ReadOne when that cannot locate the entry. OcrTranscript turns a list of OCR pages
 * into text with CRLF line endings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Ops;

public static class PackedStream
{
    /// <summary>
    /// Compression kinds recognised from a file name; None means no known suffix matched.
    /// </summary>
    public enum Packing
    {
        None = 0, Gzip, Bzip2, Xz, LzmaAlone, Zstd
    }

    /// <summary>
    /// Lowercases the name returned by ArchiveBytes.LogicalName and tests suffix groups in the
    /// order gzip, bzip2, xz, lzma, zstd, so the first match wins; for example "Data.TAR.GZ"
    /// becomes "data.tar.gz" and yields Gzip. A null or empty path returns None before LogicalName
    /// is called.
    /// </summary>
    public static Packing PackingOf(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return Packing.None;
        }

        string name = DradeRa.Core.Io.ArchiveBytes.LogicalName(path).ToLowerInvariant();
        if (name.EndsWith(".tgz", StringComparison.Ordinal)
            || name.EndsWith(".tar.gz", StringComparison.Ordinal)
            || name.EndsWith(".gz", StringComparison.Ordinal))
        {
            return Packing.Gzip;
        }

        if (name.EndsWith(".tbz2", StringComparison.Ordinal)
            || name.EndsWith(".tbz", StringComparison.Ordinal)
            || name.EndsWith(".tar.bz2", StringComparison.Ordinal)
            || name.EndsWith(".bz2", StringComparison.Ordinal))
        {
            return Packing.Bzip2;
        }

        if (name.EndsWith(".txz", StringComparison.Ordinal)
            || name.EndsWith(".tar.xz", StringComparison.Ordinal)
            || name.EndsWith(".xz", StringComparison.Ordinal))
        {
            return Packing.Xz;
        }

        if (name.EndsWith(".tlz", StringComparison.Ordinal)
            || name.EndsWith(".tar.lzma", StringComparison.Ordinal)
            || name.EndsWith(".lzma", StringComparison.Ordinal))
        {
            return Packing.LzmaAlone;
        }

        if (name.EndsWith(".tzst", StringComparison.Ordinal)
            || name.EndsWith(".tar.zst", StringComparison.Ordinal)
            || name.EndsWith(".zst", StringComparison.Ordinal))
        {
            return Packing.Zstd;
        }

        return Packing.None;
    }

    /// <summary>
    /// True for every Packing value except None, so any recognised suffix can go through
    /// CopyStreaming.
    /// </summary>
    public static bool CanStream(string path)
    {
        return PackingOf(path) is Packing.Gzip or Packing.Bzip2 or Packing.Zstd or Packing.Xz or Packing.LzmaAlone;
    }

    /// <summary>
    /// Opens a decoder chosen by suffix and reads it in 1 MiB chunks, writing each chunk to target
    /// when one is given and reporting its size to onBytes. Returns the total decompressed byte
    /// count. For gzip a running CRC-32 and that total are checked against the trailer once the
    /// stream ends, and any mismatch message becomes an InvalidDataException; a path with no known
    /// suffix gets NotSupportedException.
    /// </summary>
    public static long CopyStreaming(
        string path,
        Stream? target,
        Action<int>? onBytes,
        CancellationToken token)
    {
        Packing how = PackingOf(path);
        // Runs before any decoder is opened, so a zero-byte compressed file fails with a plain
        // empty-file message rather than a decoder error.
        RefuseEmptyFile(path, how);

        // Gzip reads through ArchiveBytes.OpenRead and the other kinds through
        // PackedSource.OpenFile; leaveOpen false makes disposing the GZipStream close its file as
        // well.
        Stream source = how switch
        {
            Packing.Gzip => new GZipStream(DradeRa.Core.Io.ArchiveBytes.OpenRead(path), CompressionMode.Decompress, leaveOpen: false),
            Packing.Bzip2 => new DradeRa.Core.Formats.Bzip2.Bzip2ReadStream(DradeRa.Core.Formats.PackedSource.OpenFile(path)),
            Packing.Zstd => new DradeRa.Core.Formats.Zstd.ZstdReadStream(DradeRa.Core.Formats.PackedSource.OpenFile(path)),
            Packing.Xz => new DradeRa.Core.Formats.Lzma.XzReadStream(DradeRa.Core.Formats.PackedSource.OpenFile(path)),
            Packing.LzmaAlone => DradeRa.Core.Formats.Lzma.LzmaAlone.OpenStream(DradeRa.Core.Formats.PackedSource.OpenFile(path)),
            _ => throw new NotSupportedException("이 형식은 읽어 가며 풀지 못합니다"),
        };

        long total = 0;
        uint crc = Crc32.Begin();
        using (source)
        {
            var buffer = new byte[1 << 20];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked only after a read returns, so a chunk that was already
                // decompressed is dropped, not written, when cancellation arrives.
                token.ThrowIfCancellationRequested();
                // With a null target the data is still fully decompressed, counted and, for gzip,
                // checked, which lets a caller test a file without storing its output.
                target?.Write(buffer, 0, count);
                // The CRC is kept only for gzip because only the gzip trailer is checked here.
                if (how == Packing.Gzip)
                {
                    crc = Crc32.Update(crc, buffer.AsSpan(0, count));
                }

                total += count;
                onBytes?.Invoke(count);
            }
        }

        if (how == Packing.Gzip)
        {
            // Runs only after the decoder has been read to its end, so the finished CRC and the
            // length passed in cover the whole output.
            string? trailer = ExtractOperation.GzipTrailerProblem(path, total, Crc32.Finish(crc));
            if (trailer != null)
            {
                throw new InvalidDataException(trailer);
            }
        }

        return total;
    }

    /// <summary>
    /// Decodes the whole file in memory with the decoder that matches its suffix. A file with no
    /// known suffix comes back as its raw bytes and skips the empty-file check.
    /// </summary>
    public static byte[] Unpack(string path)
    {
        Packing how = PackingOf(path);
        if (how == Packing.None)
        {
            return ReadWhole(path);
        }

        RefuseEmptyFile(path, how);
        if (how == Packing.Zstd)
        {
            return DradeRa.Core.Formats.Zstd.ZstdDecoder.Decode(ReadWhole(path));
        }

        if (how == Packing.Xz)
        {
            return DradeRa.Core.Formats.Lzma.XzDecoder.Decode(ReadWhole(path));
        }

        if (how == Packing.LzmaAlone)
        {
            return DradeRa.Core.Formats.Lzma.LzmaAlone.Decode(ReadWhole(path));
        }

        if (how == Packing.Bzip2)
        {
            return DradeRa.Core.Formats.Bzip2.Bzip2Decoder.Decode(ReadWhole(path));
        }

        if (how != Packing.Gzip)
        {
            return ReadWhole(path);
        }

        // For gzip, GZipStream decompresses the in-memory bytes, and GzipIntegrity.Verify then
        // receives both the compressed and unpacked arrays so it can judge them together.
        byte[] compressed = ReadWhole(path);
        byte[] unpacked;
        using (var input = new MemoryStream(compressed, writable: false))
        using (var unzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            unzip.CopyTo(output);
            unpacked = output.ToArray();
        }

        DradeRa.Core.Formats.Gzip.GzipIntegrity.Verify(compressed, unpacked, path);
        return unpacked;
    }

    /// <summary>
    /// Does nothing for None or when no file exists at the path, leaving the opener to report a
    /// missing file. Otherwise it throws InvalidDataException when ArchiveBytes.TotalLength is
    /// zero.
    /// </summary>
    private static void RefuseEmptyFile(string path, Packing how)
    {
        if (how == Packing.None || !File.Exists(path))
        {
            return;
        }

        if (DradeRa.Core.Io.ArchiveBytes.TotalLength(path) == 0L)
        {
            throw new InvalidDataException("빈 파일입니다 (0바이트) — 압축된 내용이 없습니다");
        }
    }

    /// <summary>
    /// Names that look like volume names are read through ArchiveBytes.ReadAll, discarding its out
    /// value; all other names are read with File.ReadAllBytes.
    /// </summary>
    private static byte[] ReadWhole(string path)
    {
        if (!DradeRa.Core.Io.ArchiveBytes.LooksLikeVolumeName(path))
        {
            return File.ReadAllBytes(path);
        }

        return DradeRa.Core.Io.ArchiveBytes.ReadAll(path, out _);
    }

    private const long Bzip2PackedLimit = 2000000000L;
}

public static class ParallelRunner
{
    public static int CoreCount { get; } = Environment.ProcessorCount;

    /// <summary>
    /// One below the processor count but at least 1; for example 8 cores give 7 and 1 core gives 1.
    /// </summary>
    public static int RecommendedThreads { get; } = Math.Max(1, Environment.ProcessorCount - 1);

    public static int MaxThreads { get; } = Environment.ProcessorCount;

    /// <summary>
    /// A value of zero or below selects RecommendedThreads, and anything else is capped at 64; for
    /// example 100 becomes 64 and 3 stays 3. The result is not limited to CoreCount.
    /// </summary>
    public static int Normalize(int requested)
    {
        if (requested <= 0)
        {
            return RecommendedThreads;
        }

        return Math.Min(64, requested);
    }

    /// <summary>
    /// Always false on a one-core machine; otherwise it compares the normalized request with
    /// CoreCount. On 8 cores, a request of 0 normalizes to 7 and gives false, while a request of 8
    /// gives true.
    /// </summary>
    public static bool IsAllCores(int requested)
    {
        if (CoreCount < 2)
        {
            return false;
        }

        return Normalize(requested) >= CoreCount;
    }

    /// <summary>
    /// Calls body with each index and its item. With one thread or one item it runs in order on the
    /// calling thread and returns quietly once the token is cancelled. Otherwise it runs
    /// Parallel.For with the normalized degree. In both cases cancellation ends the loop without an
    /// exception, so callers must check the token to tell a finished run from a cancelled one.
    /// </summary>
    public static void ForEach<T>(
        IReadOnlyList<T> items,
        int threads,
        CancellationToken token,
        Action<int, T> body)
    {
        if (body == null)
        {
            throw new ArgumentNullException(nameof(body));
        }

        // A null list is treated like an empty one, but a null body is rejected first, even when
        // there are no items.
        if (items == null || items.Count == 0)
        {
            return;
        }

        int first = Normalize(threads);
        if (first == 1 || items.Count == 1)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                body(i, items[i]);
            }

            return;
        }

        var options = new System.Threading.Tasks.ParallelOptions
        {
            MaxDegreeOfParallelism = first,
            CancellationToken = token,
        };
        // Only cancellation is swallowed: an AggregateException is ignored only when every inner
        // exception is an OperationCanceledException, so any real failure from body still
        // propagates. In the parallel branch, body runs concurrently and in no fixed index order,
        // so it must tolerate that.
        try
        {
            System.Threading.Tasks.Parallel.For(0, items.Count, options, i => body(i, items[i]));
        }
        catch (OperationCanceledException)
        {
        }
        catch (AggregateException ex) when (ex.InnerExceptions.Count > 0
            && System.Linq.Enumerable.All(ex.InnerExceptions, e => e is OperationCanceledException))
        {
        }
    }
}

public static class ParallelHashHelp
{
    /// <summary>
    /// Hashes files in parallel using the recommended thread count. The results and errors arrays
    /// line up with paths by index: a success stores the hash and a null error, and a failure
    /// stores a null hash and the exception message. Slots skipped because of cancellation stay
    /// null in both arrays.
    /// </summary>
    public static string[] HashMany(
        IReadOnlyList<string> paths,
        HashKind kind,
        CancellationToken token,
        Action<int, int, string>? progress,
        out string[] errors)
    {
        if (paths == null || paths.Count == 0)
        {
            errors = Array.Empty<string>();
            return Array.Empty<string>();
        }

        int total = paths.Count;
        var results = new string[total];
        var why = new string[total];
        int done = 0;
        ParallelRunner.ForEach(paths, threads: 0, token, (i, p) =>
        {
            try
            {
                results[i] = HashOperation.HashFile(p, kind);
                why[i] = null!;
            }
            catch (Exception ex)
            {
                results[i] = null!;
                why[i] = ex.Message;
            }
            finally
            {
                // Interlocked gives each finished file a distinct count from 1 to total. Progress
                // is still called from worker threads, though, so calls can arrive out of count
                // order.
                int count = System.Threading.Interlocked.Increment(ref done);
                progress?.Invoke(count, total, p);
            }
        });
        errors = why;
        return results;
    }
}

public sealed class PeekRequest
{
    public string ArchivePath { get; set; } = string.Empty;

    public string EntryName { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 1 MiB. Zero or below means no cap, both in Fill and in the tar reader.
    /// </summary>
    public long MaxBytes { get; set; } = 1 << 20;

    /// <summary>
    /// Zero lets the zip fast path detect the code page from the directory.
    /// </summary>
    public int ForcedCodePage { get; set; }

    public string? Password { get; set; }

    public long SpillLimitBytes { get; set; }
}

public sealed class PeekResult
{
    public byte[] Data { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// The entry's full uncompressed size, even when Data holds only its first MaxBytes bytes.
    /// </summary>
    public long FullSize { get; set; }

    public bool Truncated { get; set; }

    public string? Error { get; set; }

    public DateTime? ModifiedUtc { get; set; }

    /// <summary>
    /// Set once the named entry has been located, even if reading it then fails; Run uses it to
    /// decide whether to retry through the slow path.
    /// </summary>
    internal bool EntryFound { get; set; }
}

public static class PeekOperation
{
    public const string NoSuchEntryText = "그런 항목이 없습니다";

    /// <summary>
    /// Counts fallbacks to PickOperation.ReadOne made by Run after a fast-path miss; ThreadStatic
    /// gives each thread its own count.
    /// </summary>
    [ThreadStatic]
    internal static int SlowRetriesOnThisThread;

    /// <summary>
    /// Checks the request, then uses the fast zip or tar reader when FastKindOf picks one, catching
    /// any exception into Error. A fast-path error before the entry was found leads to one retry
    /// through PickOperation.ReadOne, whose result is kept only if it has no error; otherwise the
    /// fast-path error is returned. Archives with no fast kind go straight to ReadOne.
    /// </summary>
    public static PeekResult Run(PeekRequest request)
    {
        var result = new PeekResult();
        if (request == null)
        {
            result.Error = "요청이 비었습니다";
            return result;
        }

        if (string.IsNullOrEmpty(request.EntryName))
        {
            result.Error = "항목을 골라 주세요";
            return result;
        }

        if (!File.Exists(request.ArchivePath))
        {
            result.Error = "파일을 찾을 수 없습니다";
            return result;
        }

        FastKind fast = FastKindOf(request.ArchivePath);
        if (fast != FastKind.None)
        {
            PeekResult quick;
            try
            {
                if (fast == FastKind.TarGz)
                {
                    PeekTar(request, result, gzip: true);
                }
                else if (fast == FastKind.Tar)
                {
                    PeekTar(request, result, gzip: false);
                }
                else
                {
                    PeekZip(request, result);
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }

            // An entry that was found but failed to read, for example on a CRC or password error,
            // returns its error as is, with no slow retry.
            if (result.Error == null || result.EntryFound)
            {
                return result;
            }

            SlowRetriesOnThisThread++;
            quick = PickOperation.ReadOne(request, progress: null, CancellationToken.None);
            return quick.Error == null ? quick : result;
        }

        return PickOperation.ReadOne(request, progress: null, CancellationToken.None);
    }

    public static bool IsFast(string archivePath)
    {
        return FastKindOf(archivePath) != FastKind.None;
    }

    private enum FastKind
    {
        None = 0,
        Zip,
        Tar,
        TarGz,
    }

    /// <summary>
    /// Any exception gives None, as does an archive that ExtractOperation.TooBigForUs rejects. The
    /// archive is opened through FormatRoute and disposed when the method ends, so one that fails
    /// to open also yields None.
    /// </summary>
    private static FastKind FastKindOf(string archivePath)
    {
        try
        {
            if (string.IsNullOrEmpty(archivePath) || !File.Exists(archivePath))
            {
                return FastKind.None;
            }

            if (ExtractOperation.TooBigForUs(archivePath))
            {
                return FastKind.None;
            }

            using var held = DradeRa.Core.Formats.FormatRoute.Open(archivePath);
            string lower = DradeRa.Core.Io.ArchiveBytes.LogicalName(archivePath).ToLowerInvariant();
            if (lower.EndsWith(".zip", StringComparison.Ordinal) || lower.EndsWith(".cbz", StringComparison.Ordinal))
            {
                return FastKind.Zip;
            }

            bool gz = lower.EndsWith(".tgz", StringComparison.Ordinal)
                || lower.EndsWith(".tar.gz", StringComparison.Ordinal);
            if (gz || lower.EndsWith(".tar", StringComparison.Ordinal))
            {
                // Multi-volume tar goes to the slow path because PeekTar opens only the single
                // file at ArchivePath.
                if (DradeRa.Core.Io.ArchiveBytes.Volumes(archivePath).Files.Count > 1)
                {
                    return FastKind.None;
                }

                return gz ? FastKind.TarGz : FastKind.Tar;
            }

            return FastKind.None;
        }
        catch (Exception)
        {
            return FastKind.None;
        }
    }

    private static void PeekZip(PeekRequest request, PeekResult r)
    {
        var loaded = LoadZip(request.ArchivePath, request.ForcedCodePage);
        if (loaded == null)
        {
            r.Error = "압축파일을 읽지 못했습니다";
            return;
        }

        PeekZipOne(loaded, request.EntryName, request.Password, request.MaxBytes, r);
    }

    /// <summary>
    /// Loads the whole archive into memory, finds the end record in its tail and parses it with
    /// Zip64 support. It returns null when the directory range lies outside the array; for example,
    /// with 1000 bytes, start 900 and size 200, the 200 bytes exceed the 100 remaining.
    /// </summary>
    private static ZipLoaded? LoadZip(string archivePath, int forcedCodePage)
    {
        byte[] all = DradeRa.Core.Io.ArchiveBytes.ReadAll(archivePath, out _);
        int eocdAt = Formats.Zip.ZipEocd.FindInTail(all, 0L, all.Length);
        if (eocdAt == -1)
        {
            return null;
        }

        Formats.Zip.ZipEndOfCentralDirectory eocd = Formats.Zip.ZipEocd.ParseWithZip64(all, eocdAt);
        long dirStart = (long)eocd.CentralDirectoryOffset;
        long dirSize = (long)eocd.CentralDirectorySize;
        if (dirStart < 0 || dirSize < 0 || dirStart > all.Length || dirSize > all.Length - dirStart)
        {
            return null;
        }

        var loaded = new ZipLoaded
        {
            All = all,
            Raws = Formats.Zip.ZipEocd.RequireAllRead(eocd, Formats.Zip.ZipCentralDirectory.Read(
                new ReadOnlyMemory<byte>(all, (int)dirStart, (int)dirSize))),
        };
        // When no code page is forced, it is taken from the encoding the full directory reader
        // reports, and 65001 (UTF-8) is used if that read throws.
        int cp = forcedCodePage;
        if (cp == 0)
        {
            try
            {
                using var direct = new MemoryStream(all, writable: false);
                cp = Formats.Zip.ZipArchiveReader.ReadDirectory(direct, 0).Encoding.CodePage;
            }
            catch
            {
                cp = 65001;
            }
        }

        loaded.CodePage = cp;
        return loaded;
    }

    /// <summary>
    /// Matches the first non-directory entry whose resolved name equals entryName ordinally.
    /// EntryFound is set before the entry is read, so a decode or CRC exception still counts as
    /// found and Run returns the error without a retry. The whole entry is decoded with CRC
    /// checking, then cut to maxBytes.
    /// </summary>
    private static void PeekZipOne(ZipLoaded zip, string entryName, string? password, long maxBytes, PeekResult r)
    {
        Formats.Zip.ZipEntryRaw? raw = null;
        foreach (Formats.Zip.ZipEntryRaw item in zip.Raws)
        {
            if (!item.IsDirectory
                && string.Equals(Formats.Zip.ZipNames.Resolve(item, zip.CodePage), entryName, StringComparison.Ordinal))
            {
                raw = item;
                break;
            }
        }

        if (raw == null)
        {
            r.Error = NoSuchEntryText;
            return;
        }

        r.EntryFound = true;
        using var entryStream = new MemoryStream(zip.All, writable: false);
        byte[] body = Formats.Zip.ZipEntryReader.ReadEntryBytes(entryStream, raw, verifyCrc: true, password);
        Fill(r, body, maxBytes);
        r.ModifiedUtc = EntryStamp.ZipModifiedUtc(raw);
    }

    /// <summary>
    /// Makes two passes over the archive: the first lists entries to resolve the name and any
    /// links, and the second walks again to read the chosen index. Fresh reopens the file each time
    /// because the gzip stream cannot seek back.
    /// </summary>
    private static void PeekTar(PeekRequest request, PeekResult r, bool gzip)
    {
        Stream Fresh()
        {
            Stream file = File.OpenRead(request.ArchivePath);
            return gzip
                ? new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress, leaveOpen: false)
                : file;
        }

        int wanted = -1;
        Formats.Tar.TarEntry? found = null;
        string? problem = null;
        using (Stream probe = Fresh())
        {
            List<Formats.Tar.TarEntry> entries = Formats.Tar.TarArchive.ReadEntries(probe);
            problem = ResolveTar(entries, request.EntryName, out wanted, out found);
        }

        if (found == null)
        {
            r.Error = NoSuchEntryText;
            return;
        }

        r.EntryFound = true;
        if (problem != null)
        {
            r.Error = problem;
            return;
        }

        // For example, a 5 MiB entry with the default MaxBytes gets a buffer of 1,048,576 bytes
        // and is marked Truncated.
        long cap = request.MaxBytes > 0 ? Math.Min(found.Size, request.MaxBytes) : found.Size;
        // The cap, minus a small margin, keeps the buffer within the largest single array length
        // allowed.
        if (cap > int.MaxValue - 64)
        {
            r.Error = "파일이 너무 커서 한 번에 읽지 못합니다";
            return;
        }

        var buffer = new byte[(int)cap];
        int index = -1;
        bool done = false;
        using (Stream s = Fresh())
        {
            try
            {
                Formats.Tar.TarArchive.Walk(s, (entry, body) =>
                {
                    // The index counts every walked entry, directories included, so it matches
                    // positions in the ReadEntries list as long as Walk visits entries in that
                    // same order.
                    if (++index != wanted)
                    {
                        return;
                    }

                    int have = 0;
                    // Fills the buffer completely; a body that ends early throws
                    // EndOfStreamException, which Run turns into Error.
                    while (have < buffer.Length)
                    {
                        int count = body.Read(buffer, have, buffer.Length - have);
                        if (count <= 0)
                        {
                            throw new EndOfStreamException("파일이 중간에 끊겼습니다");
                        }

                        have += count;
                    }

                    done = true;
                    // Throwing StopWalking stops Walk as soon as the wanted bytes are in hand; it
                    // is caught just below.
                    throw new StopWalking();
                });
            }
            catch (StopWalking)
            {
            }
        }

        // The flag stays false when the walk ended before reaching the wanted index.
        if (!done)
        {
            r.Error = NoSuchEntryText;
            return;
        }

        r.FullSize = found.Size;
        r.Data = buffer;
        r.Truncated = found.Size > cap;
        r.ModifiedUtc = EntryStamp.FromTar(found).ModifiedUtc;
    }

    /// <summary>
    /// Finds the first non-directory entry whose NFC name matches, then follows hard links and
    /// symbolic links. Each hop takes the last other non-directory entry whose normalized name
    /// equals the link key. Returns problem text, or null when the final entry is a normal file; a
    /// null found means there was no match at all.
    /// </summary>
    private static string? ResolveTar(
        List<Formats.Tar.TarEntry> list,
        string entryName,
        out int wanted,
        out Formats.Tar.TarEntry? found)
    {
        wanted = -1;
        found = null;
        string? problem = null;
        string want = Safety.PathGuard.Nfc(entryName);
        for (int i = 0; i < list.Count; i++)
        {
            if (!list[i].IsDirectory && string.Equals(Safety.PathGuard.Nfc(list[i].Name), want, StringComparison.Ordinal))
            {
                wanted = i;
                found = list[i];
                break;
            }
        }

        int hops = 0;
        while (found != null
               && (found.Type == Formats.Tar.TarEntryType.HardLink
               || found.Type == Formats.Tar.TarEntryType.SymLink))
        {
            // After 32 hops the target becomes null, so link stays -1 and a problem is recorded;
            // this also ends link cycles.
            string? target = hops < 32 ? ExtractOperation.TarLinkKey(found) : null;
            int link = -1;
            if (!string.IsNullOrEmpty(target))
            {
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (i != wanted && !list[i].IsDirectory
                        && string.Equals(ExtractOperation.NormalizeTarName(list[i].Name), target!, StringComparison.Ordinal))
                    {
                        link = i;
                        break;
                    }
                }
            }

            if (link < 0)
            {
                problem = found.Type == Formats.Tar.TarEntryType.HardLink
                    ? "하드링크의 원본이 압축파일 안에 없습니다 (가리키는 곳: " + found.LinkName + ")"
                    : "심볼릭 링크는 만들지 않습니다 (가리키는 곳: " + found.LinkName + ")";
                break;
            }

            wanted = link;
            found = list[link];
            hops++;
        }

        // The final target must be a normal file; GNU sparse entries get their own message, and
        // other special types get a general one.
        if (problem == null && found != null && found.Type != Formats.Tar.TarEntryType.Normal)
        {
            problem = found.Type == Formats.Tar.TarEntryType.GnuSparse
                ? "성긴 파일(GNU sparse)은 아직 못 풉니다"
                : "tar 의 특수 항목이라 풀지 않습니다";
        }

        return problem;
    }

    /// <summary>
    /// For example, a 3000-byte body with maxBytes 1024 yields its first 1024 bytes, Truncated true
    /// and FullSize 3000.
    /// </summary>
    private static void Fill(PeekResult r, byte[] body, long maxBytes)
    {
        r.FullSize = body.Length;
        if (maxBytes > 0 && body.Length > maxBytes)
        {
            var cut = new byte[(int)maxBytes];
            Array.Copy(body, 0, cut, 0, (int)maxBytes);
            r.Data = cut;
            r.Truncated = true;
            return;
        }

        r.Data = body;
        r.Truncated = false;
    }

    /// <summary>
    /// Holds the whole archive's bytes, the code page used to resolve names, and the parsed
    /// central-directory entries.
    /// </summary>
    private sealed class ZipLoaded
    {
        public byte[] All = Array.Empty<byte>();

        public int CodePage;

        public List<Formats.Zip.ZipEntryRaw> Raws = new();
    }

    /// <summary>
    /// Used only to break out of TarArchive.Walk once the wanted entry has been read.
    /// </summary>
    private sealed class StopWalking : Exception
    {
    }
}

public sealed class PickRequest
{
    public string ArchivePath { get; set; } = string.Empty;

    /// <summary>
    /// Names and Folders default to empty lists, and DestinationRoot defaults to ".", the current
    /// directory.
    /// </summary>
    public IReadOnlyList<string> Names { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> Folders { get; set; } = Array.Empty<string>();

    public string DestinationRoot { get; set; } = ".";

    public bool Flatten { get; set; }

    public string? Password { get; set; }

    public int ForcedCodePage { get; set; }

    public ExtractOverwrite Overwrite { get; set; }

    public bool? RestoreAttributes { get; set; }

    public ByteMeter? Bytes { get; set; }
}

public static class OcrTranscript
{
    /// <summary>
    /// Writes one header line per page, giving its name, its line count formatted with the
    /// invariant culture, and its language, or a placeholder when the language is empty. The page
    /// text follows with trailing CR and LF trimmed, then any note indented two spaces, then a
    /// blank line. Every line ends in CRLF.
    /// </summary>
    public static string Render(IReadOnlyList<OcrPage>? pages)
    {
        if (pages == null || pages.Count == 0)
        {
            return string.Empty;
        }

        var text = new StringBuilder();
        for (int i = 0; i < pages.Count; i++)
        {
            OcrPage page = pages[i];
            string language = string.IsNullOrEmpty(page.Language) ? "말 모름" : page.Language!;
            text.Append("── ").Append(page.Name)
                .Append(" (").Append(page.Lines.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append("줄 · ").Append(language).Append(") ──\r\n");
            string body = page.Text.TrimEnd('\r', '\n');
            if (body.Length > 0)
            {
                text.Append(body).Append("\r\n");
            }

            if (!string.IsNullOrEmpty(page.Note))
            {
                text.Append("  ").Append(page.Note).Append("\r\n");
            }

            text.Append("\r\n");
        }

        return text.ToString();
    }

    /// <summary>
    /// Joins only the non-empty page texts with CRLF, after trimming their trailing line breaks,
    /// with no headers, so empty pages leave no blank gaps.
    /// </summary>
    public static string Join(IReadOnlyList<OcrPage>? pages)
    {
        if (pages == null || pages.Count == 0)
        {
            return string.Empty;
        }

        var ends = new List<string>();
        for (int i = 0; i < pages.Count; i++)
        {
            string body = pages[i].Text.TrimEnd('\r', '\n');
            if (body.Length > 0)
            {
                ends.Add(body);
            }
        }

        return string.Join("\r\n", ends);
    }
}
