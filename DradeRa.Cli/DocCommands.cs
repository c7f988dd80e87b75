/*
 * Runs the document commands. Text extraction sends PDFs to PdfTextExtract and other files to
 * DocumentText, and writes a .txt next to the source or into the chosen folder. Text-to-PDF reads
 * each input with DocumentText and lays it out with a TrueType font chosen once by FindFont. The
 * three EPUB edits check their arguments in a fixed order before calling EpubWriter, and they
 * refuse to overwrite the source. Exit codes are 0 for success, 7 for bad arguments or total
 * failure, and 5 when extraction cannot create its folder or extracts nothing.
 */
using DradeRa.Core.Documents;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Core.Ops;

namespace DradeRa.Cli;

public static class DocCommands
{
    public static bool IsDocCommand(string command) => command is "doc-text" or "doc-topdf" or "epub-meta" or "epub-cover" or "epub-replace";

    public static string KindName(DocKind kind) => kind switch
    {
        DocKind.WordprocessingML => "워드 문서",
        DocKind.SpreadsheetML => "엑셀 문서",
        DocKind.PresentationML => "파워포인트 문서",
        DocKind.Hwpx => "한글 문서",
        DocKind.ODF => "오픈 문서",
        DocKind.Epub => "전자책(EPUB)",
        _ => "모르는 문서",
    };

    /// <summary>
    /// For source "docs/report.docx", this gives "docs/report.txt" with no folder and
    /// "out/report.txt" with folder "out". Sources that share a base name map to the same output.
    /// </summary>
    public static string OutputPathFor(string source, string? outputDir)
    {
        string fileName = Path.GetFileNameWithoutExtension(Path.GetFileName(source)) + ".txt";
        // A bare name such as "a.docx" has an empty directory, so the result "a.txt" is relative
        // to the current directory.
        if (string.IsNullOrEmpty(outputDir)) return Path.Combine(Path.GetDirectoryName(source) ?? "", fileName);
        return Path.Combine(outputDir, fileName);
    }

