/*
 * Runs the comic-book and e-book console commands: building CBZ or EPUB files from image sources,
 * unpacking EPUBs to a CBZ or a folder, pulling embedded images out of a PDF into a CBZ, and
 * turning a CBZ into a PDF. Each Run method checks its arguments, hands the work to a Core
 * operation, then prints a result line and any warnings. Every failure prints a message and
 * returns 7, and success returns 0. The CBZ-to-PDF path unpacks into a temporary folder and passes
 * that folder to the image-to-PDF command of ImageCommands.
 */
using System.Globalization;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Ops;

namespace DradeRa.Cli;

/// <summary>만화책·전자책 커맨드.</summary>
public static class ComicCommands
{
    /// <summary>
    /// Matches exact, case-sensitive command names, so callers can route these commands here before
    /// any other handling.
    /// </summary>
    public static bool IsComicCommand(string command)
        => command is "cbz" or "cbz-topdf" or "pdf-tocbz"
            or "img-toepub" or "epub-tocbz" or "epub-toimg";

    /// <summary>
    /// Checks run in order (one input, a non-empty output, an existing input file) and stop at the
    /// first failure with code 7.
    /// </summary>
    public static int RunEpubToCbz(List<string> inputs, string? output)
    {
        if (inputs.Count != 1) { Console.WriteLine("꺼낼 전자책을 하나만 적어 주세요."); Console.WriteLine("보기: dradera epub-tocbz 책.epub -o:만화.cbz"); return 7; }
        if (output is null or { Length: 0 }) { Console.WriteLine("낼 만화책을 -o:이름.cbz 처럼 적어 주세요."); return 7; }
        if (!File.Exists(inputs[0])) { Console.WriteLine("찾지 못했습니다: " + inputs[0]); return 7; }
        var result = EpubUnpack.ToCbz(inputs[0], output);
        if (!result.Ok) { Console.WriteLine(result.Error); return 7; }
        Console.WriteLine("만들었습니다: " + output);
        Console.WriteLine($"{result.PageCount}쪽 · {FormatBytes(result.Bytes)}바이트 (표지가 있으면 맨 앞입니다)");
        // Prints nothing when the count is zero or negative.
        SayUnreferenced(result.Unreferenced);
        return 0;
    }

    public static int RunEpubToImages(List<string> inputs, string? output)
    {
        if (inputs.Count != 1) { Console.WriteLine("꺼낼 전자책을 하나만 적어 주세요."); Console.WriteLine("보기: dradera epub-toimg 책.epub -o:그림폴더"); return 7; }
        if (output is null or { Length: 0 }) { Console.WriteLine("낼 폴더를 -o:폴더 처럼 적어 주세요."); return 7; }
        if (!File.Exists(inputs[0])) { Console.WriteLine("찾지 못했습니다: " + inputs[0]); return 7; }
        var result = EpubUnpack.ToFolder(inputs[0], output);
        if (!result.Ok) { Console.WriteLine(result.Error); return 7; }
        Console.WriteLine("꺼냈습니다: " + output);
        Console.WriteLine($"{result.PageCount}장 · {FormatBytes(result.Bytes)}바이트 (읽는 차례대로 번호를 붙였습니다)");
        // Warns only when the unpack reports files it wrote over in the output folder.
        if (result.Overwritten > 0) Console.WriteLine($"⚠ 이미 있던 파일 {result.Overwritten}개를 덮었습니다.");
        SayUnreferenced(result.Unreferenced);
        return 0;
    }

    static void SayUnreferenced(int count)
    {
        if (count > 0)
        {
            Console.WriteLine($"⚠ 본문이 안 가리키는 그림 {count}장은 안 담았습니다 "
                + "(꾸밈 그림이거나 안 쓰는 그림일 수 있습니다).");
        }
    }

