/*
 * Asks ffmpeg to describe each source file and decides whether a set of files can be joined
 * without re-encoding. Probe runs ffmpeg with only an input, captures the stream report it writes
 * to stderr and hands that text to FfmpegStderrReader. CheckAll probes the files one by one in
 * list order and flags any whose facts carry neither a video nor an audio codec. It passes the
 * collected names and facts to ConcatCompat.Check only when no file was flagged.
 */
using System.Diagnostics;
using System.IO;

namespace DradeRa.Core.Media.Encode;

public static class ConcatProbeRunner
{
    public static ConcatFacts Probe(string ffmpegPath, string file, int timeoutSeconds)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // With an input and no output, ffmpeg prints its stream report to stderr; the exit
            // code is never checked, and only that stderr text is parsed.
            startInfo.ArgumentList.Add("-hide_banner");
            startInfo.ArgumentList.Add("-i");
            startInfo.ArgumentList.Add(file);
            using var proc = Process.Start(startInfo);
            if (proc == null)
            {
                return new ConcatFacts();
            }
            // Both pipes are drained concurrently before the wait, so a full output buffer cannot
            // stall the child process.
            var errTask = proc.StandardError.ReadToEndAsync();
            var outTask = proc.StandardOutput.ReadToEndAsync();
            // The timeout is in seconds, so 20 becomes a 20000 ms wait; on expiry the whole
            // process tree is killed and an empty ConcatFacts is returned.
            if (!proc.WaitForExit(timeoutSeconds * 1000))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return new ConcatFacts();
            }
            errTask.Wait(2000);
            outTask.Wait(2000);
            return FfmpegStderrReader.Read(errTask.Result);
        }
        catch
        {
            // Any exception, such as a missing executable, also yields an empty ConcatFacts
            // instead of propagating to the caller.
            return new ConcatFacts();
        }
    }

    public static ConcatCompatResult CheckAll(string ffmpegPath, System.Collections.Generic.IReadOnlyList<string> files, int timeoutSeconds)
    {
        var names = new System.Collections.Generic.List<string>();
        var facts = new System.Collections.Generic.List<ConcatFacts>();
        var unreadable = new System.Collections.Generic.List<string>();

        foreach (var file in files)
        {
            // Only the bare file name is kept, so two sources with the same name in different
            // folders look identical in the problem messages.
            var name = Path.GetFileName(file);
            names.Add(name);
            // A file that does not exist is not probed and gets a default ConcatFacts instead.
            ConcatFacts f = File.Exists(file) ? Probe(ffmpegPath, file, timeoutSeconds) : new ConcatFacts();
            // A file counts as unreadable only when both codec names are empty; a single
            // recognised stream is enough to pass.
            if (f.VideoCodec.Length == 0 && f.AudioCodec.Length == 0)
            {
                unreadable.Add(name);
            }
            facts.Add(f);
        }

        // One unreadable file makes the whole set uncopyable, with one problem line per such file
        // and advice to re-encode; ConcatCompat.Check is then skipped.
        if (unreadable.Count > 0)
        {
            var problems = new ConcatCompatResult { CanCopy = false };
            foreach (var name in unreadable)
            {
                problems.Problems.Add("「" + name + "」는 안을 들여다보지 못했습니다");
            }
            problems.Advice = "다시 인코딩해서 맞춰 붙입니다. 시간이 걸리지만 깨지지 않습니다";
            return problems;
        }

        return ConcatCompat.Check(names, facts);
    }
}
