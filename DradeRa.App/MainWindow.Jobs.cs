using System.Globalization;
using System.Text;
using System.Windows;
using DradeRa.Core.Documents;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Ops;
using DradeRa.Ui;

namespace DradeRa.App;

// 명령띠의 일 가운데 만화책 · 전자책 · 문서 · OCR · 파일 정보 · 압축파일 고치기 — 명령줄과 같은 Core 일을 부른다.
public partial class MainWindow : Window
{
    /// <summary>미디어 일꾼 — 명령줄 쪽(ImageCommands)과 같은 이름.</summary>
    private const string MediaWorkerFileName = "dradera-worker-media.exe";

    /// <summary>그림이나 그림 폴더를 만화책(CBZ)으로 묶습니다 — 명령줄의 <c>dradera cbz</c> 와 같은 일.</summary>
    private void DoMakeComic()
    {
        if (_pendingSources.Count == 0)
        {
            StatusText.Text = "만화책으로 묶을 그림이나 그림 폴더를 끌어다 놓으세요";
            return;
        }
        var sources = new List<string>(_pendingSources);
        string first = sources[0].TrimEnd('\\', '/');
        var suggested = SiblingPath(first, ".cbz");
        var target = AskSavePath("만화책으로 저장", "만화책|*.cbz", suggested);
        if (target is null) return;

        // 같은 일을 명령줄로 되풀이할 수 있게 알림줄에 걸어 둔다.
        _lastEcho = "dradera cbz " + string.Join(" ", sources.Select(s => "\"" + s + "\"")) + " -o:\"" + target + "\"";
        EchoLink.Text = "명령줄로 복사";
        EchoLink.ToolTip = _lastEcho;
        EchoLink.Visibility = Visibility.Visible;

        var made = ComicMaker.Make(sources, target);
        if (!made.Ok)
        {
            StatusText.Text = "만화책을 만들지 못했습니다 - " + (made.Error.Length == 0 ? "까닭을 모르겠습니다" : made.Error);
            return;
        }
        var message = "만화책으로 묶었습니다: " + Path.GetFileName(target) + " · " + made.PageCount.ToString(CultureInfo.InvariantCulture)
            + "쪽 · " + ByteFormat.Human(made.Bytes);
        if (made.Renumbered) message += " · 차례가 어긋나 앞에 번호를 붙였습니다";
        if (made.Skipped.Count > 0) message += " · 그림이 아니라 뺀 것 " + made.Skipped.Count.ToString(CultureInfo.InvariantCulture) + "개";
        StatusText.Text = message;
    }

    /// <summary>만화책(CBZ)을 임시 폴더에 풀고, PDF 일꾼(img-topdf)으로 한 PDF 로 엮습니다. 임시 폴더는 일꾼이 끝나면 치웁니다.</summary>
    private void DoComicToPdf()
    {
        var books = PickedOf(FileKind.Archive);
        if (books.Count == 0 && _currentArchive.Length > 0) books.Add(_currentArchive);
        if (books.Count != 1)
        {
            StatusText.Text = "PDF 로 엮을 만화책을 하나만 끌어다 놓으세요";
            return;
        }
        string book = books[0];
        if (!ImageTempFree()) return;
        var target = AskSavePath("PDF 로 저장", "PDF|*.pdf",
            Path.Combine(Path.GetDirectoryName(book) ?? ".", ArchiveConvert.BaseNameOf(book) + ".pdf"));
        if (target is null) return;

        string temp = Path.Combine(Path.GetTempPath(), "dradera-cbz-" + Guid.NewGuid().ToString("N"));
        ExtractResult extracted;
        try
        {
            Directory.CreateDirectory(temp);
            extracted = ExtractOperation.Run(new ExtractRequest
            {
                ArchivePath = book,
                DestinationRoot = temp,
                PreservePaths = true,
                ForcedCodePage = CodePageChoice.For(book),
                Password = string.Equals(book, _currentArchive, StringComparison.OrdinalIgnoreCase) ? _archivePassword : null,
            }, null, CancellationToken.None);
        }
        catch (Exception ex) { extracted = new ExtractResult { Error = ex.Message }; }
        if (extracted.OkCount == 0)
        {
            try { Directory.Delete(temp, true); } catch { }
            var why = extracted.Failures.Count > 0 ? extracted.Failures[0].Reason : extracted.Error ?? "든 그림이 없습니다";
            StatusText.Text = "만화책을 풀지 못했습니다 - " + Labels.ErrorLine(why);
            return;
        }
        _comicTempToClean = temp;
        QueueImage("img-topdf", new List<string> { temp }, target, new Dictionary<string, string>(),
            "PDF 로 엮기: " + Path.GetFileName(book) + " · " + extracted.OkCount.ToString(CultureInfo.InvariantCulture) + "장", PdfWorkerFileName);
    }

