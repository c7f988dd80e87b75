/*
 * Reads and writes tar archives over plain streams, without touching the disk except to read
 * source files while creating. WalkAll reads header blocks in order, folds PAX and GNU long-name
 * or long-link records into pending values that apply to the next ordinary header, hands each
 * entry with a length-limited body stream to a callback, and then skips whatever the callback left
 * unread plus block padding. ReadEntries collects the walked entries and then re-decodes raw name
 * bytes with one detected code page; ReadEntryBytes and RequireInside later use each entry's
 * DataOffset and Size against the same stream. Create writes, for each item, an optional PAX
 * header, a main header, the body and zero padding, records per-item failures in two parallel
 * lists, and ends with 1024 zero bytes.
 */
using System.Text;
using DradeRa.Core.Safety;
using DradeRa.Core.Text;

namespace DradeRa.Core.Formats.Tar;

/// <summary>
/// One entry as reported by the reader; WalkAll fills every field, and ApplyCodePage may later
/// rewrite Name, IsDirectory and LinkName.
/// </summary>
public sealed class TarEntry
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// True when the name came from a pending PAX or GNU long-name record; ApplyCodePage skips such
    /// names.
    /// </summary>
    public bool NameIsUtf8 { get; set; }

    /// <summary>
    /// Body length readable at DataOffset; WalkAll sets it to zero for directories and for any type
    /// other than a plain regular file or a GNU sparse file, whatever the header says.
    /// </summary>
    public long Size { get; set; }

    public long ModifiedUnix { get; set; }

    /// <summary>확장 머리의 sub-second 정밀 시간(있을 때).</summary>
    public DateTime? ModifiedExactUtc { get; set; }

    public int Mode { get; set; }

    /// <summary>
    /// True for the Directory type, or for a RegularNul entry whose name ends in '/'; ApplyCodePage
    /// can set it after re-decoding but never clears it.
    /// </summary>
    public bool IsDirectory { get; set; }

    /// <summary>
    /// Byte count WalkAll had consumed when this header (and any GNU sparse extension blocks)
    /// ended; it equals an absolute offset because seekable streams are rewound to 0 before the
    /// walk.
    /// </summary>
    public long DataOffset { get; set; }
    /// <summary>헤더 검사합(chksum)이 맞는지.</summary>
    public bool ChecksumValid { get; set; }

    /// <summary>항목 종류. 확장 머리가 희소 파일이라고 하면 그렇게 바뀐다.</summary>
    public TarEntryType Type { get; set; }

    /// <summary>심볼릭 링크·하드 링크가 가리키는 이름.</summary>
    public string LinkName { get; set; } = string.Empty;

    /// <summary>연결 이름의 원시 바이트. 코드 페이지 판정에 쓴다.</summary>
    public byte[] LinkNameBytes { get; set; } = Array.Empty<byte>();

    /// <summary>이름의 원시 바이트. 코드 페이지 판정에 쓴다.</summary>
    public byte[] NameBytes { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// 읽을 수 있는 본체인지. 돌려준 항목 목록만으로 풀면 링크·장치·이름표 항목을 파일로
    /// 만들어 버리므로 이 조건을 거친다.
    /// </summary>
    public bool IsRegularFile => !IsDirectory && Type == TarEntryType.File;
}

/// <summary>머리 훑기가 어떻게 끝났는지.</summary>
public sealed class TarReadEnd
{
    /// <summary>끝 표시(0 블록)를 만났는지.</summary>
    public bool EndSeen { get; set; }

    /// <summary>첫 머리 뒤에 검사합이 맞지 않는 머리를 만나 멈췄는지.</summary>
    public bool BadHeader { get; set; }

    /// <summary>이름을 코드 페이지로 어떻게 풀었는지(만일에 쓰일 때).</summary>
    public CodePageDecision? NameCodePage { get; set; }
}

/// <summary>순수 tar 읽기/쓰기. 디스크는 모른다.</summary>
public static class TarArchive
{
    /// <summary>
    /// 스캔이 "읽다 만 곳"을 알릴 때의 공통 사유(한국어).
    /// </summary>
    public const string MissingEndText = "tar 의 끝 표시가 없습니다 — 뒤가 잘려 나갔을 수 있습니다";

    /// <summary>검사합이 깨진 머리를 만났을 때의 사유(한국어).</summary>
    public const string BadHeaderText = "tar 머리가 손상됐습니다 (검사합이 맞지 않습니다) — 그 뒤는 읽지 못했습니다";


