namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 인코더마다 받는 손잡이의 표. 빠르기 목록은 언제나 빠른 것 → 느리고 좋은 것 차례다(KnobTranslate 가 이 차례로 옮긴다).
/// 프로파일·레벨·튠 목록의 첫째는 「자동」·「안 함」이다.
/// </summary>
public static class EncoderKnobs
{
    /// <summary>x264·x265·QSV 의 빠르기 이름.</summary>
    internal static readonly string[] X26xSpeeds = ["ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow"];
    internal static readonly string[] NvencSpeeds = ["p1", "p2", "p3", "p4", "p5", "p6", "p7"];
    internal static readonly string[] QsvSpeeds = ["veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow"];
    internal static readonly string[] AmfSpeeds = ["speed", "balanced", "quality"];
    internal static readonly string[] SvtSpeeds = ["12", "10", "8", "6", "4", "2"];
    internal static readonly string[] AomSpeeds = ["8", "7", "6", "5", "4", "3", "2", "1", "0"];
    internal static readonly string[] VpxSpeeds = ["5", "4", "3", "2", "1", "0"];

    /// <summary>모든 빠르기 이름 목록 — 옮길 때 값이 어느 목록의 몇째인지 찾는 데 쓴다.</summary>
    internal static readonly string[][] AllSpeeds = [X26xSpeeds, NvencSpeeds, QsvSpeeds, AmfSpeeds, SvtSpeeds, AomSpeeds, VpxSpeeds];

    /// <summary>인코더를 모를 때(또는 다시 누르지 않을 때).</summary>
    public static EncoderKnob Generic { get; } = new()
    {
        QualityMin = 0, QualityMax = 51, QualityDefault = 23, QualityHint = "화질 값 — 인코더에 따라 뜻이 다릅니다",
    };

