using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using DradeRa.Core.Io;

namespace DradeRa.Core.Formats.Zip
{
    /// <summary>
    /// A central-directory record exactly as it sits on disk, before any name is
    /// decoded. Kept raw so the listing and the extractor can make the very same
    /// naming decision instead of each guessing separately.
    /// </summary>
    public sealed class ZipEntryRaw
    {
        public byte[] NameBytes { get; set; } = Array.Empty<byte>();
        public byte[] ExtraBytes { get; set; } = Array.Empty<byte>();
        public byte[] CommentBytes { get; set; } = Array.Empty<byte>();

        public ushort VersionMadeBy { get; set; }
        public ushort VersionNeeded { get; set; }
        public ushort Flags { get; set; }
        public ushort Method { get; set; }
        public ushort DosTime { get; set; }
        public ushort DosDate { get; set; }
        public uint Crc32 { get; set; }

        // 64-bit because ZIP64 makes them 64-bit; the plain fields are 32-bit and
        // are replaced from the ZIP64 extra when they hold the overflow sentinel.
        public ulong CompressedSize { get; set; }
        public ulong UncompressedSize { get; set; }
        public uint DiskNumberStart { get; set; }
        public ushort InternalAttributes { get; set; }
        public uint ExternalAttributes { get; set; }
        public ulong LocalHeaderOffset { get; set; }

        public bool IsEncrypted { get { return (Flags & ZipModels.FlagEncrypted) != 0; } }
        public bool HasDataDescriptor { get { return (Flags & ZipArchiveWriter.FlagSizesFollow) != 0; } }
        public bool NameIsUtf8 { get { return (Flags & ZipModels.FlagUtf8) != 0; } }

        public bool IsDirectory
        {
            get
            {
                return NameBytes.Length != 0
                    && (NameBytes[NameBytes.Length - 1] == (byte)'/' || NameBytes[NameBytes.Length - 1] == (byte)'\\');
            }
        }
    }

    /// <summary>
    /// Parses the central directory: the single authority for each entry's real
    /// name, size, CRC and offset.
    /// </summary>
    public static class ZipCentralDirectory
    {
        public const uint EntrySignature = 0x02014b50u;
        public const int FixedLength = 46;

        public static List<ZipEntryRaw> Read(ReadOnlyMemory<byte> centralDirectory)
        {
            var list = new List<ZipEntryRaw>();
            ReadOnlySpan<byte> span = centralDirectory.Span;
            int pos = 0;
            while (pos < span.Length)
            {
                // Reading stops at the first record that is short or lacks the signature.
                if (span.Length - pos < FixedLength || LittleEndian.ReadUInt32(span, pos) != EntrySignature) break;

                var e = new ZipEntryRaw();
                e.VersionMadeBy = LittleEndian.ReadUInt16(span, pos + 4);
                e.VersionNeeded = LittleEndian.ReadUInt16(span, pos + 6);
                e.Flags = LittleEndian.ReadUInt16(span, pos + 8);
                e.Method = LittleEndian.ReadUInt16(span, pos + 10);
                e.DosTime = LittleEndian.ReadUInt16(span, pos + 12);
                e.DosDate = LittleEndian.ReadUInt16(span, pos + 14);
                e.Crc32 = LittleEndian.ReadUInt32(span, pos + 16);
                e.CompressedSize = LittleEndian.ReadUInt32(span, pos + 20);
                e.UncompressedSize = LittleEndian.ReadUInt32(span, pos + 24);
                ushort fileNameLength = LittleEndian.ReadUInt16(span, pos + 28);
                ushort extraLength = LittleEndian.ReadUInt16(span, pos + 30);
                ushort commentLength = LittleEndian.ReadUInt16(span, pos + 32);
                e.DiskNumberStart = LittleEndian.ReadUInt16(span, pos + 34);
                e.InternalAttributes = LittleEndian.ReadUInt16(span, pos + 36);
                e.ExternalAttributes = LittleEndian.ReadUInt32(span, pos + 38);
                e.LocalHeaderOffset = LittleEndian.ReadUInt32(span, pos + 42);

                int recordLength = FixedLength + fileNameLength + extraLength + commentLength;
                if (span.Length - pos < recordLength) break;

                int p = pos + FixedLength;
                if (fileNameLength > 0)
                {
                    e.NameBytes = new byte[fileNameLength];
                    span.Slice(p, fileNameLength).CopyTo(e.NameBytes);
                }
                else e.NameBytes = Array.Empty<byte>();

                int q = p + fileNameLength;
                if (extraLength > 0)
                {
                    e.ExtraBytes = new byte[extraLength];
                    span.Slice(q, extraLength).CopyTo(e.ExtraBytes);
                }
                else e.ExtraBytes = Array.Empty<byte>();

                int r = q + extraLength;
                if (commentLength > 0)
                {
                    e.CommentBytes = new byte[commentLength];
                    span.Slice(r, commentLength).CopyTo(e.CommentBytes);
                }
                else e.CommentBytes = Array.Empty<byte>();

                // Fields holding the overflow sentinel take their values from the ZIP64 extra.
                ApplyZip64Extra(e);

                list.Add(e);
                pos += recordLength;
            }
            return list;
        }

        /// <summary>
        /// Replaces each field that holds the overflow sentinel with its value from
        /// the ZIP64 extra (0x0001), in the order the format lays them out. A short
        /// extra stops at the first field it cannot supply.
        /// </summary>
        public static void ApplyZip64Extra(ZipEntryRaw entry)
        {
            ReadOnlyMemory<byte> zip64 = ZipExtraField.Find(entry.ExtraBytes, 1);
            if (zip64.IsEmpty) return;

            ReadOnlySpan<byte> data = zip64.Span;
            int p = 0;
            if (entry.UncompressedSize == 0xFFFFFFFFUL)
            {
                if (data.Length - p < 8) return;
                entry.UncompressedSize = LittleEndian.ReadUInt64(data, p);
                p += 8;
            }
            if (entry.CompressedSize == 0xFFFFFFFFUL)
            {
                if (data.Length - p < 8) return;
                entry.CompressedSize = LittleEndian.ReadUInt64(data, p);
                p += 8;
            }
            if (entry.LocalHeaderOffset == 0xFFFFFFFFUL)
            {
                if (data.Length - p < 8) return;
                entry.LocalHeaderOffset = LittleEndian.ReadUInt64(data, p);
                p += 8;
            }
            if (entry.DiskNumberStart == 0xFFFFu)
            {
                if (data.Length - p < 4) return;
                entry.DiskNumberStart = LittleEndian.ReadUInt32(data, p);
            }
        }
    }
}
