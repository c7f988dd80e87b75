using System;
using System.Text;

namespace DradeRa.Core.Formats.Audio
{
    // MP3 의 꼬리표(ID3) 읽기. 앞머리의 v2(ID3)와 끝 128바이트 v1(TAG)을 다룬다.
    // CP949 자리표가 있으면 우선 쓰고, 안 맞으면 Latin-1 로 옮긴다(바이트를 ISO 8859-1 문자열로 두는 옛 방식 그대로).
    public static class Id3Reader
    {
        static Id3Reader()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static Id3Tags Read(byte[] head, byte[] tail128)
        {
            var tags = new Id3Tags();
            try
            {
                if (head.Length >= 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
                {
                    int version = head[3];
                    if (version == 2 || version == 3 || version == 4)
                        ParseV2(head, version, tags);
                }
                if (tail128 != null && tail128.Length == 128 && tail128[0] == 'T' && tail128[1] == 'A' && tail128[2] == 'G')
                    ParseV1(tail128, tags);
            }
            catch
            {
                // 잘린 꼬리표는 그냥 비운 채로 둔다.
            }
            return tags;
        }

        private static void ParseV2(byte[] data, int version, Id3Tags tags)
        {
            int pos = 10;
            int tagSize = (data[6] << 21) | (data[7] << 14) | (data[8] << 7) | data[9];
            int end = 10 + tagSize;
            if (end > data.Length) end = data.Length;

            // 확장 머리(플래그 0x40)는 건너뜀.
            if ((data[5] & 0x40) != 0)
            {
                if (pos + 4 > end) return;
                int extSize;
                if (version == 3)
                {
                    extSize = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    pos += 4;
                }
                else
                {
                    extSize = (data[pos] << 21) | (data[pos + 1] << 14) | (data[pos + 2] << 7) | data[pos + 3];
                    pos += 4;
                }
                pos += extSize;
                if (pos > end) return;
            }

            while (pos < end)
            {
                if (version == 2)
                {
                    if (pos + 6 > end) break;
                    string id = Encoding.ASCII.GetString(data, pos, 3);
                    int size = (data[pos + 3] << 16) | (data[pos + 4] << 8) | data[pos + 5];
                    pos += 6;
                    if (size <= 0 || pos + size > end) break;
                    ProcessFrame(id, data, pos, size, version, tags);
                    pos += size;
                }
                else
                {
                    if (pos + 10 > end) break;
                    if (data[pos] == 0) break; // 여백
                    string id = Encoding.ASCII.GetString(data, pos, 4);
                    int size;
                    if (version == 3)
                        size = (data[pos + 4] << 24) | (data[pos + 5] << 16) | (data[pos + 6] << 8) | data[pos + 7];
                    else
                        size = (data[pos + 4] << 21) | (data[pos + 5] << 14) | (data[pos + 6] << 7) | data[pos + 7];
                    pos += 10;
                    if (size <= 0 || pos + size > end) break;
                    ProcessFrame(id, data, pos, size, version, tags);
                    pos += size;
                }
            }
        }

        private static void ProcessFrame(string id, byte[] data, int offset, int size, int version, Id3Tags tags)
        {
            if (size <= 0) return;

            string target = null;
            if (version == 2)
            {
                if (id == "TT2") target = "Title";
                else if (id == "TP1") target = "Artist";
                else if (id == "TAL") target = "Album";
                else if (id == "TRK") target = "Track";
                else if (id == "TYE") target = "Year";
            }
            else
            {
                if (id == "TIT2") target = "Title";
                else if (id == "TPE1") target = "Artist";
                else if (id == "TALB") target = "Album";
                else if (id == "TRCK") target = "Track";
                else if (id == "TYER" || id == "TDRC") target = "Year";
            }
            if (target == null) return;

            byte enc = data[offset];
            byte[] raw = new byte[size - 1];
            Array.Copy(data, offset + 1, raw, 0, size - 1);

            string value;
            if (enc == 0)
            {
                // ISO-8859-1: CP949 로 그럴듯하면 그쪽을, 아니면 Latin-1.
                bool anyHigh = false;
                for (int i = 0; i < raw.Length; i++) { if (raw[i] >= 0x80) { anyHigh = true; break; } }
                if (anyHigh)
                {
                    string kr = Encoding.GetEncoding(949).GetString(raw);
                    if (!kr.Contains('\uFFFD')) value = kr;
                    else value = Encoding.GetEncoding(28591).GetString(raw);
                }
                else
                {
                    value = Encoding.GetEncoding(28591).GetString(raw);
                }
            }
            else if (enc == 1)
            {
                if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
                    value = Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);
                else if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                    value = Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
                else
                    value = Encoding.Unicode.GetString(raw);
            }
            else if (enc == 2)
            {
                value = Encoding.BigEndianUnicode.GetString(raw);
            }
            else
            {
                value = Encoding.UTF8.GetString(raw);
            }

            value = value.TrimEnd('\0').Trim();

            if (target == "Track" && value.Contains('/'))
                value = value.Split('/')[0].Trim(); // "1/12" -> "1"
            if (target == "Year" && value.Length >= 4)
                value = value.Substring(0, 4);

            if (target == "Title" && tags.Title.Length == 0) tags.Title = value;
            else if (target == "Artist" && tags.Artist.Length == 0) tags.Artist = value;
            else if (target == "Album" && tags.Album.Length == 0) tags.Album = value;
            else if (target == "Track" && tags.Track.Length == 0) tags.Track = value;
            else if (target == "Year" && tags.Year.Length == 0) tags.Year = value;
        }

        private static void ParseV1(byte[] data, Id3Tags tags)
        {
            // 제목 3~32, 가수 33~62, 앨범 63~92, 해 93~96, (1.1 에서 125 가 0 이고 126 != 0)면 트랙
            string title = DecodeV1Field(data, 3, 32);
            string artist = DecodeV1Field(data, 33, 62);
            string album = DecodeV1Field(data, 63, 92);
            string year = DecodeV1Field(data, 93, 96);

            if (tags.Title.Length == 0) tags.Title = title;
            if (tags.Artist.Length == 0) tags.Artist = artist;
            if (tags.Album.Length == 0) tags.Album = album;
            if (tags.Year.Length == 0) tags.Year = year;

            // ID3v1.1 트랙: 125 바이트가 0, 126 바이트가 트랙 번호.
            if (data[125] == 0 && data[126] != 0 && tags.Track.Length == 0)
                tags.Track = data[126].ToString();
        }

        private static string DecodeV1Field(byte[] data, int start, int end)
        {
            var raw = new byte[end - start + 1];
            Array.Copy(data, start, raw, 0, raw.Length);
            // 끝의 null 을 떼고 정리.
            string s;
            bool anyHigh = false;
            for (int i = 0; i < raw.Length; i++) { if (raw[i] >= 0x80) { anyHigh = true; break; } }
            if (anyHigh)
            {
                string kr = Encoding.GetEncoding(949).GetString(raw);
                s = kr.Contains('\uFFFD') ? Encoding.GetEncoding(28591).GetString(raw) : kr;
            }
            else
            {
                s = Encoding.GetEncoding(28591).GetString(raw);
            }
            return s.TrimEnd('\0').Trim();
        }
    }

}
