/*
 * Turns ffmpeg's stderr text into one sentence for the user. Explain splits the text into trimmed,
 * non-empty lines, then tries a fixed series of known phrases in order. The first rule with any
 * matching line wins, and its message quotes that line, cut by Truncate to 140 characters. Order
 * therefore decides which message appears when several phrases occur: device, driver, codec,
 * audio, container, input and disk causes are tested before the broad filter, encoder-setup and
 * encoder-open failures. When no rule matches, a generic message quotes the best line left.
 */
using System.Linq;

namespace DradeRa.Core.Media.Encode;

/// <summary>ffmpeg가 내뱉은 말(stderr)을 사용자가 읽는 한 줄로 바꾼다.
/// "Conversion failed!" 같은 맺음말은 건너뛴다 — 그 앞에 실제 까닭이 있다.</summary>
public static class FfmpegErrorText
{
    /// <summary>stderr에서 알려진 까닭 줄을 찾아 풀이한다. 비면 정해진 한 줄.</summary>
    public static string Explain(string stderr)
    {
        // Null, empty and whitespace-only input all get the same fixed sentence.
        if (string.IsNullOrWhiteSpace(stderr))
            return "ffmpeg 가 까닭을 말하지 않고 멈췄습니다";
        // "\r\n" and "\n" both end a line. A lone "\r" stays inside a line, but Trim removes it at
        // the ends. Blank lines are dropped, so lines[0] and lines[^1] below are always real text.
        string[] lines = stderr.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.None)
                               .Select(l => l.Trim())
                               .Where(l => l.Length > 0)
                               .ToArray();
        if (lines.Length == 0)
            return "ffmpeg 가 까닭을 말하지 않고 멈췄습니다";

        // Each rule uses FirstOrDefault, so when several lines match, the earliest one in the
        // output is the one quoted.
        string? hit = lines.FirstOrDefault(l => l.Contains("No capable devices found"));
        if (hit is not null)
            return $"이 그래픽카드는 이 설정(코덱·10비트·크기)을 하드웨어로 못 누릅니다 — 10비트를 끄거나 장치를 프로세서로 바꾸세요 ({Truncate(hit, 140)})";

        hit = lines.FirstOrDefault(l => l.Contains("nvenc API version") || l.Contains("Nvidia driver for nvenc"));
        if (hit is not null)
            return $"NVIDIA 드라이버가 낡았습니다 — 드라이버를 새로 깔면 됩니다 ({Truncate(hit, 140)})";

        hit = lines.FirstOrDefault(l => l.Contains("Frame Dimension less than the minimum"));
        if (hit is not null)
            return $"화면이 너무 작아 NVIDIA 가속으로 인코딩할 수 없습니다 — 크기를 키우거나 프로세서로 인코딩하세요 ({Truncate(hit, 140)})";

        // Both substrings must appear in the same line for this rule to fire.
        hit = lines.FirstOrDefault(l => l.Contains("CreateComponent(") && l.Contains("failed with error 30"));
        if (hit is not null)
            return $"이 AMD 그래픽은 이 코덱을 하드웨어로 못 누릅니다 — 다른 장치를 고르세요 ({Truncate(hit, 140)})";
        hit = lines.FirstOrDefault(l => l.Contains("AMFQueryVersion") || l.Contains("Failed to initialize AMF"));
        if (hit is not null)
            return $"AMD 인코더(AMF)를 못 열었습니다 — 그래픽 드라이버를 다시 깔아 보세요 ({Truncate(hit, 140)})";

        hit = lines.FirstOrDefault(l => l.Contains("Error creating a MFX session"));
        if (hit is not null)
            return $"Intel 인코더(QSV)를 못 열었습니다 — Intel 그래픽 드라이버가 필요합니다 ({Truncate(hit, 140)})";

        hit = lines.FirstOrDefault(l => l.Contains("Unknown encoder"));
        if (hit is not null)
            return $"이 ffmpeg 에는 그 인코더가 없습니다 ({Truncate(hit, 140)})";
        hit = lines.FirstOrDefault(l => l.Contains("No such filter"));
        if (hit is not null)
            return $"이 ffmpeg 에는 그 필터가 없습니다 ({Truncate(hit, 140)})";

