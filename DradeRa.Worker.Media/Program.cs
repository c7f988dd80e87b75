/*
 * Runs one media job per process: it reads a single JSON job line from standard input, and for the
 * "media-info" op it probes each collected file in parallel. Progress lines and one final result
 * line are written to standard output, while diagnostics go to standard error. Every path except
 * the self-test ends by emitting a result, even when the job cannot be read. The exit code follows
 * Ok and Failed: Fatal if nothing succeeded, PartialFailure if some files failed, and Ok
 * otherwise.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DradeRa.Contracts;
using DradeRa.Core.Ops;
using DradeRa.Media;

namespace DradeRa.Worker.Media;

/// <summary>
/// 미디어 일꾼 — 표준 입력으로 일감 한 줄을 받아 녹음·영상 파일의 길이와 형식을 읽고,
/// 진행과 결과를 JSON 한 줄씩 표준 출력으로 낸다. 외부 도구 없이 헤더만으로 읽는다.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // UTF-8 without a BOM keeps the first output line a bare JSON object, with no marker bytes
        // in front of it.
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        if (args.Length > 0 && args[0] == "--selftest") return SelfTest();

        var first = Console.In.ReadLine();
        if (string.IsNullOrWhiteSpace(first))
        {
            Console.Error.WriteLine("일감을 받지 못했습니다");
            // An empty-Id failure result is still emitted, so the reading side always receives one
            // final line.
            Emit(new JobResult { Id = string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }

        JobRequest? job;
        try { job = WorkerJson.Read<JobRequest>(first); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("일감을 알아볼 수 없습니다: " + ex.Message);
            Emit(new JobResult { Id = string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }
        if (job == null || string.IsNullOrEmpty(job.Op))
        {
            Console.Error.WriteLine("일감에 할 일(op)이 없습니다");
            // job may be null here, so the Id falls back to an empty string.
            Emit(new JobResult { Id = job?.Id ?? string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }

        var sw = Stopwatch.StartNew();
        var result = new JobResult { Id = job.Id };
        try
        {
            if (job.Op == "media-info") { RunInfo(job, result); }
            else
            {
                Console.Error.WriteLine("모르는 할 일입니다: " + job.Op);
                result.Ok = false;
                // For an unknown op, the op name itself goes in the failure's Path field.
                result.Failed.Add(new JobFailure { Path = job.Op, Reason = "모르는 할 일" });
                result.ElapsedMs = sw.ElapsedMilliseconds;
                Emit(result); return WorkerExitCode.Fatal;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = ex.Message });
            result.ElapsedMs = sw.ElapsedMilliseconds;
            Emit(result); return WorkerExitCode.Fatal;
        }

        result.ElapsedMs = sw.ElapsedMilliseconds;
        Emit(result);
        if (!result.Ok) return WorkerExitCode.Fatal;
        // For example, if three files are probed and one throws, Ok stays true and Failed has one
        // entry, so the exit code is PartialFailure.
        return result.Failed.Count > 0 ? WorkerExitCode.PartialFailure : WorkerExitCode.Ok;
    }

    private static void RunInfo(JobRequest job, JobResult result)
    {
        // An empty collection is treated as a whole-job failure rather than an empty success.
        var files = MediaProbe.CollectMedia(job.Input);
        if (files.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "볼 미디어 파일이 없습니다" });
            return;
        }

        // Each file owns slot i in these arrays, so parallel workers write without locks and the
        // output keeps input order.
        var items = new JsonElement?[files.Count];
        var fails = new JobFailure?[files.Count];
        var done = 0;

        // Whether a file succeeds or fails, its finally block bumps the shared counter atomically
        // and reports d - 1. The first file to finish therefore reports 0 of N, and reports come
        // in completion order rather than index order.
        ParallelRunner.ForEach(files, 0, CancellationToken.None, (i, path) =>
        {
            try
            {
                var facts = MediaProbe.Read(path);
                var tracks = new List<Dictionary<string, object?>>();
                foreach (var t in facts.Tracks)
                    tracks.Add(new Dictionary<string, object?>
                    {
                        ["kind"] = t.Kind, ["codec"] = t.Codec, ["width"] = t.Width, ["height"] = t.Height,
                        ["channels"] = t.Channels, ["sampleRate"] = t.SampleRate
                    });
                // Seconds are rounded to three decimals before serialisation.
                var obj = new Dictionary<string, object?>
                {
                    ["path"] = path, ["container"] = facts.Container,
                    ["seconds"] = Math.Round(facts.Seconds, 3), ["bytes"] = facts.Bytes, ["tracks"] = tracks,
                    ["note"] = facts.Note
                };
                items[i] = ToJson(obj);
            }
            catch (Exception ex)
            {
                // A failing file only fills its own failure slot, so the remaining files continue.
                fails[i] = new JobFailure { Path = path, Reason = ex.Message };
            }
            finally { var d = Interlocked.Increment(ref done); Report(job.Id, "살펴보기", d - 1, files.Count, Path.GetFileName(path)); }
        });

        // Results and failures are gathered in index order after all workers finish.
        for (var i = 0; i < files.Count; i++)
        {
            if (items[i].HasValue) result.Items.Add(items[i]!.Value);
            if (fails[i] != null) result.Failed.Add(fails[i]!);
        }
        // The job counts as successful if at least one file was read.
        result.Ok = result.Items.Count > 0;
    }

    private static void Report(string id, string phase, long current, long total, string item)
    {
        Console.Out.WriteLine(WorkerJson.Write(new JobProgress
        {
            Id = id, Phase = phase, Current = current, Total = total, CurrentItem = item
        }));
        // Flushing after each line lets the reader see progress as it happens instead of when the
        // buffer fills.
        Console.Out.Flush();
    }

    private static void Emit(JobResult result)
    {
        Console.Out.WriteLine(WorkerJson.Write(result));
        Console.Out.Flush();
    }

    /// <summary>결과 값(JsonElement)은 문서가 닫힌 뒤에도 쓸 수 있도록 복사해 둔다.</summary>
    private static JsonElement ToJson(Dictionary<string, object?> map)
    {
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(map, WorkerJson.Options));
        // The RootElement becomes unusable once the document is disposed, so it is cloned first.
        return doc.RootElement.Clone();
    }

    /// <summary>자기검사 — 윈도우에 함께 실린 짧은 오디오 한 장으로 헤더 해석을 확인.</summary>
    private static int SelfTest()
    {
        var wav = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Alarm01.wav");
        // A missing sample file counts as skipped and returns 0, not failure.
        if (!File.Exists(wav)) { Console.Error.WriteLine("자기검사 건너뜀: Windows 오디오 파일이 없습니다"); return 0; }
        try
        {
            var facts = MediaProbe.Read(wav);
            // Any check failure, including an exception, returns 2.
            if (facts.Container != "WAV") { Console.Error.WriteLine("자기검사 실패: 파일 형식이 " + facts.Container + " 로 나왔습니다"); return 2; }
            if (facts.Seconds <= 0 || facts.Tracks.Count == 0) { Console.Error.WriteLine("자기검사 실패: 길이나 스트림을 못 읽었습니다"); return 2; }
            Console.Error.WriteLine("자기검사 통과: " + Path.GetFileName(wav) + " · " + facts.Container + " · " +
                Math.Round(facts.Seconds, 2) + "초 · " + facts.Tracks[0].SampleRate + "Hz " + facts.Tracks[0].Channels + "채널");
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("자기검사 실패: " + ex.Message); return 2; }
    }
}
