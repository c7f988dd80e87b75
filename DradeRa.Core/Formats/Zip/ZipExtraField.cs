using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using DradeRa.Core.Hashing;
using DradeRa.Core.Io;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// One sub-field in a ZIP extra-field block.
/// </summary>
public sealed class ZipExtraFieldEntry
{
    public ushort HeaderId { get; set; }
    /// <summary>the sub-field's body (the data after the 4-byte header).</summary>
    public ReadOnlyMemory<byte> Data { get; set; }
}

/// <summary>
/// ZIP extra-field parsing and helpers (Unicode-path 0x7075, NTFS 0x000a, UNIX-time 0x5455, Zip64 0x0001, AES 0x9901).
/// Stateless; all methods re-parse the block each call.
/// </summary>
public static class ZipExtraField
{
    public const ushort Zip64HeaderId = 0x0001;
    public const ushort UnicodePathHeaderId = 0x7075;
    public const ushort NtfsHeaderId = 0x000A;
    public const ushort UnixTimeHeaderId = 0x5455;
    public const ushort AesHeaderId = 0x9901;

    /// <summary>Parses the extra block into sub-field entries (parsing stops at a sub-field whose size exceeds the remaining block length).</summary>
    public static List<ZipExtraFieldEntry> Parse(ReadOnlyMemory<byte> extra)
    {
        var result = new List<ZipExtraFieldEntry>();
        int offset = 0;
        int length = extra.Length;

        // Trailing 1–3 bytes too short for a header are ignored.
        while (offset < length)
        {
            // Need at least 4 bytes for ID + Size
            if (length - offset < 4) break;

            ushort headerId = LittleEndian.ReadUInt16(extra.Span, offset);
            ushort size = LittleEndian.ReadUInt16(extra.Span, offset + 2);

            // A sub-field whose size runs past the block ends parsing. Entries already parsed are
            // kept. Example: 12 valid bytes followed by a header claiming 10 bytes, with only 3
            // left, gives one entry.
            if (length - offset < 4 + size) break;

            var field = new ZipExtraFieldEntry
            {
                HeaderId = headerId,
                Data = extra.Slice(offset + 4, size)
            };
            result.Add(field);

            offset += 4 + size;
        }

        return result;
    }

    /// <summary>Returns the body of the first sub-field with the given id (empty if absent).</summary>
    public static ReadOnlyMemory<byte> Find(ReadOnlyMemory<byte> extra, ushort headerId)
    {
        var entries = Parse(extra);
        for (int i = 0; i < entries.Count; i++)
        {
            // Only the first match counts; later duplicates are ignored. A present field with size
            // 0 returns Empty, the same as an absent one.
            if (entries[i].HeaderId == headerId)
                return entries[i].Data;
        }
        return ReadOnlyMemory<byte>.Empty;
    }

    /// <summary>
    /// Extracts the Unicode path (0x7075) data and verifies its CRC32 against original NameBytes.
    /// Payload layout: version:u8(1) + nameCrc32:u32(LE) + unicode name bytes.
    /// </summary>
    public static byte[]? TryGetUnicodePath(ReadOnlyMemory<byte> extra, ReadOnlySpan<byte> originalNameBytes)
    {
        ReadOnlyMemory<byte> data = Find(extra, UnicodePathHeaderId);
        if (data.IsEmpty) return null;

        // At least: 1 (version) + 4 (crc) = 5 bytes
        if (data.Length < 5) return null;

        ReadOnlySpan<byte> span = data.Span;
        byte version = span[0];
        if (version != 1) return null;

        uint storedCrc = LittleEndian.ReadUInt32(data.Span, 1);
        uint actualCrc = Crc32.Compute(originalNameBytes);

        // The stored CRC must match the raw name bytes. Otherwise the Unicode name is not used for
        // this entry.
        if (storedCrc != actualCrc)
            return null;

        // The Unicode name bytes follow the CRC
        var unicodeName = new byte[data.Length - 5];
        ReadOnlySpan<byte> dataSpan = data.Span;
        dataSpan.Slice(5).CopyTo(unicodeName);
        return unicodeName;
    }
}
