/*
 * Extracts or verifies the entries of a 7z archive into a target directory, and parses a text
 * listing of an archive into simple entry records. Run walks the entries in archive order,
 * filtering and path-checking each one before choosing between two decode routes. Folders that
 * SevenZipFolderCursor accepts are decoded forward-only through one open stream. All others are
 * loaded whole into a byte block that is reused while consecutive entries share its folder index.
 * Counters, failures, byte credit and the progress callback are updated on every exit path of an
 * entry, so totals stay consistent with skipped and failed entries.
 */
using System.Globalization;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Hashing;
using DradeRa.Core.Io;
using DradeRa.Core.Safety;

namespace DradeRa.Core.Ops
{
    public sealed class SevenZipEditOutcome
    {
        public bool Changed { get; set; }
        public bool Warned { get; set; }
        public string Error { get; set; } = string.Empty;
        public List<string> LeftOut { get; set; } = new List<string>();
    }

    public static class SevenZipExtract
    {
        public const string AntiItemNote = "\uC9C0\uC6C0 \uD45C\uC2DC \uD56D\uBAA9\uC785\uB2C8\uB2E4 — \uD30C\uC77C\uC744 \uB9CC\uB4E4\uC9C0\uB3C4 \uC9C0\uC6B0\uC9C0\uB3C4 \uC54A\uC558\uC2B5\uB2C8\uB2E4";

