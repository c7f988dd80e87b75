using System;
using System.Collections.Generic;
using System.IO;
using DradeRa.Core.Text;

namespace DradeRa.Core.Formats.Zip
{
    /// <summary>
    /// Reads a ZIP archive's central directory from a seekable stream and returns
    /// the entry list plus the selected filename code page.
    ///
    /// Orchestration only: the EOCD search and parsing live in <see cref="ZipEocd"/>,
    /// the record parser in <see cref="ZipCentralDirectory"/>.
    /// </summary>
    public static class ZipArchiveReader
    {
        /// <summary>
        /// True only when the bytes at <paramref name="at"/> carry the ZIP64 EOCD
        /// signature, not merely when the offset is in range. Otherwise the classic
        /// EOCD is used as it is.
        /// </summary>
        private static bool HasZip64EndAt(Stream stream, long at)
        {
            byte[] sig = new byte[4];
            // This moves the stream position; every later read in ReadDirectory sets Position
            // itself first.
            stream.Position = at;
            int got = 0;
            while (got < 4)
            {
                int n = stream.Read(sig, got, 4 - got);
                // A short read means "no ZIP64 record here", not a truncated file, so the caller
                // falls back to the classic EOCD instead of throwing.
                if (n <= 0) return false;
                got += n;
            }
            return sig[0] == 'P' && sig[1] == 'K' && sig[2] == 6 && sig[3] == 6;
        }

        /// <summary>
        /// Reads the central directory from <paramref name="stream"/>.
        /// Throws <see cref="InvalidDataException"/> if the file is not a readable ZIP,
        /// or <see cref="EndOfStreamException"/> if the file appears to be truncated.
        /// </summary>
        public static ZipArchiveInfo ReadDirectory(Stream stream, int forcedCodePage = 0)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (!stream.CanSeek) throw new ArgumentException("Stream must be seekable.", "stream");

            long fileLength = stream.Length;
            if (fileLength < 22) throw new InvalidDataException("File is too small to be a ZIP archive.");

            // EOCD + the largest comment (65 535) is the furthest-back place it can be.
            int tailLength = (int)Math.Min(fileLength, 22 + 65535);
            // Example: a 100 000-byte file gives tailLength 65 557 and tailStart 34 443; a 1
            // 000-byte file is read whole from offset 0.
            long tailStart = fileLength - tailLength;
            byte[] tail = new byte[tailLength];
            stream.Position = tailStart;
            int read = 0;
            while (read < tailLength)
            {
                int n = stream.Read(tail, read, tailLength - read);
                if (n <= 0) throw new EndOfStreamException("Unexpected end of file.");
                read += n;
            }

            int eocdPos = ZipEocd.FindInTail(tail, tailStart, fileLength);
            if (eocdPos == -1)
            {
                throw new InvalidDataException("Not a ZIP file (EOCD not found).");
            }

            ZipEndOfCentralDirectory eocd = ZipEocd.ParseAt(tail, eocdPos, tailStart);
            long zip64EocdPos = ZipEocd.FindZip64EocdOffset(tail, eocdPos);
            // The range check keeps the 56-byte ZIP64 record inside the file before anything is
            // read. A locator pointing anywhere else, or at the wrong signature, leaves the
            // classic EOCD values in place.
            if (zip64EocdPos >= 0 && zip64EocdPos <= fileLength - 56 && HasZip64EndAt(stream, zip64EocdPos))
            {
                byte[] zip64Eocd = new byte[56];
                stream.Position = zip64EocdPos;
                int r = 0;
                while (r < 56)
                {
                    int n = stream.Read(zip64Eocd, r, 56 - r);
                    if (n <= 0) throw new EndOfStreamException("Unexpected end of file.");
                    r += n;
                }

                ZipEocd.ApplyZip64(eocd, zip64Eocd);
            }

            // An empty central directory yields no entries; the count check below still applies.
            List<ZipEntryRaw> rawEntries;
            // With a zero size, the directory offset is neither checked nor read.
            if (eocd.CentralDirectorySize == 0)
            {
                rawEntries = new List<ZipEntryRaw>();
            }
            else
            {
                // The buffer below is indexed by int, so larger directories are rejected rather
                // than truncated by the cast.
                if (eocd.CentralDirectorySize > int.MaxValue) throw new InvalidDataException("Central directory is too large.");
                // Offset is checked first so that fileLength minus the offset cannot go negative;
                // a negative value cast to ulong would wrap to a huge bound and let any size pass.
                if (eocd.CentralDirectoryOffset > (ulong)fileLength
                    || eocd.CentralDirectorySize > (ulong)(fileLength - (long)eocd.CentralDirectoryOffset))
                {
                    throw new InvalidDataException("Central directory extends beyond end of file.");
                }

                byte[] cd = new byte[(int)eocd.CentralDirectorySize];
                stream.Position = (long)eocd.CentralDirectoryOffset;
                int r = 0;
                while (r < cd.Length)
                {
                    int n = stream.Read(cd, r, cd.Length - r);
                    if (n <= 0) throw new EndOfStreamException("Unexpected end of file.");
                    r += n;
                }

                rawEntries = ZipCentralDirectory.Read(cd);
            }

            // The EOCD records a count. A shortfall means truncated input, and dropping
            // entries silently is unacceptable for an extraction tool.
            ZipEocd.RequireAllRead(eocd, rawEntries);

            // One code page is chosen from all entries before any name is resolved, so every name
            // in the archive is decoded the same way.
            CodePageDecision naming = ZipNames.Decide(rawEntries, forcedCodePage);

            var entries = new List<ZipEntryInfo>(rawEntries.Count);
            for (int i = 0; i < rawEntries.Count; i++)
            {
                ZipEntryRaw e = rawEntries[i];
                // Suspicious sizes only set a flag; the entry is still listed. Directories are
                // never flagged.
                var info = new ZipEntryInfo
                {
                    Name = ZipNames.Resolve(e, naming.CodePage),
                    IsDirectory = e.IsDirectory,
                    CompressedSize = e.CompressedSize,
                    UncompressedSize = e.UncompressedSize,
                    Crc32 = e.Crc32,
                    Method = e.Method,
                    LastModified = DosDateTime.ToDateTime(e.DosDate, e.DosTime),
                    IsEncrypted = e.IsEncrypted,
                    LocalHeaderOffset = e.LocalHeaderOffset,
                    // A compressed size larger than the whole file is bad metadata.
                    SizeLooksWrong = !e.IsDirectory
                        && (e.CompressedSize > (ulong)fileLength || e.UncompressedSize > long.MaxValue)
                };
                entries.Add(info);
            }

            return new ZipArchiveInfo
            {
                Entries = entries,
                Encoding = naming,
                IsZip64 = eocd.IsZip64,
                Comment = eocd.Comment
            };
        }
    }
}