    public static EncoderKnob For(string encoderName) => encoderName switch
    {
        "libx264" => new()
        {
            Speeds = Speeds(X26xSpeeds), Profiles = Auto("baseline", "main", "high", "high10"), Levels = AutoLevels(H264Levels),
            Tunes = Off("film", "animation", "grain", "stillimage", "fastdecode", "zerolatency"),
            QualityMax = 51, QualityDefault = 23, QualityHint = "CRF — 낮을수록 곱고 커집니다 (18~28 이 흔함 · 0 은 무손실)",
            Quantizer = true, TenBit = true, TwoPass = true,
        },
        "libx265" => new()
        {
            Speeds = Speeds(X26xSpeeds), Profiles = Auto("main", "main10"), Levels = AutoLevels(HevcLevels),
            Tunes = Off("grain", "animation", "fastdecode", "zerolatency"),
            QualityMax = 51, QualityDefault = 28, QualityHint = "CRF — 낮을수록 곱고 커집니다 (22~30 이 흔함)",
            Quantizer = true, TenBit = true,
        },
        "h264_nvenc" or "hevc_nvenc" or "av1_nvenc" => new()
        {
            SpeedTitle = "프리셋 (p1 빠름 ~ p7 곱게)", Speeds = Speeds(NvencSpeeds),
            Profiles = encoderName == "h264_nvenc" ? Auto("baseline", "main", "high") : encoderName == "hevc_nvenc" ? Auto("main", "main10") : Auto(),
            Levels = encoderName == "h264_nvenc" ? AutoLevels(H264Levels) : encoderName == "hevc_nvenc" ? AutoLevels(HevcLevels) : Auto(),
            Tunes = Off("hq", "ll", "ull", "lossless"),
            QualityMax = 51, QualityDefault = 23, QualityHint = "CQ — 낮을수록 곱고 커집니다 (19~28 이 흔함)",
            Quantizer = true, TenBit = encoderName != "h264_nvenc",
        },
        "h264_qsv" or "hevc_qsv" or "av1_qsv" => new()
        {
            Speeds = Speeds(QsvSpeeds),
            Profiles = encoderName == "h264_qsv" ? Auto("baseline", "main", "high") : encoderName == "hevc_qsv" ? Auto("main", "main10") : Auto(),
            QualityMin = 1, QualityMax = 51, QualityDefault = 23, QualityHint = "ICQ — 낮을수록 곱고 커집니다 (20~28 이 흔함)",
            TenBit = encoderName != "h264_qsv",
        },
        "h264_amf" or "hevc_amf" or "av1_amf" => new()
        {
            SpeedTitle = "품질 (빠르게 ~ 곱게)", Speeds = Speeds(AmfSpeeds),
            Profiles = encoderName == "h264_amf" ? Auto("main", "high", "constrained_baseline") : encoderName == "hevc_amf" ? Auto("main") : Auto(),
            QualityMax = 51, QualityDefault = 23, QualityHint = "QP — 낮을수록 곱고 커집니다 (20~28 이 흔함)",
            TenBit = encoderName != "h264_amf",
        },
        "libsvtav1" => new()
        {
            SpeedTitle = "프리셋 (12 빠름 ~ 2 곱게)", Speeds = Speeds(SvtSpeeds),
            QualityMax = 63, QualityDefault = 35, QualityHint = "CRF — 낮을수록 곱고 커집니다 (25~40 이 흔함)", TenBit = true,
        },
        "libaom-av1" => new()
        {
            SpeedTitle = "cpu-used (8 빠름 ~ 0 곱게)", Speeds = Speeds(AomSpeeds),
            QualityMax = 63, QualityDefault = 30, QualityHint = "CRF — 낮을수록 곱고 커집니다 (25~40 이 흔함)", TenBit = true, TwoPass = true,
        },
        "libvpx-vp9" or "libvpx" => new()
        {
            SpeedTitle = "cpu-used (5 빠름 ~ 0 곱게)", Speeds = Speeds(VpxSpeeds),
            QualityMin = encoderName == "libvpx" ? 4 : 0, QualityMax = 63, QualityDefault = encoderName == "libvpx" ? 10 : 31,
            QualityHint = "CRF — 낮을수록 곱고 커집니다", TenBit = encoderName == "libvpx-vp9", TwoPass = true,
        },
        "mpeg4" or "wmv2" => new() { QualityMin = 2, QualityMax = 31, QualityDefault = 4, QualityHint = "q — 낮을수록 곱고 커집니다 (2~6 이 흔함)", TwoPass = true },
        "libtheora" => new() { QualityMin = 0, QualityMax = 10, QualityDefault = 7, QualityHint = "q — 높을수록 곱고 커집니다" },
        "libwebp" => new() { QualityMin = 0, QualityMax = 100, QualityDefault = 75, QualityHint = "품질 — 높을수록 곱고 커집니다" },
        _ => Generic,
    };

    private static readonly string[] H264Levels = ["3.0", "3.1", "4.0", "4.1", "4.2", "5.0", "5.1", "5.2"];
    private static readonly string[] HevcLevels = ["3.1", "4.0", "4.1", "5.0", "5.1", "5.2", "6.0", "6.1", "6.2"];

    private static KnobChoice[] Speeds(string[] names)
    {
        var list = new KnobChoice[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            string tail = i == 0 ? " · 가장 빠름" : i == names.Length - 1 ? " · 가장 곱게" : string.Empty;
            list[i] = new KnobChoice(names[i], names[i] + tail);
        }
        return list;
    }

    private static KnobChoice[] Auto(params string[] names) =>
        names.Length == 0 ? [] : [new KnobChoice(string.Empty, "자동"), .. names.Select(n => new KnobChoice(n, n))];

    private static KnobChoice[] AutoLevels(string[] levels) => [new KnobChoice("auto", "자동"), .. levels.Select(n => new KnobChoice(n, n))];

    private static KnobChoice[] Off(params string[] names) => [new KnobChoice(string.Empty, "안 함"), .. names.Select(n => new KnobChoice(n, n))];
}
