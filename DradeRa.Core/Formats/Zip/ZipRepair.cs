/*
 * Rebuilds a readable zip from a damaged one by scanning the raw bytes for local entry headers
 * rather than trusting the archive's own index. Each header found is decoded, its body is cut out,
 * inflated if needed and checked against its CRC, and the result is recorded as a kept or lost
 * RepairItem in one RepairResult. If a central directory can still be parsed, AccountForListed
 * then matches its entries to the scanned headers to count how many listed entries were recovered.
 * Kept entries are written to a working file named outPath plus ".part", which replaces outPath
 * only after the archive has been written and closed.
 */
using System.IO.Compression;
using System.Text;
using DradeRa.Core.Io;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// Tries to pull back whatever can be read out of a damaged zip.
/// <para>머리가 깨져도 가운데 목차가 살아 있으면 그것으로 항목을 셈한다
/// (APPNOTE.md, §4.4 Overview and Other Remarks).</para>
/// </summary>
public static class ZipRepair
{
    /// <summary>다루는 한도 (2GB).</summary>
    internal const long MaxBytes = int.MaxValue;

    /// <summary>한도를 넘을 때 보여 줄 말.</summary>
    internal const string TooBigText = "이 판에서 다루기엔 파일이 너무 큽니다 (2GB 를 넘습니다)";

    /// <summary>낼 자리가 원본과 같으면 못 쓴다. 원본을 새로 쓰면서 읽으면 남는 게 없다.</summary>
    public const string SameFileText =
        "낼 자리가 원본과 같은 파일입니다. 다른 이름을 주세요 (원본은 그대로 있습니다)";

    /// <summary>
    /// 낼 자리에 `.part` 를 붙인 작업 파일이 원본과 같은 곳을 가리키는 경우.
    /// 새 압축파일은 `낸 자리 + ".part"` 로 먼저 쓰기 때문에 원본을 덮게 된다.
    /// </summary>
    internal const string PartIsSourceText =
        "낼 자리 이름에 .part 를 붙인 작업 파일이 원본과 같은 파일입니다. "
        + "다른 이름을 주세요 (원본은 그대로 있습니다)";

    /// <summary>목차에는 있으나 그 자리의 머리를 읽지 못한 항목에 붙는 말.</summary>
    internal const string HeaderBrokenText = "항목 머리가 깨져 있습니다";

    /// <summary>
    /// Four-byte markers that Matches and Find compare byte by byte; the scan and the body-end
    /// search both rely on them.
    /// </summary>
    private static readonly byte[] LocalHeader = { 0x50, 0x4B, 0x03, 0x04 };
    private static readonly byte[] CentralHeader = { 0x50, 0x4B, 0x01, 0x02 };
    private static readonly byte[] DataDescriptor = { 0x50, 0x4B, 0x07, 0x08 };

    /// <summary>
    /// Registering the code-page provider lets Decode949 obtain code page 949; a failure is
    /// swallowed and Decode949 then falls back to UTF-8.
    /// </summary>
    static ZipRepair()
    {
        // CP949 — ZipHandler 와 같은 등록.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
        catch { }
    }

