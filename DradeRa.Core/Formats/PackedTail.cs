using System;
using System.Collections.Generic;
using System.Globalization;

namespace DradeRa.Core.Formats;

/// <summary>
/// 압축된 내용 뒤의 나머지와, 검사값이 없어 성한지 알 수 없는 내용을 파일마다 적어 둡니다.
/// "문제 없음" 과 "검사하지 않음" 을 이 그릇 하나가 말합니다.
/// </summary>
public static class PackedTail
{
    /// <summary>
    /// One lock guards both collections; they are static and shared by every caller.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Paths differing only in letter case count as one file.
    /// </summary>
    private static readonly Dictionary<string, long> Trailing = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Unverified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public const string UnverifiedText = "검사값이 없는 형식이라 내용이 상했는지는 알 수 없습니다";

    public static string TrailingText(long bytes)
    {
        return "압축된 내용 뒤에 다른 자료가 " + bytes.ToString("N0", CultureInfo.InvariantCulture) + "바이트 붙어 있습니다 (내용은 성합니다)";
    }

    /// <summary>내용 뒤의 나머지를 적습니다. 같은 파일이 또 읽혀도 한 줄입니다.</summary>
    public static void NoteTrailing(string? path, long bytes)
    {
        if (string.IsNullOrEmpty(path) || bytes <= 0)
        {
            return;
        }

        lock (Gate)
        {
            // Assigning rather than adding means a second read of the same file replaces the count
            // instead of doubling it.
            Trailing[path] = bytes;
        }
    }

    /// <summary>
    /// 껍데기는 벗겨 냈지만 내용에 검사값이 없어 성한지 모르는 파일을 적습니다.
    /// </summary>
    public static void NoteUnverified(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        lock (Gate)
        {
            Unverified.Add(path);
        }
    }

    /// <summary>이 파일에 적힌 나머지(바이트 수). 없으면 0.</summary>
    public static long TrailingOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return 0;
        }

        lock (Gate)
        {
            return Trailing.TryGetValue(path, out long b) ? b : 0;
        }
    }

    /// <summary>검사값 없이 벗겨 낸 파일인지.</summary>
    public static bool IsUnverified(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        lock (Gate)
        {
            return Unverified.Contains(path);
        }
    }

    /// <summary>
    /// 모인 알림을 문장으로 꺼내고 비웁니다.
    /// </summary>
    public static List<string> TakeLines(bool withUnverified)
    {
        List<string> lines = new List<string>();
        lock (Gate)
        {
            foreach (KeyValuePair<string, long> item in Trailing)
            {
                // The line gives only the byte count, not the path.
                lines.Add(TrailingText(item.Value));
            }

            // However many files are unverified, one line is added and no path is named.
            if (withUnverified && Unverified.Count > 0)
            {
                lines.Add(UnverifiedText);
            }

            // Both sets are cleared even when withUnverified is false, so those entries are
            // dropped unreported.
            Trailing.Clear();
            Unverified.Clear();
        }

        return lines;
    }

    /// <summary>
    /// 이 위치부터 흐름 끝까지의 바이트 수 — 껍데기를 벗겨 내고도 남은 것.
    /// 모두 0 인지도 함께 답합니다.
    /// </summary>
    public static long Measure(PackedSource source, int pos, out bool allZero)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        long count = 0;
        allZero = true;
        while (true)
        {
            // Need may refill and move the bytes, so pos is taken from its result and the buffer
            // is re-read after it.
            pos = source.Need(pos, 1);
            byte[] buffer = source.Buffer;
            if (pos >= buffer.Length)
            {
                break;
            }

            // Once a nonzero byte is seen the scan stops, but counting goes on to the end.
            if (allZero)
            {
                for (int i = pos; i < buffer.Length; i++)
                {
                    if (buffer[i] != 0)
                    {
                        allZero = false;
                        break;
                    }
                }
            }

            // An empty remainder gives 0 and leaves allZero true.
            count += buffer.Length - pos;
            pos = buffer.Length;
        }

        return count;
    }
}
