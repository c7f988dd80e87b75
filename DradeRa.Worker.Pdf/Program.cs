/*
 * Runs as a one-shot worker: it reads a single JSON job line from standard input, sends it by its
 * op to either PDF inspection or image-to-PDF packing, and writes JSON progress lines and then a
 * final JobResult line to standard output, with diagnostics on standard error. Main creates the
 * JobResult and hands it to the chosen handler, which sets Ok and appends outputs to Items and
 * per-file problems to Failed. Main then records the elapsed time, emits the result and turns the
 * outcome into an exit code. Passing --selftest skips standard input and instead packs three
 * generated images into a PDF in a temporary folder and reads it back.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DradeRa.Contracts;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Core.Ops;
using DradeRa.Media;
using PdfWriter = DradeRa.Media.PdfWriter;

namespace DradeRa.Worker.Pdf;

/// <summary>
/// PDF 살펴보기(pdf-info)와 그림을 PDF 로 묶기(img-topdf)를 한다.
///
/// 첫 줄로 일감을 JSON 으로 받고, 진행은 알림문으로 흘리며,
/// 결과는 맨 마지막 한 줄의 JobResult 로 돌려준다.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Both streams use UTF-8 without a byte-order mark, so Korean text passes through and the
        // first JSON line written has no BOM in front of it.
        Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        Console.InputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        // 자기검사: 일감 없이 제 그림으로 묶어 보고 다시 읽는다.
        if (args.Length > 0 && args[0] == "--selftest")
            return SelfTest();

        // Only the first line of input is read, and anything after it is ignored.
        var line = Console.In.ReadLine();
        if (string.IsNullOrWhiteSpace(line))
        {
            Console.Error.WriteLine("일감을 받지 못했습니다");
            // Even without a job, a result with an empty Id is written so the caller still
            // receives a closing line.
            Emit(new JobResult { Id = string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }

        JobRequest? job;
        try { job = WorkerJson.Read<JobRequest>(line); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("일감을 알아볼 수 없습니다: " + ex.Message);
            Emit(new JobResult { Id = string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }

        if (job is null || string.IsNullOrEmpty(job.Op))
        {
            Console.Error.WriteLine("일감에 할 일(op)이 없습니다");
            // If the JSON parsed to null there is no job to take an Id from, so the Id falls back
            // to empty.
            Emit(new JobResult { Id = job?.Id ?? string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }

        var timer = Stopwatch.StartNew();
        var result = new JobResult { Id = job.Id };

        try
        {
            switch (job.Op)
            {
                case "pdf-info": RunInfo(job, result); break;
                case "img-topdf": RunImagesToPdf(job, result); break;
                // An unknown op is logged as a failure whose Path is the op name, and this branch
                // emits and returns on its own.
                default:
                    Console.Error.WriteLine("모르는 할 일입니다: " + job.Op);
                    result.Ok = false;
                    result.Failed.Add(new JobFailure { Path = job.Op, Reason = "모르는 할 일" });
                    result.ElapsedMs = timer.ElapsedMilliseconds;
                    Emit(result);
                    return WorkerExitCode.Fatal;
            }
        }
        catch (Exception ex)
        {
            // The full exception goes to standard error, while the result keeps only the message.
            Console.Error.WriteLine(ex.ToString());
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = ex.Message });
            result.ElapsedMs = timer.ElapsedMilliseconds;
            Emit(result);
            return WorkerExitCode.Fatal;
        }

        result.ElapsedMs = timer.ElapsedMilliseconds;
        Emit(result);
        // Ok false gives Fatal, and Ok true with any Failed entries gives PartialFailure. For
        // example, of 5 PDFs, 4 read and 1 broken gives 4 Items, 1 Failed and PartialFailure.
        if (!result.Ok) return WorkerExitCode.Fatal;
        return result.Failed.Count > 0 ? WorkerExitCode.PartialFailure : WorkerExitCode.Ok;
    }

    // ------------------------------------------------------------------ 읽기

    /// <summary>PDF 마다 쪽 수·판·암호·선형화·크기·메모와 속 글월을 알려 준다.</summary>
    private static void RunInfo(JobRequest job, JobResult result)
    {
        var pdfs = PdfProbe.CollectPdfs(job.Input);
        if (pdfs.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "볼 PDF 가 없습니다" });
            return;
        }

        // Each parallel call writes only its own index, so no lock is needed, and the merge below
        // restores input order.
        var made = new JsonElement?[pdfs.Count];
        var fails = new JobFailure?[pdfs.Count];
        int done = 0;
        // PDF 한 통을 여는 일은 서로 매이지 않는다.
        ParallelRunner.ForEach(pdfs, 0, CancellationToken.None, (i, path) =>
        {
            try
            {
                // If the probe throws, the file lands in fails. A metadata failure is swallowed so
                // the probe facts still come through with an empty meta list.
                var f = PdfProbe.Read(path);
                // 제목·글쓴이 같은 속을 볼거리 글월에 얹는다.
                var lines = new List<string>();
                try
                {
                    var meta = PdfMetadata.Read(File.ReadAllBytes(path));
                    lines.AddRange(meta.Lines());
                }
                catch { /* 비틀린 파일이라도 쪽 수는 나와야 한다 */ }
                made[i] = ToJson(new Dictionary<string, object?>
                {
                    ["path"] = path,
                    ["pages"] = f.PageCount,
                    ["version"] = f.Version,
                    ["encrypted"] = f.IsEncrypted,
                    ["linearized"] = f.IsLinearized,
                    ["bytes"] = f.Bytes,
                    ["note"] = f.Note,
                    ["meta"] = lines,
                });
            }
            catch (Exception ex)
            {
                fails[i] = new JobFailure { Path = path, Reason = ex.Message };
            }
            finally
            {
                // The shared counter is bumped atomically. Current is d-1, so the third file to
                // finish reports 2 of N, and reports follow finish order rather than input order.
                int d = Interlocked.Increment(ref done);
                Report(job.Id, "살펴보기", d - 1, pdfs.Count, Path.GetFileName(path));
            }
        });

        for (int i = 0; i < pdfs.Count; i++)
        {
            if (made[i] is not null) result.Items.Add(made[i]!.Value);
            if (fails[i] is not null) result.Failed.Add(fails[i]!);
        }
        // The job counts as successful if at least one PDF was read, and Main turns the remaining
        // failures into a partial failure.
        result.Ok = result.Items.Count > 0;
    }

    // ------------------------------------------------------------------ 묶기

    /// <summary>
    /// 그림을 PDF 한 통으로 묶는다. 임시 파일에 먼저 쓴 뒤 제자리에 놓는다.
    /// </summary>
    private static void RunImagesToPdf(JobRequest job, JobResult result)
    {
        // The plan yields the page paths used below and an Error string that is reported when no
        // pages come back.
        var plan = ComicPlanner.Plan(job.Input, ImageOps.Extensions);
        var pages = plan.Pages;
        if (pages.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure
            {
                Path = string.Empty,
                // 어느 입력에 무엇이 잘못됐는지를 적는다 — 그림이 한 장도 없다고만 하지 않는다.
                Reason = plan.Error.Length > 0 ? plan.Error : "PDF 로 엮을 그림이 없습니다",
            });
            return;
        }
        if (string.IsNullOrEmpty(job.Output))
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "만들 PDF 이름이 없습니다" });
            return;
        }

        // The option is read as an int and widened to a double. It is 0 when missing or
        // unreadable.
        double maxSidePt = OptionInt(job, "maxSidePt", 0);

        var made = new List<PdfImagePage>();
        // Pages are built one at a time in plan order. An image that fails is recorded and
        // skipped, so the PDF can have fewer pages than inputs.
        for (int i = 0; i < pages.Count; i++)
        {
            Report(job.Id, "엮기", i, pages.Count, Path.GetFileName(pages[i]));
            try
            {
                made.Add(PdfWriter.PageFromFile(pages[i], maxSidePt));
            }
            catch (Exception ex)
            {
                result.Failed.Add(new JobFailure { Path = pages[i], Reason = ex.Message });
            }
        }

        // At least one page must have been built before any file is written.
        if (made.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "한 장도 엮지 못했습니다" });
            return;
        }

        var final = job.Output;
        var parent = Path.GetDirectoryName(final);
        // A bare file name has an empty directory part, so no folder is created and the path is
        // used as given.
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

        var bytes = PdfWriter.FromImages(made);
        // The whole PDF is built in memory and written to a .tmp sibling first. An existing target
        // is deleted only after that write succeeds, and any I/O exception here reaches Main's
        // catch as Fatal.
        var tmp = final + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        if (File.Exists(final)) File.Delete(final);
        File.Move(tmp, final);

        result.Items.Add(ToJson(new Dictionary<string, object?>
        {
            ["output"] = final,
            ["pages"] = made.Count,
            ["bytes"] = (long)bytes.Length,
        }));
        // This stays true even when some images failed, and their Failed entries make Main exit
        // with PartialFailure.
        result.Ok = true;
    }

    // ------------------------------------------------------- 자연 순서

    /// <summary>
    /// 자연 순서 비교. DradeRa.Core.Ops.NaturalOrder 에 맡긴다.
    /// </summary>
    internal static int NaturalCompare(string a, string b) => NaturalOrder.Compare(a, b);

    // ------------------------------------------------------------- 공통

    /// <summary>일감 그릇이 int 를 못 담는 자리를 메운다. 못 알아보면 아예 없는 것으로 본다.</summary>
    private static int OptionInt(JobRequest job, string key, int fallback)
    {
        // A JSON number must fit Int32, so 1.5 or 3e10 fall back. A string such as "1200" is
        // parsed to 1200, and any other kind falls back.
        if (!job.Options.TryGetValue(key, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        return fallback;
    }

    private static void Report(string id, string phase, long current, long total, string item)
    {
        // Progress lines share standard output with the final result. Flushing after each one lets
        // the reader see them as they happen.
        var p = new JobProgress { Id = id, Phase = phase, Current = current, Total = total, CurrentItem = item };
        Console.Out.WriteLine(WorkerJson.Write(p));
        Console.Out.Flush();
    }

    private static void Emit(JobResult result)
    {
        Console.Out.WriteLine(WorkerJson.Write(result));
        Console.Out.Flush();
    }

    // 사전을 한 번 직렬화했다가 다시 읽어 문서와 떨어진 JsonElement 로 만든다.
    private static JsonElement ToJson(Dictionary<string, object?> map)
    {
        // The clone is needed because the using declaration disposes the document, and with it the
        // root's backing memory, when the method returns.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(map, WorkerJson.Options));
        return doc.RootElement.Clone();
    }

    // --------------------------------------------------------- 자기검사

    private static int SelfTest()
    {
        // A GUID gives each run its own folder, and the finally block removes it, ignoring any
        // delete error.
        var temp = Path.Combine(Path.GetTempPath(), "dradera-pdf-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // 자연 순서라면 2 가 10 보다 앞서야 한다.
            if (NaturalCompare("사진2.png", "사진10.png") >= 0)
            {
                Console.Error.WriteLine("자기검사 실패: 사진2 가 사진10 보다 뒤로 갔습니다");
                // Every self-test failure returns 2, and success returns 0.
                return 2;
            }

            // 그림 3장을 PDF 한 통으로 묶고, 다시 읽어 쪽 수와 암호 여부를 확인한다.
            var pngs = new List<string>();
            for (int i = 1; i <= 3; i++)
            {
                var p = Path.Combine(temp, "한글사진" + i.ToString() + ".png");
                // The widths come out as 60, 120 and 180 at height 40, so the three pages differ
                // in size.
                MakePng(p, 60 * i, 40);
                pngs.Add(p);
            }
            var pdf = Path.Combine(temp, "묶음.pdf");
            var made = new List<PdfImagePage>();
            foreach (var p in pngs) made.Add(PdfWriter.PageFromFile(p, 0));
            File.WriteAllBytes(pdf, PdfWriter.FromImages(made));

            // The written file is read back with the same probe pdf-info uses, and it must report
            // exactly 3 pages and no encryption.
            var facts = PdfProbe.Read(pdf);
            if (facts.PageCount != 3)
            {
                Console.Error.WriteLine("자기검사 실패: 쪽이 " + facts.PageCount + "장으로 나왔습니다");
                return 2;
            }
            if (facts.IsEncrypted)
            {
                Console.Error.WriteLine("자기검사 실패: 암호가 걸렸다고 나옵니다");
                return 2;
            }

            Console.Error.WriteLine("자기검사 통과: 그림 3장을 PDF 로 엮고 다시 읽었습니다 (판 " + facts.Version + ")");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("자기검사 실패: " + ex.Message);
            return 2;
        }
        finally
        {
            try { Directory.Delete(temp, recursive: true); } catch (Exception) { }
        }
    }

    // 그림을 만든다. WIC 로 쓰려면 STA 가 필요하고, 이 경로는 이미 STAThread 에서 있다.
    private static void MakePng(string path, int width, int height)
    {
        // The buffer is Bgra32 at 4 bytes per pixel. A 60×40 image takes 9600 bytes, and every
        // pixel gets the same four bytes with alpha 255, so the image is opaque.
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = 200; pixels[i + 1] = 100; pixels[i + 2] = 50; pixels[i + 3] = 255;
        }
        // The stride is width × 4 to match the buffer layout, at 96 DPI.
        var bmp = System.Windows.Media.Imaging.BitmapSource.Create(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var f = File.Create(path);
        enc.Save(f);
    }
}
