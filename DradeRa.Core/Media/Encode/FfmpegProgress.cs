/*
 * Reads ffmpeg's progress output and turns it into display text and time estimates. ReadAll drains
 * the reader into one string. If a callback is given, it also cuts the stream into lines at each
 * '\r' or '\n' and passes every line that TryParse accepts on as an EncodeTick. Label and
 * RemainingSeconds then combine a tick with the source's total length in seconds.
 */
using System.Globalization;
using System.Text;

namespace DradeRa.Core.Media.Encode;

/// <summary>ffmpeg가 stderr로 흘리는 진행 줄. <c>time=00:01:23.45 bitrate= 8421.3kbits/s speed= 6.4x</c>꼴의
/// 줄을 읽어 몇 초까지 왔는지·몇 배속인지·fps를 낸다.</summary>
public static class FfmpegProgress
{
    public static bool TryParse(string line, out EncodeTick tick)
    {
        // On any false return the caller gets a default tick. Speed and Fps are only set when
        // present and positive, so they keep their default otherwise.
        tick = default;
        if (string.IsNullOrEmpty(line)) return false;
        int p = line.IndexOf("time=", System.StringComparison.Ordinal);
        if (p < 0) return false;
        // Word skips spaces after the key, so "time= 00:01:23.45" and "time=00:01:23.45" both
        // yield "00:01:23.45". That clock gives 0*3600 + 1*60 + 23.45 = 83.45 seconds. A value
        // such as "N/A" has no colons and is rejected.
        string clock = Word(line, p + 5);
        string[] parts = clock.Split(':');
        if (parts.Length != 3) return false;
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int h)
         || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int m)
         || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double s)) return false;
        if (h < 0 || m < 0 || s < 0) return false;
        tick.Seconds = h * 3600 + m * 60 + s;

        int sp = line.IndexOf("speed=", System.StringComparison.Ordinal);
        // TrimEnd('x') turns "6.4x" into 6.4. A value that does not parse, or one that is zero,
        // leaves Speed unset.
        if (sp >= 0 && double.TryParse(Word(line, sp + 6).TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out double speed) && speed > 0)
            tick.Speed = speed;
        int fp = line.IndexOf("fps=", System.StringComparison.Ordinal);
        if (fp >= 0 && double.TryParse(Word(line, fp + 4), NumberStyles.Float, CultureInfo.InvariantCulture, out double fps) && fps > 0)
            tick.Fps = fps;
        return true;
    }

    /// <summary>ffmpeg의 stderr를 다 읽어 돌려준다. onTick이 있으면 진행 줄마다 EncodeTick을
    /// 넘긴다. onTick이 던진 예외는 삼킨다.</summary>
    public static string ReadAll(System.IO.TextReader reader, System.Action<EncodeTick>? onTick)
    {
        var all = new StringBuilder();
        var line = new StringBuilder();
        var cbuf = new char[4096];
        int n;
        // Reading raw chunks rather than whole lines lets a bare '\r' end a line, so
        // carriage-return-separated progress updates are reported as they arrive.
        while ((n = reader.Read(cbuf, 0, cbuf.Length)) > 0)
        {
            // The complete text is kept whether or not onTick is set; the line splitting below
            // runs only when there is a callback.
            all.Append(cbuf, 0, n);
            if (onTick is null) continue;
            for (int i = 0; i < n; i++)
            {
                char c = cbuf[i];
                if (c == '\r' || c == '\n')
                {
                    // A "\r\n" pair yields an empty line between its two characters, which this
                    // check skips. Text after the last line break is returned but never parsed for
                    // a tick.
                    if (line.Length > 0)
                    {
                        if (TryParse(line.ToString(), out EncodeTick tick))
                        {
                            try { onTick(tick); } catch { /* 받는 쪽이 실패해도 읽기는 이어 간다 */ }
                        }
                        line.Clear();
                    }
                }
                else if (line.Length < 2000)  // 비정상 원본에서 줄이 끝없이 자랄 때의 선
                    line.Append(c);
            }
        }
        return all.ToString();
    }

    /// <summary>사용자가 읽는 한 줄: "37% · 6.4배속" 또는 원본 시간을 모를 때 지난 시간이나 "도는 중".</summary>
    public static string Label(EncodeTick tick, double totalSeconds)
    {
        string head;
        // The percentage is clamped to 0..100 and floored. For example, 30 s of an 80 s source
        // gives 37.5, which is shown as "37%".
        if (totalSeconds > 0)
            head = ((int)System.Math.Floor(System.Math.Max(0, System.Math.Min(100, tick.Seconds * 100 / totalSeconds)))).ToString(CultureInfo.InvariantCulture) + "%";
        else
        {
            // Without a known total, the elapsed time from MediaPreview.Duration is shown. If that
            // comes back empty, "도는 중" is shown instead.
            head = MediaPreview.Duration(tick.Seconds);
            if (head.Length == 0) head = "도는 중";
        }
        // Speeds of 10 or more lose their decimals: 12.3 shows as "12", 6.4 as "6.4" and 2.0 as
        // "2".
        return tick.Speed > 0 ? $"{head} · {tick.Speed.ToString(tick.Speed >= 10 ? "0" : "0.#", CultureInfo.InvariantCulture)}배속" : head;
    }

    /// <summary>남은 초(속력으로 나눈다). 알 수 없으면 -1.</summary>
    public static double RemainingSeconds(EncodeTick tick, double totalSeconds)
    {
        // Returns -1 when the total is unknown, the speed is unknown, or the position has reached
        // the end. For example, a 600 s source at 120 s running at 4x leaves (600 − 120) / 4 = 120
        // s.
        if (totalSeconds <= 0 || tick.Speed <= 0 || tick.Seconds >= totalSeconds) return -1;
        return (totalSeconds - tick.Seconds) / tick.Speed;
    }

    private static string Word(string line, int from)
    {
        int i = from;
        while (i < line.Length && line[i] == ' ') i++;
        int j = i;
        while (j < line.Length && line[j] != ' ') j++;
        return line.Substring(i, j - i);
    }
}