        /// <summary>
        /// Results are accumulated into r rather than returned. The AES key scope lives until the
        /// method returns, and the cursor, declared later, is disposed before it.
        /// </summary>
        public static void Run(ExtractRequest request, ExtractResult r, OpProgress progress, CancellationToken token)
        {
            string path = request.ArchivePath;
            using var aesScope = SevenZipAes.BeginKeyScope();
            var info = SevenZipReader.ReadInfo(path, request.Password);

            byte[] block = Array.Empty<byte>();
            long blockDataShift = 0;
            int blockFolder = -1;
            // TotalCount starts as the count of all entries and is lowered for each anti-item, so
            // the progress total shrinks during the run.
            r.TotalCount = info.Entries.Count;

            var linear = new SevenZipFolderMemo();

            using var cursor = new SevenZipFolderCursor(path, info, request.Password);
            var credit = new DecodeCredit(request.Bytes);
            int done = 0;
            // The byte total counts only file sizes, with directories as zero, matching the
            // amounts passed to Add and credit.End below.
            if (request.Bytes != null)
            {
                long totalBytes = 0;
                foreach (var f in info.Entries)
                {
                    if (!f.IsDirectory)
                    {
                        totalBytes += (long)f.Size;
                    }
                }
                request.Bytes.SetTotal(totalBytes);
            }
            foreach (var entry in info.Entries)
            {
                if (token.IsCancellationRequested)
                {
                    r.Cancelled = true;
                    break;
                }
                string name = entry.Name;
                var destRoot = r.TargetDirectory;
                if (!ExtractOperation.Wanted(request, r, name))
                {
                    continue;
                }
                // Anti-items are neither counted nor written. In extract mode they are listed with
                // a note, but FailCount is not raised and done does not advance.
                if (entry.IsAnti)
                {
                    r.TotalCount--;
                    if (!request.VerifyOnly)
                    {
                        r.Failures.Add(new ExtractFailure { Name = name, Reason = AntiItemNote });
                    }
                    if (progress != null)
                    {
                        progress(done, r.TotalCount, name);
                    }
                    continue;
                }
                // Flat mode keeps only the last path segment; for example "docs/img/a.png" becomes
                // "a.png". Entries FlatSkips rejects still advance done and byte progress.
                if (!request.PreservePaths)
                {
                    int slash = name.LastIndexOf('/');
                    if (slash >= 0) name = name.Substring(slash + 1);
                    if (ExtractOperation.FlatSkips(name, entry.IsDirectory))
                    {
                        done++;
                        request.Bytes?.Add(entry.IsDirectory ? 0 : (long)entry.Size);
                        if (progress != null)
                        {
                            progress(done, r.TotalCount, entry.Name);
                        }
                        continue;
                    }
                }

                if (entry.IsDirectory && ExtractOperation.IsDestinationItself(name))
                {
                    if (request.VerifyOnly)
                    {
                        r.OkCount++;
                    }
                    else
                    {
                        ExtractOperation.SkipDestinationItself(r);
                    }
                    done++;
                    request.Bytes?.Add(0);
                    if (progress != null)
                    {
                        progress(done, r.TotalCount, name);
                    }
                    continue;
                }

                // A rejected name counts as a failure but still advances done and byte progress,
                // so the bar does not stall.
                var guard = PathGuard.ForExtract(name);
                if (!guard.Allowed)
                {
                    r.FailCount++;
                    r.Failures.Add(new ExtractFailure { Name = name, Reason = guard.Reason });
                    done++;
                    request.Bytes?.Add(entry.IsDirectory ? 0 : (long)entry.Size);
                    if (progress != null)
                    {
                        progress(done, r.TotalCount, name);
                    }
                    continue;
                }
                ExtractOperation.NoteFixedName(r, name, guard);
                // The guarded relative path uses '/', which is converted to the platform separator
                // before joining it to the destination root.
                string full = Path.Combine(destRoot, guard.SafeRelativePath.Replace('/', Path.DirectorySeparatorChar));

                // Begin and End bracket each decode; the finally block credits the entry's full
                // size even when decoding fails or is cancelled.
                credit.Begin();
                try
                {
                    if (entry.IsDirectory)
                    {
                        if (!request.VerifyOnly)
                        {
                            EntryStamp.MakeDirectory(r, full);
                            EntryStamp.NoteDirectory(r, full, EntryStamp.FromSevenZip(entry));
                        }
                        r.OkCount++;
                    }
                    else if (entry.HasStream && cursor.Handles(entry.FolderIndex))
                    {
                        // Verify mode decodes into Stream.Null, so the cursor's CRC check still
                        // runs without writing anything.
                        if (request.VerifyOnly)
                        {
                            cursor.CopyEntry(entry, Stream.Null, token);
                        }
                        else
                        {
                            // SafeWrite returns the path it actually wrote, which is the one that
                            // gets the timestamps.
                            string written = SafeWrite.Stream(r, request, name, full, 65536, fs =>
                                cursor.CopyEntry(entry, fs, token));
                            EntryStamp.StampFile(r, written, EntryStamp.FromSevenZip(entry));
                        }
                        r.OkCount++;
                    }
                    else
                    {
                        // Avoid reading the whole folder member when writing discipline would veto it.
                        ExtractOperation.SkipExistingBeforeRead(r, request, name, full);
                        // The cache fields are cleared before loading, so if LoadFolderPack
                        // throws, no stale folder index stays paired with an old block; the next
                        // entry of that folder retries the load.
                        if (entry.HasStream && blockFolder != entry.FolderIndex)
                        {
                            blockFolder = -1;
                            block = Array.Empty<byte>();
                            block = SevenZipReader.LoadFolderPack(path, info, entry.FolderIndex, out blockDataShift);
                            blockFolder = entry.FolderIndex;
                        }
                        // DataShift on the shared info object is set from the offset returned with
                        // the current block before ReadEntryBytes uses it.
                        info.DataShift = blockDataShift;
                        // The same memo instance is passed for every entry of the run.
                        byte[] data = SevenZipReader.ReadEntryBytes(block, info, entry, request.Password, linear);
                        if (!request.VerifyOnly)
                        {
                            string written = SafeWrite.Bytes(r, request, name, full, data);
                            EntryStamp.StampFile(r, written, EntryStamp.FromSevenZip(entry));
                        }
                        r.OkCount++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation stops the loop without counting the current entry as done; the
                    // finally block has already credited its bytes.
                    r.Cancelled = true;
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error is recorded against this entry, and the loop moves on to the
                    // next one.
                    r.FailCount++;
                    r.Failures.Add(new ExtractFailure { Name = name, Reason = ex.Message });
                }
                finally
                {
                    credit.End(entry.IsDirectory ? 0 : (long)entry.Size);
                }

                done++;
                if (progress != null)
                {
                    progress(done, r.TotalCount, name);
                }
            }
        }
    }

    /// <summary>
    /// Keeps at most one folder decoder stream open and reads it strictly forward. Asking for an
    /// entry that starts before the current position reopens the folder and skips again from zero.
    /// </summary>
    internal sealed class SevenZipFolderCursor : IDisposable
    {
        private readonly string _path;
        private readonly SevenZipArchiveInfo _info;
        private readonly string _password;
        /// <summary>
        /// True when any coder of the open folder is AES; it selects which message a CRC mismatch
        /// reports.
        /// </summary>
        private bool _locked;
        private Stream _stream;
        private int _folder = -1;
        /// <summary>
        /// Count of decoded bytes consumed from _stream since it was opened.
        /// </summary>
        private long _pos;
        /// <summary>
        /// Maps an entry's IndexInFolder to its byte offset within the decoded folder.
        /// </summary>
        private Dictionary<int, long> _starts;
        /// <summary>
        /// Sticky error for the open folder. Once set, every later CopyEntry on the same folder
        /// throws it until a different folder is opened.
        /// </summary>
        private string _broken;

