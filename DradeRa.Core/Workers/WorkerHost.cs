/*
 * Runs a worker program as a child process and talks to it over redirected pipes. The job goes in
 * as one JSON line on standard input, and standard output is read line by line: progress lines go
 * to a callback and a result line is kept. Standard error is drained on a background task so the
 * child cannot stall on a full pipe. Cancellation and the optional timeout both kill the child's
 * process tree, which ends the blocking read. The host then waits for exit, collects the exit code
 * and stderr, and folds everything into one WorkerRunResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using DradeRa.Contracts;

namespace DradeRa.Core.Workers;

/// <summary>
/// 일꾼 프로그램(별도 프로세스)을 띄우고 같은 JSON 줄 말로 해 보낸다
/// 겉 일꾼이 DradeRa.Core에 묶이지 않는다
/// </summary>
public sealed class WorkerRunResult
{
    /// <summary>
    /// True only when the worker reported success and also exited with code 0.
    /// </summary>
    public bool Ok { get; set; }
    public int ExitCode { get; set; }
    public string Error { get; set; } = "";
    public JobResult? Result { get; set; }
    public bool Cancelled { get; set; }
    public bool TimedOut { get; set; }
    public string StandardError { get; set; } = "";
}

public static class WorkerHost
{
    /// <summary>
    /// 기본은 제한 없음(0) — 큰 묶음이나 암호 시도 때문에 멋대로 끊지 않는다
    /// </summary>
    public const int DefaultTimeoutMs = 0;

    /// <summary>
    /// Runs with DefaultTimeoutMs, so no time limit applies.
    /// </summary>
    public static WorkerRunResult Run(
        string workerPath,
        JobRequest job,
        Action<JobProgress>? onProgress,
        CancellationToken token)
    {
        return Run(workerPath, job, onProgress, token, DefaultTimeoutMs);
    }

    public static WorkerRunResult Run(
        string workerPath,
        JobRequest job,
        Action<JobProgress>? onProgress,
        CancellationToken token,
        int timeoutMs)
    {
        var run = new WorkerRunResult();
        if (string.IsNullOrEmpty(workerPath))
        {
            run.Error = "일꾼 프로그램 경로가 비었습니다";
            run.ExitCode = WorkerExitCode.Fatal;
            return run;
        }
        // The empty-path check runs first, so an empty path with a null job returns a result
        // instead of throwing.
        if (job is null) throw new ArgumentNullException(nameof(job));
        if (!File.Exists(workerPath))
        {
            run.Error = "일꾼 프로그램이 없습니다: " + Path.GetFileName(workerPath);
            run.ExitCode = 3;
            return run;
        }

        var psi = new ProcessStartInfo
        {
            FileName = workerPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };

        Process? proc = null;
        try
        {
            proc = Process.Start(psi);
        }
        catch (Exception ex)
        {
            run.Error = "일꾼을 띄우지 못했습니다: " + ex.Message;
            run.ExitCode = WorkerExitCode.Fatal;
            return run;
        }
        if (proc is null)
        {
            run.Error = "일꾼을 띄우지 못했습니다";
            run.ExitCode = WorkerExitCode.Fatal;
            return run;
        }

        // 오류 출력은 별도 줄바탕에서 받는다(호스트가 막히지 않게)
        var stderr = new StringBuilder();
        JobResult? result = null;
        Exception? ioError = null;

        // Reading continues past the size cap so the pipe keeps draining even when nothing more is
        // stored.
        var errTask = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                string? line;
                while ((line = proc.StandardError.ReadLine()) != null)
                {
                    lock (stderr)
                    {
                        // A line is appended whenever the builder is under 64 KiB, so the stored
                        // text can end slightly above that size.
                        if (stderr.Length < 64 * 1024) stderr.AppendLine(line);
                    }
                }
            }
            catch (Exception) { /* 자식이 갑자기 끊겨도 호스트는 살아남는다 */ }
        });

        try
        {
            // 받을 일은 한 줄
            using (var writer = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false)))
            {
                // Disposing the writer closes standard input, so the worker sees end of input
                // right after the single job line.
                writer.WriteLine(WorkerJson.Write(job));
                writer.Flush();
            }

            var stopwatch = Stopwatch.StartNew();
            // 줄을 기다리다 막혀도 멈춤과 제한 시간이 자식을 끊어 읽기를 풀어 준다
            using var cancelReg = token.Register(() => TryKill(proc));
            // The timer fires once after timeoutMs and kills the child, which makes the blocked
            // ReadLine return null. With timeoutMs of 0 there is no timer, and disposing a null
            // variable is allowed.
            using var watchdog = timeoutMs > 0
                ? new Timer(_ => { run.TimedOut = true; TryKill(proc); }, null, timeoutMs, Timeout.Infinite)
                : null;
            string? outLine;
            while ((outLine = proc.StandardOutput.ReadLine()) != null)
            {
                if (token.IsCancellationRequested) break;
                // This check only runs when a line arrives, so it covers the case where output
                // keeps flowing past the limit.
                if (timeoutMs > 0 && stopwatch.ElapsedMilliseconds > timeoutMs)
                {
                    run.TimedOut = true;
                    break;
                }
                if (outLine.Length == 0) continue;
                // Both tests are plain substring searches, so any line containing "progress" is
                // treated as progress.
                if (outLine.IndexOf("\"type\"", StringComparison.Ordinal) < 0) continue;

                if (outLine.IndexOf("\"progress\"", StringComparison.Ordinal) >= 0)
                {
                    var p = TryRead<JobProgress>(outLine);
                    if (p is not null) onProgress?.Invoke(p);
                    continue;
                }
                var r = TryRead<JobResult>(outLine);
                // Only a line whose Type is Result is kept; a later result line overwrites an
                // earlier one.
                if (r is not null && r.Type == MessageType.Result) result = r;
            }
        }
        catch (Exception ex)
        {
            ioError = ex;
        }

        // 멈춤이면 자식을 끊고 날린다 — 풀숲에서 CPU를 잡아먹지 않게
        bool killed = false;
        // When the loop broke early the child may still be running, and killing it keeps
        // WaitForExit below from blocking.
        if (token.IsCancellationRequested || run.TimedOut)
        {
            killed = TryKill(proc);
        }

        try
        {
            proc.WaitForExit();
            run.ExitCode = proc.ExitCode;
        }
        catch (Exception)
        {
            run.ExitCode = WorkerExitCode.Fatal;
        }

        // Waits at most 2000 ms for the stderr reader, then takes whatever was collected under the
        // same lock.
        try { errTask.Wait(2000); } catch (Exception) { }
        lock (stderr) run.StandardError = stderr.ToString().Trim();
        proc.Dispose();

        run.Result = result;
        // Causes are checked in a fixed order: cancellation, timeout, I/O failure, missing result.
        // Only the first match sets Error.
        if (token.IsCancellationRequested)
        {
            run.Cancelled = true;
            run.Error = "멈췄습니다";
            run.ExitCode = WorkerExitCode.Cancelled;
            return run;
        }
        if (run.TimedOut)
        {
            run.Error = "일꾼이 제때 답하지 않아 끊었습니다";
            run.ExitCode = WorkerExitCode.Cancelled;
            return run;
        }
        if (ioError is not null)
        {
            run.Error = "일꾼과 이야기하다 끊겼습니다: " + ioError.Message;
            return run;
        }
        if (result is null)
        {
            run.Error = run.ExitCode == WorkerExitCode.MissingLibrary
                ? "일꾼이 필요한 라이브러리를 찾지 못했습니다"
                : "일꾼이 답을 주지 않고 끝났습니다(종료 코드 " + run.ExitCode + ")";
            if (run.StandardError.Length > 0) run.Error += " — " + FirstLine(run.StandardError);
            return run;
        }

        // A result reporting Ok with a nonzero exit code still counts as failure.
        run.Ok = result.Ok && run.ExitCode == 0;
        if (!run.Ok && run.Error.Length == 0)
        {
            // The first failure's reason is preferred over the generic message that quotes the
            // exit code.
            run.Error = result.Failed.Count > 0
                ? result.Failed[0].Reason
                : "일꾼이 실패를 알렸습니다(종료 코드 " + run.ExitCode + ")";
        }
        if (killed) run.Cancelled = true;
        return run;
    }

    /// <summary>
    /// Returns true only when a kill was issued. It returns false when the child has already exited
    /// or Kill throws, for example on a race with a natural exit.
    /// </summary>
    private static bool TryKill(Process proc)
    {
        try
        {
            if (!proc.HasExited)
            {
                proc.Kill(entireProcessTree: true);
                return true;
            }
        }
        catch (Exception) { /* 이미 떠났으면 그냥 둔다 */ }
        return false;
    }

    private static T? TryRead<T>(string line) where T : class
    {
        // Any parse exception gives null, so a malformed line is skipped rather than ending the
        // run.
        try { return WorkerJson.Read<T>(line); }
        catch (Exception) { return null; }
    }

    private static string FirstLine(string s)
    {
        int i = s.IndexOf('\n');
        // For "a\r\nb" this returns "a".
        return i < 0 ? s : s[..i].TrimEnd('\r');
    }

    /// <summary>앱 옆에 일꾼이 어디 있는지 고른다</summary>
    public static string ResolvePath(string workerFileName)
    {
        if (string.IsNullOrEmpty(workerFileName)) return "";
        string baseDir = AppContext.BaseDirectory;
        string p1 = Path.Combine(baseDir, workerFileName);
        if (File.Exists(p1)) return p1;
        // Off Windows, the name is also tried without its extension; for example "worker.exe" is
        // tried as "worker".
        if (!OperatingSystem.IsWindows() && File.Exists(Path.ChangeExtension(p1, null))) return Path.ChangeExtension(p1, null);
        if (!workerFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            string p2 = Path.Combine(baseDir, workerFileName + ".exe");
            if (File.Exists(p2)) return p2;
        }
        // Falls back to the first candidate even if it is missing, so Run reports the missing-file
        // error with that name.
        return p1;
    }

    public static JobRequest MakeJob(string op, System.Collections.Generic.IEnumerable<string> input, string output)
    {
        // The Id is 32 hex digits without hyphens. A null input leaves Input unchanged.
        var job = new JobRequest { Id = Guid.NewGuid().ToString("N"), Op = op, Output = output };
        if (input is not null) foreach (string p in input) job.Input.Add(p);
        return job;
    }
}
