/*
 * Rebuilds the tail of a split ZIP whose pieces have been joined into one stream, without touching
 * any entry data. TryPlan finds the end record and reads the central directory. It rewrites each
 * entry's (piece, offset) pair as an offset in the joined stream, using the caller's `starts`
 * list. It then appends a fresh Zip64 record and locator when needed, plus a single-disk end
 * record. ReadLastDisk looks at one piece alone, reporting its disk number and whether it holds a
 * complete directory. Both go through FindEnd and ReadAt, which move the stream position.
 */
using System.Buffers.Binary;
using System.Globalization;
using DradeRa.Core.Io;

// '나눠 놓은 ZIP'을 이어 붙인 흐름에서 꼬리(목록·마감자리)만 새로 짜 만드는 곁가지.
// 조각 안의 항목 자리는 한 글자도 고치지 않는다 — 목록에 적힌 (조각 번호, 자리)를
// 각 조각의 시작 자리로 풀어 이어 붙인 흐름 전체의 자리로 돌려 적는다.
namespace DradeRa.Core.Formats.Zip;

public static class ZipSpanFix
{
    /// <summary>
    /// TailStart is where the original central directory begins in the joined stream. Tail's Zip64
    /// locator and end-record offsets are computed so they are correct when Tail begins at
    /// TailStart.
    /// </summary>
    public sealed class Plan
    {
        public long TailStart { get; set; }

        public byte[] Tail { get; set; } = Array.Empty<byte>();
    }

    // 조각 하나의 마감자리에 적힌 '호수'. WholeAlone=true면 그 조각이 목록을 온전히 품고 있어
    // 한 장짜리처럼 놓고 읽어 볼 만함. 마감자리를 못 찾거나 읽다가 망가지면 null.
    public sealed class LastDisk
    {
        public ulong ThisDisk { get; set; }

        public bool WholeAlone { get; set; }
    }

    private const uint EocdSig = 0x06054B50;
    private const uint Zip64LocatorSig = 0x07064B50;
    private const uint Zip64EocdSig = 0x06064B50;
    private const uint CentralSig = 0x02014B50;

    /// <summary>
    /// `starts[i]` is the absolute offset of piece i in `joined`. Returns null for empty input, no
    /// end record, or an archive that is not split (disk 0). Overflow, argument and index errors
    /// also give null. InvalidDataException from a piece-count mismatch or a corrupted directory
    /// still reaches the caller.
    /// </summary>
    public static Plan? TryPlan(Stream joined, IReadOnlyList<long> starts)
    {
        if (joined is null || starts is null || starts.Count == 0)
            return null;
        try { return TryPlanCore(joined, starts); }
        catch (Exception ex) when (ex is OverflowException or ArgumentException or IndexOutOfRangeException)
        { return null; }
    }

    private static int FindEnd(Stream s, long length, out byte[] end, out long endStart)
    {
        // The window covers the 22-byte end record, the largest possible comment (65535) and the
        // 20-byte Zip64 locator, so the locator before an end record with a maximal comment is
        // still in the buffer. A shorter stream is read whole.
        int endLen = (int)Math.Min(length, 22 + 65535 + 20);
        endStart = length - endLen;
        end = ReadAt(s, endStart, endLen);
        // Scans backward and accepts a signature only if its comment length makes the record end
        // exactly at the stream end. For a 100-byte window with an empty comment, k = 78 matches,
        // and a signature-like run inside a comment is skipped unless it is consistent.
        for (int k = end.Length - 22; k >= 0; k--)
            if (LittleEndian.ReadUInt32(end, k) == EocdSig
                && k + 22 + LittleEndian.ReadUInt16(end, k + 20) == end.Length)
                return k;
        return -1;
    }

