/*
 * Decides from file contents whether an archive ends within one file: StandsAlone weighs a pointed
 * file against a first file, and FirstStandsAlone checks the first file by itself. A kind comes
 * from the name when the head bytes confirm it, and otherwise from FormatRoute sniffing.
 * CompleteAlone then applies a kind-specific test: ZipSpanFix for zip, the start header for 7z,
 * end blocks for tar, the footer for xz, the trailer CRC and length for gzip, and full decoding
 * for bzip2 and zstd. Packed kinds are also decoded to see whether a tar lies inside and reaches
 * its end. Decoding stops after DecodeCap bytes, and StandsAlone answers are cached in Known under
 * Gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using DradeRa.Core.Formats;
using DradeRa.Core.Hashing;
using DradeRa.Core.Formats.Tar;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Formats.Lzma;
using DradeRa.Core.Formats.Zstd;
using DradeRa.Core.Formats.Bzip2;
using DradeRa.Core.Ops;

namespace DradeRa.Core.Io;

internal static class VolumeProbe
{
    // 풀어 보는 상한
    private const long DecodeCap = 64L * 1024 * 1024;

    /// <summary>
    /// 지목한 연결이 그 파일 하나로 끊기는지 봅니다. 이름에 기대지 않고 내용을 읽으며,
    /// 한 번 본 것은 (경로·크기·수정시각) 묶음으로 기억해 다음부터는 바로 답합니다
    /// </summary>
    public static bool StandsAlone(string pointed, string first)
    {
        // Only IOException and UnauthorizedAccessException become false here; other exceptions
        // leave the method. The helpers rethrow IOException, so I/O failures during decoding also
        // end up here.
        try
        {
            var pFi = new FileInfo(pointed); var fFi = new FileInfo(first);
            if (!pFi.Exists || !fFi.Exists) return false;
            // The cache key holds pointed's full path, length and write ticks, plus first's length
            // and write ticks; first's path is not part of it. Known compares keys ignoring case.
            var key = pFi.FullName + "|" + pFi.Length + "|" + pFi.LastWriteTimeUtc.Ticks
                    + "|" + fFi.Length + "|" + fFi.LastWriteTimeUtc.Ticks;
            // Lookup and store take the lock separately, so the work in between runs unlocked, and
            // two threads may compute the same key.
            lock (Gate) if (Known.TryGetValue(key, out var done)) return done;

            // Each kind has already been confirmed against the file's head bytes; Unknown means
            // neither the name nor the content led to a confirmed kind.
            var pKind = KindByNameOrContent(pointed);
            var fKind = KindByNameOrContent(first);
            bool result;
            // With an unknown pointed file, only zip, 7z and tar first files can qualify;
            // otherwise any confirmed first kind is tested by CompleteAlone.
            if (pKind == Kind.Unknown)
                // 지목한 파일을 모르면 첫 파일이 단독으로 끝나고, 지목한 파일이 0으로 시작하지 않아야 한다
                result = (fKind is Kind.Zip or Kind.SevenZip or Kind.Tar) && CompleteAlone(first, fKind)
                         && !StartsWithZeros(pointed);
            else
                result = fKind != Kind.Unknown && CompleteAlone(first, fKind);

            // 눌린 쪽이 있으면 그 속이 tar인지까지 맞춰 본다
            if (result && pKind != Kind.Unknown && (IsPacked(pKind) || IsPacked(fKind)))
            {
                // Peeks are computed only for packed kinds; a plain kind gives false.
                var pPeek = IsPacked(pKind) && InnerStartsTar(pointed, pKind);
                var fPeek = IsPacked(fKind) && InnerStartsTar(first, fKind);
                var namedPacked = NamedPackedTar(pointed);
                // When both files are packed and exactly one holds a tar, and that one is first,
                // its tar must reach an end block within the cap and pointed's decoded start must
                // not be all zeros. If only pointed's holds a tar, the result stays as set above.
                // Otherwise, if the name looks like a packed tar or either peek found a tar, every
                // packed side must hold a tar and a packed first must decode to a complete tar.
                if (IsPacked(pKind) && IsPacked(fKind) && pPeek != fPeek)
                {
                    // 한쪽만 속이 tar다 — 첫 파일의 tar가 끝블록까지 가고 지목한 쪽이 0으로 시작하지 않아야 단독이다
                    if (fPeek) result = InnerTarComplete(first, fKind, out var sawEnd) && sawEnd && InnerStartsWithZeros(pointed, pKind) == false;
                }
                else if (namedPacked || pPeek || fPeek)
                {
                    // 눌린 쪽은 속이 tar여야 하고, 첫 파일의 tar는 끝까지 이어져야 한다
                    result = (!IsPacked(pKind) || pPeek) && (!IsPacked(fKind) || InnerTarComplete(first, fKind, out _));
                }
            }

            lock (Gate)
            {
                // Once more than 256 entries are held, the whole cache is emptied before the new
                // one is added, so it never holds more than 257.
                if (Known.Count > 256) Known.Clear();
                Known[key] = result;
            }
            return result;
        }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// 누른 파일 하나가 그 파일 하나로 끊기는지 봅니다
    /// </summary>
    public static bool FirstStandsAlone(string first)
    {
        try
        {
            var kind = KindByNameOrContent(first);
            // Only zip, 7z and tar count here; a single packed stream never counts as alone by
            // this test.
            return kind is Kind.Zip or Kind.SevenZip or Kind.Tar
                && CompleteAlone(first, kind);
        }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    // 내용으로 확인된 종류. 확인되지 않으면 Unknown
    private enum Kind { Unknown, Zip, SevenZip, Tar, Gzip, Bzip2, Xz, Zstd }

    private static bool StartsWithZeros(string path)
    {
        // ReadHead may return fewer than 512 bytes, so an empty file and a short all-zero file
        // both count as starting with zeros.
        foreach (var b in ReadHead(path, 512))
            if (b != 0) return false;
        return true;
    }

    private static bool IsPacked(Kind kind) =>
        kind is Kind.Gzip or Kind.Bzip2 or Kind.Xz or Kind.Zstd;

    /// <summary>이름이 눌린 tar의 이름인지</summary>
    private static bool NamedPackedTar(string path)
    {
        // Suffixes are matched ordinally against the lower-cased name that
        // ArchiveBytes.LogicalName returns.
        var name = ArchiveBytes.LogicalName(path).ToLowerInvariant();
        foreach (var ext in new[] { ".tar.gz", ".tgz", ".tar.bz2", ".tbz2", ".tbz", ".tar.xz", ".txz", ".tar.zst", ".tzst" })
            if (name.EndsWith(ext, StringComparison.Ordinal)) return true;
        return false;
    }

    private static Stream OpenUnpacked(string path, Kind kind)
    {
        // If a decoder constructor throws, or the kind is not packed, the file stream is disposed
        // before the exception continues; on success the returned stream is the caller's to
        // dispose.
        var fs = File.OpenRead(path);
        try
        {
            return kind switch
            {
                Kind.Gzip => new GZipStream(fs, CompressionMode.Decompress),
                Kind.Bzip2 => new Bzip2ReadStream(PackedSource.FromStream(fs)),
                Kind.Xz => new XzReadStream(PackedSource.FromStream(fs)),
                Kind.Zstd => new ZstdReadStream(PackedSource.FromStream(fs)),
                _ => throw new InvalidDataException("눌린 것이 아닙니다")
            };
        }
        catch { fs.Dispose(); throw; }
    }

    /// <summary>풀어 낸 앞 512바이트가 체크섬이 맞는 tar 헤더인지</summary>
    private static bool InnerStartsTar(string path, Kind kind)
    {
        try
        {
            var head = new byte[512];
            using var s = OpenUnpacked(path, kind);
            // Fewer than 512 decoded bytes means there is no tar header.
            if (!ReadFull(s, head)) return false;
            var h = TarFormat.Parse(head);
            return h is not null && h.ChecksumValid;
        }
        // 입출력 오류는 숨기지 않고 나간다
        catch (IOException) { throw; }
        catch (Exception) { return false; }
    }

    /// <summary>풀어 낸 앞 512바이트가 모두 0인지</summary>
    private static bool InnerStartsWithZeros(string path, Kind kind)
    {
        // Decoding failures other than IOException also return true, which makes StandsAlone's
        // one-sided tar case reject the pair.
        try
        {
            var head = new byte[512];
            using var s = OpenUnpacked(path, kind);
            int got = 0;
            // Reads up to 512 decoded bytes and checks only the bytes obtained, so empty output
            // counts as zeros.
            while (got < head.Length) { int k = s.Read(head, got, head.Length - got); if (k <= 0) break; got += k; }
            for (int i = 0; i < got; i++) if (head[i] != 0) return false;
            return true;
        }
        catch (IOException) { throw; }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// 눌린 속이 끝블록까지 이어지는 tar인지 봅니다. 풀린 양이 상한을 넘으면
    /// 끝블록을 보지 못해도 참이며, 끝블록을 본 경우에만 sawEnd가 참입니다
    /// </summary>
    private static bool InnerTarComplete(string first, Kind kind, out bool sawEnd)
    {
        sawEnd = false;
        try
        {
            var head = new byte[512];
            var buf = new byte[64 * 1024];
            using var s = OpenUnpacked(first, kind);
            long total = 0;
            // Loops while at most DecodeCap bytes have been consumed. Leaving the loop, or
            // crossing the cap inside an entry, returns true with sawEnd still false.
            while (total <= DecodeCap)
            {
                if (!ReadFull(s, head)) return false;
                total += head.Length;
                if (TarFormat.IsEndBlock(head)) { sawEnd = true; return true; }
                var h = TarFormat.Parse(head);
                if (h is null || !h.ChecksumValid || h.Size < 0) return false;
                // Entry data is padded to whole 512-byte blocks: a size of 1 gives 512, 512 gives
                // 512, 513 gives 1024, and 0 gives 0.
                long left = (h.Size + 512 - 1) / 512 * 512;
                while (left > 0)
                {
                    if (total > DecodeCap) return true;
                    int want = (int)Math.Min(left, buf.Length);
                    int got = s.Read(buf, 0, want);
                    // A stream that ends inside an entry's data is a truncated tar.
                    if (got <= 0) return false;
                    left -= got; total += got;
                }
            }
            return true;
        }
        catch (IOException) { throw; }
        catch (Exception) { return false; }
    }

    private static Kind KindByNameOrContent(string path)
    {
        // A kind taken from the name is kept only if the head bytes confirm it. Otherwise
        // FormatRoute sniffs the first 512 bytes, and its answer must pass the same check.
        var byExt = KindOf(path);
        if (byExt != Kind.Unknown && HeadMatches(path, byExt)) return byExt;
        // 이름으로 모르거나 이름이 틀리면 내용으로 정한다
        var routed = FormatRoute.KindOf(ReadHead(path, 512)) switch
        {
            ArchiveContent.Zip => Kind.Zip,
            ArchiveContent.SevenZip => Kind.SevenZip,
            ArchiveContent.Tar => Kind.Tar,
            ArchiveContent.Gzip => Kind.Gzip,
            ArchiveContent.Bzip2 => Kind.Bzip2,
            ArchiveContent.Xz => Kind.Xz,
            ArchiveContent.Zstd => Kind.Zstd,
            _ => Kind.Unknown
        };
        return routed != Kind.Unknown && HeadMatches(path, routed) ? routed : Kind.Unknown;
    }

    private static Kind KindOf(string path)
    {
        var s = ArchiveBytes.LogicalName(path).ToLowerInvariant();
        if (s.EndsWith(".zip", StringComparison.Ordinal)) return Kind.Zip;
        if (s.EndsWith(".7z", StringComparison.Ordinal)) return Kind.SevenZip;
        if (s.EndsWith(".tar", StringComparison.Ordinal)) return Kind.Tar;
        // Plain archives are recognised by the suffix of the logical name; packings come from
        // PackedStream.PackingOf on the raw path.
        return PackedStream.PackingOf(path) switch
        {
            PackedStream.Packing.Gzip => Kind.Gzip,
            PackedStream.Packing.Bzip2 => Kind.Bzip2,
            PackedStream.Packing.Xz => Kind.Xz,
            PackedStream.Packing.Zstd => Kind.Zstd,
            _ => Kind.Unknown
        };
    }

    private static byte[] ReadHead(string path, int count)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buf = new byte[count];
        int got = 0;
        while (got < count)
        {
            int n = fs.Read(buf, got, count - got);
            if (n <= 0) break;
            got += n;
        }
        // The buffer is shrunk to what was read, so callers see the real length of a short file.
        if (got < count) Array.Resize(ref buf, got);
        return buf;
    }

    /// <summary>
    /// Compares known format signatures. Zip needs a local file header or an
    /// end-of-central-directory record, gzip needs deflate method 8 with the reserved flag bits
    /// clear, bzip2 needs a level digit 1 to 9 followed by a block header or the end marker, and
    /// tar needs a full 512-byte header with a valid checksum.
    /// </summary>
    private static bool HeadMatches(string path, Kind kind)
    {
        var head = ReadHead(path, 512);
        return kind switch
        {
            Kind.Zip => head.Length >= 4 && head[0] == 0x50 && head[1] == 0x4B
                        && ((head[2] == 3 && head[3] == 4) || (head[2] == 5 && head[3] == 6)),
            Kind.SevenZip => head.Length >= 6 && head[0] == 0x37 && head[1] == 0x7A
                        && head[2] == 0xBC && head[3] == 0xAF && head[4] == 0x27 && head[5] == 0x1C,
            Kind.Tar => head.Length == 512 && TarFormat.Parse(head) is { ChecksumValid: true },
            Kind.Gzip => head.Length >= 4 && head[0] == 0x1F && head[1] == 0x8B
                        && head[2] == 8 && (head[3] & 0xE0) == 0,
            Kind.Bzip2 => head.Length >= 10 && head[0] == (byte)'B' && head[1] == (byte)'Z'
                        && head[2] == (byte)'h' && head[3] >= (byte)'1' && head[3] <= (byte)'9'
                        && ((head[4] == 0x31 && head[5] == 0x41 && head[6] == 0x59 && head[7] == 0x26
                             && head[8] == 0x53 && head[9] == 0x59)
                        // 끝 표지로 바로 시작하는 빈 스트림
                            || (head[4] == 0x17 && head[5] == 0x72 && head[6] == 0x45 && head[7] == 0x38
                             && head[8] == 0x50 && head[9] == 0x90)),
            Kind.Xz => head.Length >= 6 && head[0] == 0xFD && head[1] == (byte)'7' && head[2] == (byte)'z'
                        && head[3] == (byte)'X' && head[4] == (byte)'Z' && head[5] == 0,
            Kind.Zstd => head.Length >= 4 && head[0] == 0x28 && head[1] == 0xB5
                        && head[2] == 0x2F && head[3] == 0xFD,
            _ => false
        };
    }

    private static bool CompleteAlone(string first, Kind kind)
    {
        // The signature is checked first, so a mismatched kind returns false without opening any
        // decoder.
        if (!HeadMatches(first, kind)) return false;
        try
        {
            switch (kind)
            {
                case Kind.Zip:
                    using (var zfs = new FileStream(first, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // ZipSpanFix decides from the last disk record whether the zip is whole on
                        // its own; a missing record gives false.
                        var last = ZipSpanFix.ReadLastDisk(zfs);
                        return last is not null && last.WholeAlone;
                    }
                case Kind.SevenZip:
                    {
                        // 시작 헤더 32바이트 — 다음 헤더가 파일 끝에 딱 맞는가
                        var start = ReadHead(first, 32);
                        if (start.Length < 32) return false;
                        // After the signature, version and CRC, the 7z start header stores the
                        // next header's offset at 12 and its size at 20; the offset counts from
                        // the end of the 32-byte start header.
                        ulong nextOffset = LittleEndian.ReadUInt64(start, 12);
                        ulong nextSize = LittleEndian.ReadUInt64(start, 20);
                        ulong fileLen = (ulong)new FileInfo(first).Length;
                        // Bounding both values by the file length keeps the sum from wrapping
                        // around; offset 1000 and size 50 fit exactly when the file is 1082 bytes.
                        return nextOffset <= fileLen && nextSize <= fileLen
                            && 32 + nextOffset + nextSize == fileLen;
                    }
                case Kind.Tar:
                    return TarEndsInside(first);
                case Kind.Xz:
                    return XzFootInPlace(first);
                case Kind.Gzip:
                    return GzipEndsCleanly(first);
                case Kind.Bzip2:
                    // Bzip2 and zstd are decoded in full. A decode error is caught below as false,
                    // while reaching DecodeCap still counts as alone, because Drain's result is
                    // not used.
                    using (var bs = new Bzip2ReadStream(PackedSource.FromStream(File.OpenRead(first))))
                    {
                        Drain(bs, null); return true;
                    }
                case Kind.Zstd:
                    using (var zs = new ZstdReadStream(PackedSource.FromStream(System.IO.File.OpenRead(first))))
                    {
                        Drain(zs, null); return true;
                    }
                default: return false;
            }
        }
        // 입출력 오류는 숨기지 않고 나간다
        catch (IOException) { throw; }
        // 풀다가 어긋난 파일은 단독이 아니다
        catch (Exception) { return false; }
    }

    /// <summary>
    /// 스트림을 끝까지 읽습니다. 풀린 양이 상한을 넘으면 거짓입니다. each는 풀린 조각마다 부릅니다
    /// </summary>
    private static bool Drain(Stream s, Action<byte[], int> each)
    {
        // The cap is checked after each chunk, so up to one 64 KiB buffer past DecodeCap can be
        // read, and each sees that last chunk before false is returned.
        var buf = new byte[64 * 1024];
        long produced = 0;
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            each?.Invoke(buf, n);
            produced += n;
            if (produced > DecodeCap) return false;
        }
        return true;
    }

    /// <summary>
    /// tar의 헤더를 따라가며 두 끝블록이 파일 크기 안에 있는지 봅니다
    /// </summary>
    private static bool TarEndsInside(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long end = fs.Length;
        var block = new byte[512];
        long pos = 0;
        // Walks the headers from offset 0; each step needs a full header block inside the file.
        while (pos + 512 <= end)
        {
            fs.Position = pos;
            if (!ReadFull(fs, block)) return false;
            if (TarFormat.IsEndBlock(block))
            {
                // After the first end block the stream sits just past it, so the next read checks
                // the second end block, which must also fit inside the file.
                if (pos + 1024 > end) return false;
                return ReadFull(fs, block) && TarFormat.IsEndBlock(block);
            }
            var h = TarFormat.Parse(block);
            if (h is null || !h.ChecksumValid || h.Size < 0) return false;
            long padded = (h.Size + 512 - 1) / 512 * 512;
            // Data that would run past the end of the file makes the tar truncated. A 700-byte
            // entry at pos 0 pads to 1024, so the file must reach 1536 bytes, where the next
            // header is read.
            if (padded > end - pos - 512) return false;
            pos += 512 + padded;
        }
        return false; // 끝 블록을 못 본 채로 묶음이 끝났으면 잘린 tar다
    }

    private static bool ReadFull(Stream s, byte[] buf)
    {
        int got = 0;
        while (got < buf.Length) { int k = s.Read(buf, got, buf.Length - got); if (k <= 0) return false; got += k; }
        return true;
    }

    private static bool XzFootInPlace(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long l = fs.Length;
        // An xz stream is at least 32 bytes, including a 12-byte header and a 12-byte footer, and
        // its length is a multiple of four.
        if (l < 32 || (l & 3) != 0) return false;
        var foot = new byte[12];
        fs.Position = l - 12;
        // The footer holds a CRC32, the backward size and the flags, followed by the two magic
        // bytes at 10 and 11.
        if (!ReadFull(fs, foot) || foot[10] != 0x59 || foot[11] != 0x5A) return false;
        // The backward size is stored as the index size divided by 4, minus 1: a stored 3 gives
        // 16, so in a 100-byte file the index starts at 72.
        long backward = ((long)LittleEndian.ReadUInt32(foot, 4) + 1) * 4;
        long recStart = l - 12 - backward;
        // The index must start after the 12-byte stream header.
        if (recStart < 12) return false;
        fs.Position = recStart;
        return fs.ReadByte() == 0x00; // 인덱스 표지
    }

    private static bool GzipEndsCleanly(string path)
    {
        long fileLen = new FileInfo(path).Length;
        // The shortest gzip file is a 10-byte header plus an 8-byte trailer.
        if (fileLen < 18) return false;

        uint crc = Crc32.Begin();
        long total = 0;
        using (var inflate = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
        {
            // Decodes with GZipStream while tracking the CRC-32 and the byte count of the output.
            bool reachedEnd = Drain(inflate, (chunk, n) =>
            {
                crc = Crc32.Update(crc, chunk.AsSpan(0, n));
                total += n;
            });
            // Output beyond DecodeCap is accepted as alone without reading the trailer.
            if (!reachedEnd) return true;
        }

        var trailer = new byte[8];
        using (var raw = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            raw.Position = fileLen - 8;
            if (!ReadFull(raw, trailer)) return false;
        }
        // The last eight bytes are the CRC-32 of the decoded data and its length mod 2^32, both
        // little-endian.
        return LittleEndian.ReadUInt32(trailer, 0) == Crc32.Finish(crc)
            && LittleEndian.ReadUInt32(trailer, 4) == (uint)(total & 0xFFFFFFFFL);
    }

    /// <summary>
    /// Gate guards Known, which maps cache keys to StandsAlone answers.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, bool> Known =
        new(StringComparer.OrdinalIgnoreCase);
}
