/*
 * Joins several media files into one through an ffmpeg concat list and reports the outcome as a
 * ConcatRunResult. Run checks its inputs, locates ffmpeg and resolves an encoding profile; for
 * stream copy it first probes the sources and falls back to H.264 and AAC when they don't match.
 * It then writes a temporary list file and runs ffmpeg into a temporary output path chosen by
 * OutputGuard, watching for cancellation and timeout. The requested path is committed only after
 * stderr and the written file pass their checks. Once written, the list file is deleted however
 * the run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// Ok and Error give the outcome; Note carries the ffmpeg setup guide, compatibility summary, audio
/// adjustments or the tail of stderr, depending on where the run stopped.
/// </summary>
public sealed class ConcatRunResult
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public long OutputBytes { get; set; }
    /// <summary>
    /// Set only on success, together with OutputBytes.
    /// </summary>
    public int SourceCount { get; set; }
}

public static class ConcatRunner
{
    /// <summary>
    /// Preset name used when the caller passes a null or empty preset name.
    /// </summary>
    public const string CopyPresetName = "스트림 복사 (다시 인코딩 안 함)";

    public static ConcatRunResult Run(IReadOnlyList<string> sources, string output, string? presetName, int timeoutSeconds)
    {
        // Convenience overload: no profile override, no cancellation and no progress callback.
        return Run(sources, output, presetName, profileOverride: null, timeoutSeconds, System.Threading.CancellationToken.None);
    }

    public static ConcatRunResult Run(IReadOnlyList<string>? sources, string output, string? presetName, EncodeProfile? profileOverride, int timeoutSeconds, CancellationToken cancel, Action<EncodeTick>? onTick = null)
    {
        var result = new ConcatRunResult();
        // A non-empty string from Validate is the error message itself, and the run stops before
        // anything else happens.
        var chk = ConcatPlanner.Validate(sources);
        if (chk.Length > 0)
        {
            result.Ok = false;
            result.Error = chk;
            return result;
        }
        if (output == null || output.Length == 0)
        {
            result.Ok = false;
            result.Error = "낼 파일 이름을 정해 주세요";
            return result;
        }

        var found = FfmpegLocator.Find();
        if (!found.Ok)
        {
            result.Ok = false;
            result.Error = "ffmpeg 가 없어 붙이지 못합니다.";
            result.Note = found.Guide;
            return result;
        }

        EncodeProfile profile;
        if (profileOverride != null)
        {
            // The override is cloned because later steps change codec fields on the profile, which
            // would otherwise leak back into the caller's object.
            profile = profileOverride.Clone();
        }
        else
        {
            var wanted = presetName == null || presetName.Length == 0
                ? CopyPresetName
                : presetName;

            var userNames = new System.Collections.Generic.List<string>(EncodePresets.AllNamesWithUser());
            var pick = PresetPicker.Pick(wanted, userNames);
            if (pick.Error.Length > 0)
            {
                result.Ok = false;
                result.Error = pick.Error;
                return result;
            }

            var found2 = EncodePresets.ByName(pick.Name);
            if (found2 == null)
            {
                result.Ok = false;
                result.Error = "그런 프리셋이 없습니다: " + pick.Name;
                return result;
            }
            profile = found2;
        }

        // Stream copy needs matching sources: each file is probed with a fixed 20 second limit,
        // and if they cannot be copied, both video and audio switch to H.264 and AAC while the
        // compatibility summary stays in Note.
        if (profile.VideoCodec == VideoCodecKind.Copy)
        {
            var facts = ConcatProbeRunner.CheckAll(found.Path, sources!, 20);
            result.Note = ConcatCompat.Summarize(facts);
            if (!facts.CanCopy)
            {
                profile.VideoCodec = VideoCodecKind.H264;
                profile.AudioCodec = AudioCodecKind.Aac;
            }
        }

        // Only the first source is probed for its audio codec; AudioFit.Apply may change the
        // profile for an MP4-family output, and any message it returns is appended to Note on a
        // new line.
        if (profile.AudioCodec == AudioCodecKind.Copy && AudioFit.IsMp4Family(output))
        {
            var audioProbe = ConcatProbeRunner.Probe(found.Path, sources![0], 20);
            var audioNote = AudioFit.Apply(profile, output, audioProbe.AudioCodec);
            if (audioNote.Length > 0) result.Note = result.Note.Length > 0 ? result.Note + "\n" + audioNote : audioNote;
        }

        // A GUID in the name keeps concurrent runs from sharing one list file in the temp folder.
        var listPath = Path.Combine(Path.GetTempPath(), "dradera-join-" + Guid.NewGuid().ToString("N") + ".txt");
        var userOutput = output;
        // From here on, output is the temporary path ffmpeg writes to, and userOutput keeps the
        // path the caller asked for, which is touched only by Commit.
        output = OutputGuard.TempFor(userOutput);
        OutputGuard.Drop(output);
        var createdList = false;
        try
        {
            // Written as UTF-8 without a byte-order mark, so the list's first line starts with its
            // own text.
            File.WriteAllText(listPath, ConcatPlanner.BuildListFileText(sources), new UTF8Encoding(false));
            var args = ConcatPlanner.BuildArguments(profile, listPath, output);
            var startInfo = new ProcessStartInfo
            {
                FileName = found.Path,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var a in args)
            {
                startInfo.ArgumentList.Add(a);
            }

            using var proc = Process.Start(startInfo);
            if (proc == null)
            {
                result.Ok = false;
                result.Error = "ffmpeg 를 띄우지 못했습니다.";
                return result;
            }

            // Stderr is parsed on a background task so onTick receives progress while the loop
            // below polls; stdout is drained as well so neither pipe can fill and block ffmpeg.
            var stderrTask = Task.Run(() => FfmpegProgress.ReadAll(proc!.StandardError, onTick));
            var stdoutTask = proc!.StandardOutput.ReadToEndAsync();

            var sw = Stopwatch.StartNew();
            var exited = false;
            // Polls every 200 ms; a timeoutSeconds of zero or less means no time limit, and only
            // cancellation can stop the process early.
            while (!exited)
            {
                exited = proc.WaitForExit(200);
                if (exited)
                {
                    break;
                }
                var cancelled = cancel.IsCancellationRequested;
                var timedOut = timeoutSeconds > 0 && sw.Elapsed.TotalSeconds > timeoutSeconds;
                if (cancelled || timedOut)
                {
                    // Kill errors are ignored; the 5 second wait lets the process release the
                    // partial file before DropPartial tries to remove it.
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    try { proc.WaitForExit(5000); } catch { }
                    DropPartial(output, createdList);
                    result.Ok = false;
                    result.Error = cancelled ? "멈췄습니다" : "너무 오래 걸려 멈췄습니다";
                    return result;
                }
            }

            stderrTask.Wait(2000);
            stdoutTask.Wait(2000);

            var err = stderrTask.Result ?? string.Empty;

            if (proc.ExitCode != 0)
            {
                DropPartial(output, createdList);
                result.Ok = false;
                result.Error = "붙이지 못했습니다.";
                var t = err;
                // Only the last 400 characters of stderr are kept, where ffmpeg's error usually
                // appears; a 1000-character log keeps characters 600 to 999.
                if (t.Length > 400)
                {
                    t = t.Substring(t.Length - 400);
                }
                result.Note = t.Trim();
                return result;
            }

            // Three checks run in order and each runs only if the previous one returned an empty
            // string: the stderr scan, verification of the temporary file, then the commit to the
            // requested path. The first non-empty message becomes the error.
            var loss = ConcatLoss.Find(err);
            if (loss.Length == 0)
            {
                loss = OutputGuard.Verify(output);
            }
            if (loss.Length == 0)
            {
                loss = OutputGuard.Commit(output, userOutput);
            }
            if (loss.Length > 0)
            {
                DropPartial(output, createdList);
                result.Ok = false;
                result.Error = loss;
                return result;
            }

            var fi = new FileInfo(userOutput);
            result.Ok = true;
            // Size is read from the committed path, falling back to 0 if the file cannot be found
            // there.
            result.OutputBytes = fi.Exists ? fi.Length : 0;
            result.SourceCount = sources!.Count;
            return result;
        }
        finally
        {
            try
            {
                // Deletion errors are swallowed so cleanup never replaces the run's own result or
                // exception.
                if (File.Exists(listPath))
                {
                    File.Delete(listPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Removes the file at output when existedBefore is false, ignoring any deletion error; when it
    /// is true, nothing is touched.
    /// </summary>
    private static void DropPartial(string output, bool existedBefore)
    {
        if (existedBefore)
        {
            return;
        }
        try
        {
            if (File.Exists(output))
            {
                File.Delete(output);
            }
        }
        catch
        {
        }
    }
}