    /// <summary>그림 일꾼 뒤에 치울 임시 폴더는 한 자리뿐이다 — 앞선 그림 일이 남아 있으면 끝난 뒤에 하게 한다.</summary>
    private bool ImageTempFree()
    {
        if (_comicTempToClean.Length == 0 && !_work.Exists(w => w.Image is not null)) return true;
        StatusText.Text = "앞선 그림 일이 끝난 뒤에 다시 눌러 주세요";
        return false;
    }

    /// <summary>PDF 안의 그림을 꺼내 쪽 차례대로 만화책(CBZ)에 담습니다 — 명령줄의 <c>pdf-tocbz</c>.</summary>
    private void DoPdfToComic()
    {
        var pdfs = PickedOf(FileKind.Pdf);
        if (pdfs.Count != 1)
        {
            StatusText.Text = "만화책으로 바꿀 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        string source = pdfs[0];
        var target = AskSavePath("만화책으로 저장", "만화책|*.cbz", SiblingPath(source, ".cbz"));
        if (target is null) return;

        var jobId = AddJob("만화책으로: " + Path.GetFileName(source), JobResource.Output);
        StartOne(jobId, "그림을 꺼내 담는 중", (step, token) =>
        {
            PdfImageReport report = PdfImageExtract.Read(File.ReadAllBytes(source));
            if (!report.Ok || report.Images.Count == 0) return "만화책으로 바꾸지 못했습니다 - " + Labels.ErrorLine(report.Error)
                + (report.Skipped == 0 ? " (쪽을 그림으로 그려 담는 것은 아직 못 합니다)" : string.Empty);
            token.ThrowIfCancellationRequested();
            var items = new List<ZipSourceItem>();
            int digits = report.Images.Count >= 10000 ? 5 : report.Images.Count >= 1000 ? 4 : 3;
            for (int i = 0; i < report.Images.Count; i++)
            {
                string number = (i + 1).ToString(new string('0', digits), CultureInfo.InvariantCulture);
                items.Add(new ZipSourceItem { EntryName = number + report.Images[i].Extension, Data = report.Images[i].Data, LastModified = new DateTime(1980, 1, 1) });
            }
            using (var file = new FileStream(target, FileMode.Create, FileAccess.Write))
                ZipArchiveWriter.Create(file, items, new ZipWriterOptions { Level = 0, FastArchiving = true });
            var said = "만화책으로 바꿨습니다: " + Path.GetFileName(target) + " · " + report.Images.Count.ToString(CultureInfo.InvariantCulture)
                + "쪽 · " + ByteFormat.Human(new FileInfo(target).Length);
            return report.Skipped > 0 ? said + " · 못 꺼낸 그림 " + report.Skipped.ToString(CultureInfo.InvariantCulture) + "개" : said;
        });
    }

    /// <summary>놓인 전자책(EPUB) 하나 — 연 압축파일이 전자책이면 그것.</summary>
    private string? PickedEpub()
    {
        if (_currentArchive.EndsWith(".epub", StringComparison.OrdinalIgnoreCase)) return _currentArchive;
        var books = _pendingSources.FindAll(p => p.EndsWith(".epub", StringComparison.OrdinalIgnoreCase));
        return books.Count == 1 ? books[0] : null;
    }

    /// <summary>전자책 안의 그림을 읽는 차례대로 만화책(CBZ)으로 꺼냅니다 — 명령줄의 <c>epub-tocbz</c>.</summary>
    private void DoEpubToCbz()
    {
        var book = PickedEpub();
        if (book is null)
        {
            StatusText.Text = "만화책으로 꺼낼 전자책(.epub)을 하나만 끌어다 놓으세요";
            return;
        }
        var target = AskSavePath("만화책으로 저장", "만화책|*.cbz", SiblingPath(book, ".cbz"));
        if (target is null) return;

        var r = EpubUnpack.ToCbz(book, target);
        if (!r.Ok)
        {
            StatusText.Text = "만화책으로 꺼내지 못했습니다 - " + (r.Error.Length == 0 ? "까닭을 모르겠습니다" : r.Error);
            return;
        }
        var message = "만화책으로 꺼냈습니다: " + Path.GetFileName(target) + " · " + r.PageCount.ToString(CultureInfo.InvariantCulture)
            + "쪽 · " + ByteFormat.Human(r.Bytes);
        if (r.Unreferenced > 0) message += " · 본문이 안 가리키는 그림 " + r.Unreferenced.ToString(CultureInfo.InvariantCulture) + "장은 뺐습니다";
        StatusText.Text = message;
    }

    /// <summary>전자책의 본문 글자를 찾아 바꿉니다(태그와 책 정보는 그대로) — 명령줄의 <c>epub-replace</c>.</summary>
    private void DoEpubReplace()
    {
        var book = PickedEpub();
        if (book is null)
        {
            StatusText.Text = "글을 바꿀 전자책(.epub)을 하나만 끌어다 놓으세요";
            return;
        }

        string find, replace;
        if (_selfTestFind.Length > 0)
        {
            find = _selfTestFind;
            replace = _selfTestReplace;
        }
        else
        {
            if (IsQuiet())
            {
                StatusText.Text = "찾을 글을 받지 못해 바꾸지 않았습니다";
                return;
            }
            var dialog = new FindReplaceDialog();
            OwnIfShown(dialog);
            if (dialog.ShowDialog() != true)
            {
                StatusText.Text = "그만두었습니다";
                return;
            }
            find = dialog.Find;
            replace = dialog.Replace;
        }

        var target = AskSavePath("글을 바꾼 전자책 저장", "전자책|*.epub", SiblingPath(book, "_고친책.epub"));
        if (target is null) return;
        if (string.Equals(Path.GetFullPath(book), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "원본과 같은 이름으로는 낼 수 없습니다. 다른 이름을 골라 주세요";
            return;
        }

        var r = EpubWriter.ReplaceText(book, target, find, replace, out int changes);
        StatusText.Text = r.Ok
            ? "글을 바꿨습니다: " + Path.GetFileName(target) + " · " + changes.ToString(CultureInfo.InvariantCulture) + "군데 (태그와 책 정보는 그대로입니다)"
            : "글을 바꾸지 못했습니다 - " + (r.Error.Length == 0 ? "까닭을 모르겠습니다" : r.Error);
    }

    /// <summary>
    /// 스캔본 PDF 를 OCR 로 읽습니다 — 명령줄의 <c>pdf-ocr</c> 처럼 PDF 안의 그림을 쪽 차례로 꺼내
    /// 그림 일꾼(img-ocr)에 넘기고, 읽은 글을 한 파일로 잇습니다.
    /// </summary>
    private void DoPdfOcr()
    {
        var pdfs = PickedOf(FileKind.Pdf);
        if (pdfs.Count != 1)
        {
            StatusText.Text = "글자를 읽을 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        string source = pdfs[0];
        byte[] bytes;
        try { bytes = File.ReadAllBytes(source); }
        catch (Exception ex) { StatusText.Text = "PDF 를 읽지 못했습니다 - " + FirstLine(ex.Message); return; }

        // 글자가 이미 든 PDF 는 OCR 로 짐작할 까닭이 없다.
        var probe = PdfTextExtract.Read(bytes);
        if (probe.Ok && probe.Text.Length > 20)
        {
            StatusText.Text = "이 PDF 에는 글자가 이미 들어 있습니다 — OCR 보다 글자 뽑기가 정확합니다 (명령줄: dradera doc-text 문서.pdf)";
            return;
        }
        PdfImageReport report;
        try { report = PdfImageExtract.Read(bytes); }
        catch (Exception ex) { StatusText.Text = "PDF 를 읽지 못했습니다 - " + FirstLine(ex.Message); return; }
        if (!report.Ok)
        {
            StatusText.Text = "그림을 꺼내지 못했습니다 - " + Labels.ErrorLine(report.Error);
            return;
        }
        if (report.Images.Count == 0)
        {
            StatusText.Text = "이 PDF 에는 읽을 그림이 없습니다";
            return;
        }
        if (!ImageTempFree()) return;

        var language = AskOcrLanguage();
        if (language is null) return;
        var target = AskSavePath("읽은 글로 저장", "글자 파일|*.txt", SiblingPath(source, "_글자.txt"));
        if (target is null) return;

        string temp = Path.Combine(Path.GetTempPath(), "dradera-ocr-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(temp);
            // 쪽 차례가 읽는 차례 — 번호를 0 으로 채워 이름 차례와 맞춘다.
            int digits = report.Images.Count >= 1000 ? 4 : 3;
            for (int i = 0; i < report.Images.Count; i++)
                File.WriteAllBytes(Path.Combine(temp, (i + 1).ToString(new string('0', digits), CultureInfo.InvariantCulture)
                    + report.Images[i].Extension), report.Images[i].Data);
        }
        catch (Exception ex)
        {
            try { Directory.Delete(temp, true); } catch { }
            StatusText.Text = "그림을 꺼내 두지 못했습니다 - " + FirstLine(ex.Message);
            return;
        }
        _comicTempToClean = temp;
        QueueImage("img-ocr", new List<string> { temp }, target, OcrOptions(language, true),
            "PDF 글자 읽기: " + report.Images.Count.ToString(CultureInfo.InvariantCulture) + "쪽"
            + (report.Skipped > 0 ? " (못 꺼낸 그림 " + report.Skipped.ToString(CultureInfo.InvariantCulture) + "개)" : string.Empty));
    }

    /// <summary>놓인 그림들을 놓인 차례대로 한 PDF 로 묶습니다 — PDF 일꾼의 img-topdf.</summary>
    private void DoImagesToPdf()
    {
        var images = PickedOf(FileKind.Image);
        if (images.Count == 0)
        {
            StatusText.Text = "먼저 그림을 끌어다 놓으세요";
            return;
        }
        var target = AskSavePath("PDF 로 저장", "PDF|*.pdf", SiblingPath(images[0], ".pdf"));
        if (target is null) return;
        QueueImage("img-topdf", images, target, new Dictionary<string, string>(),
            "PDF 로 묶기: " + images.Count.ToString(CultureInfo.InvariantCulture) + "장", PdfWorkerFileName);
    }

    /// <summary>
    /// 문서의 글자를 한글 글꼴을 심은 PDF 로 찍습니다 — 명령줄의 <c>doc-topdf</c>. 하나면 저장할 곳을 묻고,
    /// 여럿이면 저마다 원본 옆에 냅니다. 글자만 담고 굵기·표·그림은 따라가지 않습니다.
    /// </summary>
    private void DoDocToPdf()
    {
        var docs = PickedOf(FileKind.Document);
        if (docs.Count == 0)
        {
            StatusText.Text = "PDF 로 바꿀 문서를 끌어다 놓으세요";
            return;
        }
        var font = FindKoreanFont();
        if (font is null)
        {
            StatusText.Text = "한글 글꼴을 찾지 못해 PDF 로 찍을 수 없습니다 (맑은 고딕 · 굴림을 찾습니다)";
            return;
        }
        var targets = new List<string>();
        if (docs.Count == 1)
        {
            var one = AskSavePath("PDF 로 저장", "PDF|*.pdf", SiblingPath(docs[0], ".pdf"));
            if (one is null) return;
            targets.Add(one);
        }
        else
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var doc in docs)
            {
                var beside = UniquePath.PickFree(SiblingPath(doc, ".pdf"), taken);
                taken.Add(beside);
                targets.Add(beside);
            }
        }

        var jobId = AddJob("PDF 로 바꾸기: " + docs.Count.ToString(CultureInfo.InvariantCulture) + "개", JobResource.Output);
        StartOne(jobId, "PDF 로 찍는 중", (step, token) =>
        {
            int made = 0, pages = 0;
            string last = string.Empty;
            var failed = new List<string>();
            for (int i = 0; i < docs.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                step(i, docs.Count, Path.GetFileName(docs[i]));
                var text = DocumentText.ReadFile(docs[i]);
                if (!text.Ok) { failed.Add(Path.GetFileName(docs[i]) + ": " + text.Error); continue; }
                var pdf = TextToPdf.Build(text.Text, new TextPdfOptions { FontBytes = font });
                if (pdf.Error is not null) { failed.Add(Path.GetFileName(docs[i]) + ": " + pdf.Error); continue; }
                File.WriteAllBytes(targets[i], pdf.Data);
                last = targets[i];
                made++;
                pages += pdf.PageCount;
            }
            if (made == 0) return "PDF 로 바꾸지 못했습니다 - " + Labels.ErrorLine(failed.Count > 0 ? failed[0] : "까닭을 모르겠습니다");
            var said = "PDF 로 바꿨습니다: " + (made == 1 ? Path.GetFileName(last) : made.ToString(CultureInfo.InvariantCulture) + "개")
                + " · " + pages.ToString(CultureInfo.InvariantCulture) + "쪽 (글자만 담았습니다 — 굵기·표·그림은 따라가지 않습니다)";
            return failed.Count > 0 ? said + " · 못 바꾼 것 " + failed.Count.ToString(CultureInfo.InvariantCulture) + "개 (" + FirstLine(failed[0]) + ")" : said;
        });
    }

    /// <summary>문서와 PDF 의 글자만 뽑아 원본 옆의 .txt 에 적습니다 — 명령줄의 <c>doc-text</c>. 있던 파일은 덮지 않습니다.</summary>
    private void DoDocToText()
    {
        var docs = PickedOf(FileKind.Document);
        docs.AddRange(PickedOf(FileKind.Pdf));
        if (docs.Count == 0)
        {
            StatusText.Text = "글자를 뽑을 문서를 끌어다 놓으세요";
            return;
        }
        var jobId = AddJob("글자만 뽑기: " + docs.Count.ToString(CultureInfo.InvariantCulture) + "개", JobResource.Output);
        StartOne(jobId, "글자를 뽑는 중", (step, token) =>
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var written = new List<string>();
            var failed = new List<string>();
            long chars = 0;
            for (int i = 0; i < docs.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                string doc = docs[i];
                step(i, docs.Count, Path.GetFileName(doc));
                string text, error;
                if (doc.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var r = PdfTextExtract.Read(File.ReadAllBytes(doc));
                    (text, error) = (r.Text, r.Ok ? string.Empty : r.Error);
                }
                else
                {
                    var r = DocumentText.ReadFile(doc);
                    (text, error) = (r.Text, r.Ok ? string.Empty : r.Error);
                }
                if (error.Length > 0) { failed.Add(Path.GetFileName(doc) + ": " + error); continue; }
                var output = UniquePath.PickFree(SiblingPath(doc, ".txt"), taken);
                taken.Add(output);
                File.WriteAllText(output, text, new UTF8Encoding(true));
                written.Add(output);
                chars += text.Length;
            }
            if (written.Count == 0) return "글자를 뽑지 못했습니다 - " + Labels.ErrorLine(failed.Count > 0 ? failed[0] : "까닭을 모르겠습니다");
            var said = "글자를 뽑았습니다: " + (written.Count == 1 ? Path.GetFileName(written[0]) : written.Count.ToString(CultureInfo.InvariantCulture) + "개")
                + " · " + chars.ToString("N0", CultureInfo.InvariantCulture) + "자";
            return failed.Count > 0 ? said + " · 못 뽑은 것 " + failed.Count.ToString(CultureInfo.InvariantCulture) + "개 (" + FirstLine(failed[0]) + ")" : said;
        });
    }

