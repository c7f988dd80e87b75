using System;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// Picks the hardware-acceleration mode for one stream by the codec it carries. The decoder table
/// assigns a mode per stream (default, MPEG-2, VC-1, VP9, H.264, HEVC, AV1), so an AVC stream can
/// run on DXVA2 while a legacy MPEG-2 stream on the same machine stays on the processor. When the
/// codec's own slot is inherited we fall back to the folder default; when that is inherited too the
/// answer is software.
/// </summary>
public static class DecoderPick
{
    /// <summary>
    /// Hardware mode for a stream whose codec is <paramref name="sourceCodec"/> (the codec the source
    /// actually uses). An unknown codec falls back to the folder default; a null spec means the user
    /// never opened this step, which is the software baseline.
    /// </summary>
    public static DecoderKind For(DecoderSpec spec, string? sourceCodec)
    {
        // A null spec means this step was never opened, so it gets the software baseline, as
        // IsAllSoftware does.
        if (spec is null) return DecoderKind.Software;

        // Lowercased so "H264" and "h264" hit the same slot. A null codec stays null and ends at
        // the folder default.
        var codec = sourceCodec?.ToLowerInvariant();
        // Null here means the codec has no slot of its own. It is kept apart from Inherit only so
        // both can take the same fallback below.
        DecoderKind? own = codec switch
        {
            "mpeg2video" => spec.Mpeg2,
            "vc1" or "wmv3" => spec.Vc1,
            "vp9" => spec.Vp9,
            "h264" => spec.H264,
            "hevc" or "h265" => spec.Hevc,
            "av1" => spec.Av1,
            _ => null
        };

        // A codec we cannot map (mpeg4, vp8, theora, prores, dnxhd, mjpeg, raw) or one whose slot the
        // user left inherited falls through to the folder default — an inherited stream runs where the
        // whole chain runs. A stream never lands on some other codec's slot.
        if (own is null || own == DecoderKind.Inherit) return spec.Default == DecoderKind.Inherit ? DecoderKind.Software : spec.Default;
        // Only a concrete mode chosen for this codec's own slot reaches here, never Inherit.
        return own.Value;
    }

    /// <summary>The ffmpeg <c>-hwaccel</c> keyword for the mode; "" when there is no such option.</summary>
    public static string Hwaccel(DecoderKind kind) => kind switch
    {
        DecoderKind.Inherit => "",
        DecoderKind.Software => "",
        DecoderKind.Auto => "auto",
        DecoderKind.Dxva2 => "dxva2",
        DecoderKind.D3d11va => "d3d11va",
        DecoderKind.D3d12va => "d3d12va",
        DecoderKind.Nvdec => "cuda",
        DecoderKind.OpenCl => "opencl",
        DecoderKind.Qsv => "qsv",
        DecoderKind.Vulkan => "vulkan",
        _ => ""
    };

    /// <summary>The display label for each choice.</summary>
    public static string Label(DecoderKind kind) => kind switch
    {
        DecoderKind.Inherit => "기본 따름",
        DecoderKind.Software => "CPU 로 풀기",
        DecoderKind.Auto => "그래픽카드(알아서)",
        DecoderKind.Dxva2 => "DXVA2",
        DecoderKind.D3d11va => "D3D11VA",
        DecoderKind.D3d12va => "D3D12VA",
        DecoderKind.Nvdec => "NVIDIA(NVDEC)",
        DecoderKind.OpenCl => "OpenCL",
        DecoderKind.Qsv => "Intel(QSV)",
        DecoderKind.Vulkan => "Vulkan",
        _ => ""
    };

    /// <summary>
    /// True when every slot is software or inherited (the baseline or an all-software user pick). The
    /// planner uses this to let ffmpeg pick a device that works on this machine.
    /// </summary>
    public static bool IsAllSoftware(DecoderSpec spec)
    {
        // A null spec counts as all-software, matching For, which returns Software for it.
        if (spec == null) return true;
        return IsSoftOrInherit(spec.Default)
            && IsSoftOrInherit(spec.Mpeg2) && IsSoftOrInherit(spec.Vc1) && IsSoftOrInherit(spec.Vp9)
            && IsSoftOrInherit(spec.H264) && IsSoftOrInherit(spec.Hevc) && IsSoftOrInherit(spec.Av1);
    }
    /// <summary>
    /// Inherit counts as software: when every slot is Software or Inherit, For can only ever return
    /// Software.
    /// </summary>
    private static bool IsSoftOrInherit(DecoderKind kind) => kind == DecoderKind.Software || kind == DecoderKind.Inherit;
}
