using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Alz
{
    public sealed class AlzEntry
    {
        public string Name { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public long CompressedSize { get; set; }
        public uint Crc { get; set; }
        public bool HasCrc { get; set; }
        public int Method { get; set; }
        public DateTime Modified { get; set; }
        public int DataOffset { get; set; }
        public bool IsEncrypted { get; set; }
    }

    public static class AlzReader
    {
        private const string Kind = "alz";
        private static readonly Encoding Cp949;

        static AlzReader()
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                Cp949 = Encoding.GetEncoding(949);
            }
            catch
            {
                Cp949 = Encoding.UTF8;
            }
        }

        public static bool LooksLikeAlz(byte[] data)
        {
            if (data == null || data.Length < 8) return false;
            return data[0] == 0x41 && data[1] == 0x4C && data[2] == 0x5A && data[3] == 0x01;
        }

        public static List<AlzEntry> ReadEntries(byte[] data)
        {
            if (!LooksLikeAlz(data)) throw new InvalidDataException("alz 파일이 아닙니다");

            int pos = 8;
            var entries = new List<AlzEntry>();
            bool endFound = false;

            while (pos < data.Length)
            {
                KoreanArchiveBytes.Need(data, pos, 4, Kind);
                uint marker = KoreanArchiveBytes.U32(data, pos);
                pos += 4;

                // 0x015A4C43·0x025A4C43 은 끝 표시. 뒤는 더 볼 것이 없다.
                if (marker == 0x015A4C43u || marker == 0x025A4C43u) { endFound = true; break; }
                if (marker != 0x015A4C42u) throw new InvalidDataException("alz 파일이 망가졌습니다");

                KoreanArchiveBytes.Need(data, pos, 9, Kind);
                int nameLen = KoreanArchiveBytes.U16(data, pos);
                byte attr1 = data[pos + 2];
                uint dosTime = KoreanArchiveBytes.U32(data, pos + 3);
                byte attr2 = data[pos + 7];
                pos += 9;

                int lenSize = (attr2 >> 4) & 0x0F;
                bool encrypted = (attr2 & 0x01) != 0;
                int method = 0;
                uint crc = 0;
                bool hasCrc = false;
                long compSize;
                long origSize;

                if (lenSize == 0) { compSize = 0; origSize = 0; }
                else if (lenSize == 1 || lenSize == 2 || lenSize == 4 || lenSize == 8)
                {
                    KoreanArchiveBytes.Need(data, pos, 6 + 2L * lenSize, Kind);
                    method = data[pos];
                    crc = KoreanArchiveBytes.U32(data, pos + 2);
                    hasCrc = true;
                    pos += 6;
                    compSize = KoreanArchiveBytes.UN(data, pos, lenSize, Kind);
                    pos += lenSize;
                    origSize = KoreanArchiveBytes.UN(data, pos, lenSize, Kind);
                    pos += lenSize;
                }
                else
                {
                    throw new InvalidDataException("alz 파일이 망가졌습니다");
                }

                if (nameLen == 0) throw new InvalidDataException("alz 파일이 망가졌습니다");
                KoreanArchiveBytes.Need(data, pos, nameLen, Kind);
                string name = Cp949.GetString(data, pos, nameLen).Replace('\\', '/');
                pos += nameLen;

                if (encrypted)
                {
                    KoreanArchiveBytes.Need(data, pos, 12, Kind);
                    pos += 12;
                }

                KoreanArchiveBytes.Need(data, pos, compSize, Kind);
                int dataOffset = pos;
                pos += (int)compSize;

                if (entries.Count >= KoreanArchiveBytes.MaxEntries)
                    throw new NotSupportedException("항목이 너무 많은 alz 는 아직 읽지 못합니다");

                entries.Add(new AlzEntry
                {
                    Name = name,
                    IsDirectory = (attr1 & 0x10) != 0,
                    Size = origSize,
                    CompressedSize = compSize,
                    Crc = crc,
                    HasCrc = hasCrc,
                    Method = method,
                    Modified = FromDosTime(dosTime),
                    DataOffset = dataOffset,
                    IsEncrypted = encrypted,
                });
            }

            if (!endFound) throw new InvalidDataException("alz 의 끝 표시가 없습니다 — 뒤가 잘렸을 수 있습니다");
            return entries;
        }

        public static byte[] ReadEntryBytes(byte[] data, AlzEntry entry)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (entry.IsEncrypted) throw new NotSupportedException("암호가 걸린 alz 는 아직 못 풉니다");
            if (entry.IsDirectory) return Array.Empty<byte>();

            if (entry.DataOffset < 0 || entry.CompressedSize < 0 || entry.Size < 0
                || entry.CompressedSize > data.Length - Math.Min(entry.DataOffset, data.Length)
                || entry.DataOffset > data.Length)
                throw new InvalidDataException("alz 파일이 끊겼습니다");

            byte[] output;
            if (entry.Method == 0)
            {
                if (entry.CompressedSize != entry.Size)
                    throw new InvalidDataException("alz 항목의 크기가 적힌 것과 다릅니다: " + entry.Name);
                output = new byte[entry.CompressedSize];
                Array.Copy(data, entry.DataOffset, output, 0, output.Length);
            }
            else if (entry.Method == 2)
            {
                output = KoreanArchiveBytes.Inflate(data, entry.DataOffset, (int)entry.CompressedSize, entry.Size, Kind, entry.Name);
            }
            else
            {
                throw new NotSupportedException("이 판은 alz 의 압축 방식 " + entry.Method.ToString(CultureInfo.InvariantCulture) + " 번을 못 풉니다 (0·2 번만 풉니다). 이 번호를 알려 주시면 붙이겠습니다");
            }

            if (output.Length != entry.Size)
                throw new InvalidDataException("alz 항목의 크기가 적힌 것과 다릅니다: " + entry.Name);
            if (entry.HasCrc && Crc32.Compute(output) != entry.Crc)
                throw new InvalidDataException("alz 항목이 손상됐습니다 (지문 불일치): " + entry.Name);

            return output;
        }

        private static DateTime FromDosTime(uint v)
        {
            int sec = ((int)v & 0x1F) * 2;
            int minute = (int)((v >> 5) & 0x3F);
            int hour = (int)((v >> 11) & 0x1F);
            int day = (int)((v >> 16) & 0x1F);
            int month = (int)((v >> 21) & 0x0F);
            int year = (int)((v >> 25) & 0x7F) + 1980;
            try
            {
                return new DateTime(year, month, day, hour, minute, sec, DateTimeKind.Unspecified);
            }
            catch
            {
                return new DateTime(1980, 1, 1);
            }
        }
    }
}
