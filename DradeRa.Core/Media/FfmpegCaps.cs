using System.Diagnostics;
using DradeRa.Core.Media.Encode;

namespace DradeRa.Core.Media;

/// <summary>
/// ffmpeg 가 가진 인코더(-encoders)와 필터(-filters)를 읽고, 하드웨어 인코더와 AV1 인코더는 목록에 있는 것을
/// 실제로 몇 장 눌러 봐서 되는지 잰다 — 목록에 있어도 그래픽카드·드라이버가 없으면 안 된다.
/// </summary>
public static class FfmpegCaps
{
    /// <summary>재 보는 인코더 — EnginePicker 와 설정 창이 고르는 것들.</summary>
    private static readonly string[] Checked =
    [
        "h264_nvenc", "hevc_nvenc", "av1_nvenc", "h264_qsv", "hevc_qsv", "av1_qsv",
        "h264_amf", "hevc_amf", "av1_amf", "libsvtav1", "libaom-av1",
    ];

    /// <param name="measure">참이면 목록에 있는 것을 실제로 눌러 본다. 거짓이면 Works 는 null(안 재 봄).</param>
    public static FfmpegCapsReport Read(bool measure)
    {
        var report = new FfmpegCapsReport();
        FfmpegFound found = FfmpegLocator.Find();
        if (!found.Ok) return report;
        report.FfmpegFound = true;
        report.FfmpegPath = found.Path;

        FfmpegCapabilities caps = FfmpegCapabilities.Parse(Run(found.Path, "-encoders"));
        report.AllEncoders = new HashSet<string>(caps.VideoEncoders.Concat(caps.AudioEncoders).Concat(caps.SubtitleEncoders), StringComparer.Ordinal);
        report.Filters = ParseFilters(Run(found.Path, "-filters"));

        var checks = new List<EncoderCheck>();
        foreach (string name in Checked)
        {
            var check = new EncoderCheck { Name = name, Listed = caps.Has(name) };
            if (!check.Listed)
            {
                check.Works = false;
                check.Detail = "이 ffmpeg 에 없습니다";
            }
            else if (measure)
            {
                PreflightResult r = PreflightRunner.RunStep(found.Path, new PreflightStep
                {
                    Title = name, Why = "되는 인코더인지 봅니다", EncoderName = name, Arguments = PreflightPlanner.TestEncodeArgs(name),
                }, 30);
                check.Works = r.Ok;
                check.Detail = r.Error;
            }
            checks.Add(check);
        }
        report.Encoders = checks;
        return report;
    }

    /// <summary>
    /// ffmpeg -filters 의 줄(「 TSC name  A->A  설명」)에서 이름만 모은다. 앞의 풀이 줄(「 T.. = …」)은 가운데가 ->가 아니라 빠진다.
    /// </summary>
    private static HashSet<string> ParseFilters(string text)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (string line in text.Split('\n'))
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length >= 3 && w[0].Length == 3 && w[2].Contains("->", StringComparison.Ordinal)) names.Add(w[1]);
        }
        return names;
    }

    /// <summary>ffmpeg -hide_banner 를 붙여 돌리고 stdout 을 돌려준다. 못 돌리면 빈 글.</summary>
    private static string Run(string ffmpegPath, string what)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-hide_banner");
            psi.ArgumentList.Add(what);
            using Process? proc = Process.Start(psi);
            if (proc is null) return string.Empty;
            Task<string> err = proc.StandardError.ReadToEndAsync();
            Task<string> output = proc.StandardOutput.ReadToEndAsync();
            if (!proc.WaitForExit(20_000))
            {
                try { proc.Kill(entireProcessTree: true); } catch { /* 이미 끝났다 */ }
            }
            err.Wait(2000);
            return output.Wait(2000) ? output.Result : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
