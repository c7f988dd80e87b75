using System;
using System.Collections.Generic;
using System.Globalization;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// Builds the ffmpeg argument vector for one job. A logo filter takes the video filter into its own
/// filter graph; a muxed subtitle is not added while a logo is drawn; two-pass throws the first pass
/// away and keeps audio out of it.
/// </summary>
public static class EncodePlanner
{
    public static EncodePlan Build(EncodeProfile p, string source, string output)
    {
        var plan = new EncodePlan();
        if (string.IsNullOrWhiteSpace(source)) { plan.Error = "넣을 파일을 적어 주세요"; return plan; }
        if (string.IsNullOrWhiteSpace(output)) { plan.Error = "낼 파일 이름을 적어 주세요"; return plan; }
        if (string.Equals(source, output, StringComparison.OrdinalIgnoreCase)) { plan.Error = "넣는 파일과 내는 파일이 같습니다"; return plan; }

        var isTwoPass = VideoArgs.UsesTwoPass(p);

        var videoFilter = VideoFilterChain.Build(p);
        var burnFilter = SubtitleArgs.BuildBurnFilter(p);
        var audioFilter = AudioArgs.BuildFilter(p);

        var videoArgs = VideoArgs.Build(p);
        var audioArgs = AudioArgs.Build(p);
        var muxArgs = SubtitleArgs.BuildMuxArgs(p);
        var trimArgs = ContainerArgs.BuildTrim(p);
        var containerArgs = ContainerArgs.BuildContainer(p);
        var metadataArgs = ContainerArgs.BuildMetadata(p);

        var pass2Args = BuildSinglePass(p, source, output, videoFilter, burnFilter, audioFilter,
            videoArgs, audioArgs, muxArgs, trimArgs, containerArgs, metadataArgs, isTwoPass: false, isPassOne: false);
        var pass1Args = BuildSinglePass(p, source, output, videoFilter, burnFilter, audioFilter,
            videoArgs, audioArgs, muxArgs, trimArgs, containerArgs, metadataArgs, isTwoPass: true, isPassOne: true);

        RemoveDuplicateFlags(pass2Args);
        RemoveDuplicateFlags(pass1Args);

        if (isTwoPass)
        {
            for (var i = 0; i < pass2Args.Count - 1; i++)
            {
                if (pass2Args[i] == "-pass" && pass2Args[i + 1] == "1")
                {
                    pass2Args[i + 1] = "2";
                    break;
                }
            }
            plan.Passes.Add(pass1Args);
            plan.Passes.Add(pass2Args);
        }
        else
        {
            plan.Passes.Add(pass2Args);
        }

        return plan;
    }

