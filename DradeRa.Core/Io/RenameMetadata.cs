using DradeRa.Core.Formats.Audio;
using DradeRa.Core.Formats.Images;
using DradeRa.Core.Formats.Media;

namespace DradeRa.Core.Io;

/// <summary>
/// 이름 짓기에 쓰는 파일 속 정보 — 사진·영상을 찍은 때(EXIF·mp4 mvhd)와 MP3 꼬리표(ID3).
/// 읽지 못하면 없는 것으로 돌려준다.
/// </summary>
public static class RenameMetadata
{
    /// <summary>EXIF 는 파일 앞쪽에 있다 — 이만큼만 읽는다.</summary>
    private const int ExifHeadBytes = 256 * 1024;

    /// <summary>ID3v2 꼬리표를 읽는 상한(표지 그림이 크면 잘린 채 읽는다).</summary>
    private const int MaxTagBytes = 16 * 1024 * 1024;

    /// <summary>찍은 때(이 PC 의 시각). jpg 는 EXIF, mp4·mov·m4v·3gp 는 mvhd 에서 읽는다.</summary>
    public static DateTime? TakenAt(string path)
    {
        try
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext is ".mp4" or ".mov" or ".m4v" or ".3gp")
                return Mp4Date.ReadUtc(path)?.ToLocalTime();
            if (ext is not (".jpg" or ".jpeg")) return null;
            var exif = ExifDate.Read(ReadHead(path, ExifHeadBytes));
            if (!exif.Ok) return null;
            return new DateTime(exif.Year, exif.Month, exif.Day, exif.Hour, exif.Minute, exif.Second, DateTimeKind.Local);
        }
        catch (Exception)
        {
            // 깨진 사진 하나가 미리보기 전체를 멈추게 두지 않는다 — 날짜가 없는 것으로 본다.
            return null;
        }
    }

    /// <summary>MP3 의 꼬리표 — 앞머리 ID3v2 와 끝 128바이트 ID3v1. 없거나 못 읽으면 빈 꼬리표.</summary>
    public static Id3Tags SongTags(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var head = new byte[(int)Math.Min(fs.Length, 10)];
            ReadFull(fs, head);
            if (head.Length == 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
            {
                int size = (head[6] << 21) | (head[7] << 14) | (head[8] << 7) | head[9];
                var whole = new byte[(int)Math.Min(fs.Length, 10L + Math.Min(size, MaxTagBytes))];
                fs.Position = 0;
                ReadFull(fs, whole);
                head = whole;
            }
            var tail = Array.Empty<byte>();
            if (fs.Length >= 128)
            {
                tail = new byte[128];
                fs.Position = fs.Length - 128;
                ReadFull(fs, tail);
            }
            return Id3Reader.Read(head, tail);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new Id3Tags();
        }
    }

    private static byte[] ReadHead(string path, int max)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var head = new byte[(int)Math.Min(fs.Length, max)];
        ReadFull(fs, head);
        return head;
    }

    private static void ReadFull(Stream s, byte[] buffer)
    {
        int at = 0;
        while (at < buffer.Length)
        {
            int n = s.Read(buffer, at, buffer.Length - at);
            if (n <= 0) break;
            at += n;
        }
    }
}
