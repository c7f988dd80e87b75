using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DradeRa.Contracts;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Hashing;
using DradeRa.Core.Ops;
using DradeRa.Ui;

namespace DradeRa.Worker.Archive;

public static class Program
{
    /// <summary>
    /// Reads one job from stdin, runs it and writes the answer to stdout.
    /// </summary>
    public static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);

        if (args.Length > 0 && args[0] == "--selftest") return SelfTest();

        // Protocol: ONE request arrives on stdin, JobResult alone on stdout,
        // progress as JobProgress lines. EVERY early return below writes an
        // answer first, so a bare non-zero exit never reaches the host.
        var line = Console.In.ReadLine();
        if (string.IsNullOrWhiteSpace(line))
        {
            Console.Error.WriteLine("일감을 받지 못했습니다");
            Emit(new JobResult { Id = string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }

        JobRequest job;
        try { job = WorkerJson.Read<JobRequest>(line)!; }
        catch (Exception ex)
        {
            Console.Error.WriteLine("일감을 알아볼 수 없습니다: " + ex.Message);
            Emit(new JobResult { Id = string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }
        if (job == null || string.IsNullOrEmpty(job.Op))
        {
            Console.Error.WriteLine("일감에 할 일(op)이 없습니다");
            Emit(new JobResult { Id = job?.Id ?? string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }

        var clock = Stopwatch.StartNew();
        var result = new JobResult { Id = job.Id };

        ListenForCancel();

        try
        {
            switch (job.Op)
            {
                case "list": RunList(job, result); break;
                case "test": RunTest(job, result); break;
                case "hash": RunHash(job, result); break;
                case "extract": RunExtract(job, result); break;
                default:
                    Console.Error.WriteLine("모르는 할 일입니다: " + job.Op);
                    result.Ok = false;
                    result.Failed.Add(new JobFailure { Path = job.Op, Reason = "모르는 할 일" });
                    result.ElapsedMs = clock.ElapsedMilliseconds;
                    Emit(result);
                    return WorkerExitCode.Fatal;
            }
        }
        catch (Exception ex)
        {
            // The reason goes into the answer as well as to stderr, so a host
            // that cannot read stderr still gets it.
            Console.Error.WriteLine(ex.ToString());
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = ex.Message });
            result.ElapsedMs = clock.ElapsedMilliseconds;
            Emit(result);
            return WorkerExitCode.Fatal;
        }

        result.ElapsedMs = clock.ElapsedMilliseconds;
        Emit(result);
        return ExitCodeOf(result);
    }

    /// <summary>
    /// What a finished answer says about itself: 130 for a job that stopped,
    /// 2 for one that did not succeed, 1 for one that finished with findings,
    /// 0 for a clean one.
    /// </summary>
    public static int ExitCodeOf(JobResult result) =>
        result.Cancelled == true ? WorkerExitCode.Cancelled
        : !result.Ok ? WorkerExitCode.Fatal
        : (result.FailCount ?? result.Failed.Count) > 0 ? WorkerExitCode.PartialFailure
        : WorkerExitCode.Ok;

    /// <summary>The one token every operation in this worker watches.</summary>
    private static CancellationToken StopToken => Stop.Token;

    private static readonly CancellationTokenSource Stop = new();

    /// <summary>
    /// A cancel request arrives on stdin as one more request line while a job
    /// is running; the worker stops, and the job's own answer carries Cancelled.
    /// </summary>
    private static void ListenForCancel()
    {
        var reader = new Thread(() =>
        {
            try
            {
                string? next;
                while ((next = Console.In.ReadLine()) != null)
                {
                    var request = WorkerJson.Read<JobRequest>(next);
                    if (request?.Type == MessageType.Cancel) { Stop.Cancel(); return; }
                }
            }
            catch (Exception) { }
        })
        { IsBackground = true };
        reader.Start();
    }

    /// <summary>
    /// Lists the entries of the archive: one item per entry, then one item
    /// naming the kind of archive.
    /// </summary>
    private static void RunList(JobRequest job, JobResult result)
    {
        if (job.Input.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "볼 압축파일이 없습니다" });
            return;
        }
        var path = job.Input[0];
        if (!File.Exists(path))
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = path, Reason = "파일이 없습니다" });
            return;
        }

        var session = ArchiveSession.Open(path, 0, OptionString(job, "password"));
        if (!string.IsNullOrEmpty(session.Error))
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = path, Reason = session.Error! });
            return;
        }
        for (var index = 0; index < session.Entries.Count; index++)
        {
            var entry = session.Entries[index];
            result.Items.Add(ToJson(new Dictionary<string, object?>
            {
                ["name"] = entry.Path,
                ["size"] = entry.Size,
                ["packed"] = entry.CompressedSize,
                ["dir"] = entry.IsDirectory,
            }));
            if ((index & 0x3F) == 0) Report(job.Id, "목록", index, session.Entries.Count, entry.Path);
        }
        result.Items.Add(ToJson(new Dictionary<string, object?> { ["kind"] = session.KindLabel }));
        result.Ok = true;
    }

    /// <summary>
    /// Tests the archive and adds ONE item carrying how many records were
    /// checked, the verdict word, the exit number and the sentence.
    /// </summary>
    private static void RunTest(JobRequest job, JobResult result)
    {
        if (job.Input.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "검사할 압축파일이 없습니다" });
            return;
        }
        var path = job.Input[0];
        if (!File.Exists(path))
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = path, Reason = "파일이 없습니다" });
            return;
        }

        var password = OptionString(job, "password");
        var done = 0;
        OpProgress progress = (current, total, name) =>
        {
            done = current;
            Report(job.Id, "검사", current, total, name);
        };

        using var route = FormatRoute.Open(path);
        var plan = TestPlan.For(path);
        TestOutcome? outcome = null;

        // Archives the plan routes through extraction are tested BY their
        // extraction run, and its readings are merged into the answer.
        if (plan.ViaExtractOperation)
        {
            var scratch = TestRunner.NewScratchPath();
            try
            {
                var extraction = ExtractOperation.Run(
                    TestRunner.Request(path, 0, password, scratch), progress, StopToken);
                outcome = TestReport.OfExtract(extraction, plan, path);
                ExtractReport.Fill(result, extraction);
            }
            finally { TestRunner.DropScratch(scratch); }
        }
        else if (plan.Route == TestRoute.Zip)
        {
            ZipVerifyResult? verify = null;
            try { verify = ZipVerify.Run(path, 0, password, progress, StopToken); }
            catch (Exception) { verify = null; }
            if (verify != null)
            {
                outcome = TestReport.OfZip(verify, path);
                TestAnswer.AddRows(result, verify);
            }
        }

        // Every other route, and Zip when verify could not read the archive.
        outcome ??= TestRunner.RunDirect(plan, path, 0, password, progress, StopToken);

        // The route's own note joins the sentence unless it is already there.
        if (!string.IsNullOrEmpty(route!.Note) &&
            outcome.Sentence.IndexOf(route.Note!, StringComparison.Ordinal) < 0)
        {
            outcome.Sentence = outcome.Sentence + " · " + route.Note;
        }

        TestAnswer.Fill(result, outcome, path);
        result.Items.Add(ToJson(new Dictionary<string, object?>
        {
            ["checked"] = done,
            ["verdict"] = TestAnswer.WordOf(outcome.Verdict),
            ["exit"] = outcome.ExitCode,
            ["sentence"] = outcome.Sentence,
        }));
    }

    /// <summary>
    /// Path, size, CRC-32 as eight hex places, and the full SHA-256, for every
    /// file in the request.
    /// </summary>
    private static void RunHash(JobRequest job, JobResult result)
    {
        if (job.Input.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "지문을 낼 파일이 없습니다" });
            return;
        }
        for (var index = 0; index < job.Input.Count; index++)
        {
            var file = job.Input[index];
            Report(job.Id, "지문", index, job.Input.Count, Path.GetFileName(file));
            if (!File.Exists(file))
            {
                result.Failed.Add(new JobFailure { Path = file, Reason = "파일이 없습니다" });
                continue;
            }
            try
            {
                // CRC-32 zero-pads to eight.
                var bytes = File.ReadAllBytes(file);
                result.Items.Add(ToJson(new Dictionary<string, object?>
                {
                    ["path"] = file,
                    ["size"] = bytes.LongLength,
                    ["crc32"] = Crc32.Compute(bytes).ToString("x8"),
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                }));
            }
            catch (Exception ex) { result.Failed.Add(new JobFailure { Path = file, Reason = ex.Message }); }
        }
        result.Ok = result.Items.Count > 0;
    }

    /// <summary>
    /// Extracts the archive into the output folder, honouring the overwrite
    /// option, and adds ONE item with the counts and the target folder.
    /// </summary>
    private static void RunExtract(JobRequest job, JobResult result)
    {
        if (job.Input.Count == 0 || string.IsNullOrEmpty(job.Output))
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "풀 압축파일이나 풀 곳이 없습니다" });
            return;
        }
        var archive = job.Input[0];
        if (!File.Exists(archive))
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = archive, Reason = "파일이 없습니다" });
            return;
        }

        var request = new ExtractRequest
        {
            ArchivePath = archive,
            DestinationRoot = job.Output,
            PreservePaths = true,
            Password = OptionString(job, "password"),
        };
        var overwrite = OptionString(job, "overwrite");
        if (!string.IsNullOrEmpty(overwrite))
        {
            if (string.Equals(overwrite, "overwrite", StringComparison.OrdinalIgnoreCase)) request.Overwrite = ExtractOverwrite.Overwrite;
            else if (string.Equals(overwrite, "skip", StringComparison.OrdinalIgnoreCase)) request.Overwrite = ExtractOverwrite.Skip;
            else if (string.Equals(overwrite, "rename", StringComparison.OrdinalIgnoreCase)) request.Overwrite = ExtractOverwrite.KeepBoth;
            else
            {
                result.Ok = false;
                result.Failed.Add(new JobFailure { Path = overwrite, Reason = "모르는 덮어쓰기 방식입니다 (overwrite · skip · rename)" });
                return;
            }
        }

        OpProgress progress = (current, total, name) => Report(job.Id, "풀기", current, total, name);

        var outcome = ExtractOperation.Run(request, progress, StopToken);
        var mismatches = ExtractReport.Fill(result, outcome);
        result.Items.Add(ToJson(new Dictionary<string, object?>
        {
            ["extracted"] = outcome.OkCount,
            ["total"] = outcome.TotalCount,
            ["output"] = job.Output,
            ["target"] = outcome.TargetDirectory,
        }));
        result.Ok = string.IsNullOrEmpty(outcome.Error);
        if (!string.IsNullOrEmpty(outcome.Error))
        {
            result.Failed.Add(new JobFailure { Path = archive, Reason = outcome.Error!, AboutArchive = true });
            // The archive-level failure is one more record than those Fill
            // counted above.
            result.FailCount = mismatches + 1;
        }
    }

    private static string? OptionString(JobRequest job, string key) =>
        job.Options.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static void Report(string id, string phase, long current, long total, string item)
    {
        Console.Out.WriteLine(WorkerJson.Write(new JobProgress
        {
            Id = id, Phase = phase, Current = current, Total = total, CurrentItem = item,
        }));
        Console.Out.Flush();
    }

    private static void Emit(JobResult result)
    {
        Console.Out.WriteLine(WorkerJson.Write(result));
        Console.Out.Flush();
    }

    /// <summary>An object value a JobResult item can carry.</summary>
    private static JsonElement ToJson(Dictionary<string, object?> map)
    {
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(map, WorkerJson.Options));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The worker on its own: zip a one-record archive in a folder, then list,
    /// test, hash and extract it.
    /// </summary>
    private static int SelfTest()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dradera-worker-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var archive = Path.Combine(folder, "한글묶음.zip");
            var source = new List<ZipSourceItem>
            {
                new() { EntryName = "한글이름.txt", Data = Encoding.UTF8.GetBytes("가나다라"), LastModified = DateTime.Now },
            };
            using (var stream = File.Create(archive))
                ZipArchiveWriter.Create(stream, source, new ZipWriterOptions());

            var listed = new JobResult { Id = "s" };
            RunList(new JobRequest { Id = "s", Op = "list", Input = { archive } }, listed);
            if (!listed.Ok || listed.Items.Count < 1)
            {
                Console.Error.WriteLine("자기검사 실패: 목록이 안 나왔습니다");
                return 2;
            }

            var tested = new JobResult { Id = "s" };
            RunTest(new JobRequest { Id = "s", Op = "test", Input = { archive } }, tested);
            if (!tested.Ok)
            {
                Console.Error.WriteLine("자기검사 실패: 검사가 통과하지 못했습니다");
                return 2;
            }

            var hashed = new JobResult { Id = "s" };
            RunHash(new JobRequest { Id = "s", Op = "hash", Input = { archive } }, hashed);
            if (!hashed.Ok)
            {
                Console.Error.WriteLine("자기검사 실패: 지문이 안 나왔습니다");
                return 2;
            }

            var target = Path.Combine(folder, "풀기");
            var extracted = new JobResult { Id = "s" };
            RunExtract(new JobRequest { Id = "s", Op = "extract", Input = { archive }, Output = target }, extracted);
            var back = Path.Combine(target, "한글이름.txt");
            if (!extracted.Ok || !File.Exists(back) || File.ReadAllText(back, Encoding.UTF8) != "가나다라")
            {
                Console.Error.WriteLine("자기검사 실패: 푼 내용이 다릅니다");
                return 2;
            }

            Console.Error.WriteLine("자기검사 통과: 목록·검사·지문·풀기 넷 다 됩니다");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("자기검사 실패: " + ex.Message);
            return 2;
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (Exception) { }
        }
    }
}
