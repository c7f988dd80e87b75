/*
 * Encodes only the first second of the source with the plan a full encode would use, so broken
 * settings are reported before a long run. BuildTrialArgs flattens multi-pass rate modes to plain
 * bitrate, turns off realtime speed, plans into a temporary output and inserts "-t 1" before the
 * last argument. Run writes to a uniquely named temp file and waits with the same 200 ms polling,
 * cancellation and timeout as a real encode. It judges success by exit code plus a non-empty
 * output, and it deletes the temp file afterward.
 */
using System.Diagnostics;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// Outcome of one trial. Message is shown to the user, while Raw carries stderr only when ffmpeg
/// itself failed.
/// </summary>
public sealed class TrialResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Raw { get; set; } = string.Empty;   // ffmpeg 가 남긴 오류 글 그대로
}

/// <summary>
/// 고장 난 것이면 미리 알린다 — 끝까지 돌린 다음이 아니라 지금.
/// 앞 1초만 실제 코덱으로 해 보고, 안 되면 이유를 같이 댄다(ffmpeg 고유 오류는 Explain 한다).
/// 필터 체인·컨테이너·코덱·소리가 전부 편집기가 만든 것과 같다.
/// </summary>
public static class EncodeTrial
{
    /// <summary>시험 프로세스를 끝내고 잠깐 기다린다 — 실패해도 조용히 넘어간다.</summary>
    private static void KillQuietly(Process process)
    {
        // Kill(true) ends the whole process tree; errors from an already-exited process are
        // ignored.
        try { process.Kill(true); process.WaitForExit(5000); }
        catch { /* 이미 끝난 뒤다 */ }
    }

    /// <summary>마지막 패스의 인자에 -t 1 을 끼워 앞 1초만 돌린다. 계획을 못 세우면 빈 목록이다.</summary>
    public static List<string> BuildTrialArgs(EncodeProfile p, string source, string tempOutput)
    {
        var trial = p.Clone();
        // A trial runs only the last pass, so two-pass and target-size modes become single-pass
        // bitrate.
        if (trial.Rate is RateMode.BitrateTwoPass or RateMode.TargetSize) trial.Rate = RateMode.Bitrate;
        trial.RealtimeSpeed = false;
        var plan = EncodePlanner.Build(trial, source, tempOutput);
        if (!plan.Ok) return new List<string>();
        var args = new List<string>(plan.Passes[plan.Passes.Count - 1]);
        // "-t 1" is placed before the final argument, so it works as an output option only if the
        // output path comes last; for example [..., "out.mp4"] becomes [..., "-t", "1",
        // "out.mp4"].
        int stop = args.Count - 1;
        args.Insert(stop, "-t"); args.Insert(stop + 1, "1");
        return args;
    }

    public static TrialResult Run(string? ffmpegPath, EncodeProfile p, string source, int timeoutSeconds, CancellationToken cancel = default)
    {
        string temp = Path.Combine(Path.GetTempPath(),
            "dradera-trial-" + Guid.NewGuid().ToString("N") + "." + ContainerArgs.Extension(p.Container));
        var args = BuildTrialArgs(p, source, temp);
        if (args.Count == 0)
        {
            // The plan is rebuilt from the unchanged profile only to report why it failed.
            var bad = EncodePlanner.Build(p, source, temp);
            return new TrialResult { Ok = false, Message = bad.Error };
        }
        if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
            return new TrialResult { Ok = false, Message = "ffmpeg 를 찾지 못했습니다" };

        // A timeout of zero or less becomes 60 s.
        int budget = timeoutSeconds > 0 ? timeoutSeconds : 60;
        Process? process = null;
        string err = string.Empty;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath, UseShellExecute = false,
                RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true
            };
            foreach (string a in args) psi.ArgumentList.Add(a);
            process = Process.Start(psi);
            if (process is null) return new TrialResult { Ok = false, Message = "시험을 돌리지 못했습니다: 프로세스를 시작할 수 없습니다" };
            // Both streams are drained asynchronously so neither pipe can fill and block ffmpeg.
            Task<string> so = process.StandardOutput.ReadToEndAsync();
            Task<string> se = process.StandardError.ReadToEndAsync();
            bool late = false, cancelled = false;
            DateTime started = DateTime.UtcNow;
            while (!process.WaitForExit(200))
            {
                if (cancel.IsCancellationRequested) { cancelled = true; break; }
                if ((DateTime.UtcNow - started).TotalSeconds > budget) { late = true; break; }
            }
            if (cancelled) { KillQuietly(process); return new TrialResult { Ok = false, Message = "그만두었습니다" }; }
            if (late) { KillQuietly(process); return new TrialResult { Ok = false, Message = "시험이 너무 오래 걸렸습니다(" + budget + "초)" }; }
            so.Wait(); err = se.Result; // drain

            // Exit code 0 is not enough on its own; the temp file must also exist and have bytes.
            if (process.ExitCode == 0 && File.Exists(temp) && new FileInfo(temp).Length > 0)
                return new TrialResult { Ok = true, Message = "앞 1초를 실제로 인코딩해 봤습니다 — 이대로 됩니다" };
            return new TrialResult { Ok = false, Raw = err, Message = FfmpegErrorText.Explain(err) };
        }
        catch (Exception ex)
        {
            return new TrialResult { Ok = false, Message = "시험을 돌리지 못했습니다: " + ex.Message };
        }
        finally
        {
            process?.Dispose();
            // The temp file is removed on every path, failures included.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }
}
