using System;
using System.IO;

namespace DradeRa.Core.Formats.Media;

/// <summary>
/// mp4/m4v/mov(ISO BMFF) 컨테이너 상자를 읽어 <c>moov</c>→<c>mvhd</c>의 원본 촬영 시각을 얻는다.
/// </summary>
/// <remarks>
/// <para>MP4 시간은 1904-01-01T00:00:00Z에서 초를 센다. unix 기원 epoch을 쓰지 않는다.</para>
/// <para>mvhd의 creation_time은 version 0이면 32비트, 1이면 64비트다. creation_time을 읽을 만큼 앞쪽만 해석한다.</para>
/// <para>파이프 같은 비탐색 스트림(<c>CanSeek == false</c>)은 바로 포기하고 null을 돌려준다.</para>
/// <para>한 층에서 훑는 상자 수에 상한을 두고, 깨진 상자 길이가 나오면 null로 되돌린다.</para>
/// </remarks>
public static class Mp4Date
{
    /// <summary>mp4/mov 시각 기원(1904-01-01 UTC).</summary>
    private static readonly DateTime AppleEpoch = new(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>unix 기원(1970-01-01). 받아들일 시각의 하한으로 쓴다.</summary>
    private static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>한 층에서 훑는 상자 수 상한.</summary>
    private const int MaxBoxPasses = 1000;

    public static DateTime? ReadUtc(Stream s)
    {
        if (s == null) return null;
        // 탐색 불가(파이프 등)는 상자 구조를 훑을 수 없다.
        if (!s.CanSeek) return null;

        try
        {
            long fileLength = s.Length;
            long position = 0;
            // The pass limit bounds the scan even when boxes are tiny or odd.
            for (int pass = 0; position < fileLength && pass < MaxBoxPasses; pass++)
            {
                long boxStart = position;
                s.Position = position;
                byte[] head = new byte[8];
                if (s.Read(head, 0, 8) < 8) break;

                uint size32 = ((uint)head[0] << 24) | ((uint)head[1] << 16) | ((uint)head[2] << 8) | head[3];
                string typeTag = System.Text.Encoding.ASCII.GetString(head, 4, 4);

                long boxEnd;
                // Size 1 means a 64-bit largesize follows the 8-byte header. A value above
                // long.MaxValue turns negative after the cast and fails the check below.
                if (size32 == 1)
                {
                    byte[] ext = new byte[8];
                    if (s.Read(ext, 0, 8) < 8) break;
                    ulong size64 = BigEndian(ext, 0, 8);
                    boxEnd = boxStart + (long)size64;
                }
                else if (size32 == 0)
                {
                    boxEnd = fileLength;
                }
                else
                {
                    // Sizes 2 to 7 cannot hold the box's own header.
                    if (size32 < 8) return null; // 위조/깨진 길이
                    boxEnd = boxStart + size32;
                }

                // A box that does not move forward or that overruns the file ends the scan. This
                // also prevents a loop that never ends.
                if (boxEnd <= boxStart || boxEnd > fileLength) break;

                if (typeTag == "moov")
                {
                    var utc = ReadMoov(s, boxStart, boxEnd);
                    // A moov without a usable date does not end the search. Scanning goes on at
                    // the top level.
                    if (utc != null) return utc;
                }

                position = boxEnd;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>moov 내부에서 mvhd 안의 creation_time을 찾아 UTC로 바꾼다.</summary>
    private static DateTime? ReadMoov(Stream s, long moovStart, long moovEnd)
    {
        try
        {
            long position = moovStart + 8;
            for (int pass = 0; position < moovEnd && pass < MaxBoxPasses; pass++)
            {
                long boxStart = position;
                s.Position = position;
                byte[] head = new byte[8];
                if (s.Read(head, 0, 8) < 8) break;

                uint size32 = ((uint)head[0] << 24) | ((uint)head[1] << 16) | ((uint)head[2] << 8) | head[3];
                string typeTag = System.Text.Encoding.ASCII.GetString(head, 4, 4);

                long boxEnd;
                if (size32 == 1)
                {
                    byte[] ext = new byte[8];
                    if (s.Read(ext, 0, 8) < 8) break;
                    ulong size64 = BigEndian(ext, 0, 8);
                    boxEnd = boxStart + (long)size64;
                }
                else if (size32 == 0)
                {
                    boxEnd = moovEnd;
                }
                else
                {
                    if (size32 < 8) return null; // 위조/깨진 길이
                    boxEnd = boxStart + size32;
                }

                // Child boxes must lie inside moov. If they do not, the moov is given up.
                if (boxEnd <= boxStart || boxEnd > moovEnd) break;

                if (typeTag == "mvhd")
                {
                    // The first mvhd decides the result, even when it gives null.
                    return ReadMvhd(s, boxStart + 8, boxEnd);
                }

                position = boxEnd;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>mvhd의 version(1바이트)·flags(3바이트)를 읽어 32/64비트 시각 필드 폭을 정한다.</summary>
    private static DateTime? ReadMvhd(Stream s, long bodyStart, long bodyEnd)
    {
        try
        {
            s.Position = bodyStart;
            // The whole body is buffered. Its size is bounded by moovEnd, which is at most the
            // file length. A single Read may return fewer bytes, so got is checked.
            byte[] buf = new byte[bodyEnd - bodyStart];
            int got = s.Read(buf, 0, buf.Length);
            if (got < 4) return null;

            // One version byte and three flag bytes come first, so creation_time starts at offset
            // 4.
            int version = buf[0];
            long seconds;
            if (version == 0)
            {
                if (got < 8) return null;
                seconds = (long)BigEndian(buf, 4, 4);
            }
            else
            {
                if (got < 12) return null;
                ulong big = BigEndian(buf, 4, 8);
                // This keeps the cast to long from going negative.
                if (big > (ulong)long.MaxValue) return null;
                seconds = (long)big;
            }

            // Zero means the time was never set.
            if (seconds == 0) return null;

            // For example, 2,082,844,800 seconds is 1970-01-01T00:00:00Z (24,107 days). If
            // AddSeconds throws on a huge value, the catch returns null.
            var utc = AppleEpoch.AddSeconds(seconds);
            // 1970년 이후, 현재 시각 하루 뒤까지만 받는다.
            if (utc < UnixEpoch || utc > DateTime.UtcNow.AddDays(1)) return null;
            return utc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>빅엔디언 uint를 읽는다(mp4가 BE).</summary>
    private static ulong BigEndian(byte[] b, int offset, int count)
    {
        ulong v = 0;
        for (int i = 0; i < count; i++) v = (v << 8) | b[offset + i];
        return v;
    }

    /// <summary>
    /// Any failure to open or read the file gives null, not an exception.
    /// </summary>
    public static DateTime? ReadUtc(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            return ReadUtc(fs);
        }
        catch
        {
            return null;
        }
    }
}
