/*
 * Checks that decompressed gzip content matches the archive's own CRC-32 and size records. The
 * span Verify compares only the final 8-byte trailer with the end of the content, and that trailer
 * describes just the last member. When that check fails, the byte-array Verify falls back to Walk.
 * Walk decodes each member in turn, finds its trailer, and keeps a total size and a running CRC
 * over all members. IntactWithTail runs the same Walk directly on a file. MemberDataStart parses
 * each member header, and FeedStream tells Walk how far DeflateStream read.
 */
using System.IO.Compression;
using System.Globalization;
using DradeRa.Core.Hashing;
using DradeRa.Core.Io;
namespace DradeRa.Core.Formats.Gzip;

public static class GzipIntegrity
{
    // gzip 을 마디마다 풀어 본 결과 — 마디 수, 내용 길이, 합친 CRC,
    // 마지막 마디 뒤의 꼬리
    public sealed class GzipWalk
    {
        /// <summary>
        /// True only when at least one member decoded and every member's trailer was found. Bytes
        /// that do not start a valid header end the walk and become the tail; they do not make it
        /// fail.
        /// </summary>
        public bool Intact { get; set; }
        public int Members { get; set; }
        /// <summary>
        /// Sum of decompressed bytes over all members, kept as 64-bit even though each trailer
        /// records only the low 32 bits of its member's size.
        /// </summary>
        public long Plain { get; set; }
        /// <summary>
        /// Checksum of all members' content joined in order; it is set only when Intact is true.
        /// </summary>
        public uint Crc { get; set; }
        // 마지막 마디 뒤의 꼬리 길이와 전부 0 이었는지
        public long TailBytes { get; set; }
        /// <summary>
        /// Starts true so that an empty tail counts as all zero.
        /// </summary>
        public bool TailAllZero { get; set; } = true;
    }

    // 파일 끝의 기록(CRC+SIZE)과 풀어 낸 내용을 대조합니다
    public static void Verify(ReadOnlySpan<byte> archiveBytes, ReadOnlySpan<byte> plain)
    {
        // 18 bytes is a 10-byte fixed header plus the 8-byte trailer, the least a gzip can hold.
        if (archiveBytes.Length < 18)
        {
            throw new InvalidDataException("gzip: 파일이 너무 짧습니다");
        }
        if (archiveBytes[0] != 0x1F || archiveBytes[1] != 0x8B)
        {
            throw new InvalidDataException("gzip: 머리 두 바이트가 맞지 않습니다");
        }
        // Byte 2 is the compression method, and only 8 (deflate) is accepted.
        if (archiveBytes[2] != 8)
        {
            throw new InvalidDataException("gzip: 압축 방식이 맞지 않습니다");
        }
        // The trailer is the last 8 bytes: CRC-32, then size, both little-endian.
        int trailerOffset = archiveBytes.Length - 8;
        uint expectedCrc = (uint)(archiveBytes[trailerOffset]
            | (archiveBytes[trailerOffset + 1] << 8)
            | (archiveBytes[trailerOffset + 2] << 16)
            | (archiveBytes[trailerOffset + 3] << 24));
        uint expectedSize = (uint)(archiveBytes[trailerOffset + 4]
            | (archiveBytes[trailerOffset + 5] << 8)
            | (archiveBytes[trailerOffset + 6] << 16)
            | (archiveBytes[trailerOffset + 7] << 24));
        long plainLength = plain.Length;
        // The size field is the content length modulo 2^32, so a content shorter than the recorded
        // size means it was cut off.
        if (plainLength < 4294967296L && (long)expectedSize > plainLength)
        {
            string want = ((long)expectedSize).ToString("N0", CultureInfo.InvariantCulture);
            string got = plainLength.ToString("N0", CultureInfo.InvariantCulture);
            throw new InvalidDataException($"gzip: 도중에 끊겼습니다 — {want}바이트여야 하는데 {got}바이트만 나왔습니다");
        }
        // The last member's content is the last expectedSize bytes of plain. For example, members
        // of 600 and 400 bytes give a plain length of 1000 and a trailer size of 400, so the CRC
        // is taken over plain[600..].
        long start = plainLength - expectedSize;
        uint crc = Crc32.Compute(plain.Slice((int)start));
        // For a multi-member archive this mismatch is expected, and the byte-array overload
        // catches it and walks the members instead.
        if (crc != expectedCrc)
        {
            throw new InvalidDataException("gzip: 내용이 손상됐습니다 (검사값이 맞지 않습니다)");
        }
    }

