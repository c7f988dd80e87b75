/*
 * Runs an ffmpeg encode for a profile without changing the caller's copy. Run clones the profile
 * and lets SubtitleFontFix adjust it, which may create a temporary subtitle file that is deleted
 * when the call ends. It then hands off to RunCore. RunCore checks the source, finds ffmpeg,
 * probes the source when some settings need facts about it, builds a plan of passes, and starts
 * one ffmpeg process per pass, polling for cancellation and timeout. A real output file is written
 * under a temporary name and is only verified and committed to the requested path after every pass
 * succeeds.
 */
using System.Diagnostics;

namespace DradeRa.Core.Media.Encode;

/// <summary>ffmpeg 로 인코딩을 돌리고 결과를 돌려준다.</summary>
public static class EncodeRunner
{
    public static EncodeRunResult Run(
        EncodeProfile p, string source, string output, int timeoutSeconds,
        Action<int, int>? onPass = null, CancellationToken cancel = default,
        Action<EncodeTick>? onTick = null)
    {
        string? subsGrow = null;
        try
        {
            // Cloning here keeps the font fix from touching the caller's profile.
            p = p.Clone();
            string fontFix = string.Empty;
            // A failing font fix is ignored, and the encode goes on with no note and no extra file
            // to clean up.
            try { fontFix = SubtitleFontFix.Apply(p, out subsGrow); }
            catch { subsGrow = null; }
            EncodeRunResult r = RunCore(p, source, output, timeoutSeconds, onPass, cancel, onTick);
            // The font-fix note goes after any note RunCore already set, joined by " · ".
            if (fontFix.Length > 0) r.Note = r.Note.Length > 0 ? r.Note + " · " + fontFix : fontFix;
            return r;
        }
        finally
        {
            // This runs even when RunCore throws, so the extra subtitle file never outlives the
            // call, and errors from the delete are ignored.
            if (subsGrow is not null) { try { File.Delete(subsGrow); } catch { } }
        }
    }

    private static EncodeRunResult RunCore(
        EncodeProfile p, string source, string output, int timeoutSeconds,
        Action<int, int>? onPass, CancellationToken cancel,
        Action<EncodeTick>? onTick)
    {
        var r = new EncodeRunResult();
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            r.Ok = false;
            r.Error = "파일을 찾을 수 없습니다: " + source;
            return r;
        }
        // When ffmpeg is missing, its guide text becomes the error and Tool is set to "ffmpeg".
        FfmpegFound found = FfmpegLocator.Find();
        if (!found.Ok)
        {
            r.Ok = false;
            r.Error = found.Guide;
            r.Tool = "ffmpeg";
            return r;
        }

        p = p.Clone(); // 풀 때만 손본다 — 호출한 쪽 값은 그대로다
        // The source is probed only when one of these settings needs facts about it; otherwise
        // ProbedFps and ProbedVideoCodec keep their cloned values.
        if (p.ToneMap != ToneMapKind.None || p.Rate == RateMode.TargetSize
            || p.KeyframeSeconds > 0 || !DecoderPick.IsAllSoftware(p.Decoders))
        {
            ConcatFacts probe = ConcatProbeRunner.Probe(found.Path, source, 20);
            p.ProbedFps = probe.Fps;
            p.ProbedVideoCodec = probe.VideoCodec;
            // ToneMapGate may hand back a different profile, so p is reassigned, and its note
            // becomes the first note.
            p = ToneMapGate.Apply(p, probe, out string hdrNote);
            if (hdrNote.Length > 0) r.Note = hdrNote;
            // 크기를 맞추는 매김이면 목표 바이트로 스스로 계산한다 — 화면 값이 아니라
            if (p.Rate == RateMode.TargetSize)
            {
                // For target size, the seconds that will actually be encoded (after trim and
                // speed) and a guessed audio rate are used to derive the video bitrate. A result
                // of zero or less, such as from an unreadable duration, fails before any process
                // starts.
                double secs = TargetSizeMath.EffectiveSeconds(
                    probe.DurationSeconds, p.TrimStartSeconds, p.TrimEndSeconds, p.Speed);
                int av = TargetSizeMath.VideoKbps(
                    p.TargetSizeMb, secs,
                    TargetSizeMath.AudioKbpsGuess(p.AudioCodec, p.AudioBitrateKbps));
                if (av <= 0)
                {
                    r.Ok = false;
                    r.Error = "파일 크기를 맞출 수 없습니다 — 영상 길이를 못 읽었거나 크기가 너무 작습니다";
                    return r;
                }
                p.VideoBitrateKbps = av;
            }
        }