    /// <summary>이 스캐너가 받는 포맷인데 tar 가 없을 때의 사유(한국어).</summary>
    public const string NotTarText = "tar 파일이 아닙니다";
    /// <summary>메모리로 읽어 들일 확장 머리 본문의 최대 크기.</summary>
    private const long MaxExtendedPayload = 1048576; // 1 MB

    /// <summary>옛 tar 의 크기 칼럼. 11자리 8진수까지가 표준이고 PAX 는 이보다 큰 파일을 지원한다.</summary>
    public const long MaxOctalSize = 8589934591; // 8 GB - 1

    public static List<TarEntry> ReadEntries(Stream stream)
    {
        // Code page 0 is passed on to CodePageDetector.Detect, which decides what it means.
        return ReadEntries(stream, 0);
    }

    public static List<TarEntry> ReadEntries(Stream stream, int forcedCodePage)
    {
        return ReadEntries(stream, forcedCodePage, out TarReadEnd _);
    }

    public static List<TarEntry> ReadEntries(Stream stream, int forcedCodePage, out bool endSeen)
    {
        // Only the EndSeen flag of the richer overload is exposed here.
        List<TarEntry> entries = ReadEntries(stream, forcedCodePage, out TarReadEnd end);
        endSeen = end.EndSeen;
        return entries;
    }

