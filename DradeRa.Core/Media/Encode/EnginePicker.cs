namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 고른 인코더: 실제로 되는 GPU 인코더가 있으면 그것, 없으면 CPU.
/// </summary>
public sealed class EnginePick
{
    public HardwareKind Hardware { get; set; }
    public string Av1CpuEncoder { get; set; } = "libsvtav1";
    public string EncoderName { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;   // 왜 이 하드웨어로 골랐나
}

public static class EnginePicker
{
    /// <summary>
    /// 실제로 인코딩해 봐서 된(Works) 하드웨어 인코더만 고른다 — 목록에 있기만 한 것은 쓰지 않는다.
    /// 그런 것이 없으면 프로세서로 간다.
    /// </summary>
    public static EnginePick Choose(VideoCodecKind codec, IReadOnlyList<EncoderCheck>? live)
    {
        var pick = new EnginePick();
        // Only H.264, HEVC and AV1 have a hardware family. Any other codec returns with Hardware
        // left unset and EncoderName empty.
        string? family = codec switch
        {
            VideoCodecKind.H264 => "h264",
            VideoCodecKind.H265 => "hevc",
            VideoCodecKind.Av1 => "av1",
            _ => null
        };
        if (family is null)
        {
            pick.Reason = "이 코덱은 프로세서로만 누릅니다";
            pick.Label = "프로세서";
            return pick;
        }

        var byName = new Dictionary<string, EncoderCheck>(StringComparer.Ordinal);
        // If the same name appears more than once, the later check replaces the earlier one. A
        // null list leaves this empty, like an empty list.
        if (live is not null) foreach (EncoderCheck c in live) byName[c.Name] = c;

        (string suffix, HardwareKind hw, string label)[] order =
        {
            ("_nvenc", HardwareKind.Nvenc, "NVIDIA 하드웨어"),
            ("_qsv",   HardwareKind.Qsv,   "Intel 하드웨어"),
            ("_amf",   HardwareKind.Amf,   "AMD 하드웨어"),
        };
        // 목록에는 있는데 돌려 보니 못 쓰는 하드웨어 인코더가 있으면 그 이유를 붙인다.
        string? dead = null;

        // The array order is the preference: NVIDIA, then Intel, then AMD. The first one whose
        // check actually worked wins.
        foreach (var (suffix, hw, label) in order)
        {
            string name = family + suffix;
            if (byName.TryGetValue(name, out EncoderCheck? hit))
            {
                if (hit.Works == true)
                {
                    pick.Hardware = hw; pick.EncoderName = name; pick.Label = label;
                    pick.Reason = "실제로 인코딩해 봐서 됐습니다";
                    // A CPU AV1 encoder name is recorded here as well, next to the hardware one.
                    if (codec == VideoCodecKind.Av1) pick.Av1CpuEncoder = PickAv1Cpu(byName);
                    return pick;
                }
                // Only the first listed-but-failing hardware that has a detail is kept. That way
                // the reason names the most preferred failure.
                if (hit.Listed && dead is null && hit.Detail.Length > 0) dead = label + ": " + hit.Detail;
                continue;    // 이름만 있고 실제로 인코딩을 못 하는 것은 쓰지 않는다 — 다음으로
            }
        }

        pick.Hardware = HardwareKind.Cpu;
        pick.Label = "프로세서";
        pick.Reason = dead ?? (live is null
            ? "이 PC 의 인코더를 아직 안 재 봤습니다"
            : "이 PC 에 쓸 수 있는 하드웨어 인코더가 없습니다");
        if (codec == VideoCodecKind.Av1)
        {
            pick.Av1CpuEncoder = PickAv1Cpu(byName);
            pick.EncoderName = pick.Av1CpuEncoder;
            // An empty name means checks existed but neither AV1 library can be used. This reason
            // replaces any hardware failure detail.
            if (pick.Av1CpuEncoder.Length == 0)
                pick.Reason = "이 ffmpeg 에는 AV1 인코더(libsvtav1·libaom-av1)가 없습니다";
        }
        else
        {
            pick.EncoderName = codec == VideoCodecKind.H264 ? "libx264" : "libx265";
        }
        return pick;
    }

    /// <summary>실제로 된 것 > 목록에 있고 안 된다고 나오지 않은 것 > 잰 것이 없으면 libsvtav1.</summary>
    private static string PickAv1Cpu(Dictionary<string, EncoderCheck> byName)
    {
        if (byName.TryGetValue("libsvtav1", out EncoderCheck? svt) && svt.Works == true) return "libsvtav1";
        if (byName.TryGetValue("libaom-av1", out EncoderCheck? aom) && aom.Works == true) return "libaom-av1";
        // Works != false lets through a listed encoder whose check gave no result (null). One that
        // failed is skipped.
        if (byName.TryGetValue("libsvtav1", out svt) && svt.Listed && svt.Works != false) return "libsvtav1";
        if (byName.TryGetValue("libaom-av1", out aom) && aom.Listed && aom.Works != false) return "libaom-av1";
        // An empty or null check list counts as nothing measured, so libsvtav1 is assumed.
        return byName.Count == 0 ? "libsvtav1" : string.Empty;   // 재 봤는데 쓸 것이 없으면 비워 둔다
    }
}
