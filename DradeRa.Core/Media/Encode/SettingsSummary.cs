using System.Globalization;

namespace DradeRa.Core.Media.Encode;

/// <summary>설정 창 위쪽의 요약 — 지금 설정을 몇 줄의 말로.</summary>
public static class SettingsSummary
{
    /// <param name="device">고른 장치의 짧은 이름(「자동 · 프로세서」 …). 비면 적지 않는다.</param>
    public static List<string> Describe(EncodeProfile p, string device)
    {
        var lines = new List<string>();
        string video = p.VideoCodec switch
        {
            VideoCodecKind.None => "영상 빼기",
            VideoCodecKind.Copy => "영상 그대로 옮기기",
            _ => p.VideoCodec + (device.Length > 0 ? " (" + device + ")" : string.Empty) + " · " + Rate(p),
        };
        lines.Add(ContainerRules.Label(p.Container) + " · " + video);

        if (p.VideoCodec != VideoCodecKind.None && p.VideoCodec != VideoCodecKind.Copy)
        {
            var pic = new List<string>();
            if (p.Width > 0 || p.Height > 0)
                pic.Add((p.Width > 0 ? Num(p.Width) : "비율대로") + "×" + (p.Height > 0 ? Num(p.Height) : "비율대로") + " " + Fit(p.Fit));
            if (p.Fps > 0) pic.Add("초당 " + Num(p.Fps) + "장");
            if (p.ToneMap != ToneMapKind.None) pic.Add("HDR → 보통 화면");
            if (p.Rotate != RotateKind.None || p.FlipHorizontal || p.FlipVertical) pic.Add("돌리기·뒤집기");
            if (!p.Crop.IsEmpty) pic.Add("가장자리 자르기");
            if (p.Deinterlace) pic.Add("인터레이스 풀기");
            if (p.Subtitle == SubtitleMode.Burn) pic.Add("자막 입히기");
            if (p.Logo is not null) pic.Add("로고");
            if (pic.Count > 0) lines.Add(string.Join(" · ", pic));
        }

        string audio = p.AudioCodec switch
        {
            AudioCodecKind.None => "오디오 빼기",
            AudioCodecKind.Copy => "오디오 그대로 옮기기",
            _ => "오디오 " + p.AudioCodec + (p.AudioBitrateKbps > 0 ? " " + Num(p.AudioBitrateKbps) + "kbps" : string.Empty),
        };
        if (p.Normalize != AudioNormalizeKind.Off) audio += " · 소리 크기 고르기";
        if (p.Speed > 0 && p.Speed != 1) audio += " · " + Num(p.Speed) + "배속";
        lines.Add(audio);

        if (p.TrimStartSeconds > 0 || p.TrimEndSeconds > 0)
            lines.Add("구간 " + (MediaPreview.Duration(p.TrimStartSeconds) is { Length: > 0 } s ? s : "0:00") + " ~ "
                + (p.TrimEndSeconds > 0 ? MediaPreview.Duration(p.TrimEndSeconds) : "끝"));
        return lines;
    }

    private static string Rate(EncodeProfile p) => p.Rate switch
    {
        RateMode.Quality => "화질 " + Num(p.Quality),
        RateMode.Quantizer => "QP " + Num(p.Quality),
        RateMode.TargetSize => Num(p.TargetSizeMb) + "MB 에 맞춤",
        RateMode.BitrateTwoPass => Num(p.VideoBitrateKbps) + "kbps · 두 번 보기",
        _ => Num(p.VideoBitrateKbps) + "kbps",
    };

    private static string Fit(FitMode fit) => fit switch
    {
        FitMode.Letterbox => "띠 넣기",
        FitMode.Crop => "잘라 맞추기",
        FitMode.Stretch => "늘리기",
        FitMode.FitWidth => "가로 맞춤",
        _ => "비율대로",
    };

    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