    /// <summary>
    /// 파일 정보 — 영상·오디오는 미디어 일꾼(media-info), PDF 는 PDF 일꾼(pdf-info)이 머리를 읽고,
    /// 그 밖의 파일은 이름 · 종류 · 크기 · 고친 때를 알림줄에 적습니다. 아무것도 바꾸지 않습니다.
    /// </summary>
    private void DoFileInfo()
    {
        if (_pendingSources.Count == 0)
        {
            StatusText.Text = "먼저 파일을 끌어다 놓으세요";
            return;
        }
        var media = PickedOf(FileKind.Video);
        media.AddRange(PickedOf(FileKind.Audio));
        if (media.Count == _pendingSources.Count)
        {
            QueueImage("media-info", media, string.Empty, new Dictionary<string, string>(),
                "파일 정보: " + media.Count.ToString(CultureInfo.InvariantCulture) + "개", MediaWorkerFileName);
            return;
        }
        if (PickedOf(FileKind.Pdf).Count == _pendingSources.Count)
        {
            DoPdfInfo();
            return;
        }

        var parts = new List<string>();
        long total = 0;
        foreach (var path in _pendingSources)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    parts.Add(NameOf(path) + " · 폴더");
                    continue;
                }
                var info = new FileInfo(path);
                total += info.Length;
                parts.Add(info.Name + " · " + KindName(FileTypes.KindOf(path)) + " · " + ByteFormat.Human(info.Length)
                    + " · 고친 때 " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { parts.Add(NameOf(path) + " · 못 읽었습니다: " + FirstLine(ex.Message)); }
        }
        StatusText.Text = parts.Count == 1
            ? parts[0]
            : parts.Count.ToString(CultureInfo.InvariantCulture) + "개 · 모두 " + ByteFormat.Human(total) + " · " + string.Join(" | ", parts.Take(3))
                + (parts.Count > 3 ? " …" : string.Empty);
    }

    /// <summary>압축파일 정보 — 형식 · 파일과 폴더 수 · 풀린 크기와 눌린 크기 · 잠긴 항목 · 이름 글자표를 한 줄로.</summary>
    private void DoArchiveInfo()
    {
        var archives = _currentArchive.Length > 0 ? new List<string> { _currentArchive } : PickedOf(FileKind.Archive);
        if (archives.Count == 0)
        {
            StatusText.Text = NoArchiveOpenText();
            return;
        }
        var password = _currentArchive.Length > 0 ? _archivePassword : null;
        var jobId = AddJob("압축파일 정보: " + archives.Count.ToString(CultureInfo.InvariantCulture) + "개", JobResource.Archive);
        StartOne(jobId, "압축파일을 살펴보는 중", (step, token) =>
        {
            var lines = new List<string>();
            for (int i = 0; i < archives.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                step(i, archives.Count, Path.GetFileName(archives[i]));
                var s = ArchiveSession.Open(archives[i], CodePageChoice.For(archives[i]), password);
                if (s.Error is not null)
                {
                    lines.Add(Path.GetFileName(archives[i]) + " · 열지 못했습니다: " + ReadErrors.Text(s.Error));
                    continue;
                }
                long size = s.Stats.TotalSize, packed = s.Stats.TotalCompressed;
                var line = Path.GetFileName(archives[i]) + " · " + s.KindLabel + " · " + s.SummaryLine
                    + (packed > 0 ? " · 눌린 크기 " + ByteFormat.Human(packed)
                        + (size > 0 ? " (" + (packed * 100 / size).ToString(CultureInfo.InvariantCulture) + "%)" : string.Empty) : string.Empty)
                    + (s.EncodingLine.Length > 0 ? " · " + s.EncodingLine : string.Empty);
                var note = ArchiveSession.NoteLine(s);
                lines.Add(note.Length > 0 ? line + " · " + note : line);
            }
            return string.Join(" | ", lines);
        });
    }

    /// <summary>연 압축파일에 파일을 더합니다(맨 위에, 겹치는 이름은 비켜 적습니다). 고치는 일은 일감 줄에서 합니다.</summary>
    private void DoArchiveAdd(IList<string>? paths)
    {
        if (_currentArchive.Length == 0) { StatusText.Text = NoArchiveOpenText(); return; }
        var refusal = EditPlans.Refusal(_currentArchive);
        if (refusal is not null) { StatusText.Text = refusal; return; }
        if (paths is null)
        {
            if (IsQuiet()) { StatusText.Text = "더할 파일을 받지 못해 더하지 않았습니다"; return; }
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "압축파일에 더할 파일 고르기", Multiselect = true, Filter = "모든 파일|*.*" };
            if (dialog.ShowDialog(this) != true) { StatusText.Text = "그만두었습니다"; return; }
            paths = dialog.FileNames;
        }
        var add = EditPlans.ForAdd(paths, _archivePassword);
        if (add.Empty)
        {
            StatusText.Text = "더할 것이 없습니다" + (add.NotFound.Count > 0 ? " (찾지 못한 것: " + add.NotFound[0] + ")" : string.Empty);
            return;
        }
        QueueEdit(add.Plan, "더하기: " + add.Files.ToString(CultureInfo.InvariantCulture) + "개 → " + Path.GetFileName(_currentArchive));
    }

    /// <summary>고른 항목(폴더면 그 안 모두)을 압축파일에서 지웁니다 — 되돌릴 수 없어 한 번 묻습니다.</summary>
    private void DoArchiveRemove()
    {
        if (_currentArchive.Length == 0) { StatusText.Text = NoArchiveOpenText(); return; }
        var names = new List<string>();
        foreach (var item in EntryList.SelectedItems)
            if (item is EntryRow row) names.Add(row.Name);
        if (names.Count == 0) { StatusText.Text = "지울 항목을 고르세요"; return; }
        var refusal = EditPlans.Refusal(_currentArchive);
        if (refusal is not null) { StatusText.Text = refusal; return; }

        var listed = string.Concat(names.Take(5).Select(n => Environment.NewLine + "  · " + n))
            + (names.Count > 5 ? Environment.NewLine + "  … 외 " + (names.Count - 5).ToString(CultureInfo.InvariantCulture) + "개" : string.Empty);
        if (!Confirm("아래 " + names.Count.ToString(CultureInfo.InvariantCulture) + "개를 압축파일에서 지웁니다." + Environment.NewLine + listed
                + Environment.NewLine + Environment.NewLine + "되돌릴 수 없습니다.", "지우기", "그만두기", "Trash2", true))
        {
            StatusText.Text = "지우지 않았습니다";
            return;
        }
        QueueEdit(EditPlans.ForRemove(names, _archivePassword), "지우기: " + names.Count.ToString(CultureInfo.InvariantCulture) + "개 ← " + Path.GetFileName(_currentArchive));
    }

    /// <summary>고른 항목 하나의 이름(경로)을 바꿉니다. 새 이름이 없으면 이름 바꾸기 창으로 묻습니다.</summary>
    private void DoArchiveRename(string? newName)
    {
        if (_currentArchive.Length == 0) { StatusText.Text = NoArchiveOpenText(); return; }
        var picked = EntryList.SelectedItems.OfType<EntryRow>().ToList();
        if (picked.Count != 1) { StatusText.Text = "이름을 바꿀 항목을 하나만 고르세요"; return; }
        var refusal = EditPlans.Refusal(_currentArchive);
        if (refusal is not null) { StatusText.Text = refusal; return; }
        string oldName = picked[0].Name.TrimEnd('/');

        if (newName is null)
        {
            if (IsQuiet()) { StatusText.Text = "새 이름을 받지 못해 바꾸지 않았습니다"; return; }
            var dialog = new RenameDialog(oldName);
            OwnIfShown(dialog);
            if (dialog.ShowDialog() != true) { StatusText.Text = "그만두었습니다"; return; }
            newName = dialog.NewName;
        }
        else
        {
            var problem = ArchiveEditOperation.CheckNewName(newName);
            if (problem is not null) { StatusText.Text = problem; return; }
            newName = newName.Replace('\\', '/');
        }
        QueueEdit(EditPlans.ForRename(oldName, newName, _archivePassword), "이름 바꾸기: " + Path.GetFileName(oldName) + " → " + Path.GetFileName(newName));
    }

    /// <summary>열린 압축파일을 고치는 일을 일감 줄에 올리고 차례가 되면 돌립니다.</summary>
    private void QueueEdit(ZipEditPlan plan, string title)
    {
        _work.Add(new PendingWork { Edit = plan, EditArchive = _currentArchive, JobId = AddJob(title, JobResource.Disk) });
        RunNext();
    }

    /// <summary>
    /// 부서진 ZIP 에서 읽히는 항목을 새 ZIP 으로 건집니다 — 명령줄의 <c>repair</c>. 원본은 건드리지 않고,
    /// 저장할 곳은 「_살린것」 이름을 권해 묻습니다.
    /// </summary>
    private void DoRepairArchive()
    {
        string source = _brokenArchive.Length > 0 ? _brokenArchive : _currentArchive;
        if (source.Length == 0)
        {
            var picked = PickedOf(FileKind.Archive);
            if (picked.Count == 1) source = picked[0];
        }
        var refusal = RepairPlan.InputRefusal(source);
        if (refusal is not null) { StatusText.Text = refusal; return; }

        var answer = AskSavePath(RepairPlan.DialogTitle, RepairPlan.DialogFilter, RepairPlan.Suggest(source));
        var target = RepairPlan.Decide(source, answer ?? string.Empty);
        if (!target.Go) { StatusText.Text = target.Said; return; }

        string output = target.OutputPath;
        RepairLink.Visibility = Visibility.Collapsed;
        var jobId = AddJob("살리기: " + Path.GetFileName(source), JobResource.Disk);
        StartOne(jobId, "살리는 중", (step, token) => RepairPlan.Describe(ZipRepair.Recover(source, output), output, source));
    }

    /// <summary>
    /// 압축파일을 다른 형식(ZIP · 7Z)으로 다시 담습니다 — 명령줄의 <c>convert</c>. 새 파일은 원본 옆에 겹치지 않는
    /// 이름으로 놓이고, 원본은 그대로 둡니다. 잠긴 압축파일은 같은 암호로 다시 잠글 수 있는 형식으로만 바꿉니다.
    /// </summary>
    private void DoConvertArchive(string format)
    {
        string source = _currentArchive;
        if (source.Length == 0)
        {
            var picked = PickedOf(FileKind.Archive);
            if (picked.Count != 1) { StatusText.Text = "형식을 바꿀 압축파일을 하나만 끌어다 놓으세요"; return; }
            source = picked[0];
        }
        var refusal = ArchiveConvert.Refusal(source, format);
        if (refusal is not null) { StatusText.Text = refusal; return; }
        bool isOpen = string.Equals(source, _currentArchive, StringComparison.OrdinalIgnoreCase);
        if (isOpen && !EnsurePassword(false)) { StatusText.Text = "암호를 받지 못해 바꾸지 않았습니다"; return; }
        string? password = isOpen ? _archivePassword : null;
        if (!string.IsNullOrEmpty(password) && !CompressOperation.PasswordSupported(format))
        {
            StatusText.Text = "잠긴 압축파일은 " + format.ToUpperInvariant() + " 로 다시 잠글 수 없어 바꾸지 않았습니다";
            return;
        }
        var req = new ArchiveConvertRequest
        {
            SourcePath = source,
            TargetFormat = format,
            OutputPath = string.Empty,
            Password = password,
            TargetPassword = string.IsNullOrEmpty(password) ? null : password,
            ForcedCodePage = CodePageChoice.For(source),
            Level = 5,
        };
        _work.Add(new PendingWork { Convert = req,
            JobId = AddJob("형식 바꾸기: " + Path.GetFileName(source) + " → " + format.ToUpperInvariant(), JobResource.Disk) });
        RunNext();
    }
}