    // 기록과 맞지 않으면 마디마다 다시 풀어 보고, 그래도 맞지 않으면
    // 처음 예외를 그대로 던집니다
    public static void Verify(byte[] archiveBytes, byte[] plain, string path)
    {
        try
        {
            Verify(archiveBytes.AsSpan(), plain);
        }
        catch (Exception mismatch) when (mismatch is InvalidDataException or ArgumentException)
        {
            using var archive = new MemoryStream(archiveBytes, false);
            // Walk re-decodes every member from the archive bytes independently of plain, so the
            // comparisons below check the content as a whole.
            GzipWalk first = Walk(archive);
            // All three values must agree with the given content. Otherwise the bare throw
            // rethrows the original trailer mismatch unchanged.
            if (!first.Intact || first.Plain != plain.Length
                || first.Crc != Crc32.Compute(plain))
            {
                throw;
            }
            // Zero padding after the last member is accepted silently. Any other trailing bytes
            // are reported with their count but do not fail the check.
            if (first.TailBytes > 0 && !first.TailAllZero)
            {
                PackedTail.NoteTrailing(path, first.TailBytes);
            }
        }
    }

    // 풀어 낸 내용을 바이트 배열로 만들지 않고 디스크에서 다시
    // 대조합니다 — 큰 gzip 이어도 메모리를 요구하지 않습니다
    public static bool IntactWithTail(string path, long total, uint crc)
    {
        try
        {
            using Stream file = ArchiveBytes.OpenRead(path);
            // Walk decodes straight from the file in 64 KiB chunks, so memory use does not grow
            // with content size.
            GzipWalk walk = Walk(file);
            // total and crc are the expected whole-content values supplied by the caller. A
            // mismatch returns false rather than throwing.
            if (!walk.Intact || walk.Plain != total || walk.Crc != crc)
            {
                return false;
            }
            // 내용이 맞은 뒤의 꼬리가 0 이 아니면 일러 둡니다
            if (walk.TailBytes > 0 && !walk.TailAllZero)
            {
                PackedTail.NoteTrailing(path, walk.TailBytes);
            }
            return true;
        }
        // 판독 실패와 접근 거부는 전부 실패입니다
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or NotSupportedException or System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static GzipWalk Walk(Stream file)
    {
        var result = new GzipWalk();
        // The stream must be seekable, because Length is read and Position is set for every member
        // and for the tail.
        long length = file.Length;
        long start = 0;
        // Updated with every member's bytes in order and finished only once at the end, so the
        // result covers the joined content.
        uint combined = Crc32.Begin();
        const int chunkSize = 65536;
        byte[] chunk = new byte[chunkSize];
        byte[] pattern = new byte[8];
        while (start < length)
        {
            // Returns -1 when the remaining bytes do not form a valid header. The walk then stops,
            // and those bytes are measured as tail.
            long memberData = MemberDataStart(file, start, length);
            if (memberData < 0)
            {
                break;
            }
            file.Position = memberData;
            // A fresh FeedStream per member gives each member its own read counters.
            var feed = new FeedStream(file);
            uint memberCrc = Crc32.Begin();
            long memberPlain = 0;
            try
            {
                // leaveOpen keeps the FeedStream, and so the file, open when the DeflateStream is
                // disposed, so the next member can still be read.
                using var deflate = new DeflateStream(feed, CompressionMode.Decompress, true);
                int read;
                while ((read = deflate.Read(chunk, 0, chunkSize)) > 0)
                {
                    memberCrc = Crc32.Update(memberCrc, chunk.AsSpan(0, read));
                    combined = Crc32.Update(combined, chunk.AsSpan(0, read));
                    memberPlain += read;
                }
            }
            catch (InvalidDataException)
            {
                // Corrupt deflate data leaves Intact false, although Members may already count the
                // earlier good members.
                return result;
            }
            // 피드가 파일 끝에 닿았으면 마디가 잘린 것이라 기록과 대조하지
            // 않습니다
            if (feed.HitEnd)
            {
                return result;
            }
            // The expected trailer is this member's CRC, then the low 32 bits of its size, both
            // little-endian.
            uint expectedCrc = Crc32.Finish(memberCrc);
            pattern[0] = (byte)expectedCrc; pattern[1] = (byte)(expectedCrc >> 8);
            pattern[2] = (byte)(expectedCrc >> 16); pattern[3] = (byte)(expectedCrc >> 24);
            pattern[4] = (byte)memberPlain; pattern[5] = (byte)(memberPlain >> 8);
            pattern[6] = (byte)(memberPlain >> 16); pattern[7] = (byte)(memberPlain >> 24);
            // 기록은 DeflateStream 이 마지막 두 번 읽어 간 범위 안에서
            // 찾습니다
            long memberEnd = memberData + feed.Count;
            long windowStart = Math.Max(memberData, memberEnd - feed.LastTwo);
            // The window reaches 10 bytes past memberEnd, clipped to the file length, so a trailer
            // ending the reads plus the next header's first two bytes still fit.
            var window = new byte[Math.Min(length, memberEnd + 10) - windowStart];
            file.Position = windowStart;
            int filled = 0;
            while (filled < window.Length)
            {
                int n = file.Read(window, filled, window.Length - filled);
                if (n <= 0)
                {
                    break;
                }
                filled += n;
            }
            // Deflate data takes at least 2 bytes, so no trailer can start before memberData + 2.
            // The floor turns that into a window index, which is 0 when the window starts later.
            long floor = Math.Max(0, memberData + 2 - windowStart);
            int found = -1;
            // The trailer's byte pattern can also occur by chance inside compressed data, so the
            // first hit is kept only as a fallback.
            for (int pos = (int)floor; pos + 8 <= filled; pos++)
            {
                if (window[pos] != pattern[0]
                    || !window.AsSpan(pos, 8).SequenceEqual(pattern))
                {
                    continue;
                }
                if (found < 0)
                {
                    found = pos;
                }
                // A hit wins outright when it ends exactly at the file end or is followed by the
                // 1F 8B of a next member header.
                if (windowStart + pos + 8 == length
                    || (pos + 10 <= filled && window[pos + 8] == 0x1F && window[pos + 9] == 0x8B))
                {
                    found = pos;
                    break;
                }
            }
            if (found < 0)
            {
                return result;
            }
            result.Members++;
            result.Plain += memberPlain;
            // The next member header is expected right after the 8 trailer bytes.
            start = windowStart + found + 8;
        }
        // With no decoded member, for example when the first bytes are not a gzip header, Intact
        // stays false.
        if (result.Members == 0)
        {
            return result;
        }
        result.Intact = true;
        result.Crc = Crc32.Finish(combined);
        // 마지막 마디 뒤의 꼬리 길이를 재고 전부 0 인지 봅니다
        result.TailBytes = length - start;
        file.Position = start;
        // The loop stops at the first chunk with a non-zero byte; TailBytes already comes from the
        // length, so nothing past that chunk needs to be read.
        while (result.TailAllZero)
        {
            int filled = file.Read(chunk, 0, chunkSize);
            if (filled <= 0)
            {
                break;
            }
            for (int i = 0; i < filled; i++)
            {
                if (chunk[i] != 0)
                {
                    result.TailAllZero = false;
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the absolute offset of a member's deflate data, or -1 when no valid member header
    /// starts at `at`. For example, flags 0x08 with the name "a.txt" at offset 0 give 10 + 6 = 16.
    /// </summary>
    private static long MemberDataStart(Stream file, long at, long length)
    {
        const int fixedHeader = 10;
        const int extraFlag = 4;
        const int nameFlag = 8;
        const int commentFlag = 16;
        const int headerCrcFlag = 2;
        // There must be room for the fixed header and an 8-byte trailer.
        if (at + fixedHeader + 8 > length)
        {
            return -1;
        }
        file.Position = at;
        byte[] fixedBytes = new byte[fixedHeader];
        if (file.Read(fixedBytes, 0, fixedHeader) != fixedHeader
            || fixedBytes[0] != 0x1F || fixedBytes[1] != 0x8B
            || fixedBytes[2] != 8 || (fixedBytes[3] & 0xE0) != 0)
        {
            return -1;
        }
        int flags = fixedBytes[3];
        long position = at + fixedHeader;
        if ((flags & extraFlag) != 0)
        {
            // The extra field is a 2-byte little-endian length followed by that many bytes.
            int length1 = file.ReadByte(), length2 = file.ReadByte();
            if (length1 < 0 || length2 < 0)
            {
                return -1;
            }
            position += 2 + (length1 | (length2 << 8));
            if (position > length)
            {
                return -1;
            }
            file.Position = position;
        }
        // The name comes before the comment, and each ends in a zero byte. position also counts
        // the terminator.
        foreach (int text in new[] { nameFlag, commentFlag })
        {
            if ((flags & text) != 0)
            {
                int value;
                do
                {
                    value = file.ReadByte();
                    if (value < 0)
                    {
                        return -1;
                    }
                    position++;
                }
                while (value != 0);
            }
        }
        // Only position moves past the 2-byte header CRC, because Walk seeks to the returned
        // offset anyway.
        if ((flags & headerCrcFlag) != 0)
        {
            position += 2;
        }
        // There must still be room for the 8-byte trailer after the data start.
        return position + 8 <= length ? position : -1;
    }

    // DeflateStream 이 읽어 간 바이트 수와 마지막 두 번의 읽기 크기를
    // 셉니다
    private sealed class FeedStream : Stream
    {
        private readonly Stream _file;
        /// <summary>
        /// Sizes of the last and second-to-last non-empty reads.
        /// </summary>
        private int _last, _beforeLast;

        public FeedStream(Stream file) => _file = file;

        public long Count { get; private set; }
        public bool HitEnd { get; private set; }
        /// <summary>
        /// How far back from Count Walk searches for the trailer.
        /// </summary>
        public long LastTwo => (long)_last + _beforeLast;

        public override int Read(byte[] buffer, int offset, int count)
        {
            int done = _file.Read(buffer, offset, count);
            if (done <= 0)
            {
                // A zero-byte read means the file ended while DeflateStream still wanted input.
                // Once set, HitEnd stays set.
                HitEnd = true;
                return 0;
            }
            Count += done;
            // Shifts the two recorded sizes so that only the latest two reads are kept.
            _beforeLast = _last;
            _last = done;
            return done;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
