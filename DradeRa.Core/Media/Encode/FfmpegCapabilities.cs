namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 이 ffmpeg 가 갖고 있는 인코더 목록(영상·소리·자막).
/// </summary>
public sealed class FfmpegCapabilities
{
    private readonly List<string> videoEncoders;
    private readonly List<string> audioEncoders;
    private readonly List<string> subtitleEncoders;

    private FfmpegCapabilities(
        IEnumerable<string> video,
        IEnumerable<string> audio,
        IEnumerable<string> subtitle)
    {
        videoEncoders = new List<string>(video);
        audioEncoders = new List<string>(audio);
        subtitleEncoders = new List<string>(subtitle);
    }

    public IReadOnlyList<string> VideoEncoders => videoEncoders;
    public IReadOnlyList<string> AudioEncoders => audioEncoders;
    public IReadOnlyList<string> SubtitleEncoders => subtitleEncoders;

    /// <summary>이 이름의 인코더를 이 ffmpeg 가 갖고 있나(대소문자는 가리지 않는다).</summary>
    public bool Has(string encoderName) =>
        !string.IsNullOrEmpty(encoderName)
        && (videoEncoders.Any(n => string.Equals(n, encoderName, StringComparison.OrdinalIgnoreCase))
            || audioEncoders.Any(n => string.Equals(n, encoderName, StringComparison.OrdinalIgnoreCase))
            || subtitleEncoders.Any(n => string.Equals(n, encoderName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>영상 인코더 이름의 끝(_nvenc·_qsv·_amf)으로 하드웨어 인코더가 있나 본다.</summary>
    public bool HasNvenc => videoEncoders.Any(n => n.EndsWith("_nvenc", StringComparison.OrdinalIgnoreCase));
    public bool HasQsv => videoEncoders.Any(n => n.EndsWith("_qsv", StringComparison.OrdinalIgnoreCase));
    public bool HasAmf => videoEncoders.Any(n => n.EndsWith("_amf", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// ffmpeg -hide_banner -encoders 출력에서 읽는다.
    /// 구분선(- 로만 된 줄)이 있으면 그 뒤의 줄만 읽고, 없으면 처음부터 읽는다.
    /// 같은 이름은 한 번만 넣는다.
    /// </summary>
    public static FfmpegCapabilities Parse(string encodersOutput)
    {
        if (string.IsNullOrEmpty(encodersOutput))
            return new FfmpegCapabilities(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

        // Splitting on '\n' and trimming '\r' per line accepts both LF and CRLF output.
        string[] lines = encodersOutput.Split('\n');
        var video = new List<string>();
        var audio = new List<string>();
        var subtitle = new List<string>();
        // Duplicates are matched by exact case. A name already taken under one kind is not added
        // again under another.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // 구분선이 있으면 그 뒤로만 인정한다
        bool in_header = lines.Any(l => IsHyphenLine(l.TrimEnd('\r')));
        foreach (string raw in lines)
        {
            string line = raw.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (in_header) { if (IsHyphenLine(line)) in_header = false; continue; }

            if (!TryParseEncoderLine(line, out char type, out string name)) continue;
            if (!seen.Add(name)) continue;
            switch (type)
            {
                case 'V':
                    video.Add(name);
                    break;
                case 'A':
                    audio.Add(name);
                    break;
                case 'S':
                    subtitle.Add(name);
                    break;
            }
        }

        return new FfmpegCapabilities(video, audio, subtitle);
    }

    /// <summary>앞뒤 공백을 뺀 줄이 '-' 로만 되어 있나.</summary>
    private static bool IsHyphenLine(string line)
    {
        string t = line.Trim();
        // A line of only spaces trims to empty and is not a separator.
        return t.Length > 0 && t.All(c => c == '-');
    }

    /// <summary>
    /// 앞 공백 뒤의 여섯 글자는 종류(V·A·S)와 플래그다. 그 뒤 공백 다음 낱말이 인코더 이름이다.
    /// </summary>
    private static bool TryParseEncoderLine(string line, out char type, out string name)
    {
        type = default;
        name = string.Empty;

        int i = 0;
        while (i < line.Length && line[i] == ' ') i++;
        int start = i;

        // The type letter plus five flag characters make six. For example, " V....D libx264 desc"
        // gives start 1, end 7, type V and name libx264.
        int end = start + 6;
        if (line.Length < end) return false;

        char t = line[start];
        if (t != 'V' && t != 'A' && t != 'S') return false;

        // 플래그 자리에는 '.' 이나 알려진 플래그 글자만 온다
        for (int k = start + 1; k < end; k++)
        {
            char c = line[k];
            if (c != '.' && c != 'X' && c != 'F' && c != 'S' && c != 'B' && c != 'D')
                return false;
        }

        // 플래그 뒤에는 공백이 와야 한다
        if (line[end] != ' ') return false;

        int nameStart = end + 1;
        int nameEnd = nameStart;
        while (nameEnd < line.Length && line[nameEnd] != ' ') nameEnd++;
        string candidate = line.Substring(nameStart, nameEnd - nameStart);
        if (candidate.Length == 0) return false;

        type = t;
        name = candidate;
        return true;
    }
}
