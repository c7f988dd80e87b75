using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using DradeRa.Core.Io;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// ZIP End of Central Directory (EOCD / EOCD64 / EOCD64 Locator) parser.
/// </summary>
public static class ZipEocd
{
    public const uint EocdSignature = 0x06054B50;
    public const uint Zip64LocatorSignature = 0x07064B50;
    public const uint Zip64EocdSignature = 0x06064B50;
    public const int MinEocdLength = 22;
    public const int MaxCommentLength = 0xFFFF;

    /// <summary>
    /// Scans from the end of <paramref name="tail"/> for an EOCD signature.
    /// Returns the position (index within <paramref name="tail"/>) of the LAST valid EOCD
    /// whose comment length field is consistent with the distance to <paramref name="fileLength"/>.
    /// Returns -1 if none is found.
    /// <para>
    /// tailFileOffset = the absolute file offset of tail[0].
    /// </para>
    /// </summary>
    public static int FindInTail(ReadOnlySpan<byte> tail, long tailFileOffset, long fileLength)
    {
        if (tail.Length < MinEocdLength)
            return -1;

        // Start 22 bytes from the end so the fixed record always fits. Scanning backwards means
        // the first match that passes the check is the last one in the file.
        for (int i = tail.Length - MinEocdLength; i >= 0; i--)
        {
            if (LittleEndian.ReadUInt32(tail, i) != EocdSignature)
                continue;

            // Validate: comment length field must match the remaining bytes.
            ushort commentLength = LittleEndian.ReadUInt16(tail, i + 20);
            // Bytes after the fixed record to end of file. Example: fileLength 1000,
            // tailFileOffset 900, i 78 puts the EOCD at 978, so 1000 - 978 - 22 = 0 and the stored
            // comment length must be 0. This rejects signature bytes that happen to sit inside
            // data or a comment.
            long availableComment = fileLength - (tailFileOffset + i) - MinEocdLength;
            if (commentLength == availableComment)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Checks if the read entry count matches or exceeds the EOCD total entries count.
    /// Throws InvalidDataException if fewer entries were read than expected.
    /// Also calls RequireNoOverlap to check for overlapping entries.
    /// Returns the list of read entries if valid.
    /// </summary>
    public static List<ZipEntryRaw> RequireAllRead(ZipEndOfCentralDirectory eocd, List<ZipEntryRaw> read)
    {
        // 0xFFFF in the 16-bit count means the real count is elsewhere, so the count is not
        // checked. Reading more entries than stated is accepted.
        if (eocd != null && read != null && eocd.TotalEntries != 0xFFFF && (ulong)read.Count < eocd.TotalEntries)
        {
            throw new InvalidDataException("ZIP 목록이 망가졌습니다 (적힌 항목 수만큼 읽히지 않습니다)");
        }

        RequireNoOverlap(read);
        return read;
    }

    /// <summary>
    /// Throws InvalidDataException if any two entries' local header to compressed data spans overlap.
    /// </summary>
    public static void RequireNoOverlap(List<ZipEntryRaw> entries)
    {
        if (entries == null || entries.Count < 2)
            return;

        // Build an index array sorted by ascending local-header offset
        var indices = new int[entries.Count];
        for (int i = 0; i < indices.Length; i++) indices[i] = i;

        // The index tiebreak makes the order total and repeatable. Entries with equal offsets
        // still fail below, because the later one starts before the earlier one's header end.
        Array.Sort(indices, (a, b) =>
        {
            int cmp = entries[a].LocalHeaderOffset.CompareTo(entries[b].LocalHeaderOffset);
            if (cmp == 0)
                return a.CompareTo(b); // tiebreaker by original index
            return cmp;
        });

        // Checking only neighbours in offset order is enough. If entry i overlaps some later j,
        // then i+1 starts no later than j, so it overlaps i as well.
        for (int k = 1; k < indices.Length; k++)
        {
            ZipEntryRaw prev = entries[indices[k - 1]];
            ZipEntryRaw cur = entries[indices[k]];

            // Compute overflow-safe header end: headerEnd = headerOffset + 30 + NameBytes.Length
            ulong headerEnd = prev.LocalHeaderOffset + 30UL + (ulong)prev.NameBytes.Length;
            // On wraparound the end is clamped to the maximum, so every later entry counts as
            // overlapping rather than seeming to start after a small wrapped end.
            if (headerEnd < prev.LocalHeaderOffset) headerEnd = ulong.MaxValue;

            // Compute data end: dataEnd = headerEnd + CompressedSize
            ulong dataEnd = headerEnd + prev.CompressedSize;
            if (dataEnd < headerEnd) dataEnd = ulong.MaxValue;

            if (cur.LocalHeaderOffset < dataEnd)
            {
                throw new InvalidDataException(OverlapMessage);
            }
        }
    }

    public const string OverlapMessage = "ZIP 항목들이 서로 겹칩니다 (압축 폭탄일 수 있습니다)";

    /// <summary>
    /// Parses an EOCD and, if a Zip64 locator is present, applies Zip64 values.
    /// </summary>
    public static ZipEndOfCentralDirectory ParseWithZip64(ReadOnlySpan<byte> all, int eocdPos)
    {
        // tailFileOffset 0 makes EocdOffset an index into the given span.
        ZipEndOfCentralDirectory eocd = ParseAt(all, eocdPos, 0);

        // Check if Zip64 locator exists immediately before the EOCD
        int locatorPos = eocdPos - 20;
        // The Zip64 locator is 20 bytes and must end exactly where the EOCD starts.
        if (locatorPos >= 0 && LittleEndian.ReadUInt32(all, locatorPos) == Zip64LocatorSignature)
        {
            ulong zip64EocdOffset = LittleEndian.ReadUInt64(all, locatorPos + 8);

            // For tail-only spans, the Zip64 EOCD record sits immediately BEFORE the locator.
            // For whole-file spans, zip64EocdOffset is the actual file-wide absolute offset.
            long sliceStart = -1;
            // 56 is the fixed Zip64 EOCD record length that ApplyZip64 reads. The bound also keeps
            // the int cast in range. This path only matches when the span starts at file offset 0.
            if (all.Length >= 56 && zip64EocdOffset <= (ulong)(all.Length - 56))
            {
                if (LittleEndian.ReadUInt32(all, (int)zip64EocdOffset) == Zip64EocdSignature)
                {
                    sliceStart = (long)zip64EocdOffset;
                }
            }

            // Fallback, used when the offset doesn't land in the span: assumes the record directly
            // precedes the locator, with no extra data between them.
            if (sliceStart < 0 && locatorPos >= 56)
            {
                if (LittleEndian.ReadUInt32(all, locatorPos - 56) == Zip64EocdSignature)
                {
                    sliceStart = locatorPos - 56;
                }
            }

            if (sliceStart >= 0)
            {
                ApplyZip64(eocd, all.Slice((int)sliceStart, 56));
            }
        }

        return eocd;
    }

    public static ZipEndOfCentralDirectory ParseAt(ReadOnlySpan<byte> tail, int pos, long tailFileOffset)
    {
        if (LittleEndian.ReadUInt32(tail, pos) != EocdSignature)
            throw new InvalidDataException("Invalid EOCD signature");

        var eocd = new ZipEndOfCentralDirectory
        {
            EocdOffset = tailFileOffset + pos,
            ThisDisk = LittleEndian.ReadUInt16(tail, pos + 4),
            CentralDirectoryDisk = LittleEndian.ReadUInt16(tail, pos + 6),
            EntriesOnThisDisk = LittleEndian.ReadUInt16(tail, pos + 8),
            TotalEntries = LittleEndian.ReadUInt16(tail, pos + 10),
            CentralDirectorySize = LittleEndian.ReadUInt32(tail, pos + 12),
            CentralDirectoryOffset = LittleEndian.ReadUInt32(tail, pos + 16),
            IsZip64 = false,
        };

        int commentLength = LittleEndian.ReadUInt16(tail, pos + 20);
        if (commentLength == 0)
        {
            eocd.Comment = Array.Empty<byte>();
        }
        else
        {
            // A comment cut off by the end of the span is truncated to the bytes present rather
            // than throwing.
            int available = tail.Length - (pos + MinEocdLength);
            int toRead = Math.Min(commentLength, available);
            eocd.Comment = new byte[toRead];
            tail.Slice(pos + MinEocdLength, toRead).CopyTo(eocd.Comment);
        }

        return eocd;
    }

    /// <summary>
    /// Gets the file offset of the Zip64 EOCD Record from the preceding Zip64 EOCD Locator.
    /// Returns -1 if the locator is absent.
    /// </summary>
    public static long FindZip64EocdOffset(ReadOnlySpan<byte> tail, int eocdPos)
    {
        int locatorPos = eocdPos - 20;
        if (locatorPos < 0) return -1;
        if (LittleEndian.ReadUInt32(tail, locatorPos) != Zip64LocatorSignature) return -1;
        // Raw stored value, not checked against the file length.
        return (long)LittleEndian.ReadUInt64(tail, locatorPos + 8);
    }

    /// <summary>
    /// Applies Zip64 EOCD record fields to the eocd record.
    /// </summary>
    public static void ApplyZip64(ZipEndOfCentralDirectory eocd, ReadOnlySpan<byte> record)
    {
        if (record.Length < 56)
            throw new InvalidDataException("ZIP64 EOCD record too short");
        if (LittleEndian.ReadUInt32(record, 0) != Zip64EocdSignature)
            throw new InvalidDataException("Invalid ZIP64 EOCD signature");

        // Bytes 4–15 of the record (record size and versions) are skipped. These values replace
        // the narrower classic fields.
        eocd.ThisDisk = LittleEndian.ReadUInt32(record, 16);
        eocd.CentralDirectoryDisk = LittleEndian.ReadUInt32(record, 20);
        eocd.EntriesOnThisDisk = LittleEndian.ReadUInt64(record, 24);
        eocd.TotalEntries = LittleEndian.ReadUInt64(record, 32);
        eocd.CentralDirectorySize = LittleEndian.ReadUInt64(record, 40);
        eocd.CentralDirectoryOffset = LittleEndian.ReadUInt64(record, 48);
        eocd.IsZip64 = true;
    }
}
