/*
 * Runs OCR on a scanned PDF by copying its embedded images into a fresh temporary folder and
 * handing that folder to the img-ocr worker process. A PDF whose extracted text is longer than 20
 * characters is turned away, since it already carries text. Images are written under zero-padded
 * sequence names so that name order follows extraction order. The worker's per-item text and line
 * counts are joined by OcrTranscript and then written to a UTF-8 file or to the console. Every
 * failure prints a message and returns 7, and the temporary folder is removed on every path.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using DradeRa.Contracts;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Core.Ops;
using DradeRa.Core.Workers;
using DradeRa.Ui;

namespace DradeRa.Cli;

/// <summary>
/// 스캔본 PDF 를 OCR 로만 들여다 보는 명령.
/// PDF 안의 그림만 꺼내 img-ocr 에 넘긴다 — 자체 OCR 을 처음부터 만들지 않았다.
///
/// 예) dradera pdf-ocr 스캔본.pdf -o:결과.txt -fmt-img:ko
/// </summary>
public static class PdfOcrCommand
{
    /// <summary>
    /// Returns 0 on success and 7 for every failure, usage errors included, so callers can only
    /// tell success from failure.
    /// </summary>
    public static int Run(List<string> inputs, string? output, string? language)
    {
        if (inputs.Count != 1)
        {
            Console.WriteLine("읽을 PDF 를 하나만 적어 주세요.");
            Console.WriteLine("보기: dradera pdf-ocr 스캔본.pdf -o:글자.txt -fmt-img:ko");
            return 7;
        }
        if (!File.Exists(inputs[0]))
        {
            Console.WriteLine("찾지 못했습니다: " + inputs[0]);
            return 7;
        }

        // 글자가 이미 들어 있는 PDF 면 OCR 을 돌릴 까닭이 없다 — 그건 다른 문.
        try
        {
            // The catch below is empty, so a PDF whose text layer cannot be read still goes on to
            // image extraction instead of aborting.
            var probe = PdfTextExtract.Read(File.ReadAllBytes(inputs[0]));
            if (probe.Ok && probe.Text.Length > 20)
            {
                Console.WriteLine("이 PDF 에는 글자가 이미 들어 있습니다.");
                Console.WriteLine("  dradera doc-text 로 뽑으시는 편이 정확합니다 — OCR 은 그림을 보고 짐작하는 것이라서요.");
                Console.WriteLine("  그래도 OCR 로 읽으시려면 pdf-tocbz 로 그림을 꺼낸 뒤 img-ocr 을 쓰십시오.");
                return 7;
            }
        }
        catch
        {
        }

        PdfImageReport report;
        try
        {
            report = PdfImageExtract.Read(File.ReadAllBytes(inputs[0]));
        }
        catch (Exception ex)
        {
            Console.WriteLine("PDF 를 읽지 못했습니다: " + Labels.ErrorText(ex.Message));
            return 7;
        }
        if (!report.Ok)
        {
            Console.WriteLine(report.Error);
            return 7;
        }

        var workDir = Path.Combine(Path.GetTempPath(), "dradera-ocr-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(workDir);

            // 쪽 번호 순으로 이름을 붙인다 — 읽는 차례가 쪽 차례여야 한다.
            var digits = report.Images.Count >= 1000 ? 4 : 3;
            for (var i = 0; i < report.Images.Count; i++)
            {
                // The index is zero-based, so the first image is named 001 (or 0001). The
                // zero-filled custom format pads shorter numbers to the chosen width.
                var name = (i + 1).ToString(new string('0', digits), CultureInfo.InvariantCulture);
                File.WriteAllBytes(Path.Combine(workDir, name + report.Images[i].Extension), report.Images[i].Data);
            }

            Console.WriteLine($"{report.Images.Count}쪽에서 그림을 꺼냈습니다. 글자를 읽습니다...");

            var job = WorkerHost.MakeJob("img-ocr", new List<string> { workDir }, null);
            if (!string.IsNullOrEmpty(language))
            {
                // Serializing and reparsing turns the string into a JSON string element. Clone
                // keeps that element usable independently of the parsed JsonDocument.
                job.Options["lang"] = JsonDocument.Parse(JsonSerializer.Serialize(language)).RootElement.Clone();
            }

            var exe = WorkerHost.ResolvePath(ImageCommands.WorkerFileName);
            string lastItem = string.Empty;
            // The callback prints only when the current item changes, so repeated reports for one
            // image give one line. Current is shown plus one to read as a 1-based count.
            var res = WorkerHost.Run(exe, job, progress =>
            {
                if (progress.CurrentItem is not null && progress.CurrentItem != lastItem)
                {
                    lastItem = progress.CurrentItem;
                    Console.WriteLine("  읽기 {0}/{1} {2}", progress.Current.GetValueOrDefault() + 1, progress.Total.GetValueOrDefault(), progress.CurrentItem);
                }
            }, CliCancel.Token);

            if (res.Result is null)
            {
                Console.WriteLine("글자를 읽지 못했습니다: " + Labels.ErrorText(res.Error));
                return 7;
            }

            var pages = new List<OcrPage>();
            var lines = 0;
            // Every result item adds a page. An item without "text" gets empty text, and only
            // integer "lines" values count toward the total.
            foreach (var item in res.Result.Items)
            {
                var page = new OcrPage();
                if (item.TryGetProperty("text", out var t)) page.Text = t.GetString() ?? string.Empty;
                if (item.TryGetProperty("lines", out var l) && l.TryGetInt32(out var n)) { page.Lines = n; lines += n; }
                pages.Add(page);
            }

            var transcript = new StringBuilder(OcrTranscript.Join(pages));
            // Per-image worker failures are printed as warnings and do not stop the command.
            foreach (var fail in res.Result.Failed)
            {
                Console.WriteLine("  ⚠ " + Path.GetFileName(fail.Path) + ": " + fail.Reason);
            }

            // If every page came back empty, this still fails with 7 even though the worker itself
            // succeeded.
            if (transcript.Length == 0)
            {
                Console.WriteLine("글자를 찾지 못했습니다. 스캔이 흐리거나 글자가 없을 수 있습니다.");
                return 7;
            }

            if (!string.IsNullOrEmpty(output))
            {
                try
                {
                    // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                    File.WriteAllText(output!, transcript.ToString(), new UTF8Encoding(true));
                    Console.WriteLine("만들었습니다: " + output);
                    Console.WriteLine($"{report.Images.Count}쪽 · {lines}줄 · {transcript.Length}자");
                }
                catch (Exception ex) { Console.WriteLine("낼 파일을 쓰지 못했습니다: " + Labels.ErrorText(ex.Message)); return 7; }
            }
            else
            {
                Console.WriteLine();
                Console.WriteLine(transcript.ToString());
                Console.WriteLine();
                Console.WriteLine($"{report.Images.Count}쪽 · {lines}줄");
            }

            // 별도 셈이기에 따로 알리고, 읽지 못한 그림이 있었음을 숨기지 않는다.
            if (report.Skipped > 0)
            {
                Console.WriteLine($"⚠ 그림 {report.Skipped}개는 꺼내지 못해 읽지 못했습니다.");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("읽지 못했습니다: " + Labels.ErrorText(ex.Message));
            return 7;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the return value or an earlier
            // message.
            try { if (Directory.Exists(workDir)) Directory.Delete(workDir, true); } catch { }
        }
    }
}
