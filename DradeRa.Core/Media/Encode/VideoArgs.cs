using System.Globalization;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 영상 갈래의 명령 줄 — 인코더, 빠르기·프로파일·레벨·튠, 비트 나누기(화질 고정·양자화·비트레이트·두 번 보기),
/// 화소 꼴(10비트), 키 프레임 간격, 스레드. 오디오 갈래는 <see cref="AudioArgs"/>가 맡는다.
/// </summary>
public static class VideoArgs
{
    public static List<string> Build(EncodeProfile p)
    {
        var a = new List<string>();
        if (p.VideoCodec == VideoCodecKind.None) { a.Add("-vn"); return a; }
        if (p.VideoCodec == VideoCodecKind.Copy) { a.Add("-c:v"); a.Add("copy"); return a; }

        string enc = EncoderNameOf(p) ?? string.Empty;
        EncoderKnob knob = EncoderKnobs.For(enc);
        a.Add("-c:v"); a.Add(enc);

        KnobValues k = KnobTranslate.Translate(knob, p.SpeedPreset, p.CodecProfile, p.CodecLevel, p.Tune);
        if (k.Speed.Length > 0)
        {
            a.Add(enc.EndsWith("_amf", StringComparison.Ordinal) ? "-quality"
                : enc is "libaom-av1" or "libvpx" or "libvpx-vp9" ? "-cpu-used" : "-preset");
            a.Add(k.Speed);
        }
        bool tenBit = p.TenBit && knob.TenBit;
        string profile = tenBit ? enc switch
        {
            "libx264" => "high10",
            "libx265" or "hevc_nvenc" or "hevc_qsv" => "main10",
            _ => string.Empty,
        } : k.Profile;
        if (profile.Length > 0) { a.Add("-profile:v"); a.Add(profile); }
        if (k.Level.Length > 0)
        {
            if (enc == "libx265") { a.Add("-x265-params"); a.Add("level-idc=" + k.Level); }
            else { a.Add("-level"); a.Add(k.Level); }
        }
        if (k.Tune.Length > 0) { a.Add("-tune"); a.Add(k.Tune); }

        AddRate(a, p, enc, knob);

        // 하드웨어 인코더(h264_nvenc·hevc_qsv …)만 이름에 _ 가 든다 — 그것들은 10비트를 p010le 로 받는다.
        if (tenBit) { a.Add("-pix_fmt"); a.Add(enc.Contains('_') ? "p010le" : "yuv420p10le"); }
        else if (p.PixelFormat.Length > 0) { a.Add("-pix_fmt"); a.Add(p.PixelFormat); }

        if (p.KeyframeSeconds > 0)
        {
            double fps = p.Fps > 0 ? p.Fps : p.ProbedFps > 0 ? p.ProbedFps : 30;
            a.Add("-g"); a.Add(Math.Max(1, (int)Math.Round(fps * p.KeyframeSeconds)).ToString(CultureInfo.InvariantCulture));
        }
        if (p.Threads > 0) { a.Add("-threads"); a.Add(p.Threads.ToString(CultureInfo.InvariantCulture)); }
        return a;
    }

    /// <summary>두 번 보기로 누르는가 — 비트레이트 두 번 보기와 크기 맞추기를, 그것을 하는 인코더로 할 때.</summary>
    public static bool UsesTwoPass(EncodeProfile p) =>
        (p.Rate == RateMode.BitrateTwoPass || p.Rate == RateMode.TargetSize)
        && EncodeOrNull(p) is { } enc && EncoderKnobs.For(enc).TwoPass;