    private static List<string> BuildSinglePass(EncodeProfile p, string source, string output,
        string? videoFilter, string? burnFilter, string? audioFilter,
        List<string>? videoArgs, List<string>? audioArgs,
        List<string>? muxArgs, List<string>? trimArgs,
        List<string>? containerArgs, List<string>? metadataArgs,
        bool isTwoPass, bool isPassOne)
    {
        var a = new List<string>();

        a.Add("-y");
        if (trimArgs != null && trimArgs.Count > 0) a.AddRange(trimArgs);
        if (p.RealtimeSpeed) a.Add("-re");

        // Hardware decode is picked by the source's own codec, with the folder default underneath and
        // software at the bottom. The mode applies to the source file as a whole, so it rides in
        // front of the first input — i.e. it decides how -i is decoded. A stream-copy source has no
        // decode step, so no hwaccel is written there either.
        if (p.VideoCodec != VideoCodecKind.None && p.VideoCodec != VideoCodecKind.Copy)
        {
            var decoder = DecoderPick.For(p.Decoders, p.ProbedVideoCodec);
            // A chain that is software in every slot, with hardware decoding switched on, lets ffmpeg
            // pick the device and fall back to software on its own. Any decoder the user actually set
            // stays as set.
            if (decoder == DecoderKind.Software && p.HardwareDecode && DecoderPick.IsAllSoftware(p.Decoders))
                decoder = DecoderKind.Auto;
            var accel = DecoderPick.Hwaccel(decoder);
            if (accel.Length > 0) { a.Add("-hwaccel"); a.Add(accel); }
        }

        a.Add("-i"); a.Add(source);

        var hasLogoFilter = p.Logo != null && !string.IsNullOrEmpty(p.Logo.ImagePath) && p.VideoCodec != VideoCodecKind.None && p.VideoCodec != VideoCodecKind.Copy;
        var hasSubtitle = !hasLogoFilter && p.Subtitle == SubtitleMode.Mux && !string.IsNullOrEmpty(p.SubtitlePath);
        var hasDelay = hasSubtitle && p.SubtitleStyle.DelaySeconds != 0.0;

        if (hasSubtitle)
        {
            if (hasDelay)
            {
                a.Add("-itsoffset"); a.Add(FormatSeconds(p.SubtitleStyle.DelaySeconds));
            }
            a.Add("-i"); a.Add(p.SubtitlePath!);
        }

        var combinedVideoFilter = CombineFilters(videoFilter, burnFilter);
        if (!string.IsNullOrEmpty(combinedVideoFilter))
            combinedVideoFilter = combinedVideoFilter.Replace("{SOURCE}", SubtitleArgs.EscapeFilterPath(source));

        if (hasLogoFilter)
        {
            a.AddRange(LogoFilter.Build(p, combinedVideoFilter ?? string.Empty));
        }
        else
        {
            if (!string.IsNullOrEmpty(combinedVideoFilter))
            {
                a.Add("-vf"); a.Add(combinedVideoFilter);
            }
        }

        // Audio filters run on the audio output stream built below; on a two-pass first pass the
        // audio is "-an" and never reaches this filter, so it belongs exclusively to the pass that
        // writes the file. The video has to be filtered in BOTH passes or the two passes analyse two
        // different streams and the bitrate estimate is wrong — that is why the video filter stays
        // outside this guard.
        if (!(isTwoPass && isPassOne) && !string.IsNullOrEmpty(audioFilter))
        {
            a.Add("-af"); a.Add(audioFilter);
        }

        a.AddRange(videoArgs!);

        if (isTwoPass && isPassOne)
            a.Add("-an");
        else
            a.AddRange(audioArgs!);

        if (!(isTwoPass && isPassOne)) a.AddRange(muxArgs!);

        if (hasSubtitle && !(isTwoPass && isPassOne))
        {
            a.Add("-map"); a.Add("1");
        }

        VideoStreamPick.AddMaps(a, p, hasLogoFilter);
        StreamMaps.Complete(a, p, isTwoPass && isPassOne);

        a.AddRange(containerArgs!);

        a.AddRange(metadataArgs!);

        a.AddRange(p.CustomArguments);

        if (isTwoPass && isPassOne)
        {
            a.Add("-f"); a.Add(ContainerArgs.Muxer(p.Container)); a.Add(OutputGuard.NullDevice);
        }
        else
        {
            if (ContainerArgs.CleanExtension(p.OutputExtension).Length > 0)
            {
                a.Add("-f"); a.Add(ContainerArgs.Muxer(p.Container));
            }
            a.Add(output);
        }

        if (isTwoPass && !isPassOne)
        {
            for (var i = 0; i < a.Count - 1; i++)
            {
                if (a[i] == "-pass" && a[i + 1] == "1")
                {
                    a[i + 1] = "2";
                    break;
                }
            }
        }

        return a;
    }

    private static string? CombineFilters(string? videoFilter, string? burnFilter)
    {
        var filters = new List<string>();
        if (!string.IsNullOrEmpty(videoFilter)) filters.Add(videoFilter);
        if (!string.IsNullOrEmpty(burnFilter)) filters.Add(burnFilter);
        return string.Join(",", filters);
    }

    private static string FormatSeconds(double seconds) =>
        seconds.ToString("0.###", CultureInfo.InvariantCulture);

    private static void RemoveDuplicateFlags(List<string>? args)
    {
        if (args == null || args.Count == 0) return;
        var flags = new HashSet<string> { "-vn", "-an" };
        var indices = new List<int>();
        for (var i = 0; i < args.Count; i++)
        {
            if (flags.Contains(args[i]) && !indices.Contains(i))
            {
                var isDuplicate = true;
                for (var j = 0; j < i; j++)
                {
                    if (args[j] == args[i]) { isDuplicate = false; break; }
                }
                if (!isDuplicate) indices.Add(i);
            }
        }
        for (var i = indices.Count - 1; i >= 0; i--)
        {
            args.RemoveAt(indices[i]);
        }
    }
}