    /// <summary>
    /// Unlike the unpack commands, this does not check the sources itself, and EpubMaker reports
    /// empty or missing input through result.Error.
    /// </summary>
    public static int RunMakeEpub(List<string> sources, string? output, string? title, string? author)
    {
        if (output is null or { Length: 0 }) { Console.WriteLine("낼 전자책을 -o:이름.epub 처럼 적어 주세요."); Console.WriteLine("보기: dradera img-toepub 그림폴더 -o:책.epub -title:내 만화"); return 7; }
        var result = EpubMaker.Make(sources, output, title, author);
        if (!result.Ok) { Console.WriteLine(result.Error); return 7; }
        Console.WriteLine("만들었습니다: " + output);
        Console.WriteLine($"{result.PageCount}쪽 · {FormatBytes(result.Bytes)}바이트");
        if (result.GuessedSizes > 0)
            Console.WriteLine($"크기를 못 읽어 어림잡은 쪽 {result.GuessedSizes}장 "
                + "(리더에서 쪽이 조금 다르게 보일 수 있습니다).");
        // Lists at most the first five skipped names. For example, 7 skipped prints the first five
        // joined by " · " followed by " …".
        if (result.Skipped.Count > 0)
            Console.WriteLine($"그림이 아니라 뺀 것 {result.Skipped.Count}개: "
                + string.Join(" · ", result.Skipped.GetRange(0, Math.Min(5, result.Skipped.Count)))
                + (result.Skipped.Count > 5 ? " …" : ""));
        return 0;
    }

    public static int RunMakeCbz(List<string> sources, string? output)
    {
        if (output is null or { Length: 0 }) { Console.WriteLine("낼 만화책을 -o:이름.cbz 처럼 적어 주세요."); Console.WriteLine("보기: dradera cbz 그림폴더 -o:만화.cbz"); return 7; }
        var result = ComicMaker.Make(sources, output);
        if (!result.Ok) { Console.WriteLine(result.Error); return 7; }
        Console.WriteLine("만들었습니다: " + output);
        Console.WriteLine($"{result.PageCount}쪽 · {FormatBytes(result.Bytes)}바이트");
        if (result.Renumbered) Console.WriteLine("쪽 차례가 어긋나 있어 앞에 번호를 붙였습니다 (원래 이름은 뒤에 남겼습니다).");
        // Uses the same five-name cap as the EPUB builder.
        if (result.Skipped.Count > 0) Console.WriteLine($"그림이 아니라 뺀 것 {result.Skipped.Count}개: " + string.Join(" · ", result.Skipped.GetRange(0, Math.Min(5, result.Skipped.Count))) + (result.Skipped.Count > 5 ? " …" : ""));
        return 0;
    }