    /// <summary>
    /// 쓸 영상 인코더 이름. 다시 누르지 않으면 null. 장치를 「자동」으로 두었으면 이 PC 에서 실제로 되는
    /// 하드웨어 인코더를 고르고, 그런 것이 없으면(또는 재 보지 못했으면) 프로세서 인코더로 간다.
    /// 하드웨어 인코더가 없는 코덱은 장치와 상관없이 프로세서로 누른다.
    /// </summary>
    public static string? EncoderNameOf(EncodeProfile p)
    {
        string? family = p.VideoCodec switch
        {
            VideoCodecKind.H264 => "h264",
            VideoCodecKind.H265 => "hevc",
            VideoCodecKind.Av1 => "av1",
            _ => null,
        };
        if (family is null)
        {
            return p.VideoCodec switch
            {
                VideoCodecKind.Vp9 => "libvpx-vp9",
                VideoCodecKind.Vp8 => "libvpx",
                VideoCodecKind.Mpeg4 => "mpeg4",
                VideoCodecKind.Theora => "libtheora",
                VideoCodecKind.Gif => "gif",
                VideoCodecKind.Wmv => "wmv2",
                VideoCodecKind.WebP => "libwebp",
                _ => null,
            };
        }
        if (p.HardwareAuto)
        {
            FfmpegCapsReport caps = FfmpegCapsCache.GetOrMeasure();
            EnginePick pick = EnginePicker.Choose(p.VideoCodec, caps.FfmpegFound ? caps.Encoders : null);
            if (pick.EncoderName.Length > 0) return pick.EncoderName;
        }
        return p.Hardware switch
        {
            HardwareKind.Nvenc => family + "_nvenc",
            HardwareKind.Qsv => family + "_qsv",
            HardwareKind.Amf => family + "_amf",
            _ => family == "h264" ? "libx264" : family == "hevc" ? "libx265" : p.Av1CpuEncoder.Length > 0 ? p.Av1CpuEncoder : "libsvtav1",
        };
    }

    private static string? EncodeOrNull(EncodeProfile p) =>
        p.VideoCodec == VideoCodecKind.None || p.VideoCodec == VideoCodecKind.Copy ? null : EncoderNameOf(p);

    /// <summary>비트 나누기. 화질 값은 인코더마다 옵션 이름이 다르다.</summary>
    private static void AddRate(List<string> a, EncodeProfile p, string enc, EncoderKnob knob)
    {
        if (enc == "gif") return;
        bool nvenc = enc.EndsWith("_nvenc", StringComparison.Ordinal);
        if (p.Rate == RateMode.Quality || (p.Rate == RateMode.Quantizer && !knob.Quantizer))
        {
            string q = enc is "libx264" or "libx265" || nvenc ? Num(p.Quality) : Num(Math.Round(p.Quality));
            if (enc is "libx264" or "libx265" or "libsvtav1") a.AddRange(["-crf", q]);
            else if (enc is "libaom-av1" or "libvpx-vp9" or "libvpx") a.AddRange(["-crf", q, "-b:v", p.MaxBitrateKbps > 0 ? Kbps(p.MaxBitrateKbps) : "0"]);
            else if (nvenc) a.AddRange(["-rc", "vbr", "-cq", q, "-b:v", "0"]);
            else if (enc.EndsWith("_qsv", StringComparison.Ordinal)) a.AddRange(["-global_quality", q]);
            else if (enc.EndsWith("_amf", StringComparison.Ordinal)) a.AddRange(["-rc", "cqp", "-qp_i", q, "-qp_p", q, "-qp_b", q]);
            else if (enc == "libwebp") a.AddRange(["-quality", q]);
            else a.AddRange(["-q:v", q]);
        }
        else if (p.Rate == RateMode.Quantizer)
        {
            if (nvenc) a.AddRange(["-rc", "constqp"]);
            a.AddRange(["-qp", Num(Math.Round(p.Quality))]);
        }
        else
        {
            a.AddRange(["-b:v", Kbps(p.VideoBitrateKbps)]);
            if ((p.Rate == RateMode.BitrateTwoPass || p.Rate == RateMode.TargetSize) && knob.TwoPass)
            {
                // 두 번 보기의 기록 파일은 임시 폴더에 둔다 — 일하는 폴더에 쓸 수 없을 수도 있다.
                a.AddRange(["-pass", "1", "-passlogfile", Path.Combine(Path.GetTempPath(),
                    "dradera-2pass-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "-" + Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture))]);
            }
        }
        if (p.MaxBitrateKbps > 0 && !(p.Rate == RateMode.Quality && enc is "libaom-av1" or "libvpx-vp9" or "libvpx"))
            a.AddRange(["-maxrate", Kbps(p.MaxBitrateKbps), "-bufsize", Kbps(p.MaxBitrateKbps * 2)]);
    }

    private static string Kbps(int kbps) => kbps.ToString(CultureInfo.InvariantCulture) + "k";

    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