    /// <summary>
    /// Chooses the "too few pieces" message when more were expected than found, and the general
    /// mismatch message otherwise.
    /// </summary>
    private static InvalidDataException WrongCount(ulong want, int found)
    {
        string w = want.ToString(CultureInfo.InvariantCulture), h = found.ToString(CultureInfo.InvariantCulture);
        return new InvalidDataException(want > (ulong)found
            ? $"나눠 담은 조각이 모자랍니다 ({w}개여야 하는데 {h}개를 찾았습니다)"
            : $"나눠 담은 조각의 수가 맞지 않습니다 ({w}개여야 하는데 {h}개를 찾았습니다)");
    }

    /// <summary>
    /// The Zip64 record offset is taken as a position inside this one stream, since no piece starts
    /// are known here. WholeAlone is set only for disk 0, when the directory is empty or its first
    /// four bytes carry the central-header signature.
    /// </summary>
    public static LastDisk? ReadLastDisk(Stream zip)
    {
        try
        {
            long length = zip.Length;
            if (length < 22) return null;
            int pos = FindEnd(zip, length, out var end, out long endStart);
            if (pos < 0) return null;
            long eocdAt = endStart + pos;
            ulong thisDisk = LittleEndian.ReadUInt16(end, pos + 4);
            ulong entries = LittleEndian.ReadUInt16(end, pos + 10), cdSize = LittleEndian.ReadUInt32(end, pos + 12);
            ulong cdOffset = LittleEndian.ReadUInt32(end, pos + 16);
            if (pos >= 20 && LittleEndian.ReadUInt32(end, pos - 20) == Zip64LocatorSig)
            {
                ulong z64 = LittleEndian.ReadUInt64(end, pos - 20 + 8);
                // The full 56-byte Zip64 record must fit before the stream end.
                if (length >= 56 && z64 <= (ulong)(length - 56))
                {
                    byte[] z = ReadAt(zip, (long)z64, 56);
                    if (LittleEndian.ReadUInt32(z, 0) == Zip64EocdSig)
                    {
                        thisDisk = LittleEndian.ReadUInt32(z, 16);
                        entries = LittleEndian.ReadUInt64(z, 32); cdSize = LittleEndian.ReadUInt64(z, 40);
                        cdOffset = LittleEndian.ReadUInt64(z, 48); eocdAt = (long)z64;
                    }
                }
            }
            var result = new LastDisk { ThisDisk = thisDisk };
            if (thisDisk == 0)
            {
                if (entries == 0 && cdSize == 0)
                    result.WholeAlone = true;
                else if (cdOffset <= (ulong)eocdAt && eocdAt - (long)cdOffset >= 4)
                    result.WholeAlone = LittleEndian.ReadUInt32(ReadAt(zip, (long)cdOffset, 4), 0) == CentralSig;
            }
            return result;
        }
        catch (Exception ex) when (ex is InvalidDataException or OverflowException or ArgumentException)
        { return null; }
    }