    /// <summary>
    /// Reads the whole PDF into memory and extracts its text. Each failure prints one line and
    /// returns false, and madeCount grows only after the file is written. Run ignores the return
    /// value and counts through the ref instead.
    /// </summary>
    static bool WritePdfText(string source, string fileName, string? outputDir, ref int madeCount)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(source); }
        catch (Exception ex) { Console.WriteLine(fileName + ": 읽지 못했습니다 - " + DradeRa.Ui.Labels.ErrorText(ex.Message)); return false; }

        PdfTextResult result = PdfTextExtract.Read(bytes);
        if (!result.Ok) { Console.WriteLine(fileName + ": " + result.Error); return false; }

        string output = OutputPathFor(source, outputDir);
        try
        {
            // The output is written as UTF-8 with a byte order mark, and passing false replaces
            // any existing file.
            using var writer = new StreamWriter(output, false, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            writer.Write(result.Text);
        }
        catch (Exception) { Console.WriteLine(fileName + ": 낼 파일을 쓰지 못했습니다"); return false; }

        // With 2 empty pages and 1 unreadable page, the suffix is " · 글자가 없는 쪽 2개 · 못 푼 쪽 1개". It
        // stays empty when both counts are zero.
        string notice = string.Empty;
        if (result.EmptyPages > 0) notice += $" · 글자가 없는 쪽 {result.EmptyPages}개";
        if (result.UnreadablePages > 0) notice += $" · 못 푼 쪽 {result.UnreadablePages}개";
        Console.WriteLine($"{fileName}: PDF · 쪽 {result.PageCount}개 · 글자 {result.Text.Length}자{notice} → {output}");
        madeCount += 1;
        return true;
    }

    // ─────────────── 전자책 고치기 ───────────────

    public static int RunEpubMeta(List<string> inputs, string? output, string? newTitle, string? newAuthor)
    {
        if (inputs.Count != 1)
        {
            Console.WriteLine("고칠 전자책을 하나만 적어 주세요.");
            return 7;
        }
        if (!File.Exists(inputs[0]))
        {
            Console.WriteLine("찾지 못했습니다: " + inputs[0]);
            return 7;
        }
        if (string.IsNullOrEmpty(output))
        {
            Console.WriteLine("낼 파일을 -o:고친것.epub 처럼 적어 주세요.");
            return 7;
        }
        // Comparing full paths case-insensitively catches "book.epub" and ".\BOOK.epub" as the
        // same file.
        if (string.Equals(Path.GetFullPath(inputs[0]), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("원본과 같은 이름으로는 낼 수 없습니다. 다른 이름을 적어 주세요.");
            return 7;
        }
        // An empty -title: value is not null, so it passes this check and reaches EpubWriter.Edit.
        if (newTitle is null && newAuthor is null)
        {
            Console.WriteLine("고칠 것을 적어 주세요 — -title:제목 · -author:지은이");
            Console.WriteLine("보기: dradera epub-meta 책.epub -o:고친것.epub -title:\"새 제목\"");
            return 7;
        }

        var result = EpubWriter.Edit(inputs[0], output, newTitle, newAuthor);
        if (!result.Ok)
        {
            Console.WriteLine(result.Error);
            return 7;
        }
        Console.WriteLine("만들었습니다: " + output);
        // An empty title or author from the result is shown as "(없음)".
        Console.WriteLine("제목: " + (result.Title.Length > 0 ? result.Title : "(없음)"));
        Console.WriteLine("지은이: " + (result.Author.Length > 0 ? result.Author : "(없음)"));
        Console.WriteLine("본문과 그림은 손대지 않았습니다.");
        return 0;
    }

    // ─────────────── 전자책 표지 넣기 ───────────────

    public static int RunEpubCover(List<string> inputs, string? output, string? coverPath)
    {
        if (inputs.Count != 1)
        {
            Console.WriteLine("표지를 넣을 전자책을 하나만 적어 주세요.");
            Console.WriteLine("보기: dradera epub-cover 책.epub -o:새책.epub -cover:표지.jpg");
            return 7;
        }
        if (!File.Exists(inputs[0]))
        {
            Console.WriteLine("찾지 못했습니다: " + inputs[0]);
            return 7;
        }
        if (string.IsNullOrEmpty(output))
        {
            Console.WriteLine("낼 파일을 -o:새책.epub 처럼 적어 주세요.");
            return 7;
        }
        if (string.IsNullOrEmpty(coverPath))
        {
            Console.WriteLine("표지로 쓸 그림을 -cover:표지.jpg 처럼 적어 주세요.");
            return 7;
        }
        if (!File.Exists(coverPath))
        {
            Console.WriteLine("표지 그림을 찾지 못했습니다: " + coverPath);
            return 7;
        }
        // The same-file check runs only after the cover image has been found.
        if (string.Equals(Path.GetFullPath(inputs[0]), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("원본과 같은 이름으로는 낼 수 없습니다. 다른 이름을 적어 주세요.");
            return 7;
        }

        var result = EpubWriter.SetCover(inputs[0], output, coverPath);
        if (!result.Ok)
        {
            Console.WriteLine(result.Error);
            return 7;
        }
        Console.WriteLine("만들었습니다: " + output);
        Console.WriteLine("제목: " + (result.Title.Length > 0 ? result.Title : "(없음)"));
        Console.WriteLine("표지를 넣었습니다. 본문과 다른 그림은 손대지 않았습니다.");
        return 0;
    }

    // ─────────────── 전자책 글자 바꾸기 ───────────────

    public static int RunEpubReplace(List<string> inputs, string? output, string? find, string? replace)
    {
        if (inputs.Count != 1)
        {
            Console.WriteLine("고칠 전자책을 하나만 적어 주세요.");
            Console.WriteLine("보기: dradera epub-replace 책.epub -o:고친것.epub -find:틀린말 -replace:맞는말");
            return 7;
        }
        if (!File.Exists(inputs[0]))
        {
            Console.WriteLine("찾지 못했습니다: " + inputs[0]);
            return 7;
        }
        if (string.IsNullOrEmpty(output))
        {
            Console.WriteLine("낼 파일을 -o:고친것.epub 처럼 적어 주세요.");
            return 7;
        }
        if (string.IsNullOrEmpty(find))
        {
            Console.WriteLine("찾을 글자를 -find:틀린말 처럼 적어 주세요.");
            return 7;
        }
        if (string.Equals(Path.GetFullPath(inputs[0]), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("원본과 같은 이름으로는 낼 수 없습니다. 다른 이름을 적어 주세요.");
            return 7;
        }

        // A missing -replace becomes an empty string, and the number of changes comes back through
        // the out parameter.
        var result = EpubWriter.ReplaceText(inputs[0], output, find, replace ?? string.Empty, out int changes);
        if (!result.Ok)
        {
            Console.WriteLine(result.Error);
            return 7;
        }
        Console.WriteLine("만들었습니다: " + output);
        Console.WriteLine($"{changes}군데를 바꿨습니다.");
        Console.WriteLine("태그와 책 정보는 손대지 않았습니다 — 사람이 읽는 글자만 바꿉니다.");
        return 0;
    }

    // ─────────────── 문서를 PDF 로 (doc-topdf) ───────────────

    public static int RunDocToPdf(List<string> inputs, string? outputDir, string? fontPath)
    {
        if (inputs.Count == 0)
        {
            Console.WriteLine("PDF 로 찍을 문서를 적어 주세요: dradera doc-topdf 글.txt");
            return 7;
        }
        // The font is looked up once, before the loop, and the same bytes are used for every
        // input.
        byte[]? font = FindFont(fontPath);
        if (font is null)
        {
            Console.WriteLine("한글 글꼴을 찾지 못했습니다.");
            Console.WriteLine("  -font:C:\\Windows\\Fonts\\malgun.ttf 처럼 적어 주세요.");
            return 7;
        }

        int made = 0;
        foreach (string path in inputs)
        {
            string name = Path.GetFileName(path);
            var text = DradeRa.Core.Documents.DocumentText.ReadFile(path);
            // A read or layout failure prints one line and moves on to the next input. It does not
            // end the command.
            if (!text.Ok) { Console.WriteLine(name + ": " + text.Error); continue; }
            var pdf = DradeRa.Core.Documents.TextToPdf.Build(text.Text, new DradeRa.Core.Documents.TextPdfOptions { FontBytes = font });
            if (pdf.Error is not null) { Console.WriteLine(name + ": " + pdf.Error); continue; }

            // The output folder defaults to the source's own folder. Unlike Run, this command does
            // not create the given folder, so a missing folder shows up as a write failure for
            // each file.
            string dir = !string.IsNullOrEmpty(outputDir) ? outputDir : (Path.GetDirectoryName(path) ?? string.Empty);
            string output = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + ".pdf");
            try { File.WriteAllBytes(output, pdf.Data); }
            catch (Exception ex) { Console.WriteLine(name + ": 쓰지 못했습니다 - " + DradeRa.Ui.Labels.ErrorText(ex.Message)); continue; }
            Console.WriteLine($"만들었습니다: {output} · {pdf.PageCount}쪽 ({text.How})");
            made++;
        }
        // Code 7 is returned only when no PDF was made at all. A partial success returns 0 with
        // the plain-text notice.
        if (made == 0)
        {
            return 7;
        }
        Console.WriteLine("글자만 담았습니다 - 굵기·표·그림은 따라가지 않습니다.");
        return 0;
    }

    /// <summary>-font: 로 받은 파일이나 시스템 한글 글꼴 중 트루타입으로 읽히는 첫 것을 쓴다.</summary>
    static byte[]? FindFont(string? given)
    {
        // Candidates are tried in order: the given path, then malgun.ttf, NGULIM.TTF and gulim.ttc
        // in the system font folder. The first file that exists and parses through
        // TrueTypeFont.ReadInfo wins. A given file that is missing or does not parse falls back to
        // the system fonts without any message.
        var candidates = new List<string>();
        if (!string.IsNullOrEmpty(given)) candidates.Add(given);
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        candidates.Add(Path.Combine(fonts, "malgun.ttf"));
        candidates.Add(Path.Combine(fonts, "NGULIM.TTF"));
        candidates.Add(Path.Combine(fonts, "gulim.ttc"));
        foreach (string path in candidates)
        {
            try
            {
                if (!File.Exists(path)) { continue; }
                byte[] bytes = File.ReadAllBytes(path);
                if (DradeRa.Core.Formats.Fonts.TrueTypeFont.ReadInfo(bytes).Ok)
                {
                    return bytes;
                }
            }
            catch (Exception) { }
        }
        return null;
    }

    public static int Run(string command, List<string> inputs, string? outputDir)
    {
        if (inputs is null || inputs.Count == 0) { Console.WriteLine("글자를 뽑을 문서를 적어 주세요."); return 7; }
        if (!string.IsNullOrEmpty(outputDir))
        {
            // The folder is created once up front, and if that fails the command stops with 5
            // before touching any input.
            try { if (!Directory.Exists(outputDir)) { Directory.CreateDirectory(outputDir); } }
            catch (Exception) { Console.WriteLine("폴더를 만들지 못했습니다."); return 5; }
        }
        int made = 0;
        foreach (string path in inputs)
        {
            string fileName = Path.GetFileName(path);
            // The extension check ignores case, so ".PDF" also goes through the PDF path.
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                WritePdfText(path, fileName, outputDir, ref made);
                continue;
            }
            var result = DocumentText.ReadFile(path);
            if (!result.Ok) { Console.WriteLine(fileName + ": 읽지 못했습니다 - " + result.Error); continue; }
            string output = OutputPathFor(path, outputDir);
            try
            {
                using var writer = new StreamWriter(output, false, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                writer.Write(result.Text);
            }
            catch (Exception) { Console.WriteLine(fileName + ": 읽지 못했습니다 - 파일을 쓸 수 없습니다."); continue; }
            made++;
            string kindName = KindName(result.Kind);
            Console.WriteLine($"{fileName}: {kindName} · 쪽 {result.PartCount}개 · 글자 {result.Text.Length}자 → {output}");
        }
        // With 3 inputs and 2 written, this reports 3 and 2 and the exit code is 0. The code is 5
        // only when nothing was written.
        Console.WriteLine($"문서 {inputs.Count}개 중 {made}개에서 글자를 뽑았습니다.");
        return made == 0 ? 5 : 0;
    }
}