        if (p.AudioCodec == AudioCodecKind.Copy && AudioFit.IsMp4Family(output))
        {
            // This probes the source again just for its audio codec, even if it was already probed
            // above.
            string fit = AudioFit.Apply(p, output, ConcatProbeRunner.Probe(found.Path, source, 20).AudioCodec);
            if (fit.Length > 0) r.Note = r.Note.Length > 0 ? r.Note + " · " + fit : fit;
        }
        string finalDest = output;
        // Guarding is skipped for an empty path, for the null device, and for names containing
        // '%', which ffmpeg treats as a numbered pattern rather than as one file.
        bool guard = !string.IsNullOrEmpty(output) && output != OutputGuard.NullDevice && output.IndexOf('%') < 0;
        if (guard)
        {
            // 풀리는 중에도 닫히기 전에는 MP4 가 못 여는 파일이 된다 — 적힐 곳만은 다른 이름으로 적는다.
            output = OutputGuard.TempFor(finalDest);
            OutputGuard.Drop(output);
        }

        EncodePlan plan = EncodePlanner.Build(p, source, output);
        if (!plan.Ok)
        {
            r.Ok = false;
            r.Error = plan.Error;
            return r;
        }

        r.Tool = found.Path;
        r.PassCount = plan.Passes.Count;
        // A timeout of zero or less means no limit. The clock restarts for each pass, so the
        // budget applies to each pass, not to the run as a whole.
        double budget = timeoutSeconds <= 0 ? double.MaxValue : timeoutSeconds;
        bool existedBefore = false;