    /// <summary>
    /// 낼 자리가 원본과 같은 곳을 가리키는지.
    /// 두 경로 문자열을 먼저 견주고, 같지 않으면 `FileIdentity.Same` 에 묻는다.
    /// </summary>
    public static bool OutputIsSource(string sourcePath, string outPath)
    {
        // An empty path on either side is treated as not the same file, so Recover goes on to fail
        // later at the read or write instead.
        if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(outPath)) return false;
        try
        {
            // Full paths are compared case-insensitively, so "a.zip" and ".\A.ZIP" in the same
            // folder count as the same file.
            if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(outPath),
                    StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException
                                   || ex is IOException || ex is System.Security.SecurityException)
        {
            // When a path cannot be normalised, only the raw strings are compared before the
            // identity check below.
            if (string.Equals(sourcePath, outPath, StringComparison.OrdinalIgnoreCase)) return true;
        }
        // Reached when the strings differ, so that two different path spellings can still be
        // detected as the same file.
        return FileIdentity.Same(sourcePath, outPath);
    }

    public static RepairResult Recover(string brokenPath, string outPath) =>
        Recover(brokenPath, outPath, MaxBytes);

    /// <summary>
    /// The limit parameter caps both the size of the input file and the total size of all kept
    /// content.
    /// </summary>
    internal static RepairResult Recover(string brokenPath, string outPath, long maxBytes)
    {
        var r = new RepairResult();

        if (OutputIsSource(brokenPath, outPath))
        {
            r.Error = SameFileText;
            return r;
        }
        // This check is needed because the new archive is first written to outPath + ".part", and
        // that name could point at the damaged source.
        if (OutputIsSource(brokenPath, outPath + ".part"))
        {
            r.Error = PartIsSourceText;
            return r;
        }

        byte[] data;
        try
        {
            // The input is read whole into memory, so the size is checked first against the limit.
            if (new FileInfo(brokenPath).Length > maxBytes)
            {
                r.Error = "읽지 못했습니다: " + TooBigText;
                return r;
            }
            data = System.IO.File.ReadAllBytes(brokenPath);
        }
        catch (Exception ex)
        {
            r.Error = "읽지 못했습니다: " + Why(ex, reading: true);
            return r;
        }

        // keep holds content in write order, and seen maps each name to its index in keep so that
        // a repeated name replaces the earlier one.
        var keep = new List<Salvaged>();
        // found links each scanned header offset to its RepairItem for the later central-directory
        // pass.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var found = new List<Found>();
        // magics counts every signature hit, including ones later lost, to tell "no zip headers at
        // all" apart from "nothing recoverable".
        int magics = 0;
        int cursor = 0;
        // 풀어 놓은 내용이 다루는 한도를 넘지 않도록 남은 자리를 센다.
        long room = maxBytes;

        // Every path through the loop moves cursor forward, to at + 4, to bodyAt or to bodyEnd, so
        // the scan ends. Fewer than 30 bytes left cannot hold a fixed local header.
        while (cursor >= 0 && cursor + 30 <= data.Length)
        {
            int at = Find(data, LocalHeader, cursor);
            if (at < 0 || at + 30 > data.Length) break;
            magics++;

            // Fields are read at their fixed offsets in the 30-byte local header, little-endian as
            // BitConverter reads them on the usual platforms.
            ushort flags = BitConverter.ToUInt16(data, at + 6);
            ushort method = BitConverter.ToUInt16(data, at + 8);
            ushort dosTime = BitConverter.ToUInt16(data, at + 10);
            ushort dosDate = BitConverter.ToUInt16(data, at + 12);
            uint crc = BitConverter.ToUInt32(data, at + 14);
            uint compressedSize = BitConverter.ToUInt32(data, at + 18);
            ushort nameLen = BitConverter.ToUInt16(data, at + 26);
            ushort extraLen = BitConverter.ToUInt16(data, at + 28);

            int nameAt = at + 30;
            // An empty or overrunning name means this hit is probably not a real header. Skipping
            // only the 4 signature bytes lets a header nested inside it still be found.
            if (nameLen == 0 || nameAt + nameLen > data.Length)
            {
                cursor = at + 4;
                continue;
            }

            bool utf8 = (flags & ZipModels.FlagUtf8) != 0;
            string name = utf8
                ? Encoding.UTF8.GetString(data, nameAt, nameLen)
                : Decode949(data, nameAt, nameLen);

            // The extra field is skipped unread; only its length matters here.
            int bodyAt = nameAt + nameLen + extraLen;
            if (bodyAt > data.Length)
            {
                found.Add(new Found(at, Lose(r, name, "잘려 있습니다")));
                cursor = at + 4;
                continue;
            }

            // 크기가 머리에 적혀 있으면 그대로 자르고, 데이터 서술자를 쓰거나 크기가
            // 0 이면 다음 표지까지를 몸으로 본다. 서술자가 있으면 그 CRC 를 쓴다.
            int bodyEnd;
            // Example: a header with no sizes-follow flag and compressedSize 500 at bodyAt 80
            // gives bodyEnd 580. A size of 0 (for example, an empty stored file) falls to the
            // marker search, which then finds the next header right at bodyAt.
            if ((flags & ZipArchiveWriter.FlagSizesFollow) == 0 && compressedSize > 0)
            {
                bodyEnd = bodyAt + (int)compressedSize;
            }
            else
            {
                int marker = FindAnyMarker(data, bodyAt);
                bodyEnd = marker < 0 ? data.Length : marker;
                // A data descriptor holds its CRC 4 bytes after its signature; the 16-byte bound
                // makes sure the descriptor fits before reading it.
                if (marker >= 0 && Matches(data, marker, DataDescriptor) && marker + 16 <= data.Length)
                    crc = BitConverter.ToUInt32(data, marker + 4);
            }
            // The second test also rejects a sum that turned negative when a size above
            // int.MaxValue was cast to int.
            if (bodyEnd > data.Length || bodyEnd < bodyAt)
            {
                found.Add(new Found(at, Lose(r, name, "잘려 있습니다")));
                cursor = bodyAt;
                continue;
            }

            // A name ending in "/" is kept as an empty folder before the encryption and method
            // checks, so those checks never drop folders.
            if (name.EndsWith("/", StringComparison.Ordinal))
            {
                found.Add(new Found(at, Remember(keep, seen, r, new Salvaged
                {
                    Name = name, Content = Array.Empty<byte>(),
                    When = FromDos(dosDate, dosTime), IsFolder = true,
                })));
                cursor = bodyEnd;
                continue;
            }

            // An encrypted body is skipped whole; cursor still moves past it so that its bytes are
            // not scanned as headers.
            if ((flags & ZipModels.FlagEncrypted) != 0)
            {
                found.Add(new Found(at,
                    Lose(r, name, "잠긴 항목은 살리지 못합니다")));
                cursor = bodyEnd;
                continue;
            }

            if (method != ZipDeflate.MethodStore && method != ZipDeflate.MethodDeflate)
            {
                found.Add(new Found(at,
                    Lose(r, name, "모르는 압축 방법입니다: " + method.ToString(System.Globalization.CultureInfo.InvariantCulture))));
                cursor = bodyEnd;
                continue;
            }

            var compressed = new byte[bodyEnd - bodyAt];
            Array.Copy(data, bodyAt, compressed, 0, compressed.Length);

            byte[] content;
            if (method == ZipDeflate.MethodStore)
            {
                content = compressed;
            }
            else
            {
                try
                {
                    // The remaining room is passed on, so one entry that inflates to a huge size
                    // cannot push the total kept content past the limit.
                    content = Inflate(compressed, room);
                }
                catch
                {
                    found.Add(new Found(at, Lose(r, name, "풀다가 망가졌습니다")));
                    cursor = bodyEnd;
                    continue;
                }
                // A null result means Inflate stopped at the limit, not that the data was corrupt.
                if (content is null)
                {
                    found.Add(new Found(at, Lose(r, name, TooBigText)));
                    cursor = bodyEnd;
                    continue;
                }
            }

            // A CRC of 0 skips the check, because a header that defers its sizes may carry 0 there
            // when no descriptor was found.
            if (crc != 0 && Crc32(content) != crc)
            {
                found.Add(new Found(at, Lose(r, name, "CRC 가 맞지 않습니다")));
                cursor = bodyEnd;
                continue;
            }

            // Remember may replace an earlier entry with the same name and demote that entry's
            // RepairItem.
            found.Add(new Found(at, Remember(keep, seen, r, new Salvaged
            {
                Name = name, Content = content,
                When = FromDos(dosDate, dosTime), IsFolder = false,
            })));
            // Example: with a limit of 100 and a first kept file of 60 bytes, the next inflation
            // may produce at most 40 bytes.
            room -= content.Length;
            cursor = bodyEnd;
        }

        // 목차가 살아 있으면 그것도 읽어, 목차에 적힌 항목이 어떻게 되었는지 셈한다.
        AccountForListed(data, found, r);

        // These checks run after the accounting pass, so even a failed result carries the
        // per-entry items and listed counts.
        if (magics == 0)
        {
            r.Error = "ZIP 머리를 하나도 찾지 못했습니다";
            return r;
        }
        if (keep.Count == 0)
        {
            r.Error = "살릴 수 있는 항목이 없습니다";
            return r;
        }

        // Any stale working file is removed first, and the ZipArchive is disposed, which completes
        // the archive, before the file is moved into place.
        var tmp = outPath + ".part";
        try
        {
            if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp);
            // 작업 파일에 다 쓰고 끝난 다음에 낼 자리에 놓는다.
            using (var outStream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var output = new ZipArchive(outStream, ZipArchiveMode.Create, false))
            {
                // Entries are written in keep order, that is, in the order each name was first
                // seen.
                foreach (var s in keep)
                {
                    if (s.IsFolder)
                    {
                        output.CreateEntry(s.Name);
                        continue;
                    }
                    var e = output.CreateEntry(s.Name, CompressionLevel.Optimal);
                    // ZIP 이 담을 수 없는 시각이면 넘어간다.
                    try { e.LastWriteTime = s.When; } catch { }
                    using var es = e.Open();
                    es.Write(s.Content, 0, s.Content.Length);
                }
            }
            // outPath is deleted and then the working file is moved in, so an existing output is
            // replaced only after a complete archive exists.
            if (System.IO.File.Exists(outPath)) System.IO.File.Delete(outPath);
            System.IO.File.Move(tmp, outPath);
        }
        catch (Exception ex)
        {
            // Cleanup errors are ignored so that the original write error is the one reported.
            try
            {
                if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp);
            }
            catch { }
            r.Error = "새 압축파일을 쓰지 못했습니다: "
                + Why(ex, reading: false);
            return r;
        }

        return r;
    }

    /// <summary>오류를 사용자가 읽는 말로 번역한다.</summary>
    internal static string Why(Exception ex, bool reading)
    {
        // These types derive from IOException, so they must be tested before the IOException
        // branch below.
        if (ex is FileNotFoundException) return "파일을 찾을 수 없습니다";
        if (ex is DirectoryNotFoundException) return "가는 길에 없는 폴더가 있습니다";
        if (ex is PathTooLongException) return "경로가 너무 깁니다";
        if (ex is UnauthorizedAccessException)
            return reading ? "읽을 권한이 없습니다"
                           : "그 자리에 쓸 수 없습니다 (읽기 전용이거나 권한이 없습니다)";
        if (ex is OutOfMemoryException)
            return "메모리가 모자랍니다. 다른 프로그램을 닫고 다시 해 보세요";
        if (ex is IOException)
        {
            // Only the low 16 bits of HResult are compared; the values are mapped to the messages
            // shown.
            int hr = ex.HResult & 0xFFFF;
            if (hr == 32 || hr == 33) return "다른 프로그램이 그 파일을 쓰고 있습니다";
            if (hr == 112 || hr == 39) return "디스크에 자리가 모자랍니다";
            if (ex.Message.StartsWith("The file is too long", StringComparison.Ordinal))
                return TooBigText;
        }
        return "알 수 없는 문제로 끝내지 못했습니다";
    }

    // ─────────────────────────────────────────────────────── 목차 계산

    /// <summary>
    /// 목차에 적힌 항목이 머리 찾기가 건진 것과 어떻게 닿는지 셈한다. 먼저 머리
    /// 주소로 짝을 짓고, 남은 것은 이름으로 짓는다. 짝이 없는 항목은 잃은 것으로 적는다.
    /// </summary>
    private static void AccountForListed(byte[] data, List<Found> found, RepairResult result)
    {
        // shift is the amount by which recorded header offsets must move when the directory was
        // found at a different place than recorded.
        long shift;
        var listed = ReadListed(data, out shift);
        if (listed is null || listed.Count == 0) return;

        var byAt = new Dictionary<long, Found>();
        // Found is a class, so setting Claimed through byAt also marks the same object in found
        // for the name pass.
        foreach (var f in found) byAt[f.Offset] = f;

        var claim = new Found[listed.Count];
        var names = new string[listed.Count];
        int totalNamed = 0;
        for (int i = 0; i < listed.Count; i++)
        {
            var e = listed[i];
            names[i] = e.NameIsUtf8
                ? Encoding.UTF8.GetString(e.NameBytes)
                : Decode949(e.NameBytes, 0, e.NameBytes.Length);
            // Entries with empty names are not counted and are never matched or reported as lost.
            if (e.NameBytes.Length == 0) continue;
            totalNamed++;

            // The first pass matches by offset only; an offset can be claimed only once, even if
            // two listed entries give the same one.
            long want = (long)e.LocalHeaderOffset + shift;
            if (byAt.TryGetValue(want, out var hit) && !hit.Claimed)
            {
                hit.Claimed = true;
                claim[i] = hit;
            }
        }

        int saved = 0;
        for (int i = 0; i < listed.Count; i++)
        {
            if (listed[i].NameBytes.Length == 0) continue;
            // Offset misses are then matched by name, taking the first unclaimed scanned entry
            // with exactly that name.
            if (claim[i] == null)
            {
                foreach (var f in found)
                {
                    if (!f.Claimed && string.Equals(f.Item.Name, names[i], StringComparison.Ordinal))
                    {
                        f.Claimed = true;
                        claim[i] = f;
                        break;
                    }
                }
            }

            var hit = claim[i];
            if (hit == null)
            {
                // An unmatched entry whose header would start outside the data is reported as
                // truncated; otherwise its header bytes exist but were not recognised.
                long at = (long)listed[i].LocalHeaderOffset + shift;
                Lose(result, names[i],
                    at < 0 || at + 30 > data.Length ? "잘려 있습니다" : HeaderBrokenText);
            }
            else if (hit.Item.Saved)
            {
                saved++;
            }
        }
        // Listed counts only named directory entries. ListedSaved counts only those whose matched
        // item is still saved, so one replaced by a later duplicate does not count.
        result.Listed = totalNamed;
        result.ListedSaved = saved;
    }

    /// <summary>ZIP 의 가운데 목차를 읽는다. 읽지 못하면 null.</summary>
    private static List<ZipEntryRaw> ReadListed(byte[] data, out long shift)
    {
        shift = 0;
        try
        {
            int at = ZipEocd.FindInTail(data, 0, data.Length);
            if (at < 0) return null;
            var eocd = ZipEocd.ParseWithZip64(data, at);

            // 여러 조각으로 나뉜 압축파일은 다루지 않는다.
            if (eocd.ThisDisk != 0 || eocd.CentralDirectoryDisk != 0) return null;
            // An empty directory, or one recorded as larger than the file, cannot be read and is
            // given up on.
            if (eocd.CentralDirectorySize == 0) return null;
            if (eocd.CentralDirectorySize > (uint)data.Length) return null;
            if (eocd.CentralDirectoryOffset > (uint)data.Length) return null;

            int size = (int)eocd.CentralDirectorySize;
            long start = (long)eocd.CentralDirectoryOffset;

            // 적힌 주소에 목차가 없으면 끝 표지 바로 앞을 목차로 보고, 그 차이만큼
            // 머리 주소를 옮긴다.
            if (start + size > data.Length || !Matches(data, (int)start, CentralHeader))
            {
                // Fallback: assume the directory sits just before the end record. Example: a
                // recorded offset of 1000 with size 200 and the end record at 1250 gives rel 1050
                // and shift 50.
                long rel = at - size;
                // The fallback is refused for ZIP64, where the end record does not directly follow
                // the directory.
                if (eocd.IsZip64 || rel < 0 || !Matches(data, (int)rel, CentralHeader))
                    return null;
                shift = rel - start;
                start = rel;
            }

            var middle = new byte[size];
            Array.Copy(data, start, middle, 0, size);
            var listed = ZipCentralDirectory.Read((ReadOnlyMemory<byte>)middle);
            // A count of 0xFFFF skips the entry-count check; any other mismatch rejects the
            // directory.
            if (eocd.TotalEntries != 0xFFFF && listed.Count != (long)eocd.TotalEntries) return null;
            return listed;
        }
        catch
        {
            return null;
        }
    }

    // ─────────────────────────────────────────────────────── 잡일

    /// <summary>건진 항목을 적는다. 같은 이름이 또 나오면 뒤의 것으로 바꾼다.</summary>
    private static RepairItem Remember(
        List<Salvaged> keep, Dictionary<string, int> seen, RepairResult result, Salvaged one)
    {
        // On a repeated name the new content overwrites the old slot in keep, and the first
        // still-saved item with that name is turned into a loss, with the counts adjusted.
        if (seen.TryGetValue(one.Name, out int again))
        {
            keep[again] = one;
            foreach (var item in result.Items)
                if (item.Saved && string.Equals(item.Name, one.Name, StringComparison.Ordinal))
                {
                    item.Saved = false;
                    item.Reason = "같은 이름의 뒤 항목으로 바꿨습니다";
                    result.Saved--;
                    result.Lost++;
                    break;
                }
        }
        else
        {
            seen[one.Name] = keep.Count;
            keep.Add(one);
        }

        // Even on replacement a new saved item is added, so Items keeps one record for each
        // occurrence of the name.
        var ri = new RepairItem { Name = one.Name, Saved = true };
        result.Items.Add(ri);
        result.Saved++;
        return ri;
    }

    /// <summary>잃은 항목을 까닭과 함께 적는다.</summary>
    private static RepairItem Lose(RepairResult result, string name, string why)
    {
        var ri = new RepairItem { Name = name, Saved = false, Reason = why };
        result.Items.Add(ri);
        result.Lost++;
        return ri;
    }

    private static bool Matches(byte[] data, int at, byte[] sig)
    {
        // Out-of-range positions return false instead of throwing, so callers can probe near the
        // ends of the buffer.
        if (at < 0 || at + sig.Length > data.Length) return false;
        for (int i = 0; i < sig.Length; i++)
            if (data[at + i] != sig[i]) return false;
        return true;
    }

    private static int Find(byte[] data, byte[] sig, int from)
    {
        // A plain linear scan; a negative from is treated as 0.
        for (int i = Math.Max(0, from); i + sig.Length <= data.Length; i++)
            if (Matches(data, i, sig)) return i;
        return -1;
    }

    /// <summary>데이터 서술자·항목 머리·목차 머리 가운데 가장 먼저 나오는 자리. 없으면 <c>-1</c>.</summary>
    private static int FindAnyMarker(byte[] data, int from)
    {
        int best = -1;
        // Each signature is searched separately and the smallest hit is kept, so the body ends at
        // whichever marker comes first.
        foreach (var sig in new[] { DataDescriptor, LocalHeader, CentralHeader })
        {
            int at = Find(data, sig, from);
            if (at >= 0 && (best < 0 || at < best)) best = at;
        }
        return best;
    }

    /// <summary>deflate 몸을 푼다. 풀린 크기가 <paramref name="limit"/> 를 넘으면 null.</summary>
    private static byte[] Inflate(byte[] compressed, long limit)
    {
        using var src = new MemoryStream(compressed);
        using var inf = new DeflateStream(src, CompressionMode.Decompress);
        using var dst = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = inf.Read(buf, 0, buf.Length)) > 0)
        {
            // Example: with a limit of 40, output of exactly 40 bytes is allowed, but the read
            // that would reach 41 returns null.
            if (dst.Length + n > limit) return null;
            dst.Write(buf, 0, n);
        }
        return dst.ToArray();
    }

    private static string Decode949(byte[] data, int at, int len)
    {
        // If code page 949 is not available, the name bytes are decoded as UTF-8.
        try { return Encoding.GetEncoding(949).GetString(data, at, len); }
        catch { return Encoding.UTF8.GetString(data, at, len); }
    }

    /// <summary>DOS 날짜·시각을 바꾼다. 맞지 않는 값이면 지금 시각.</summary>
    private static DateTime FromDos(ushort dosDate, ushort dosTime)
    {
        try
        {
            // DOS date packs the year since 1980 in 7 bits, the month in 4 bits and the day in 5
            // bits; time packs the hour, the minute, and the seconds halved.
            int year = ((dosDate >> 9) & 0x7F) + 1980;
            int month = (dosDate >> 5) & 0x0F;
            int day = dosDate & 0x1F;
            int hour = (dosTime >> 11) & 0x1F;
            int minute = (dosTime >> 5) & 0x3F;
            int second = (dosTime & 0x1F) * 2;
            // A stored seconds value of 30 doubles to 60, which DateTime rejects, so it is clamped
            // to 59. A month or day of 0 still throws and yields the current time.
            if (second > 59) second = 59;
            return new DateTime(year, month, day, hour, minute, second);
        }
        catch { return DateTime.Now; }
    }

    private static uint Crc32(byte[] bytes) =>
        DradeRa.Core.Hashing.Crc32.Compute(bytes);

    private sealed class Salvaged
    {
        public bool IsFolder;
        public string Name = string.Empty;
        public byte[] Content = Array.Empty<byte>();
        public DateTime When = DateTime.Now;
    }

    private sealed class Found
    {
        /// <summary>
        /// Offset is the position of the local header signature in the input buffer, which is
        /// compared with the directory's offset plus shift.
        /// </summary>
        public readonly int Offset;
        public readonly RepairItem Item;
        /// <summary>
        /// Claimed marks a scanned entry already paired with a directory entry, so that it cannot
        /// be paired twice.
        /// </summary>
        public bool Claimed;

        public Found(int offset, RepairItem item)
        {
            Offset = offset;
            Item = item;
        }
    }
}
