namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 이어 붙일 파일 하나를 살펴본 것.
/// </summary>
public sealed class ConcatFacts
{
    /// <summary>화면 너비(픽셀). 알 수 없으면 0.</summary>
    public int Width { get; set; }

    /// <summary>화면 높이(픽셀). 알 수 없으면 0.</summary>
    public int Height { get; set; }

    /// <summary>오디오 채널 수. 알 수 없으면 0(이때는 견주지 않는다).</summary>
    public int Channels { get; set; }

    /// <summary>오디오 샘플링 빠르기(Hz). 알 수 없으면 0.</summary>
    public int SampleRate { get; set; }

    /// <summary>HDR 인가. 알 수 없으면 <c>null</c>.</summary>
    public bool? IsHdr { get; set; }

    /// <summary>프레임 빠르기(fps). 알 수 없으면 0.</summary>
    public double Fps { get; set; }

    /// <summary>길이(초). 알 수 없으면 0.</summary>
    public double DurationSeconds { get; set; }

    /// <summary>비디오 코덱 이름. 영상이 없으면 비워 둔다.</summary>
    public string VideoCodec { get; set; } = string.Empty;

    /// <summary>오디오 코덱 이름. 오디오가 없으면 비워 둔다.</summary>
    public string AudioCodec { get; set; } = string.Empty;

    /// <summary>영상 갈래마다의 설명.</summary>
    public List<string> VideoStreamLabels { get; } = new();

    /// <summary>영상 갈래 수.</summary>
    public int VideoStreamCount { get; set; }
}

/// <summary>
/// 다시 인코딩하지 않고 이어 붙일 수 있는지의 결과.
/// </summary>
public sealed class ConcatCompatResult
{
    /// <summary>손실 없이 이을 수 있는가.</summary>
    public bool CanCopy { get; set; }

    /// <summary>손실 없이 잇지 못하는 까닭. 없으면 비워 둔다.</summary>
    public List<string> Problems { get; } = new();

    /// <summary>어떻게 붙일지의 안내.</summary>
    public string Advice { get; set; } = string.Empty;
}

/// <summary>
/// 이어 붙일 파일들이 다시 인코딩 없이 붙을 수 있는지 본다.
/// </summary>
public static class ConcatCompat
{
    /// <summary>
    /// 첫 파일을 기준으로 나머지를 견준다. 영상·오디오 유무, 코덱, 화면 크기, 채널 수,
    /// 샘플링 빠르기가 다르면 까닭에 적는다.
    /// </summary>
    /// <param name="names">붙이는 차례대로의 파일 이름.</param>
    /// <param name="facts">파일마다 살펴본 것(이름과 같은 차례).</param>
    /// <returns>견준 결과와 안내.</returns>
    public static ConcatCompatResult Check(
        IReadOnlyList<string> names,
        IReadOnlyList<ConcatFacts> facts)
    {
        ConcatCompatResult r = new();
        // Fewer than two files fails before the names are checked.
        if (facts == null || facts.Count < 2)
        {
            r.CanCopy = false;
            r.Problems.Add("붙이려면 파일이 둘 이상 있어야 합니다");
            r.Advice = "파일을 더 담으십시오";
            return r;
        }

        if (names == null || names.Count != facts.Count)
        {
            r.CanCopy = false;
            r.Problems.Add("파일 이름과 살펴본 것의 수가 다릅니다");
            r.Advice = "다시 담아 주십시오";
            return r;
        }

        ConcatFacts first = facts[0];
        string firstName = names[0];

        // Each file is compared with the first, not with its neighbour, so a first file that
        // differs marks every other file.
        for (int k = 1; k < facts.Count; k++)
        {
            ConcatFacts one = facts[k];
            string oneName = names[k];

            // Presence is judged by a non-empty codec name. Stream count, fps, HDR and duration
            // are not compared.
            bool vFirst = !string.IsNullOrEmpty(first.VideoCodec);
            bool vOne = !string.IsNullOrEmpty(one.VideoCodec);
            if (vFirst != vOne)
            {
                if (vOne)
                {
                    r.Problems.Add("「" + oneName + "」에는 영상이 있는데 「" + firstName + "」에는 없습니다");
                }
                else
                {
                    // Reached when the first file has video and this one does not.
                    r.Problems.Add("「" + oneName + "」에는 영상이 없습니다");
                }
            }
            else if (vFirst && vOne)
            {
                if (!string.Equals(first.VideoCodec, one.VideoCodec, StringComparison.OrdinalIgnoreCase))
                {
                    r.Problems.Add("「" + oneName + "」의 비디오 코덱이 다릅니다 (" + first.VideoCodec + " vs " + one.VideoCodec + ")");
                }

                // Size 0 (unknown) is still compared, so unknown against known counts as a
                // difference, unlike channels and sample rate.
                if (first.Width != one.Width || first.Height != one.Height)
                {
                    r.Problems.Add("「" + oneName + "」의 화면 크기가 다릅니다 (" + first.Width + "×" + first.Height + " vs " + one.Width + "×" + one.Height + ")");
                }
            }

            bool aFirst = !string.IsNullOrEmpty(first.AudioCodec);
            bool aOne = !string.IsNullOrEmpty(one.AudioCodec);
            if (aFirst != aOne)
            {
                if (aOne)
                {
                    r.Problems.Add("「" + oneName + "」에는 오디오가 있는데 「" + firstName + "」에는 없습니다");
                }
                else
                {
                    r.Problems.Add("「" + oneName + "」에는 오디오가 없습니다");
                }
            }
            else if (aFirst && aOne)
            {
                if (!string.Equals(first.AudioCodec, one.AudioCodec, StringComparison.OrdinalIgnoreCase))
                {
                    r.Problems.Add("「" + oneName + "」의 오디오 코덱이 다릅니다 (" + first.AudioCodec + " vs " + one.AudioCodec + ")");
                }

                // Zero means unknown, and the check is skipped if either side is 0.
                if (first.Channels > 0 && one.Channels > 0 && first.Channels != one.Channels)
                {
                    r.Problems.Add("「" + oneName + "」의 오디오 갈래 수가 다릅니다 (" + first.Channels + " vs " + one.Channels + ")");
                }

                if (first.SampleRate > 0 && one.SampleRate > 0 && first.SampleRate != one.SampleRate)
                {
                    r.Problems.Add("「" + oneName + "」의 오디오 빠르기가 다릅니다 (" + first.SampleRate + "Hz vs " + one.SampleRate + "Hz)");
                }
            }
        }

        // CanCopy depends only on whether any problem was recorded.
        if (r.Problems.Count == 0)
        {
            r.CanCopy = true;
            r.Advice = "다시 인코딩하지 않고 그대로 붙일 수 있습니다";
        }
        else
        {
            r.CanCopy = false;
            r.Advice = "다시 인코딩해서 맞춰 붙입니다. 시간이 걸리지만 깨지지 않습니다";
        }

        return r;
    }

