/*
 * Unpacks every readable file entry of a ZIP archive into memory as a map from name to bytes,
 * reporting failures through BagResult.Error instead of throwing. ReadFile checks that the file
 * exists and its size, then hands all its bytes to ReadBytes. ReadBytes finds the end record,
 * checks the central directory bounds and lists the entries. It then decompresses each plain file
 * entry while keeping a 64 MiB budget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DradeRa.Core.Formats.Zip;

namespace DradeRa.Core.Documents
{
    /// <summary>ZIP 계 파일(EPUB)에서 속(이름→바이트)을 읽습니다.</summary>
    public static class ZipEntryBag
    {
        public sealed class BagResult
        {
            public bool Ok { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// Names are compared ignoring case, so a later entry that differs only in case
            /// overwrites an earlier one.
            /// </summary>
            public Dictionary<string, byte[]> Entries { get; set; } =
                new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 64 MiB (67,108,864 bytes). It caps both the archive size and the sum of the declared
        /// uncompressed sizes.
        /// </summary>
        public const long MaxTotalBytes = 64L * 1024 * 1024;

        /// <summary>ZIP 파일에서 속을 읽습니다.</summary>
        public static BagResult ReadFile(string path)
        {
            var r = new BagResult();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                r.Error = "파일을 찾을 수 없습니다";
                return r;
            }

            try
            {
                var fi = new FileInfo(path);
                // The size is checked before any bytes are read.
                if (fi.Length > MaxTotalBytes)
                {
                    r.Error = "파일이 너무 큽니다";
                    return r;
                }
                byte[] all = File.ReadAllBytes(path);
                return ReadBytes(all);
            }
            catch (Exception ex)
            {
                // Any exception becomes the error message, and Ok stays false.
                r.Error = ex.Message;
                return r;
            }
        }

        /// <summary>ZIP 바이트에서 속을 읽습니다.</summary>
        public static BagResult ReadBytes(byte[] all)
        {
            var r = new BagResult();
            if (all == null || all.Length == 0)
            {
                r.Error = "파일이 비었습니다";
                return r;
            }

            try
            {
                int eocd = ZipEocd.FindInTail(all, 0, all.Length);
                // A return of -1 means no end record was found.
                if (eocd == -1)
                {
                    r.Error = "압축 형식이 아닙니다";
                    return r;
                }

                ZipEndOfCentralDirectory endRecord = ZipEocd.ParseWithZip64(all, eocd);
                long cdOffset = (long)endRecord.CentralDirectoryOffset;
                long cdSize = (long)endRecord.CentralDirectorySize;
                // Comparing cdSize against all.Length - cdOffset avoids overflowing the sum. Since
                // both values are then at most all.Length, the int casts below keep their values.
                if (cdOffset < 0 || cdSize < 0 || cdOffset > all.Length || cdSize > all.Length - cdOffset)
                {
                    r.Error = "압축파일을 읽지 못했습니다";
                    return r;
                }

                List<ZipEntryRaw> entriesList = ZipEocd.RequireAllRead(endRecord, ZipCentralDirectory.Read(new ReadOnlyMemory<byte>(all, (int)cdOffset, (int)cdSize)));
                long totalPlain = 0;

                using (var file = new MemoryStream(all, writable: false))
                {
                    foreach (ZipEntryRaw entry in entriesList)
                    {
                        // Directories and encrypted entries are skipped and do not count against
                        // the budget.
                        if (entry.IsDirectory) continue;
                        if (entry.IsEncrypted) continue;

                        // The budget counts the sizes the directory declares. Going over it
                        // returns Ok false, even though earlier entries are already in Entries.
                        totalPlain += (long)entry.UncompressedSize;
                        if (totalPlain > MaxTotalBytes)
                        {
                            r.Error = "속이 너무 큽니다";
                            return r;
                        }

                        // Names are decoded with code page 65001, which is UTF-8.
                        string itempath = ZipNames.Resolve(entry, 65001);
                        // Entry checksums are not verified.
                        byte[] plain = ZipEntryReader.ReadEntryBytes(file, entry, verifyCrc: false, password: null);
                        r.Entries[itempath] = plain;
                    }
                }

                // Ok requires at least one entry. An archive holding only directories or encrypted
                // entries reports an error.
                r.Ok = r.Entries.Count > 0;
                if (!r.Ok) r.Error = "안에 파일이 없습니다";
                return r;
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
                return r;
            }
        }
    }
}
