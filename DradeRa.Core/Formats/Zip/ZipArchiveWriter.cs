using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DradeRa.Core.Hashing;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;

namespace DradeRa.Core.Formats.Zip
{
    /// <summary>Options for <see cref="ZipArchiveWriter.Create(Stream, IReadOnlyList{ZipSourceItem}, ZipWriterOptions)"/>.</summary>
    public sealed class ZipWriterOptions
    {
        /// <summary>Compression level number, mapped by <see cref="ZipDeflate.LevelFromNumber"/>.</summary>
        public int Level { get; set; } = 5;

        /// <summary>Probe content and store already-compressed data without deflate.</summary>
        public bool FastArchiving { get; set; } = true;

        /// <summary>Compression worker threads; entry order is kept regardless.</summary>
        public int Threads { get; set; }

        /// <summary>Checked between entries and while streaming.</summary>
        public System.Threading.CancellationToken Cancel { get; set; }

        /// <summary>Optional AES password (WinZip AE, method 99). null/empty = plain ZIP.</summary>
        public string Password { get; set; }

        /// <summary>AES strength byte. 3 = AES-256.</summary>
        public byte AesStrength { get; set; } = 3;

        /// <summary>Optional live byte counter, driven by the uncompressed bytes packed.</summary>
        public ByteMeter Bytes { get; set; }

        /// <summary>Files at or below this size are packed in memory (parallelisable); above it they stream. 0 = 1 GiB.</summary>
        public long StreamAboveBytes { get; set; }
    }

    /// <summary>One thing to pack: a file on disk, in-memory bytes, or a directory.</summary>
    public sealed class ZipSourceItem
    {
        /// <summary>Full source path on disk. Empty for in-memory data.</summary>
        public string SourcePath { get; set; }

        /// <summary>In-memory content, used when <see cref="SourcePath"/> is empty.</summary>
        public byte[] Data { get; set; }

        /// <summary>Entry name inside the archive. POSIX separators; a trailing '/' marks a directory.</summary>
        public string EntryName { get; set; } = string.Empty;

        public DateTime LastModified { get; set; } = new DateTime(1980, 1, 1);
        public bool IsDirectory { get; set; }

        /// <summary>Store this item without deflate (already-compressed file type).</summary>
        public bool ForceStore { get; set; }

        /// <summary>
        /// Windows file attributes for this item. Null = no external attributes and
        /// no time extra are written.
        /// </summary>
        public FileAttributes? Attributes { get; set; }
    }

    /// <summary>Result of building a ZIP archive.</summary>
    public sealed class ZipWriteReport
    {
        public int Written { get; set; }
        public long TotalUncompressed { get; set; }
        public long TotalCompressed { get; set; }
        public List<string> FailedPaths { get; set; } = new List<string>();
        public List<string> FailedReasons { get; set; } = new List<string>();
        public List<string> Missing { get; set; } = new List<string>();

        public int Removed { get; set; }

        public int Renamed { get; set; }

        public int Replaced { get; set; }

        public int Added { get; set; }
    }

    /// <summary>
    /// Writes a single-disk ZIP archive from source items: each local header, its
    /// matching central record, and the End-Of-Central-Directory (with a ZIP64 tail
    /// only when a field actually needs it). Compression runs in parallel batches
    /// with entry order kept; files above the streaming threshold are streamed.
    /// </summary>
    public static class ZipArchiveWriter
    {
        // General-purpose flag bits as stored in the ZIP format.
        public const ushort FlagUtf8 = 0x0800;
        public const ushort FlagEncrypted = 0x0001;

        /// <summary>Bit 3: data descriptor follows, so the local header's sizes are zero.</summary>
        public const ushort FlagSizesFollow = 0x0008;

        /// <summary>ZIP64 extra header id (sizes / offset / disk number).</summary>
        public const ushort Zip64ExtraHeaderId = 0x0001;

        /// <summary>The 0xFFFFFFFF sentinel a 32-bit field takes when the real value needs ZIP64.</summary>
        public const uint Placeholder32 = uint.MaxValue;

        // Memory bound for the parallel compressor: hold at most this many uncompressed bytes
        // in flight. Reaching it forces an early batch, so a directory of many large files
        // cannot hit OOM.
        private const long BatchBudgetBytes = 268435456L;   // 256 MiB
        private const long MaxInMemoryBytes = 2000000000L;