        public SevenZipFolderCursor(string path, SevenZipArchiveInfo info, string password = null)
        {
            _path = path;
            _info = info;
            _password = password;
        }

        /// <summary>
        /// Returns false for an out-of-range index and for folders whose unpacked and packed sizes
        /// are both at or below HugeEntryBytes, leaving those to the in-memory route. A folder
        /// exceeding the threshold in either size is streamed if it is already open or
        /// CanStreamFolder allows it. The ulong unpack size is clamped before the cast so it cannot
        /// become negative.
        /// </summary>
        public bool Handles(int folderIndex)
        {
            if (folderIndex < 0 || folderIndex >= _info.Folders.Count)
            {
                return false;
            }
            if ((long)Math.Min(_info.Folders[folderIndex].UnpackSize, long.MaxValue) <= ExtractOperation.HugeEntryBytes
                && PackedBytes(folderIndex) <= ExtractOperation.HugeEntryBytes)
            {
                return false;
            }
            if (_folder == folderIndex)
            {
                return true;
            }
            return SevenZipReader.CanStreamFolder(_info, folderIndex);
        }

        /// <summary>
        /// Sums the folder's packed streams starting at its first pack stream index, falling back
        /// to index 0 when that list is short, and stops at the end of PackSizes. Each term is
        /// clamped to 2^61 − 1, so four such terms still fit in a long.
        /// </summary>
        private long PackedBytes(int folderIndex)
        {
            int p = _info.FolderFirstPackStream.Count > folderIndex ? _info.FolderFirstPackStream[folderIndex] : 0;
            long total = 0;
            for (int i = 0; i < _info.Folders[folderIndex].NumPackedStreams && p + i < _info.PackSizes.Count; i++)
            {
                total += (long)Math.Min(_info.PackSizes[p + i], 0x1FFFFFFFFFFFFFFFUL);
            }
            return total;
        }

        /// <summary>
        /// The old stream is disposed and _folder cleared before opening, so if OpenFolderStream
        /// throws, the cursor does not claim a folder whose stream is gone. The next call then
        /// reopens.
        /// </summary>
        private void Open(int folderIndex)
        {
            _stream?.Dispose();
            _stream = null;
            _folder = -1;
            _stream = SevenZipReader.OpenFolderStream(_path, _info, folderIndex, _password)
                ?? throw new InvalidDataException("7z 묶음을 열지 못했습니다");
            _folder = folderIndex;
            _locked = false;
            foreach (var coder in _info.Folders[folderIndex].Coders)
            {
                if (SevenZipAes.IsAesCoder(coder.MethodId))
                {
                    _locked = true;
                }
            }
            _pos = 0;
            _broken = null;
            _starts = SevenZipReader.EntryStartsInFolder(_info, folderIndex);
        }

        /// <summary>
        /// Skips forward from _pos to the entry's start offset, then copies exactly Size bytes to
        /// target while computing a CRC32. For example, with _pos at 100 and a start of 300, 200
        /// bytes are read and discarded first. An entry missing from _starts is treated as starting
        /// at offset 0.
        /// </summary>
        public void CopyEntry(SevenZipEntry e, Stream target, CancellationToken token)
        {
            if (_folder != e.FolderIndex || _stream == null)
            {
                Open(e.FolderIndex);
            }
            if (_broken != null)
            {
                throw new InvalidDataException(_broken);
            }
            long start, next;
            if (_starts != null && _starts.TryGetValue(e.IndexInFolder, out next))
            {
                start = next;
            }
            else
            {
                start = 0;
            }
            if (start < _pos)
            {
                Open(e.FolderIndex);
            }

            // A 1 MiB buffer is allocated on each call and used for both skipping and copying.
            var buffer = new byte[1024 * 1024];
            bool hashFault = false;
            try
            {
                while (_pos < start)
                {
                    token.ThrowIfCancellationRequested();
                    int r = _stream.Read(buffer, 0, (int)Math.Min(buffer.Length, start - _pos));
                    // A short read means the folder ended before the expected size, so the stream
                    // position is no longer trustworthy.
                    if (r <= 0)
                        throw new InvalidDataException("7z 항목 크기가 맞지 않습니다");
                    _pos += r;
                }
                uint hash = Crc32.Begin();
                long left = (long)e.Size;
                while (left > 0)
                {
                    token.ThrowIfCancellationRequested();
                    int r = _stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (r <= 0)
                        throw new InvalidDataException("7z 항목 크기가 맞지 않습니다");
                    hash = Crc32.Update(hash, buffer.AsSpan(0, r));
                    target.Write(buffer, 0, r);
                    left -= r;
                    _pos += r;
                }
                // The CRC is compared only when the entry carries one. On a mismatch every byte
                // was still consumed, so the stream remains aligned at the next entry.
                if (e.HasCrc && Crc32.Finish(hash) != e.Crc)
                {
                    hashFault = true;
                    throw new InvalidDataException(_locked ? "암호가 맞지 않거나 내용이 손상됐습니다" : "7z: 내용이 손상됐습니다 (검사값이 맞지 않습니다)");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidDataException ex)
            {
                // Only CRC mismatches leave _broken unset. Any other data error makes the folder
                // unusable for the following entries.
                if (!hashFault)
                {
                    _broken = ex.Message;
                }
                throw;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IndexOutOfRangeException
                                    || ex is ArgumentException || ex is OverflowException || ex is EndOfStreamException)
            {
                // Decoder failures of these types are reported as corrupt data and also mark the
                // folder broken.
                _broken = "7z: 내용이 손상됐습니다 (묶음을 끝까지 풀지 못했습니다)";
                throw new InvalidDataException(_broken);
            }
        }

        /// <summary>
        /// Dispose can be called more than once, because the stream field is nulled after disposal.
        /// </summary>
        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }

