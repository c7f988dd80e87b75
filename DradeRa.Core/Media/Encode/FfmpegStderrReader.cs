/*
 * Builds a ConcatFacts from the stream descriptions in ffmpeg's stderr, using regexes and string
 * searches. Read starts from zero or empty values and takes the first numeric "Duration:" found
 * anywhere in the text. It then walks the lines that begin with "Stream #". Each video stream that
 * is not an attached picture is counted and labelled. Only the first video line sets codec, size,
 * fps and HDR, and only the first audio line sets codec, sample rate and channels. Anything not
 * found keeps its starting value.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DradeRa.Core.Media.Encode;

/// <summary>ffmpeg의 stderr에서 길이와 첫 영상·소리 흐름의 모습(코덱·크기·fps·HDR·
/// 채널 수·샘플 레이트)을 읽는다.</summary>
public static class FfmpegStderrReader
{
    public static ConcatFacts Read(string stderrText)
    {
        var facts = new ConcatFacts { VideoCodec = string.Empty, Width = 0, Height = 0, AudioCodec = string.Empty, Channels = 0, SampleRate = 0, IsHdr = null, Fps = 0 };
        if (string.IsNullOrEmpty(stderrText)) return facts;

        // 길이(있을 때) — 《Duration: hh:mm:ss.ff》
        Match dm = Regex.Match(stderrText, @"Duration:\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)");
        // Regex.Match takes the first Duration with a numeric clock; "Duration: N/A" does not
        // match. For example, "Duration: 01:02:03.50" gives 3600 + 120 + 3.5 = 3723.5 seconds.
        if (dm.Success &&
            int.TryParse(dm.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hh) &&
            int.TryParse(dm.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mm) &&
            double.TryParse(dm.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double ss))
            facts.DurationSeconds = hh * 3600 + mm * 60 + ss;

        // All three line-ending forms split here, so each stream description is tested on its own.
        string[] lines = stderrText.Split(new[] { "\r\n", "\n", "\r" }, System.StringSplitOptions.None);
        bool videoSeen = false, audioSeen = false;

        foreach (string line in lines)
        {
            string l = line.Trim();
            // Only trimmed lines starting with "Stream #" are examined, so "Video:" or "Audio:"
            // appearing elsewhere in the output is ignored.
            if (!l.StartsWith("Stream #")) continue;

            // 영상 흐름마다 차례 번호·코덱·크기를 적는다. 덧붙은 그림(attached pic)은 세지 않는다.
            if (l.Contains("Video:") && !l.Contains("(attached pic)"))
            {
                string vplA = l.Substring(l.IndexOf("Video:", System.StringComparison.Ordinal) + "Video:".Length).TrimStart();
                Match dimsA = Regex.Match(vplA, @"(\d{2,5})x(\d{2,5})");
                facts.VideoStreamCount++;
                // The label joins the running count, the codec word and the first 2-to-5-digit
                // size. For example: "1번째 · h264 · 1920x1080".
                facts.VideoStreamLabels.Add(facts.VideoStreamCount + "번째 · " +
                    ExtractFirstWord(vplA) +
                    (dimsA.Success ? " · " + dimsA.Value : string.Empty));
            }

            if (!videoSeen && l.Contains("Video:"))
            {
                // 크기는 두 변이 모두 16 이상인 첫 《너비x높이》를 잡는다.
                int videoStart = l.IndexOf("Video:", System.StringComparison.Ordinal) + "Video:".Length;
                string vpl = l.Substring(videoStart).TrimStart();
                facts.VideoCodec = ExtractFirstWord(vpl);
                // The pattern also matches hex tags such as "0x1234", giving a width of 0. The
                // size check skips these and moves on to the real frame size.
                foreach (Match m in Regex.Matches(vpl, @"(\d+)x(\d+)"))
                {
                    if (int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int w) &&
                        int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int h) &&
                        w >= 16 && h >= 16)
                    {
                        facts.Width = w; facts.Height = h;
                        break;
                    }
                }
                // 초당 장면 수 — 《fps》가 없으면 《tbr》을 본다.
                Match fpsM = Regex.Match(vpl, @"(\d+(?:\.\d+)?) fps");
                // For example, "23.98 fps, 23.98 tbr" gives 23.98. A line with only "25 tbr" gives
                // 25, and a line with neither leaves Fps at 0.
                if (fpsM.Success && double.TryParse(fpsM.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double fps))
                    facts.Fps = fps;
                else
                {
                    Match tbrM = Regex.Match(vpl, @"(\d+(?:\.\d+)?) tbr");
                    if (tbrM.Success && double.TryParse(tbrM.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double tbr))
                        facts.Fps = tbr;
                }
                // HDR: smpte2084(PQ)·arib-std-b67(HLG) 색 전달 특성이 보이면 HDR.
                facts.IsHdr = vpl.Contains("smpte2084") ||
                              vpl.Contains("arib-std-b67");
                // Once this flag is set, later video streams still get counted and labelled, but
                // they cannot overwrite codec, size, fps or HDR.
                videoSeen = true;
            }
            if (!audioSeen && l.Contains("Audio:"))
            {
                string apl = l.Substring(l.IndexOf("Audio:", System.StringComparison.Ordinal) + "Audio:".Length).TrimStart();
                facts.AudioCodec = ExtractFirstWord(apl);
                // For example, "44100 Hz" gives 44100. If no Hz value is present, SampleRate stays
                // 0.
                Match hzM = Regex.Match(apl, @"(\d+)\s*Hz");
                if (hzM.Success && int.TryParse(hzM.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hz))
                    facts.SampleRate = hz;
                facts.Channels = ParseChannels(apl);
                audioSeen = true;
            }
        }
        return facts;
    }

    /// <summary>《Video: h264 (...)》·《Audio: aac (LC), 44100 Hz, stereo》에서 첫 단어.</summary>
    private static string ExtractFirstWord(string text)
    {
        // The word ends at the first space, comma or '('. So "aac (LC), 44100 Hz" gives "aac" and
        // "pcm_s16le, 48000 Hz" gives "pcm_s16le". Text without any of these characters is
        // returned whole.
        int end = text.Length;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == ' ' || ch == ',' || ch == '(') { end = i; break; }
        }
        return text.Substring(0, end);
    }

    /// <summary>《Audio: aac (LC), 44100 Hz, stereo》·《Audio: aac, 48000 Hz, 2 channels》.
    /// 채널 배치 이름(mono·stereo·2.1·quad·5.1·7.1)과 《N channels》 꼴을 다 본다. 모르면 0.</summary>
    private static int ParseChannels(string audioPart)
    {
        // The audio part is split on commas and the first recognised segment decides the result.
        // For example, "aac (LC), 44100 Hz, stereo, fltp" returns 2 at "stereo".
        string[] segs = audioPart.Split(',');
        for (int i = 0; i < segs.Length; i++)
        {
            string seg = segs[i].Trim();
            // Each segment is compared exactly and case-sensitively after Trim, so a name must
            // fill the whole segment.
            switch (seg)
            {
                case "mono":   return 1;
                case "stereo": return 2;
                case "2.1":    return 3;
                case "quad":   return 4;
                case "5.1":    return 6;
                case "7.1":    return 8;
                default:
                    // The segment "6 channels" matches here and returns 6. The anchors reject any
                    // segment with other text around the count.
                    Match nm = Regex.Match(seg, @"^(\d+)\s*channels$");
                    if (nm.Success && int.TryParse(nm.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                        return n;
                    break;
            }
        }
        return 0;
    }
}