        /// <summary>
        /// The NTFS (0x000A) extra block — mtime/atime/ctime as FILETIMEs — or empty
        /// when the date cannot be converted to a FILETIME.
        /// </summary>
        public static byte[] BuildTimeExtra(DateTime lastModified)
        {
            long filetime;
            try { filetime = lastModified.ToFileTimeUtc(); }
            catch (ArgumentOutOfRangeException) { return Array.Empty<byte>(); }

            // Header id + length + reserved + tag 1 + tag size + three FILETIMEs.
            var extra = new byte[36];
            LittleEndian.WriteUInt16(extra, 0, ZipExtraField.NtfsHeaderId);
            LittleEndian.WriteUInt16(extra, 2, 32);
            LittleEndian.WriteUInt16(extra, 8, 1);
            LittleEndian.WriteUInt16(extra, 10, 24);
            for (int i = 0; i < 3; i++)
            {
                uint lo = (uint)(filetime & 0xFFFFFFFFL);
                uint hi = (uint)(filetime >> 32);
                LittleEndian.WriteUInt32(extra, 12 + i * 8, lo);
                LittleEndian.WriteUInt32(extra, 16 + i * 8, hi);
            }
            return extra;
        }

        /// <summary>
        /// External attributes for an entry: the DOS bits (read-only, hidden, system,
        /// archive, directory) in the low word and a POSIX type and mode in the high
        /// word. Null (unknown attributes) yields 0.
        /// </summary>
        public static uint ExternalAttributesOf(FileAttributes? attributes, bool isDirectory)
        {
            if (attributes == null) return 0;
            uint dos = (uint)attributes.Value
                       & (uint)(FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive | FileAttributes.ReadOnly);
            if (isDirectory) dos |= (uint)FileAttributes.Directory;
            uint posix = isDirectory ? 0x41EDu                // drwxr-xr-x
                         : (dos & 1) != 0 ? 0x8124u          // -r--r--r--
                         : 0x81A4u;                           // -rw-r--r--
            return ((posix << 16) | dos);
        }

        /// <summary>
        /// Stamps a source item's external attributes onto its entry and returns the
        /// NTFS time block for items that carry attributes; items without attributes
        /// leave the entry untouched and get an empty block.
        /// </summary>
        internal static byte[] ApplyDiskMeta(ZipWriteEntry entry, ZipSourceItem item)
        {
            uint ext = ExternalAttributesOf(item.Attributes, item.IsDirectory);
            if (ext != 0)
            {
                entry.ExternalAttributes = ext;
                entry.HostSystem = 0;
            }
            return item.Attributes != null ? BuildTimeExtra(item.LastModified) : Array.Empty<byte>();
        }

        /// <summary>Builds the ZIP64 extended-information extra (0x0001) for the fields that overflowed.</summary>
        public static byte[] BuildZip64Extra(ZipWriteEntry entry, bool includeOffset)
        {
            // Per the spec, the fields appear only for the ones that need it, in this order.
            var values = new List<ulong>(3);
            if (entry.UncompressedSize >= 0xFFFFFFFFUL) values.Add(entry.UncompressedSize);
            if (entry.CompressedSize >= 0xFFFFFFFFUL) values.Add(entry.CompressedSize);
            if (includeOffset && entry.LocalHeaderOffset >= 0xFFFFFFFFUL) values.Add(entry.LocalHeaderOffset);

            if (values.Count == 0) return Array.Empty<byte>();

            int dataLength = values.Count * 8;
            var extra = new byte[4 + dataLength];
            LittleEndian.WriteUInt16(extra, 0, Zip64ExtraHeaderId);
            LittleEndian.WriteUInt16(extra, 2, (ushort)dataLength);
            int p = 4;
            for (int i = 0; i < values.Count; i++)
            {
                LittleEndian.WriteUInt64(extra, p, values[i]);
                p += 8;
            }
            return extra;
        }