    /// <summary>끝이 어떻게 났는지까지 알려 준다.</summary>
    public static List<TarEntry> ReadEntries(Stream stream, int forcedCodePage, out TarReadEnd end)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var entries = new List<TarEntry>();
        // The callback ignores the body, so WalkAll skips every body and only headers are read.
        end = WalkAll(stream, (entry, body) => entries.Add(entry));
        // Decoding runs after the whole walk because detection looks at all non-UTF-8 names
        // together, and the outcome is reported through the end record.
        end.NameCodePage = ApplyCodePage(entries, forcedCodePage);
        return entries;
    }

    /// <summary>머리를 차례로 훑어 항목마다 visit 를 부르고, 끝 표시를 봤는지 돌려준다.</summary>
    public static bool Walk(Stream stream, Action<TarEntry, Stream> visit)
    {
        // Drops the BadHeader and code-page details and keeps only whether the end marker was met.
        return WalkAll(stream, visit).EndSeen;
    }

    /// <summary>
    /// 머리를 차례로 훑는다 — 확장 머리(PAX·GNU)는 다음 항목에 얹고,
    /// visit 가 본문을 다 읽지 않으면 나머지는 건너뛴다. 끝이 어떻게 났는지 돌려준다.
    /// </summary>
    public static TarReadEnd WalkAll(Stream stream, Action<TarEntry, Stream> visit)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        if (visit == null)
        {
            throw new ArgumentNullException(nameof(visit));
        }

        bool seekable = stream.CanSeek;
        // Rewinding makes pos, which counts from zero, match the stream position that Skip
        // compares against Length; a non-seekable stream is read from wherever it currently is.
        if (seekable)
        {
            stream.Position = 0;
        }

        long pos = 0;
        var block = new byte[TarFormat.BlockSize];
        // Pending values carry from an extended header to the next ordinary header and are cleared
        // once that header is turned into an entry.
        string? pendingName = null;
        string? pendingLink = null;
        long? pendingSize = null;
        DateTime? pendingMtime = null;
        bool pendingSparse = false;
        var end = new TarReadEnd();

        // 아직 첫 머리를 읽는 중인지.
        bool firstBlock = true;

        for (;;)
        {
            int got = ReadFully(stream, block, block.Length);
            pos += got;
            // A short block ends the walk: a 100-byte input fails as not tar, while an empty input
            // gives no entries and leaves EndSeen false.
            if (got < block.Length)
            {
                // 빈 입력은 tar 가 아니라고 하지 않는다 — 첫 블록이 잘렸을 때만 그렇게 본다.
                if (firstBlock && got > 0)
                {
                    throw new InvalidDataException(NotTarText);
                }

                break;
            }

            // The first zero block is taken as the end; the block that would follow it is not
            // read.
            if (TarFormat.IsEndBlock(block))
            {
                end.EndSeen = true;
                break;
            }

            TarHeader? header = TarFormat.Parse(block);
            // An unparsable block stops the walk without setting EndSeen or BadHeader.
            if (header == null)
            {
                break;
            }

            if (!header.ChecksumValid)
            {
                // A bad checksum on the first header means the input is not tar; later it marks
                // corruption, and the entries read so far are kept.
                if (firstBlock)
                {
                    throw new InvalidDataException(NotTarText);
                }

                end.BadHeader = true;
                break;
            }

            firstBlock = false;
            // Without a readable size the next header cannot be located, so this throws even after
            // earlier entries were read.
            if (!header.SizeValid)
            {
                throw new InvalidDataException("tar 머리의 크기 칸을 읽지 못했습니다 — 손상된 압축파일입니다");
            }

            if (header.Type == TarEntryType.PaxHeader || header.Type == TarEntryType.LongName || header.Type == TarEntryType.LongLink)
            {
                long payload = header.Size;
                long payloadTake = 0;
                // A zero or over-1 MB payload is not read; payloadTake stays 0 and the whole
                // padded payload is skipped below.
                if (payload > 0 && payload <= MaxExtendedPayload)
                {
                    // payloadGot counts bytes consumed even when the stream ends early and null
                    // comes back, so pos stays correct and the following Skip then fails and stops
                    // the walk.
                    byte[]? buffer = ReadGrowing(stream, (int)payload, out int payloadGot);
                    pos += payloadGot;
                    payloadTake = payloadGot;
                    if (buffer != null)
                    {
                        if (header.Type == TarEntryType.PaxHeader)
                        {
                            // When several PAX headers come in a row, a later key overwrites an
                            // earlier pending value.
                            Dictionary<string, string> kv = PaxHeader.Parse(buffer);
                            if (kv.TryGetValue("path", out string? path))
                            {
                                pendingName = path;
                            }

                            if (kv.TryGetValue("linkpath", out string? link))
                            {
                                pendingLink = link;
                            }

                            // NumberStyles.None rejects signs and whitespace, so "12345" is
                            // accepted but " 12" or "-1" is ignored and the header's own size is
                            // used instead.
                            if (kv.TryGetValue("size", out string? sz) && long.TryParse(sz, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long real) && real >= 0)
                            {
                                pendingSize = real;
                            }

                            if (kv.TryGetValue("mtime", out string? mt))
                            {
                                pendingMtime = PaxHeader.ParseTime(mt);
                            }

                            // GNU.sparse.* 키가 하나라도 있으면 다음 항목은 희소 파일이다.
                            foreach (KeyValuePair<string, string> kvPair in kv)
                            {
                                if (kvPair.Key.StartsWith("GNU.sparse.", StringComparison.Ordinal))
                                {
                                    pendingSparse = true;
                                }
                            }

                            // Checked after "path", so a non-empty GNU.sparse.name wins over it.
                            if (kv.TryGetValue("GNU.sparse.name", out string? spName) && !string.IsNullOrEmpty(spName))
                            {
                                pendingName = spName;
                            }
                        }
                        else
                        {
                            // GNU L/K: 본문은 NUL 로 끝나는 이름이다.
                            int len = 0;
                            // The name runs to the first NUL or to the end of the payload.
                            while (len < buffer.Length && buffer[len] != 0)
                            {
                                len++;
                            }

                            // Decoded as UTF-8 here, and the entry is then marked NameIsUtf8, so
                            // ApplyCodePage leaves it alone.
                            string path = Encoding.UTF8.GetString(buffer, 0, len);
                            if (header.Type == TarEntryType.LongLink)
                            {
                                pendingLink = path;
                            }
                            else
                            {
                                pendingName = path;
                            }
                        }
                    }
                }

                // Skips the payload's remainder up to the block boundary; with 512-byte blocks a
                // 600-byte payload rounds to 1024, so after reading 600 the skip is 424.
                if (!Skip(stream, seekable, TarFormat.RoundUpToBlock(header.Size) - payloadTake, ref pos))
                {
                    break;
                }

                continue;
            }

            // The sparse map blocks are read and discarded, so DataOffset lands after them.
            if (header.SparseExtended)
            {
                // GNU 희소 파일의 확장 머리 블록들을 건너뛴다 — 504 번째 바이트가 0 이 아니면 한 블록 더 온다.
                bool more = true;
                bool truncated = false;
                while (more)
                {
                    int extGot = ReadFully(stream, block, block.Length);
                    pos += extGot;
                    if (extGot < block.Length)
                    {
                        truncated = true;
                        break;
                    }

                    more = block[504] != 0;
                }

                // A cut-off extension stops the walk without producing the entry.
                if (truncated)
                {
                    break;
                }
            }

            // Backslashes become '/'; the raw bytes are joined separately so ApplyCodePage can
            // re-decode the same name.
            string name = header.FullName.Replace('\\', '/');
            byte[] nameBytes = JoinNameBytes(header);
            bool pendingUnicode = false;
            if (pendingName != null)
            {
                // Emptying nameBytes keeps ApplyCodePage from replacing the name taken from the
                // extended record.
                name = pendingName;
                pendingName = null;
                nameBytes = Array.Empty<byte>();
                pendingUnicode = true;
            }

            TarEntryType type = header.Type;
            // Only a RegularNul header becomes GnuSparse, and the flag is cleared for every
            // ordinary header whether or not it was used.
            if (pendingSparse && type == TarEntryType.RegularNul)
            {
                type = TarEntryType.GnuSparse;
            }

            pendingSparse = false;
            string linkName = string.Empty;
            byte[] linkBytes = Array.Empty<byte>();
            // Link names are kept only for hard and symbolic links, but pendingLink is still
            // cleared below for every header.
            if (type == TarEntryType.HardLink || type == TarEntryType.SymLink)
            {
                linkName = header.LinkName;
                linkBytes = header.LinkNameBytes;
                if (pendingLink != null)
                {
                    linkName = pendingLink;
                    linkBytes = Array.Empty<byte>();
                }
            }

            pendingLink = null;

            bool isDirectory = type == TarEntryType.Directory || (type == TarEntryType.RegularNul && name.EndsWith("/", StringComparison.Ordinal));
            // A PAX size overrides the header size; Create writes 0 in the header for files over
            // MaxOctalSize, and this restores the real length.
            long realSize = pendingSize ?? header.Size;
            pendingSize = null;
            // Tests the header's type, so a promoted sparse entry keeps its size, while
            // directories and hard links skip nothing.
            if (header.Type == TarEntryType.Directory || header.Type == TarEntryType.HardLink)
            {
                // 디렉터리와 하드 링크는 본문이 없다.
                realSize = 0;
            }

            // Other types report Size 0 to the callback, but realSize still decides how many bytes
            // are skipped after it.
            long bodySize = (type == TarEntryType.RegularNul && !isDirectory) || type == TarEntryType.GnuSparse ? realSize : 0;
            var entry = new TarEntry
            {
                Name = name,
                NameBytes = nameBytes,
                NameIsUtf8 = pendingUnicode,
                Size = bodySize,
                ModifiedUnix = header.ModifiedUnix,
                ModifiedExactUtc = pendingMtime,
                Mode = header.Mode,
                IsDirectory = isDirectory,
                ChecksumValid = header.ChecksumValid,
                DataOffset = pos,
                Type = type,
                LinkName = linkName,
                LinkNameBytes = linkBytes,
            };
            pendingMtime = null;
            // The body view stops reads at bodySize and counts what the callback consumed.
            var body = new EntryBody(stream, bodySize);
            visit(entry, body);

            // 핸들러가 읽은 만큼 위치를 옮기고 나머지는 건너뛴다.
            pos += body.Consumed;
            // With 512-byte blocks, realSize 1000 and 300 consumed gives 1024 - 300 = 724 bytes
            // skipped; a failed skip means the data runs past the end of the stream.
            if (!Skip(stream, seekable, TarFormat.RoundUpToBlock(realSize) - body.Consumed, ref pos))
            {
                break;
            }
        }

        return end;
    }

    /// <summary>
    /// 확장 머리 본문(최대 1 MB)을 읽는다. 버퍼는 필요할 때 두 배씩 키운다.
    /// 다 읽기 전에 스트림이 끝나면 null.
    /// </summary>
    private static byte[]? ReadGrowing(Stream stream, int count, out int got)
    {
        // Starts at no more than 64 KiB and doubles up to count, so a count of 200000 grows
        // through 65536, 131072 and 200000.
        var buffer = new byte[Math.Min(count, 65536)];
        got = 0;
        while (got < count)
        {
            if (got == buffer.Length)
            {
                Array.Resize(ref buffer, (int)Math.Min((long)count, (long)buffer.Length * 2));
            }

            // got is an out value, so the caller still learns how much was consumed when this
            // returns null.
            int n = stream.Read(buffer, got, buffer.Length - got);
            if (n <= 0)
            {
                return null;
            }

            got += n;
        }

        return buffer;
    }

    private static int ReadFully(Stream stream, byte[] buffer, int count)
    {
        // Stream.Read may return fewer bytes than asked; this loops and returns less than count
        // only when the stream ends.
        int done = 0;
        while (done < count)
        {
            int n = stream.Read(buffer, done, count - done);
            if (n <= 0)
            {
                break;
            }

            done += n;
        }

        return done;
    }

    /// <summary>
    /// n 바이트를 건너뛴다. 찾아갈 수 있는 스트림이면 위치를 옮기고, 아니면 읽어서 버린다.
    /// 스트림이 그보다 먼저 끝나면 false.
    /// </summary>
    private static bool Skip(Stream stream, bool seekable, long n, ref long pos)
    {
        // A zero or negative count is a no-op that reports success.
        if (n <= 0)
        {
            return true;
        }

        if (seekable)
        {
            long length = stream.Length;
            // Compares against the remaining length, moves to the end and reports failure when the
            // jump would pass it, so the walk stops instead of seeking beyond the data.
            if (n > length - pos)
            {
                pos = length;
                stream.Position = length;
                return false;
            }

            pos += n;
            stream.Position = pos;
            return true;
        }

        // A non-seekable stream is read and discarded in chunks of at most 64 KiB, and pos
        // advances only by bytes actually passed.
        byte[] buffer = new byte[(int)Math.Min(n, 65536)];
        long remaining = n;
        while (remaining > 0)
        {
            int got = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (got <= 0)
            {
                return false;
            }

            remaining -= got;
            pos += got;
        }

        return true;
    }

    /// <summary>
    /// Joins the prefix, '/' and the name in the same way FullName does, so the raw bytes and the
    /// string describe the same path.
    /// </summary>
    private static byte[] JoinNameBytes(TarHeader h)
    {
        if (h.PrefixBytes.Length == 0)
        {
            return h.NameBytes;
        }

        byte[] merged = new byte[h.PrefixBytes.Length + 1 + h.NameBytes.Length];
        Array.Copy(h.PrefixBytes, 0, merged, 0, h.PrefixBytes.Length);
        merged[h.PrefixBytes.Length] = (byte)'/';
        Array.Copy(h.NameBytes, 0, merged, h.PrefixBytes.Length + 1, h.NameBytes.Length);
        return merged;
    }

    /// <summary>
    /// 이름(·연결 이름)을 코드 페이지로 해석한다. UTF-8 태그가 붙은 이름과 pax 의 이름은 그대로 둔다.
    /// </summary>
    private static CodePageDecision? ApplyCodePage(List<TarEntry> entries, int forcedCodePage)
    {
        // Only names taken from a header's own bytes are hints; names from extended records have
        // empty bytes or the UTF-8 flag.
        var hints = new List<byte[]>();
        for (int ei = 0; ei < entries.Count; ei++)
        {
            if (!entries[ei].NameIsUtf8 && entries[ei].NameBytes.Length != 0)
            {
                hints.Add(entries[ei].NameBytes);
            }
        }

        if (hints.Count == 0)
        {
            // No hints means nothing to re-decode and no decision to report.
            return null;
        }

        CodePageDecision d = CodePageDetector.Detect(hints, false, forcedCodePage);
        // 65001 is the UTF-8 code page, so the names already decoded during header parsing are
        // kept.
        if (d.CodePage == 65001)
        {
            return d;
        }

        for (int ei = 0; ei < entries.Count; ei++)
        {
            TarEntry entry = entries[ei];
            if (!entry.NameIsUtf8 && entry.NameBytes.Length != 0)
            {
                entry.Name = CodePageDetector.Decode(entry.NameBytes, d.CodePage).Replace('\\', '/');
                // The directory test is repeated on the newly decoded name and can only add the
                // flag.
                entry.IsDirectory = entry.IsDirectory || (entry.Type == TarEntryType.RegularNul && entry.Name.EndsWith("/", StringComparison.Ordinal));
            }
        }

        for (int ei = 0; ei < entries.Count; ei++)
        {
            TarEntry entry = entries[ei];
            // Link names taken from extended records had their bytes emptied, so they keep their
            // record text.
            if (entry.LinkNameBytes.Length != 0)
            {
                entry.LinkName = CodePageDetector.Decode(entry.LinkNameBytes, d.CodePage);
            }
        }

        return d;
    }

    /// <summary>
    /// 항목 본문을 메모리로 읽는다. 디렉터리와 빈 항목은 빈 배열.
    /// 본문이 스트림 밖으로 나가면 예외다.
    /// </summary>
    public static byte[] ReadEntryBytes(Stream stream, TarEntry entry)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(entry);
        // Directories and empty entries need no stream access.
        if (entry.IsDirectory)
        {
            return Array.Empty<byte>();
        }

        if (entry.Size == 0)
        {
            return Array.Empty<byte>();
        }

        // The bounds check applies only to a seekable stream; a negative Size or DataOffset is
        // treated as running past the end.
        if (entry.Size < 0 || entry.DataOffset < 0 || (stream.CanSeek && entry.Size > stream.Length - entry.DataOffset))
        {
            throw new EndOfStreamException("Unexpected end of file.");
        }

        // The whole body goes into a single array, so anything over int.MaxValue bytes is refused.
        if (entry.Size > int.MaxValue)
        {
            throw new InvalidDataException("Entry too large for this version.");
        }

        stream.Position = entry.DataOffset;
        int total = (int)entry.Size;
        byte[] buffer = new byte[total];
        int done = 0;
        // Loops because Read may return short counts, and throws if the stream ends before total
        // bytes arrive.
        while (done < total)
        {
            int n = stream.Read(buffer, done, total - done);
            if (n <= 0)
            {
                throw new EndOfStreamException("Unexpected end of file.");
            }

            done += n;
        }

        return buffer;
    }

    /// <summary>항목 본문이 스트림 안에 다 들어 있는지 확인한다. 아니면 예외다.</summary>
    public static void RequireInside(Stream stream, TarEntry entry)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(entry);
        // Directories and empty entries occupy no bytes, so they always pass.
        if (entry.IsDirectory || entry.Size == 0)
        {
            return;
        }

        // Uses stream.Length, so the stream has to report its length.
        if (entry.Size < 0 || entry.DataOffset < 0 || entry.Size > stream.Length - entry.DataOffset)
        {
            throw new EndOfStreamException("Unexpected end of file.");
        }
    }

    /// <summary>항목들을 tar 로 쓴다. 쓰지 못한 항목은 이름과 사유를 목록에 넣고, 쓴 항목 수를 돌려준다.</summary>
    public static int Create(Stream output, IReadOnlyList<TarSourceItem> items, List<string> failedNames, List<string> failedReasons)
    {
        // Passes no progress callback and no cancellation check.
        return Create(output, items, failedNames, failedReasons, null);
    }

    public static int Create(Stream output, IReadOnlyList<TarSourceItem> items, List<string> failedNames, List<string> failedReasons, Action<long>? onBytes)
    {
        return Create(output, items, failedNames, failedReasons, onBytes, null);
    }

    /// <summary>
    /// 항목들을 tar 로 쓴다. onBytes 로 쓴 본문 바이트 수를 알리고,
    /// cancelled 가 참이면 OperationCanceledException 을 던진다.
    /// </summary>
    public static int Create(Stream output, IReadOnlyList<TarSourceItem> items, List<string> failedNames, List<string> failedReasons, Action<long>? onBytes, Func<bool>? cancelled)
    {
        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }

        if (items == null)
        {
            throw new ArgumentNullException(nameof(items));
        }

        // Null lists are replaced with local ones, so failures are then dropped without error.
        failedNames ??= new List<string>();
        failedReasons ??= new List<string>();
        var written = 0;
        for (int i = 0; i < items.Count; i++)
        {
            // Cancellation is checked before each item and again before each copy chunk, and the
            // exception is not caught below.
            if (cancelled != null && cancelled())
            {
                throw new OperationCanceledException();
            }

            TarSourceItem item = items[i];

            try
            {
                // A name refused by PathGuard writes nothing and is recorded with the guard's
                // reason.
                PathGuardResult guard = PathGuard.Check(item.EntryName);
                if (!guard.Allowed)
                {
                    failedNames.Add(item.EntryName);
                    failedReasons.Add(guard.Reason!);
                    continue;
                }

                // The header uses the guard's safe path, but failures are recorded under the raw
                // EntryName.
                string entryName = guard.SafeRelativePath!;
                // The trailing '/' matches how the reader recognizes directories.
                if (item.IsDirectory && !entryName.EndsWith("/", StringComparison.Ordinal))
                {
                    entryName += "/";
                }

                byte[] data;
                FileStream? file = null;
                long size;
                if (item.IsDirectory)
                {
                    data = Array.Empty<byte>();
                    size = 0;
                }
                else
                {
                    // An in-memory buffer takes priority over SourcePath.
                    if (item.Data != null)
                    {
                        data = item.Data;
                        size = data.Length;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(item.SourcePath))
                        {
                            throw new InvalidOperationException("읽을 내용이 없습니다");
                        }

                        data = Array.Empty<byte>();
                        // The size is read once when the file is opened and goes into the header,
                        // so later changes to the file are handled by the padding below.
                        file = new FileStream(item.SourcePath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan);
                        size = file.Length;
                    }
                }

                using (file)
                {
                    // 옛 크기 칸에 들어가지 않는 크기는 PAX size 로 적는다.
                    bool needsSizeRecord = size > MaxOctalSize;

                    if (PaxHeader.NeedsPax(entryName) || needsSizeRecord)
                    {
                        // The path record comes first, and the size record is appended after it
                        // when both are needed.
                        byte[] ext = PaxHeader.NeedsPax(entryName) ? PaxHeader.BuildPathRecord(entryName) : Array.Empty<byte>();
                        if (needsSizeRecord)
                        {
                            byte[] szRec = PaxHeader.BuildRecord("size", size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            var both = new byte[ext.Length + szRec.Length];
                            Array.Copy(ext, both, ext.Length);
                            Array.Copy(szRec, 0, both, ext.Length, szRec.Length);
                            ext = both;
                        }

                        // The PAX header block, its records and zero padding to the block boundary
                        // all precede the real header.
                        byte[] hdr = TarFormat.BuildHeader(PaxHeader.MakePaxEntryName(entryName), (long)ext.Length, item.ModifiedUnix, item.Mode, TarEntryType.PaxHeader);
                        output.Write(hdr, 0, hdr.Length);
                        output.Write(ext, 0, ext.Length);
                        long pad = TarFormat.RoundUpToBlock(ext.Length) - ext.Length;
                        if (pad > 0)
                        {
                            var z = new byte[(int)pad];
                            output.Write(z, 0, z.Length);
                        }
                    }

                    // Writes 0 in the size field when the PAX record carries it; WalkAll's
                    // pendingSize restores the real length.
                    byte[] head = TarFormat.BuildHeader(entryName, needsSizeRecord ? 0 : size, item.ModifiedUnix, item.Mode, item.IsDirectory ? TarEntryType.Directory : TarEntryType.RegularNul);
                    output.Write(head, 0, head.Length);
                    string? writeAside = null;
                    if (file == null)
                    {
                        // In-memory data goes out in one write and is reported to onBytes once.
                        output.Write(data, 0, data.Length);
                        if (onBytes != null)
                        {
                            onBytes.Invoke(data.Length);
                        }
                    }
                    else
                    {
                        byte[] copyBuffer = new byte[1024 * 1024];
                        string? readFailure = null;
                        long left = size;
                        while (left > 0)
                        {
                            if (cancelled != null && cancelled())
                            {
                                throw new OperationCanceledException();
                            }

                            int n;
                            try
                            {
                                n = file.Read(copyBuffer, 0, (int)Math.Min(copyBuffer.Length, left));
                            }
                            catch (IOException readError)
                            {
                                // An IOException while reading becomes the failure reason and is
                                // handled like a file that shrank.
                                n = -1;
                                readFailure = readError.Message;
                            }

                            if (n <= 0)
                            {
                                // 담는 도중 파일이 줄었거나 읽지 못했다 — 머리에 적은 크기를 맞추도록 남은 자리를 0 으로 채우고 실패로 적는다.
                                byte[] pad = new byte[copyBuffer.Length];
                                // Zero padding fills the size already written in the header, so
                                // later entries stay aligned; onBytes is not told about these
                                // bytes.
                                long missing = left;
                                while (left > 0)
                                {
                                    int send = (int)Math.Min(copyBuffer.Length, left);
                                    output.Write(pad, 0, send);
                                    left -= send;
                                }

                                writeAside = readFailure ?? "담는 도중 파일이 줄었습니다 (" + missing.ToString(System.Globalization.CultureInfo.InvariantCulture) + "바이트 모자람)";
                                break;
                            }

                            output.Write(copyBuffer, 0, n);
                            left -= n;
                            if (onBytes != null)
                            {
                                onBytes.Invoke(n);
                            }
                        }
                    }

                    // Pads the body to the block boundary, using the header size rather than the
                    // bytes actually copied.
                    long padding = TarFormat.RoundUpToBlock(size) - size;
                    if (padding > 0)
                    {
                        var zeros = new byte[(int)padding];
                        output.Write(zeros, 0, zeros.Length);
                    }

                    // The entry remains in the archive but is reported as failed and left out of
                    // the written count.
                    if (writeAside != null)
                    {
                        failedNames.Add(item.EntryName);
                        failedReasons.Add(writeAside);
                        continue;
                    }

                    written++;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it is not recorded as an item failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as one from opening the source file, is recorded and
                // the loop moves on to the next item.
                failedNames.Add(item.EntryName);
                failedReasons.Add(ex.Message);
            }
        }

        // Zero bytes end the archive, which the reader's IsEndBlock check meets first.
        var endZero = new byte[1024];
        output.Write(endZero, 0, endZero.Length);
        output.Flush();
        return written;
    }

    /// <summary>
    /// A read-only, forward-only view of one entry body for the visit callback; reads go straight
    /// to the inner stream, so its position advances, and Consumed tells WalkAll how much remains
    /// to be skipped.
    /// </summary>
    private sealed class EntryBody : Stream
    {
        private readonly Stream _inner;

        /// <summary>
        /// Body bytes still readable; it starts at the entry's bodySize.
        /// </summary>
        private long _left;

        public EntryBody(Stream inner, long size)
        {
            _inner = inner;
            _left = size;
        }

        /// <summary>핸들러가 본문에서 읽은 바이트 수.</summary>
        public long Consumed { get; private set; }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reports end of stream once the body is used up, even though the inner stream
            // continues.
            if (_left <= 0 || count <= 0)
            {
                return 0;
            }

            // Caps each read at the remaining body, and counts only bytes actually returned toward
            // Consumed.
            int read = _inner.Read(buffer, offset, (int)Math.Min(count, _left));
            if (read > 0)
            {
                _left -= read;
                Consumed += read;
            }

            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

/// <summary>
/// One item to write with Create; either Data or SourcePath supplies the body of a non-directory.
/// </summary>
public sealed class TarSourceItem
{
    /// <summary>결정된 압축파일 안의 경로.</summary>
    public string EntryName { get; set; } = string.Empty;

    /// <summary>한 메모리 버퍼 — 있으면 소스 경로보다 우선.</summary>
    public byte[]? Data { get; set; }

    /// <summary>있는 파일의 전체 경로(스트림 복사).</summary>
    public string? SourcePath { get; set; }

    public bool IsDirectory { get; set; }

    public long ModifiedUnix { get; set; }

    /// <summary>
    /// 420 decimal is 0644 octal, which gives read and write to the owner and read to everyone
    /// else.
    /// </summary>
    public int Mode { get; set; } = 420;
}

/// <summary>tar 머리 한 블록을 읽은 값.</summary>
public sealed class TarHeader
{
    public string Name { get; set; } = string.Empty;

    public string Prefix { get; set; } = string.Empty;

    public byte[] NameBytes { get; set; } = Array.Empty<byte>();

    public byte[] PrefixBytes { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// The body length from the header's size field; it is meaningful only when SizeValid is true.
    /// </summary>
    public long Size { get; set; }

    /// <summary>GNU 희소 파일의 확장 머리 블록이 뒤따르는지.</summary>
    public bool SparseExtended { get; set; }

    /// <summary>
    /// WalkAll throws when this is false, because the next header cannot be located without it.
    /// </summary>
    public bool SizeValid { get; set; } = true;

    public string LinkName { get; set; } = string.Empty;

    public byte[] LinkNameBytes { get; set; } = Array.Empty<byte>();

    public long ModifiedUnix { get; set; }

    public int Mode { get; set; }

    public TarEntryType Type { get; set; }

    public bool ChecksumValid { get; set; }

    /// <summary>접두어와 이름을 이은 전체 이름.</summary>
    public string FullName
    {
        get
        {
            // Without a prefix the name stands alone; otherwise the prefix and name are joined
            // with '/', matching JoinNameBytes.
            if (string.IsNullOrEmpty(Prefix))
            {
                return Name;
            }

            return Prefix + "/" + Name;
        }
    }
}
