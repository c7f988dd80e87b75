/*
 * Builds the raw byte images of three ZIP records: the local file header, the central directory
 * header and the end-of-central-directory (EOCD) record. ZipWriteEntry holds the per-entry fields,
 * and both header writers read the same entry, so one entry object should feed both to keep their
 * shared fields identical. The writers only return arrays and never touch a stream, so the caller
 * decides placement: it sets LocalHeaderOffset before building the central header, then passes the
 * central directory's total size and start offset to WriteEocd.
 */
using System;
using System.Collections.Generic;
using DradeRa.Core.Io;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// Entry fields used by <see cref="ZipRecordWriter"/>.
/// </summary>
public sealed class ZipWriteEntry
{
    public ushort Flags { get; set; }
    public ushort Method { get; set; }
    public ushort DosTime { get; set; }
    public ushort DosDate { get; set; }
    public uint Crc32 { get; set; }
    /// <summary>
    /// Sizes of 0xFFFFFFFF or more are stored as 0xFFFFFFFF in both headers and raise version
    /// needed from 20 to 45; for example, 5,000,000,000 is written as 0xFFFFFFFF.
    /// </summary>
    public ulong CompressedSize { get; set; }
    public ulong UncompressedSize { get; set; }
    /// <summary>
    /// The header writers throw ArgumentException if any of these arrays is longer than 65535
    /// bytes, because each length is stored in a 16-bit field.
    /// </summary>
    public byte[] NameBytes { get; set; } = Array.Empty<byte>();
    public byte[] ExtraBytes { get; set; } = Array.Empty<byte>();
    public byte[] CommentBytes { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Only the central header records this value, and values of 0xFFFFFFFF or more are clamped to
    /// 0xFFFFFFFF.
    /// </summary>
    public ulong LocalHeaderOffset { get; set; }
    /// <summary>
    /// Zero means unset: WriteCentralHeader then uses one of two fixed defaults, chosen by
    /// IsDirectory.
    /// </summary>
    public uint ExternalAttributes { get; set; }
    /// <summary>
    /// Goes into the high byte of the central header's version-made-by field.
    /// </summary>
    public byte HostSystem { get; set; } = 3; // 3 = Unix, 0 = MS-DOS
    public bool IsDirectory { get; set; }
}

/// <summary>
/// ZIP record builder (local file header, central directory header, EOCD).
/// </summary>
public static class ZipRecordWriter
{
    public const uint LocalHeaderSignature = 0x04034B50;
    public const uint CentralHeaderSignature = 0x02014B50;
    public const uint EocdSignature = 0x06054B50;
    public const ushort VersionNeededBase = 20;
    public const ushort VersionNeededZip64 = 45;
    private const ushort MaxUInt16 = 0xFFFF;
    private const uint MaxUInt32 = 0xFFFFFFFF;