        try
        {
            for (int i = 0; i < plan.Passes.Count; i++)
            {
                // onPass gets a 1-based pass number and the total, for example (1,2) and then
                // (2,2).
                onPass?.Invoke(i + 1, plan.Passes.Count);
                List<string> args = plan.Passes[i];
                var psi = new ProcessStartInfo
                {
                    FileName = found.Path,
                    UseShellExecute = false,
                    // stdout 은 안 읽는다 — 진행은 stderr 로만 온다
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                // Each argument is added on its own, so paths with spaces need no quoting.
                foreach (string a in args) psi.ArgumentList.Add(a);

                string err = string.Empty;
                try
                {
                    using Process? process = Process.Start(psi);
                    if (process is null) { r.Ok = false; r.Error = "프로세스를 시작할 수 없습니다"; return r; }

                    try
                    {
                        // Changing the priority can fail, for example if the process has already
                        // exited, and that failure does not stop the encode.
                        if (p.Priority == PriorityKind.BelowNormal)
                            process.PriorityClass = ProcessPriorityClass.BelowNormal;
                        else if (p.Priority == PriorityKind.Idle)
                            process.PriorityClass = ProcessPriorityClass.Idle;
                    }
                    catch { /* 쥐지 못했어도 인코딩은 돌린다 */ }

                    // stderr is read on a background task while the loop below waits, so a full
                    // pipe cannot stall ffmpeg. The reader is also given onTick.
                    var readTask = Task.Run(() =>
                    {
                        return FfmpegProgress.ReadAll(process.StandardError, onTick);
                    });

                    bool late = false, cancelled = false;
                    DateTime started = DateTime.UtcNow;
                    // The loop wakes every 200 ms. If cancellation and timeout both hold in the
                    // same round, cancellation wins.
                    while (!process.WaitForExit(200))
                    {
                        if (cancel.IsCancellationRequested) { cancelled = true; break; }
                        if ((DateTime.UtcNow - started).TotalSeconds > budget) { late = true; break; }
                    }
                    if (cancelled)
                    {
                        // The whole process tree is killed, then there is a wait of up to 5 s,
                        // then the partial output is deleted (the temporary name when guarded).
                        try { process.Kill(entireProcessTree: true); } catch { /* 이미 끝났다 */ }
                        try { process.WaitForExit(5000); } catch { /* 끝이 나지 않아도 내버려 둔다 */ }
                        r.Ok = false; r.Error = "그만두었습니다"; DropPartialOutput(output, existedBefore);
                        return r;
                    }
                    if (late)
                    {
                        try { process.Kill(entireProcessTree: true); } catch { /* 이미 끝났다 */ }
                        try { process.WaitForExit(5000); } catch { /* 끝이 나지 않아도 내버려 둔다 */ }
                        r.Ok = false; r.Error = "너무 오래 걸려 그만두었습니다(" + timeoutSeconds + "초)";
                        DropPartialOutput(output, existedBefore); return r;
                    }
                    // The reader finishes only after ffmpeg closes stderr, so the full text is
                    // there for FfmpegErrorText.
                    err = readTask.GetAwaiter().GetResult();
                    if (process.ExitCode != 0)
                    {
                        r.Ok = false;
                        r.Error = FfmpegErrorText.Explain(err);
                        DropPartialOutput(output, existedBefore);
                        return r;
                    }
                }
                catch (Exception)
                {
                    // Any exception in this pass, including one from the stderr reader, is
                    // reported as a start failure.
                    r.Ok = false; r.Error = "프로세스를 시작할 수 없습니다"; return r;
                }
            }

            // An empty string from Verify means the output is good. Only then is a guarded file
            // committed to finalDest, and a message from Commit is handled the same way as one
            // from Verify.
            string verify = OutputGuard.Verify(output);
            if (verify.Length == 0 && guard) verify = OutputGuard.Commit(output, finalDest);
            if (verify.Length > 0)
            {
                DropPartialOutput(output, existedBefore);
                r.Ok = false; r.Error = verify; return r;
            }
            r.Ok = true;
            if (output != OutputGuard.NullDevice && !string.IsNullOrEmpty(output))
            {
                // The size is read from finalDest, which equals output when the run is unguarded.
                try { r.OutputBytes = new FileInfo(finalDest).Length; }
                catch { /* 크기가 없어도 인코더는 끝났다 */ }
            }
        }
        catch (Exception)
        {
            r.Ok = false;
            r.Error = "알 수 없는 오류가 발생했습니다";
        }
        finally
        {
            // Pass logs are found from the first pass's arguments. This runs on every exit from
            // the try, early returns included.
            DropPassLogs(plan.Passes[0]);
        }
        // This covers the outer catch path. When guarded, it deletes the temporary name, never
        // finalDest.
        if (!r.Ok) DropPartialOutput(output, existedBefore);
        return r;
    }

    /// <summary>두 번 보기가 임시 폴더에 남긴 기록(…-0.log, .mbtree)을 지운다.</summary>
    private static void DropPassLogs(List<string> args)
    {
        // Without -passlogfile there are no pass logs to remove.
        int at = args.IndexOf("-passlogfile");
        if (at < 0) return;
        string prefix = args[at + 1];
        try
        {
            // Every file in the prefix's folder whose name starts with the prefix name followed by
            // "-" is deleted; for example, prefix /tmp/x matches x-0.log.
            foreach (string f in Directory.GetFiles(Path.GetDirectoryName(prefix)!, Path.GetFileName(prefix) + "-*")) File.Delete(f);
        }
        catch { /* 못 지워도 인코딩은 끝났다 */ }
    }

    /// <summary>실패한 출력 파일을 지운다 — 잠겨 있으면 잠깐 기다렸다 다시 해 본다.</summary>
    private static void DropPartialOutput(string output, bool existedBefore)
    {
        // A file that existed before, the null device, and an empty path are never deleted.
        if (existedBefore || output == OutputGuard.NullDevice || string.IsNullOrEmpty(output)) return;
        // There are up to 15 tries with 200 ms sleeps, about 3 s in all, and the loop stops once
        // the file is gone.
        for (int attempt = 0; attempt < 15; attempt++)
        {
            try
            {
                if (!File.Exists(output)) break;
                File.Delete(output);
                break;
            }
            catch
            {
                System.Threading.Thread.Sleep(200); // FFmpeg 가 아직 쥐고 있을 수 있다
            }
        }
    }
}