    private static Plan? TryPlanCore(Stream joined, IReadOnlyList<long> starts)
    {
        long length = joined.Length;
        if (length < 22) return null;
        int pos = FindEnd(joined, length, out var end, out long endStart);
        if (pos < 0) return null;
        long eocdAt = endStart + pos;

        ulong thisDisk = LittleEndian.ReadUInt16(end, pos + 4), centralDisk = LittleEndian.ReadUInt16(end, pos + 6);
        ulong entriesAll = LittleEndian.ReadUInt16(end, pos + 10);
        ulong cdSize = LittleEndian.ReadUInt32(end, pos + 12), cdOffset = LittleEndian.ReadUInt32(end, pos + 16);
        int commentLen = LittleEndian.ReadUInt16(end, pos + 20);
        bool hadZip64 = false;
        // True when the plain end record already claims more than one disk. It is used only to
        // report missing pieces when the Zip64 record itself could not be read.
        bool trusted = thisDisk != 0 || centralDisk != 0;

        if (pos >= 20 && LittleEndian.ReadUInt32(end, pos - 20) == Zip64LocatorSig)
        {
            ulong z64Disk = LittleEndian.ReadUInt32(end, pos - 20 + 4);
            ulong z64At = LittleEndian.ReadUInt64(end, pos - 20 + 8);
            ulong total = LittleEndian.ReadUInt32(end, pos - 20 + 16);
            // The locator's offset is relative to its own piece, so it is resolved through that
            // piece's start.
            if (z64Disk < (ulong)starts.Count)
            {
                long z64Start = starts[(int)z64Disk];
                if (z64Start >= 0 && z64Start <= length - 56 && z64At <= (ulong)(length - 56 - z64Start))
                {
                    byte[] z = ReadAt(joined, z64Start + (long)z64At, 56);
                    if (LittleEndian.ReadUInt32(z, 0) == Zip64EocdSig)
                    {
                        hadZip64 = true;
                        thisDisk = LittleEndian.ReadUInt32(z, 16); centralDisk = LittleEndian.ReadUInt32(z, 20);
                        entriesAll = LittleEndian.ReadUInt64(z, 32); cdSize = LittleEndian.ReadUInt64(z, 40);
                        cdOffset = LittleEndian.ReadUInt64(z, 48);
                    }
                }
            }
            // The locator's total-disk count is larger than the pieces given: for example a total
            // of 3 with 2 starts reports that pieces are missing.
            if (!hadZip64 && trusted && total > 1 && (ulong)starts.Count < total)
                throw WrongCount(total, starts.Count);
        }

        // Disk 0 means a single-piece archive, which needs no rewrite.
        if (thisDisk == 0)
            return null;
        // The end record sits on the last piece, so disk 2 requires exactly 3 starts.
        if (thisDisk + 1 != (ulong)starts.Count)
            throw WrongCount(thisDisk + 1, starts.Count);
        if (centralDisk >= (ulong)starts.Count)
            throw new InvalidDataException("ZIP 목록이 망가졌습니다 (목록이 있다는 조각이 없습니다)");
        long cdAbs;
        try { cdAbs = checked(starts[(int)centralDisk] + (long)cdOffset); }
        catch (OverflowException) { throw new InvalidDataException("ZIP 목록이 망가졌습니다 (목록의 자리가 맞지 않습니다)"); }
        // The size cap keeps the later int cast and array size valid. The directory must end
        // before the end record.
        if (cdAbs < 0 || cdSize > 0x7FFFFBFFUL || cdAbs + (long)cdSize > eocdAt)
            throw new InvalidDataException("ZIP 목록이 망가졌습니다 (목록의 자리가 맞지 않습니다)");

        byte[] cd = ReadAt(joined, cdAbs, (int)cdSize);
        using var tail = new MemoryStream(cd.Length + 64);
        int p = 0;
        // Copying stops at the first record without the central-header signature, or when fewer
        // than 46 bytes remain.
        while (p + 46 <= cd.Length && LittleEndian.ReadUInt32(cd, p) == CentralSig)
        {
            int nameLen = LittleEndian.ReadUInt16(cd, p + 28), extraLen = LittleEndian.ReadUInt16(cd, p + 30);
            int commentLen2 = LittleEndian.ReadUInt16(cd, p + 32);
            // A record is 46 fixed bytes plus the name, extra field and comment lengths.
            int recordEnd = p + 46 + nameLen + extraLen + commentLen2;
            if (recordEnd > cd.Length)
                throw new InvalidDataException("ZIP 목록이 망가졌습니다 (항목이 목록 밖으로 넘어갑니다)");
            uint compressed32 = LittleEndian.ReadUInt32(cd, p + 20), uncompressed32 = LittleEndian.ReadUInt32(cd, p + 24);
            uint diskStart32 = LittleEndian.ReadUInt16(cd, p + 34), offset32 = LittleEndian.ReadUInt32(cd, p + 42);

            // The 32-bit header values are defaults; a Zip64 extra block may replace them below.
            ulong uncompressed = uncompressed32, compressed = compressed32, offset = offset32, diskStart = diskStart32;
            int ep = p + 46 + nameLen, extraEnd = ep + extraLen;
            using (var keep = new MemoryStream())
            {
                // Walks the extra blocks. A block whose stated length runs past the extra area
                // ends the walk, and the bytes from there on are not kept.
                while (ep + 4 <= extraEnd)
                {
                    int headerId = LittleEndian.ReadUInt16(cd, ep), blockLen = LittleEndian.ReadUInt16(cd, ep + 2);
                    if (ep + 4 + blockLen > extraEnd)
                        break;
                    // The Zip64 block (id 1) holds only the fields saturated in the header, in
                    // fixed order, and each read is bounded by the block end. The block is not
                    // copied; it is rebuilt further down.
                    if (headerId == 0x0001)
                    {
                        int bp = ep + 4, bEnd = bp + blockLen;
                        if (uncompressed32 == uint.MaxValue && bp + 8 <= bEnd) { uncompressed = LittleEndian.ReadUInt64(cd, bp); bp += 8; }
                        if (compressed32 == uint.MaxValue && bp + 8 <= bEnd) { compressed = LittleEndian.ReadUInt64(cd, bp); bp += 8; }
                        if (offset32 == uint.MaxValue && bp + 8 <= bEnd) { offset = LittleEndian.ReadUInt64(cd, bp); bp += 8; }
                        if (diskStart32 == 0xFFFF && bp + 4 <= bEnd) { diskStart = LittleEndian.ReadUInt32(cd, bp); }
                    }
                    else keep.Write(cd, ep, 4 + blockLen);
                    ep += 4 + blockLen;
                }
                if (diskStart >= (ulong)starts.Count)
                    throw new InvalidDataException("ZIP 목록이 망가졌습니다 (항목이 있다는 조각이 없습니다)");
                if (offset >= (ulong)cdAbs)
                    throw new InvalidDataException("ZIP 목록이 망가졌습니다 (항목의 자리가 목록 뒤입니다)");
                // Converts to an absolute position. With starts {0, 1000}, disk 1 and offset 200,
                // abs is 1200.
                ulong abs = (ulong)starts[(int)diskStart] + offset;
                if (abs >= (ulong)cdAbs)
                    throw new InvalidDataException("ZIP 목록이 망가졌습니다 (항목의 자리가 목록 뒤입니다)");

                // A size keeps its 64-bit slot only if the header had it saturated. The offset
                // needs one only when abs no longer fits in 32 bits.
                bool needUncompressed = uncompressed32 == uint.MaxValue, needCompressed = compressed32 == uint.MaxValue;
                bool needOffset = abs >= 0xFFFFFFFFUL;
                int bigLen = (needUncompressed ? 8 : 0) + (needCompressed ? 8 : 0) + (needOffset ? 8 : 0);
                // New extra length is the kept blocks plus, if any field is large, a 4-byte block
                // header and 8 bytes per field. Disk start is never written here, because the
                // header now names disk 0.
                long newExtraLen = keep.Length + (bigLen > 0 ? 4 + bigLen : 0);
                if (newExtraLen > 65535)
                    throw new InvalidDataException("ZIP 목록이 망가졌습니다 (덧칸이 너무 깁니다)");

                byte[] fixedHeader = new byte[46];
                Array.Copy(cd, p, fixedHeader, 0, 46);
                LittleEndian.WriteUInt16(fixedHeader, 30, (ushort)newExtraLen);
                // Every entry is now on disk 0 of the single joined stream.
                LittleEndian.WriteUInt16(fixedHeader, 34, 0);
                // 0xFFFFFFFF tells readers to take the offset from the Zip64 block.
                LittleEndian.WriteUInt32(fixedHeader, 42, needOffset ? 0xFFFFFFFFU : (uint)abs);
                tail.Write(fixedHeader, 0, 46);
                // Output order is header, name, the rebuilt Zip64 block, the kept blocks, then the
                // original comment.
                tail.Write(cd, p + 46, nameLen);
                if (bigLen > 0)
                {
                    byte[] block = new byte[4 + bigLen];
                    LittleEndian.WriteUInt16(block, 0, 0x0001); LittleEndian.WriteUInt16(block, 2, (ushort)bigLen);
                    int w = 4;
                    if (needUncompressed) { LittleEndian.WriteUInt64(block, w, uncompressed); w += 8; }
                    if (needCompressed) { LittleEndian.WriteUInt64(block, w, compressed); w += 8; }
                    if (needOffset) { LittleEndian.WriteUInt64(block, w, abs); }
                    tail.Write(block, 0, block.Length);
                }
                // keep was written to its end, so it is rewound before copying.
                keep.Position = 0;
                keep.CopyTo(tail);
                tail.Write(cd, p + 46 + nameLen + extraLen, commentLen2);
            }
            p = recordEnd;
        }

        long newCdSize = tail.Length;
        // A Zip64 record is written if the source had one, or if the entry count, directory size
        // or directory offset overflows the plain end record.
        if (hadZip64 || entriesAll >= 0xFFFF || newCdSize >= 0xFFFFFFFFL || cdAbs >= 0xFFFFFFFFL)
        {
            var z64 = new byte[56 + 20];
            LittleEndian.WriteUInt32(z64, 0, Zip64EocdSig);
            // Record size 44 is the 56-byte record minus its 12-byte signature and size field.
            LittleEndian.WriteUInt64(z64, 4, 44);
            LittleEndian.WriteUInt16(z64, 12, 45); LittleEndian.WriteUInt16(z64, 14, 45);
            LittleEndian.WriteUInt32(z64, 16, 0); LittleEndian.WriteUInt32(z64, 20, 0);
            LittleEndian.WriteUInt64(z64, 24, entriesAll); LittleEndian.WriteUInt64(z64, 32, entriesAll);
            LittleEndian.WriteUInt64(z64, 40, (ulong)newCdSize); LittleEndian.WriteUInt64(z64, 48, (ulong)cdAbs);
            LittleEndian.WriteUInt32(z64, 56, Zip64LocatorSig);
            LittleEndian.WriteUInt32(z64, 60, 0);
            // The Zip64 record directly follows the new directory, so the locator points to cdAbs
            // + newCdSize. The total disk count is written as 1.
            LittleEndian.WriteUInt64(z64, 64, (ulong)(cdAbs + newCdSize));
            LittleEndian.WriteUInt32(z64, 72, 1);
            tail.Write(z64, 0, z64.Length);
        }
        var eocd = new byte[22 + commentLen];
        // Counts of 0xFFFF or more are saturated, which signals readers to use the Zip64 record.
        ushort entries16 = entriesAll >= 0xFFFF ? (ushort)0xFFFF : (ushort)entriesAll;
        LittleEndian.WriteUInt32(eocd, 0, EocdSig);
        LittleEndian.WriteUInt16(eocd, 4, 0); LittleEndian.WriteUInt16(eocd, 6, 0);
        LittleEndian.WriteUInt16(eocd, 8, entries16); LittleEndian.WriteUInt16(eocd, 10, entries16);
        LittleEndian.WriteUInt32(eocd, 12, newCdSize >= 0xFFFFFFFFL ? 0xFFFFFFFFU : (uint)newCdSize);
        LittleEndian.WriteUInt32(eocd, 16, cdAbs >= 0xFFFFFFFFL ? 0xFFFFFFFFU : (uint)cdAbs);
        LittleEndian.WriteUInt16(eocd, 20, (ushort)commentLen);
        // The original archive comment is carried over from the end buffer.
        Array.Copy(end, pos + 22, eocd, 22, commentLen);
        tail.Write(eocd, 0, eocd.Length);
        return new Plan { TailStart = cdAbs, Tail = tail.ToArray() };
    }

    /// <summary>
    /// Seeks before reading, so the stream must support Position. Read may return fewer bytes than
    /// asked, hence the loop; a zero read raises InvalidDataException.
    /// </summary>
    private static byte[] ReadAt(Stream s, long at, int count)
    {
        byte[] b = new byte[count];
        s.Position = at;
        int got = 0;
        while (got < count)
        {
            int r = s.Read(b, got, count - got);
            if (r <= 0) throw new InvalidDataException("압축파일이 도중에 끊겼습니다");
            got += r;
        }
        return b;
    }
}