    /// <summary>
    /// Builds the local file header bytes.
    /// </summary>
    public static byte[] WriteLocalHeader(ZipWriteEntry entry)
    {
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (entry.NameBytes.Length > MaxUInt16) throw new ArgumentException("NameBytes length exceeds maximum allowed value.", nameof(entry));
        if (entry.ExtraBytes.Length > MaxUInt16) throw new ArgumentException("ExtraBytes length exceeds maximum allowed value.", nameof(entry));

        // Uses >= rather than > because 0xFFFFFFFF is itself the value written in place of an
        // oversized size, so a size equal to it is treated the same way.
        bool useZip64 = entry.CompressedSize >= MaxUInt32 || entry.UncompressedSize >= MaxUInt32;
        ushort versionNeeded = useZip64 ? VersionNeededZip64 : VersionNeededBase;

        int nameLen = entry.NameBytes.Length;
        int extraLen = entry.ExtraBytes.Length;
        // There are 30 fixed bytes before the variable parts; an 8-byte name with no extra data
        // gives a 38-byte buffer.
        int size = 30 + nameLen + extraLen;

        byte[] buffer = new byte[size];
        LittleEndian.WriteUInt32(buffer, 0, LocalHeaderSignature);
        LittleEndian.WriteUInt16(buffer, 4, versionNeeded);
        LittleEndian.WriteUInt16(buffer, 6, entry.Flags);
        LittleEndian.WriteUInt16(buffer, 8, entry.Method);
        LittleEndian.WriteUInt16(buffer, 10, entry.DosTime);
        LittleEndian.WriteUInt16(buffer, 12, entry.DosDate);
        LittleEndian.WriteUInt32(buffer, 14, entry.Crc32);

        // The cast to uint below is reached only when the value fits, so it cannot truncate.
        if (entry.CompressedSize >= MaxUInt32)
            LittleEndian.WriteUInt32(buffer, 18, MaxUInt32);
        else
            LittleEndian.WriteUInt32(buffer, 18, (uint)entry.CompressedSize);

        if (entry.UncompressedSize >= MaxUInt32)
            LittleEndian.WriteUInt32(buffer, 22, MaxUInt32);
        else
            LittleEndian.WriteUInt32(buffer, 22, (uint)entry.UncompressedSize);

        // These casts cannot lose bits, because the checks at the top reject lengths above 65535.
        LittleEndian.WriteUInt16(buffer, 26, (ushort)nameLen);
        LittleEndian.WriteUInt16(buffer, 28, (ushort)extraLen);

        // Empty arrays skip the copy, and the new buffer is already zero-filled.
        if (nameLen > 0)
            entry.NameBytes.AsSpan().CopyTo(buffer.AsSpan(30, nameLen));
        if (extraLen > 0)
            entry.ExtraBytes.AsSpan().CopyTo(buffer.AsSpan(30 + nameLen, extraLen));

        return buffer;
    }

    /// <summary>
    /// Builds the central directory header bytes.
    /// </summary>
    public static byte[] WriteCentralHeader(ZipWriteEntry entry)
    {
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (entry.NameBytes.Length > MaxUInt16) throw new ArgumentException("NameBytes length exceeds maximum allowed value.", nameof(entry));
        if (entry.ExtraBytes.Length > MaxUInt16) throw new ArgumentException("ExtraBytes length exceeds maximum allowed value.", nameof(entry));
        if (entry.CommentBytes.Length > MaxUInt16) throw new ArgumentException("CommentBytes length exceeds maximum allowed value.", nameof(entry));

        bool useZip64 = entry.CompressedSize >= MaxUInt32 || entry.UncompressedSize >= MaxUInt32;
        ushort versionNeeded = useZip64 ? VersionNeededZip64 : VersionNeededBase;
        // The host goes in the high byte and the version in the low byte; HostSystem 3 with
        // version 20 gives 0x0314.
        ushort versionMadeBy = (ushort)((entry.HostSystem << 8) | versionNeeded);

        int nameLen = entry.NameBytes.Length;
        int extraLen = entry.ExtraBytes.Length;
        int commentLen = entry.CommentBytes.Length;

        // There are 46 fixed bytes before the name, then the extra field and comment follow in
        // that order, matching the offsets used in the copies below.
        int size = 46 + nameLen + extraLen + commentLen;
        byte[] buffer = new byte[size];

        LittleEndian.WriteUInt32(buffer, 0, CentralHeaderSignature);
        LittleEndian.WriteUInt16(buffer, 4, versionMadeBy);
        LittleEndian.WriteUInt16(buffer, 6, versionNeeded);
        LittleEndian.WriteUInt16(buffer, 8, entry.Flags);
        LittleEndian.WriteUInt16(buffer, 10, entry.Method);
        LittleEndian.WriteUInt16(buffer, 12, entry.DosTime);
        LittleEndian.WriteUInt16(buffer, 14, entry.DosDate);
        LittleEndian.WriteUInt32(buffer, 16, entry.Crc32);

        if (entry.CompressedSize >= MaxUInt32)
            LittleEndian.WriteUInt32(buffer, 20, MaxUInt32);
        else
            LittleEndian.WriteUInt32(buffer, 20, (uint)entry.CompressedSize);

        if (entry.UncompressedSize >= MaxUInt32)
            LittleEndian.WriteUInt32(buffer, 24, MaxUInt32);
        else
            LittleEndian.WriteUInt32(buffer, 24, (uint)entry.UncompressedSize);

        LittleEndian.WriteUInt16(buffer, 28, (ushort)nameLen);
        LittleEndian.WriteUInt16(buffer, 30, (ushort)extraLen);
        LittleEndian.WriteUInt16(buffer, 32, (ushort)commentLen);

        // The disk number start and the internal attributes are always written as zero.
        LittleEndian.WriteUInt16(buffer, 34, 0);
        LittleEndian.WriteUInt16(buffer, 36, 0);

        uint externalAttributes;
        // A nonzero ExternalAttributes wins even when IsDirectory is set, so IsDirectory only
        // matters while the attributes are left at zero.
        if (entry.ExternalAttributes != 0)
        {
            externalAttributes = entry.ExternalAttributes;
        }
        else if (entry.IsDirectory)
        {
            externalAttributes = 0x41ED0010;
        }
        else
        {
            externalAttributes = 0x81A40020;
        }
        LittleEndian.WriteUInt32(buffer, 38, externalAttributes);

        if (entry.LocalHeaderOffset >= MaxUInt32)
            LittleEndian.WriteUInt32(buffer, 42, MaxUInt32);
        else
            LittleEndian.WriteUInt32(buffer, 42, (uint)entry.LocalHeaderOffset);

        if (nameLen > 0)
            entry.NameBytes.AsSpan().CopyTo(buffer.AsSpan(46, nameLen));
        if (extraLen > 0)
            entry.ExtraBytes.AsSpan().CopyTo(buffer.AsSpan(46 + nameLen, extraLen));
        if (commentLen > 0)
            entry.CommentBytes.AsSpan().CopyTo(buffer.AsSpan(46 + nameLen + extraLen, commentLen));

        return buffer;
    }