        /// <summary>
        /// Creates a ZIP archive from <paramref name="items"/> on a seekable output
        /// stream, with UTF-8 names. Files at or below
        /// <see cref="ZipWriterOptions.StreamAboveBytes"/> (default 1 GiB) are packed in
        /// memory in parallel batches (<see cref="ZipWriterOptions.Threads"/>); larger
        /// files are streamed one at a time. Entries keep input order regardless of
        /// thread count.
        /// </summary>
        /// <param name="output">Seekable output stream (rewound to patch streamed entries' sizes).</param>
        /// <param name="items">Source items; a file whose size exceeds the threshold is stream-packed sequentially.</param>
        public static ZipWriteReport Create(Stream output, IReadOnlyList<ZipSourceItem> items, ZipWriterOptions options)
        {
            if (output == null) throw new ArgumentNullException("output");
            if (items == null) throw new ArgumentNullException("items");
            if (options == null) options = new ZipWriterOptions();

            var report = new ZipWriteReport();
            var records = new List<ZipWriteEntry>();

            // A file strictly larger than StreamAboveBytes is streamed by StreamOne; a file
            // at or below it is packed whole in the parallel phase.
            var level = ZipDeflate.LevelFromNumber(options.Level);
            int workers = ParallelPacker.NormalizeThreads(options.Threads);
            bool encrypt = !string.IsNullOrEmpty(options.Password);

            var names = new List<string>();
            var contents = new List<byte[]>();
            var sizes = new List<long>();
            var sources = new List<ZipSourceItem>();
            for (int i = 0; i < items.Count; i++)
            {
                options.Cancel.ThrowIfCancellationRequested();
                var item = items[i];
                try
                {
                    var guard = Safety.PathGuard.Check(item.EntryName);
                    if (!guard.Allowed) { report.FailedPaths.Add(item.EntryName); report.FailedReasons.Add(guard.Reason); continue; }
                    var name = guard.SafeRelativePath;
                    if (item.IsDirectory) { if (!name.EndsWith("/")) name += "/"; }
                    else if (name.EndsWith("/")) { report.FailedPaths.Add(item.EntryName); report.FailedReasons.Add("Not a directory but name ends with slash"); continue; }

                    byte[] content = null;
                    long size;
                    if (item.IsDirectory)
                    {
                        content = Array.Empty<byte>();
                        size = 0;
                    }
                    else if (item.Data != null)
                    {
                        content = item.Data;
                        size = item.Data.Length;
                    }
                    else if (!string.IsNullOrEmpty(item.SourcePath))
                    {
                        size = new FileInfo(item.SourcePath).Length;
                    }
                    else
                    {
                        report.FailedPaths.Add(item.EntryName); report.FailedReasons.Add("No content to read"); continue;
                    }

                    names.Add(name); contents.Add(content); sizes.Add(size); sources.Add(item);
                }
                catch (Exception ex) { report.FailedPaths.Add(item.EntryName); report.FailedReasons.Add(ex.Message); }
            }

            // The batch is four entries per worker with a floor of eight; the byte budget
            // below is what actually bounds memory.
            int batchSize = Math.Max(workers * 4, 8);

            // Progress is measured in uncompressed bytes. Every entry reports exactly once —
            // packed, stream packed, or failed — so it reaches the total.
            long total = 0;
            for (int i = 0; i < names.Count; i++) total += sizes[i];
            if (options.Bytes != null) options.Bytes.SetTotal(total);

            // StreamAboveBytes <= 0 (unset) falls back to the 1 GiB boundary.
            long streamAbove = options.StreamAboveBytes > 0 ? options.StreamAboveBytes : 1073741824L;

            int i2 = 0;
            while (i2 < names.Count)
            {
                options.Cancel.ThrowIfCancellationRequested();
                if (contents[i2] == null && sizes[i2] > streamAbove)
                {
                    StreamOne(output, sources[i2], names[i2], sizes[i2], level, options, records, report);
                    i2++;
                    continue;
                }
                if (contents[i2] == null && sizes[i2] > MaxInMemoryBytes)
                {
                    report.FailedPaths.Add(sources[i2].EntryName);
                    report.FailedReasons.Add("2GB 가 넘는 파일은 나눠 담지 못합니다");
                    // Charged so the progress still reaches the total.
                    options.Bytes?.Add(sizes[i2]);
                    i2++;
                    continue;
                }

                // Collect the next parallelisable batch: up to batchSize entries, flushing early
                // if the batch would exceed the byte budget or meet a file that must stream.
                var batchIdx = new List<int>();
                long batchBytes = 0;
                for (; i2 < names.Count && batchIdx.Count < batchSize; i2++)
                {
                    if ((contents[i2] == null && sizes[i2] > streamAbove) || (batchIdx.Count > 0 && batchBytes + sizes[i2] > BatchBudgetBytes))
                        break;
                    batchIdx.Add(i2);
                    batchBytes += sizes[i2];
                }

                // Build the jobs for this batch. A file that vanished or refused to read
                // is reported and skipped without affecting the rest.
                var jobs = new List<PackJob>(batchIdx.Count);
                var jobIdx = new List<int>(batchIdx.Count);
                foreach (int idx in batchIdx)
                {
                    options.Cancel.ThrowIfCancellationRequested();
                    var item = sources[idx];
                    byte[] content;
                    ushort method;
                    try { content = contents[idx] ?? File.ReadAllBytes(item.SourcePath); }
                    catch (Exception ex)
                    {
                        report.FailedPaths.Add(item.EntryName); report.FailedReasons.Add(ex.Message);
                        options.Bytes?.Add(sizes[idx]);   // skipped, but must count toward the total (see above)
                        continue;
                    }
                    if (item.IsDirectory) method = 0;
                    else if (item.ForceStore) method = 0;
                    else
                    {
                        method = 8;   // deflate
                        if (options.FastArchiving)
                        {
                            int peek = Math.Min(content.Length, 65536);
                            if (CompressionProbe.Advise(names[idx], new ReadOnlySpan<byte>(content, 0, peek)) == CompressionAdvice.Store)
                                method = 0;
                        }
                    }
                    jobs.Add(new PackJob { Content = content, Method = method });
                    jobIdx.Add(idx);
                }
                if (jobs.Count == 0) continue;

                var packed = ParallelPacker.PackAll(jobs, level, workers, options.Cancel);

                for (int bi = 0; bi < jobIdx.Count; bi++)
                {
                    options.Cancel.ThrowIfCancellationRequested();
                    int idx = jobIdx[bi];
                    var item = sources[idx];
                    string name = names[idx];
                    ushort dosDate, dosTime;
                    DosDateTime.FromDateTime(item.LastModified, out dosDate, out dosTime);
                    var pk = packed[bi];
                    byte[] body = pk.Data;
                    // WinZip AE-x: wrap the packed body, record method 99, clear CRC
                    // (the auth code guards payload integrity instead). Directories stay
                    // unwrapped.
                    ushort storedFlags = ZipArchiveWriter.FlagUtf8;
                    ushort methodCode = pk.Method;
                    uint entryCrc = pk.Crc32;
                    var aesExtra = Array.Empty<byte>();
                    if (encrypt && !item.IsDirectory)
                    {
                        var salt = new byte[ZipAes.SaltLengthOf(options.AesStrength)];
                        RandomNumberGenerator.Fill(salt);
                        body = ZipAes.Encrypt(pk.Data, options.Password, options.AesStrength, salt);
                        aesExtra = ZipAes.BuildExtraField(options.AesStrength, pk.Method);
                        storedFlags |= ZipArchiveWriter.FlagEncrypted;
                        entryCrc = 0;        // WinZip AE-x: 0 (auth-code guarded)
                        methodCode = 99;
                    }
                    var record = new ZipWriteEntry
                    {
                        NameBytes = Encoding.UTF8.GetBytes(name),
                        Flags = storedFlags,
                        Method = methodCode,
                        DosDate = dosDate,
                        DosTime = dosTime,
                        Crc32 = entryCrc,
                        CompressedSize = (ulong)body.Length,
                        UncompressedSize = (ulong)pk.UncompressedSize,
                        LocalHeaderOffset = (ulong)output.Position,
                        IsDirectory = item.IsDirectory
                    };
                    aesExtra = JoinRecordBytes(aesExtra, ApplyDiskMeta(record, item));
                    record.ExtraBytes = JoinRecordBytes(BuildZip64Extra(record, false), aesExtra);

                    var local = ZipRecordWriter.WriteLocalHeader(record);
                    output.Write(local, 0, local.Length);
                    output.Write(body, 0, body.Length);

                    record.ExtraBytes = JoinRecordBytes(BuildZip64Extra(record, true), aesExtra);
                    records.Add(record);

                    report.Written++;
                    report.TotalUncompressed += pk.UncompressedSize;
                    report.TotalCompressed += body.Length;
                    options.Bytes?.Add(pk.UncompressedSize);
                }
            }

            // Central directory after all entries.
            long centralDirectoryOffset = output.Position;
            for (int i = 0; i < records.Count; i++)
            {
                var cd = ZipRecordWriter.WriteCentralHeader(records[i]);
                output.Write(cd, 0, cd.Length);
            }
            long centralDirectorySize = output.Position - centralDirectoryOffset;

            if (Zip64Tail.Needed(records.Count, centralDirectorySize, centralDirectoryOffset))
            {
                var tail = Zip64Tail.Build(records.Count, centralDirectorySize, centralDirectoryOffset, output.Position);
                output.Write(tail, 0, tail.Length);
            }

            uint eocdSize = centralDirectorySize >= 0xFFFFFFFFL ? Placeholder32 : (uint)centralDirectorySize;
            uint eocdOffset = centralDirectoryOffset >= 0xFFFFFFFFL ? Placeholder32 : (uint)centralDirectoryOffset;
            var eocd = ZipRecordWriter.WriteEocd(records.Count, eocdSize, eocdOffset, null);
            output.Write(eocd, 0, eocd.Length);
            output.Flush();
            return report;
        }