    public static int RunPdfToCbz(List<string> inputs, string? output)
    {
        if (inputs.Count != 1) { Console.WriteLine("바꿀 PDF 를 하나만 적어 주세요."); Console.WriteLine("보기: dradera pdf-tocbz 만화.pdf -o:만화.cbz"); return 7; }
        if (output is null or { Length: 0 }) { Console.WriteLine("낼 만화책을 -o:이름.cbz 처럼 적어 주세요."); return 7; }
        if (!File.Exists(inputs[0])) { Console.WriteLine("찾지 못했습니다: " + inputs[0]); return 7; }

        DradeRa.Core.Formats.Pdf.PdfImageReport report;
        // The whole PDF is read into memory, and any exception from reading or parsing becomes a
        // message with code 7.
        try { report = DradeRa.Core.Formats.Pdf.PdfImageExtract.Read(File.ReadAllBytes(inputs[0])); }
        catch (Exception ex) { Console.WriteLine("PDF 를 읽지 못했습니다: " + DradeRa.Ui.Labels.ErrorText(ex.Message)); return 7; }
        // A report that is Ok but holds no images still fails. The extra note prints only when no
        // image was skipped.
        if (!report.Ok || report.Images.Count == 0)
        {
            Console.WriteLine(report.Error);
            if (report.Skipped == 0) Console.WriteLine("쪽을 그림으로 그려서 담는 것은 아직 못 합니다.");
            return 7;
        }

        var items = new List<ZipSourceItem>();
        // Zero-padding width grows with the page count: 250 images give 001 to 250, 1500 give 0001
        // to 1500, and 10000 or more use five digits.
        int digits = report.Images.Count >= 10000 ? 5 : report.Images.Count >= 1000 ? 4 : 3;
        for (int i = 0; i < report.Images.Count; i++)
        {
            var image = report.Images[i];
            // A format string of repeated zeros pads the number, so entry names sort in page order
            // as plain text.
            string number = (i + 1).ToString(new string('0', digits), System.Globalization.CultureInfo.InvariantCulture);
            // Every entry gets 1 January 1980, the earliest date a ZIP entry time can hold.
            items.Add(new ZipSourceItem { EntryName = number + image.Extension, Data = image.Data, LastModified = new DateTime(1980, 1, 1) });
        }

        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(output));
            // Creates missing parent folders so the FileStream can open the output path.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // FileMode.Create replaces any existing file at the output path.
            using (var file = new FileStream(output, FileMode.Create, FileAccess.Write))
                DradeRa.Core.Formats.Zip.ZipArchiveWriter.Create(file, items, new DradeRa.Core.Formats.Zip.ZipWriterOptions { Level = 0, FastArchiving = true });
        }
        catch (Exception ex) { Console.WriteLine("만들지 못했습니다: " + DradeRa.Ui.Labels.ErrorText(ex.Message)); return 7; }

        // Size is read back from disk after writing, and 0 is shown if the file is not there.
        var size = new FileInfo(output);
        Console.WriteLine("만들었습니다: " + output);
        Console.WriteLine($"{report.Images.Count}쪽 · {FormatBytes(size.Exists ? size.Length : 0)}바이트");
        if (report.Skipped > 0) Console.WriteLine($"⚠ 그림 {report.Skipped}개는 꺼내지 못했습니다 (우리가 모르는 방식으로 눌려 있습니다).");
        return 0;
    }

    public static int RunCbzToPdf(List<string> inputs, string? output)
    {
        if (inputs.Count != 1) { Console.WriteLine("엮을 만화책을 하나만 적어 주세요."); Console.WriteLine("보기: dradera cbz-topdf 만화.cbz -o:만화.pdf"); return 7; }
        if (output is null or { Length: 0 }) { Console.WriteLine("낼 PDF 를 -o:이름.pdf 처럼 적어 주세요."); return 7; }
        if (!File.Exists(inputs[0])) { Console.WriteLine("찾지 못했습니다: " + inputs[0]); return 7; }

        // The "N" GUID format gives 32 hex digits with no hyphens, which makes a unique folder
        // name under the temp path.
        string temp = Path.Combine(Path.GetTempPath(), "dradera-cbz-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(temp);
            // Extraction keeps the archive's folder paths and can be stopped through
            // CliCancel.Token.
            var extracted = ExtractOperation.Run(
                new ExtractRequest { ArchivePath = inputs[0], DestinationRoot = temp, PreservePaths = true },
                progress: null, cancellation: CliCancel.Token);
            // Fails only when nothing was extracted, and then prints just the first failure
            // reason. Partial failures still go on to the PDF step.
            if (extracted.OkCount == 0)
            {
                Console.WriteLine("만화책을 풀지 못했습니다.");
                if (extracted.Failures.Count > 0) Console.WriteLine(extracted.Failures[0].Reason);
                return 7;
            }
            Console.WriteLine($"{extracted.OkCount}개를 풀었습니다. PDF 로 엮습니다...");
            // The exit code of the image-to-PDF run becomes this command's exit code.
            return ImageCommands.Run("img-topdf", [temp], output, null, 0, 0, 0, 0,
                false, false, null);
        }
        catch (Exception ex) { Console.WriteLine("엮지 못했습니다: " + DradeRa.Ui.Labels.ErrorText(ex.Message)); return 7; }
        finally { try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch (Exception) { } }
    }

    /// <summary>
    /// Formats with invariant group separators, so 1234567 prints as 1,234,567.
    /// </summary>
    static string FormatBytes(long bytes) => bytes.ToString("N0", CultureInfo.InvariantCulture);
}