    /// <summary>
    /// Builds the EOCD bytes.
    /// </summary>
    public static byte[] WriteEocd(int entryCount, uint centralDirectorySize, uint centralDirectoryOffset, byte[]? comment)
    {
        // Unlike the header writers, which throw, an oversized archive comment is cut to its first
        // 65535 bytes, and the stored length matches the truncated copy.
        int commentLen = 0;
        if (comment != null)
        {
            commentLen = comment.Length;
            if (commentLen > MaxUInt16) commentLen = MaxUInt16;
        }

        byte[] buffer = new byte[22 + commentLen];

        LittleEndian.WriteUInt32(buffer, 0, EocdSignature);
        // Both disk-number fields are zero, describing a single-disk archive.
        LittleEndian.WriteUInt16(buffer, 4, 0);
        LittleEndian.WriteUInt16(buffer, 6, 0);

        // The entries-on-this-disk and total-entries fields get the same value; for example, 70000
        // entries is stored as 0xFFFF in both.
        if (entryCount > MaxUInt16)
            LittleEndian.WriteUInt16(buffer, 8, MaxUInt16);
        else
            LittleEndian.WriteUInt16(buffer, 8, (ushort)entryCount);

        if (entryCount > MaxUInt16)
            LittleEndian.WriteUInt16(buffer, 10, MaxUInt16);
        else
            LittleEndian.WriteUInt16(buffer, 10, (ushort)entryCount);

        // Size and offset are written unchanged, so the caller must sum the central header lengths
        // and record where the first central header starts.
        LittleEndian.WriteUInt32(buffer, 12, centralDirectorySize);
        LittleEndian.WriteUInt32(buffer, 16, centralDirectoryOffset);
        LittleEndian.WriteUInt16(buffer, 20, (ushort)commentLen);

        // Writes only the truncated prefix of the comment; a null or empty comment leaves the
        // 22-byte record with a zero comment length.
        if (comment != null && commentLen > 0)
            comment.AsSpan(0, commentLen).CopyTo(buffer.AsSpan(22, commentLen));

        return buffer;
    }
}