    /// <summary>
    /// 결과를 사람이 읽을 글로 만든다. 그대로 붙일 수 있으면 안내만, 아니면 까닭들 뒤에 안내를 붙인다.
    /// </summary>
    public static string Summarize(ConcatCompatResult? r)
    {
        if (r == null)
        {
            return "살펴보지 못했습니다";
        }

        if (r.CanCopy)
        {
            return r.Advice;
        }

        // One problem per line, with the advice as the last line.
        return string.Join("\n", r.Problems) + "\n" + r.Advice;
    }
}

/// <summary>
/// 이어 붙인 결과의 뒤쪽이 빠진 까닭을 ffmpeg 가 남긴 글에서 찾는다.
/// </summary>
public static class ConcatLoss
{
    /// <summary>
    /// ffmpeg 가 남긴 글에서 열지 못했거나 읽다 막힌 파일을 찾아 안내문을 만든다.
    /// </summary>
    /// <param name="ffmpegSaid">ffmpeg 가 남긴 글.</param>
    /// <returns>사람이 읽을 안내문. 해당 없으면 빈 글.</returns>
    public static string Find(string? ffmpegSaid)
    {
        if (string.IsNullOrEmpty(ffmpegSaid))
        {
            return string.Empty;
        }

        // Splitting on '\n' and then trimming also removes the '\r' of CRLF output.
        string[] lines = ffmpegSaid.Split('\n');
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // The first matching line decides. On a single line, "Impossible to open" is checked
            // before the demuxing error.
            int open = line.IndexOf("Impossible to open", StringComparison.Ordinal);
            if (open >= 0)
            {
                string name = Quoted(line.Substring(open));
                if (name.Length > 0)
                {
                    return "「" + name + "」를 열지 못해, 그 파일부터 뒤가 빠졌습니다 — 그 파일을 빼거나 고친 뒤 다시 합쳐 주세요";
                }

                return "열지 못한 파일이 있어 그 뒤가 빠졌습니다 — 목록의 파일을 하나씩 재생해 보고 안 되는 것을 빼 주세요";
            }

            if (line.IndexOf("Error during demuxing", StringComparison.Ordinal) >= 0)
            {
                return "읽다가 막힌 파일이 있어 그 뒤가 빠졌습니다 — 목록의 파일을 하나씩 재생해 보고 안 되는 것을 빼 주세요";
            }
        }

        return string.Empty;
    }

    private static string Quoted(string text)
    {
        // ffmpeg는 이름을 홑따옴표로 싼다: Impossible to open '경로'
        int start = text.IndexOf('\'');
        // The name spans from the first quote to the last, so quotes inside the path are kept.
        // "Impossible to open '/x/b.mp4'" gives "b.mp4".
        int end = text.LastIndexOf('\'');
        if (start < 0 || end <= start)
        {
            return string.Empty;
        }

        string path = text.Substring(start + 1, end - start - 1);

        try
        {
            return Path.GetFileName(path);
        }
        catch (ArgumentException)
        {
            // If the path cannot be parsed, the whole quoted text is shown instead.
            return path;
        }
    }
}