        // 오디오 코덱이 못 받는 값.
        hit = lines.FirstOrDefault(l => l.Contains("Specified sample rate") && l.Contains("is not supported"));
        if (hit is not null)
            return $"이 오디오 코덱은 그 샘플 레이트를 못 씁니다 — 샘플 레이트를 「원본」이나 48000 으로 두세요 ({Truncate(hit, 140)})";
        hit = lines.FirstOrDefault(l => l.Contains("Unsupported channel layout") || l.Contains("Specified channel layout"));
        if (hit is not null)
            return $"이 오디오 코덱은 그 채널 수를 못 씁니다 — MP3 는 스테레오까지입니다 ({Truncate(hit, 140)})";

        // 파일 형식이 못 담는 코덱.
        hit = lines.FirstOrDefault(l => l.Contains("Could not find tag for codec") || l.Contains("not currently supported in container"));
        if (hit is not null)
            return $"이 파일 형식에는 그 코덱을 담을 수 없습니다 — 파일 형식이나 코덱을 바꾸세요 ({Truncate(hit, 140)})";

        // 원본을 못 읽는 것 — 인코더 탓이 아니다.
        hit = lines.FirstOrDefault(l => l.Contains("Invalid data found when processing input"));
        if (hit is not null)
            return $"원본을 읽지 못했습니다 — 파일이 깨졌거나 모르는 형식입니다 ({Truncate(hit, 140)})";
        hit = lines.FirstOrDefault(l => l.Contains("No such file or directory"));
        if (hit is not null)
            return $"파일이나 폴더를 찾지 못했습니다 ({Truncate(hit, 140)})";
        hit = lines.FirstOrDefault(l => l.Contains("Permission denied"));
        if (hit is not null)
            return $"쓸 권한이 없습니다 — 다른 폴더를 고르거나 파일이 열려 있는지 보세요 ({Truncate(hit, 140)})";
        hit = lines.FirstOrDefault(l => l.Contains("No space left on device"));
        if (hit is not null)
            return $"디스크 자리가 모자랍니다 ({Truncate(hit, 140)})";

        hit = lines.FirstOrDefault(l =>
            l.Contains("Error initializing complex filters") || l.Contains("Error reinitializing filters")
            || l.Contains("Failed to configure") || l.Contains("Error while filtering"));
        if (hit is not null)
            return $"필터 설정이 맞지 않습니다 — 영상·자막·로고 설정을 확인하세요 ({Truncate(hit, 140)})";
        hit = lines.FirstOrDefault(l => l.Contains("InitializeEncoder failed"));
        if (hit is not null)
            return $"그래픽카드 인코더가 이 설정을 받지 않았습니다 — 레벨·프로파일·10비트·크기 중 맞지 않는 것이 있습니다 ({Truncate(hit, 140)})";
        hit = lines.FirstOrDefault(l => l.Contains("Error setting profile") || l.Contains("profile doesn't support"));
        if (hit is not null)
            return $"이 프로파일로는 이 설정을 못 누릅니다 — 프로파일을 「자동」으로 두세요 ({Truncate(hit, 140)})";
        hit = lines.FirstOrDefault(l => l.Contains("Error while opening encoder"));
        if (hit is not null)
        {
            // The quoted detail is the first non-empty line of the whole output, unless that line
            // is itself the opening-encoder message. In that case the matched line is quoted
            // instead.
            string detail = lines[0].Contains("Error while opening encoder") ? hit
                          : lines[0];
            return $"인코더가 이 설정을 받지 않았습니다 — 레벨·프로파일·크기·비트레이트 중 맞지 않는 것이 있습니다 ({Truncate(detail, 140)})";
        }

        // Fallback when no rule matched: take the first line containing "Error" or "error" that is
        // not exactly "Conversion failed!". For example, with lines "Input #0 …", "Error while
        // decoding stream …" and "Conversion failed!", the second one is quoted. If no line
        // mentions an error, the last line is used, and that may be the "Conversion failed!"
        // trailer itself.
        string pick = lines.FirstOrDefault(l => l != "Conversion failed!" && (l.Contains("Error") || l.Contains("error")))
                      ?? lines[^1];
        return $"ffmpeg 가 실패했습니다 ({Truncate(pick, 140)})";
    }

    /// <summary>
    /// Strings of maxLen characters or fewer pass through unchanged. Longer ones are cut to their
    /// first maxLen characters, with no marker added.
    /// </summary>
    private static string Truncate(string s, int maxLen) =>
        s.Length <= maxLen ? s : s.Substring(0, maxLen);
}