    /// <summary>
    /// One record produced by SevenZipListParser; Size stays 0 when the listing gives none or it
    /// fails to parse.
    /// </summary>
    public sealed class SevenZipListedEntry
    {
        public string Name = string.Empty;
        public long Size;
        public bool IsDirectory;
    }

    public static class SevenZipListParser
    {
        /// <summary>
        /// Ignores everything up to a line that trims to ten dashes. After that, blank lines
        /// separate blocks of "key = value" lines, and only Path, Size, Attributes and Folder are
        /// kept. A block without a non-empty Path is dropped. For example, the lines "Path =
        /// a\b.txt", "Size = 12", "Attributes = A" produce Name "a/b.txt", Size 12 and IsDirectory
        /// false.
        /// </summary>
        public static List<SevenZipListedEntry> Parse(string text)
        {
            var result = new List<SevenZipListedEntry>();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            // Splitting on '\n' and trimming '\r' per line handles both LF and CRLF text.
            var lines = text.Split('\n');
            bool inBody = false;
            var current = new Dictionary<string, string>();
            bool hasCurrent = false;

            void Flush()
            {
                if (!hasCurrent)
                {
                    return;
                }
                if (!current.TryGetValue("Path", out var p) || string.IsNullOrEmpty(p))
                {
                    current.Clear();
                    hasCurrent = false;
                    return;
                }
                var entry = new SevenZipListedEntry { Name = p.Replace('\\', '/') };
                if (current.TryGetValue("Size", out var s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long size))
                {
                    entry.Size = size;
                }
                // An entry counts as a directory when Folder is "+" or Attributes starts with "D".
                bool dir = current.TryGetValue("Folder", out var folder) && folder == "+";
                bool attrDir = current.TryGetValue("Attributes", out var attr) && attr.StartsWith("D", StringComparison.Ordinal);
                entry.IsDirectory = dir || attrDir;
                result.Add(entry);
                current.Clear();
                hasCurrent = false;
            }

            foreach (var raw in lines)
            {
                string line = raw.TrimEnd('\r');
                if (!inBody)
                {
                    if (line.Trim() == "----------")
                    {
                        inBody = true;
                    }
                    continue;
                }
                if (line.Trim().Length == 0)
                {
                    Flush();
                    continue;
                }
                // Lines without '=' or starting with it are skipped. Splitting at the first '='
                // keeps any later '=' inside the value.
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key == "Path" || key == "Size" || key == "Attributes" || key == "Folder")
                {
                    // A key repeated within one block keeps its last value.
                    current[key] = value;
                    hasCurrent = true;
                }
            }
            // Flushes the final block when the text does not end with a blank line.
            Flush();
            return result;
        }
    }

    public sealed class SevenZipFound
    {
        public string Path { get; set; } = string.Empty;
        public string Where { get; set; } = string.Empty;
        public string Guide { get; set; } = string.Empty;
        /// <summary>
        /// Ok is true exactly when Path is non-empty.
        /// </summary>
        public bool Ok => Path.Length > 0;
    }
}