        // One file streamed through a fixed buffer instead of being held in memory. When the
        // output can seek, its CRC and sizes are patched into the local header afterwards;
        // otherwise bit 3 is set and a data descriptor follows the body.
        private static void StreamOne(Stream output, ZipSourceItem item, string name, long size, CompressionLevel level,
            ZipWriterOptions options, List<ZipWriteEntry> written, ZipWriteReport report)
        {
            long local = output.Position;
            long consumedBytes = 0;     // what the progress meter has been charged so far this file
            bool canSeek = output.CanSeek;
            try
            {
                bool store = item.ForceStore;
                using (var source = new FileStream(item.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
                {
                    var buffer = new byte[1024 * 1024];

                    // The first chunk is read up front so its content can be probed; the same
                    // chunk then streams forward, so nothing is read twice.
                    int head = ReadFull(source, buffer, buffer.Length);
                    if (!store && options.FastArchiving &&
                        CompressionProbe.Advise(name, new ReadOnlySpan<byte>(buffer, 0, Math.Min(head, 65536))) == CompressionAdvice.Store)
                    {
                        store = true;
                    }

                    bool encrypt = !string.IsNullOrEmpty(options.Password);
                    ushort method = store ? ZipDeflate.MethodStore : ZipDeflate.MethodDeflate;
                    var aesExtra = encrypt ? ZipAes.BuildExtraField(options.AesStrength, method) : Array.Empty<byte>();
                    ushort dosDate, dosTime;
                    DosDateTime.FromDateTime(item.LastModified, out dosDate, out dosTime);

                    var entry = new ZipWriteEntry
                    {
                        NameBytes = Encoding.UTF8.GetBytes(name),
                        Flags = (ushort)((encrypt ? ZipArchiveWriter.FlagUtf8 | ZipArchiveWriter.FlagEncrypted : ZipArchiveWriter.FlagUtf8) | (canSeek ? 0 : ZipArchiveWriter.FlagSizesFollow)),
                        Method = encrypt ? (ushort)99 : method,
                        DosDate = dosDate,
                        DosTime = dosTime,
                        Crc32 = 0,                               // patched after; or 0 for AE-2 (auth code guards)
                        CompressedSize = Placeholder32,          // 0xFFFFFFFF until patched after
                        UncompressedSize = Placeholder32,
                        LocalHeaderOffset = (ulong)local,
                        IsDirectory = false
                    };
                    aesExtra = JoinRecordBytes(aesExtra, ApplyDiskMeta(entry, item));
                    entry.ExtraBytes = JoinRecordBytes(BuildZip64Extra(entry, includeOffset: false), aesExtra);
                    // Without seeking the sizes are never patched, so the ZIP64 size fields stay zero.
                    if (!canSeek) Array.Clear(entry.ExtraBytes, 4, 16);

                    var localRecord = ZipRecordWriter.WriteLocalHeader(entry);
                    output.Write(localRecord, 0, localRecord.Length);
                    long localRecordEnd = output.Position;

                    ZipAes.EncryptStream aesStream = null;   // owned; finished after deflate
                    Stream target = output;
                    if (encrypt)
                    {
                        var salt = new byte[ZipAes.SaltLengthOf(options.AesStrength)];
                        RandomNumberGenerator.Fill(salt);
                        var keys = ZipAes.DeriveKeys(options.Password, salt, options.AesStrength);
                        output.Write(salt, 0, salt.Length);                       // salt || verifier live
                        output.Write(keys.Verify, 0, keys.Verify.Length);         // INSIDE the counted body
                        aesStream = new ZipAes.EncryptStream(output, keys);
                        target = aesStream;
                    }

                    uint crc = Crc32.Begin();
                    long uncompressed = 0;
                    Stream sink = store ? target : new DeflateStream(target, level, leaveOpen: true);
                    try
                    {
                        int got = head;
                        while (got > 0)
                        {
                            options.Cancel.ThrowIfCancellationRequested();
                            crc = Crc32.Update(crc, new ReadOnlySpan<byte>(buffer, 0, got));
                            sink.Write(buffer, 0, got);
                            uncompressed += got;
                            consumedBytes += got;   // a partial failure still reports truthfully
                            options.Bytes?.Add(got);
                            got = ReadFull(source, buffer, buffer.Length);
                        }
                    }
                    finally
                    {
                        if (sink != target) sink.Dispose();     // flushes the deflate tail into the AES wrapper
                    }
                    if (aesStream != null)
                    {
                        var auth = aesStream.FinishAuthCode();
                        output.Write(auth, 0, auth.Length);     // auth code, counted in the body
                        aesStream.Dispose();
                    }

                    long afterBody = output.Position;
                    long compressed = afterBody - localRecordEnd;
                    uint realCrc = encrypt ? 0u : Crc32.Finish(crc); // AE-2: CRC field is 0
                    var patch = new byte[8];

                    if (canSeek)
                    {
                        // CRC-32 at local header +14 (unused for AE-2, but harmless).
                        output.Position = local + 14;
                        LittleEndian.WriteUInt32(patch, 0, realCrc);
                        output.Write(patch, 0, 4);
                        // Sizes in the ZIP64 extra after the name: uncompressed, then compressed.
                        output.Position = local + 30 + entry.NameBytes.Length + 4;
                        LittleEndian.WriteUInt64(patch, 0, (ulong)uncompressed);
                        output.Write(patch, 0, 8);
                        LittleEndian.WriteUInt64(patch, 0, (ulong)compressed);
                        output.Write(patch, 0, 8);
                        output.Position = afterBody;
                    }
                    else
                    {
                        // Unseekable: trailing bit 3 data descriptor, every size 8 bytes.
                        LittleEndian.WriteUInt32(patch, 0, 0x08074b50u);
                        output.Write(patch, 0, 4);
                        LittleEndian.WriteUInt32(patch, 0, realCrc);
                        output.Write(patch, 0, 4);
                        LittleEndian.WriteUInt64(patch, 0, (ulong)compressed);
                        output.Write(patch, 0, 8);
                        LittleEndian.WriteUInt64(patch, 0, (ulong)uncompressed);
                        output.Write(patch, 0, 8);
                    }

                    entry.Crc32 = realCrc;
                    entry.UncompressedSize = (ulong)uncompressed;
                    entry.CompressedSize = (ulong)compressed;
                    entry.ExtraBytes = JoinRecordBytes(BuildZip64Extra(entry, includeOffset: true), aesExtra);
                    written.Add(entry);

                    report.Written++;
                    report.TotalUncompressed += uncompressed;
                    report.TotalCompressed += compressed;
                }
            }
            catch (OperationCanceledException)
            {
                // Stop cleanly: let the caller discard the partial archive, never record it as a failure.
                throw;
            }
            catch (Exception ex)
            {
                try { if (canSeek) { output.Position = local; output.SetLength(local); } } catch { }
                report.FailedPaths.Add(item.EntryName);
                report.FailedReasons.Add(ex.Message);
                // Fail with the part it did not get through, so the progress still reaches the total.
                options.Bytes?.Add(Math.Max(0, size - consumedBytes));
            }
        }

        private static int ReadFull(Stream input, byte[] buffer, int want)
        {
            int total = 0;
            while (total < want)
            {
                int n = input.Read(buffer, total, want - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        private static byte[] JoinRecordBytes(byte[] a, byte[] b)
        {
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;
            var combined = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, combined, 0, a.Length);
            Buffer.BlockCopy(b, 0, combined, a.Length, b.Length);
            return combined;
        }
    }
}
