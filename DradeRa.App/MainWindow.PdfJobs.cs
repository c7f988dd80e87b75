using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DradeRa.Core;
using DradeRa.Core.Documents;
using DradeRa.Core.Io;
using DradeRa.Core.Media;
using DradeRa.Ui;

namespace DradeRa.App;

public partial class MainWindow : Window
{
    private void DoEpubMeta()
    {
        var current = _currentArchive;
        if (current.Length == 0)
        {
            var picked = PickedOf(FileKind.Document);
            if (picked.Count == 1)
            {
                current = picked[0];
            }
        }
        if (current.Length == 0 || !File.Exists(current))
        {
            StatusText.Text = "책 정보를 고칠 전자책을 하나만 끌어다 놓으세요";
            return;
        }
        if (!current.EndsWith(".epub", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "전자책(.epub)의 책 정보만 고칠 수 있습니다";
            return;
        }

        string curTitle = string.Empty, curAuthor = string.Empty;
        var read = ZipEntryBag.ReadFile(current);
        if (read.Ok && EpubReader.LooksLikeEpub(read.Entries))
        {
            var book = EpubReader.Read(read.Entries);
            if (book.Ok)
            {
                curTitle = book.Title;
                curAuthor = book.Author;
            }
        }

        string newTitle, newAuthor;
        if (_metaOverride is { } meta)
        {
            newTitle = meta.Item1;
            newAuthor = meta.Item2;
        }
        else
        {
            if (IsQuiet())
            {
                StatusText.Text = "고칠 값을 받지 못해 고치지 않았습니다";
                return;
            }
            var dialog = new EpubMetaDialog(Path.GetFileName(current), curTitle, curAuthor);
            OwnIfShown(dialog);
            if (dialog.ShowDialog() != true)
            {
                StatusText.Text = "그만두었습니다";
                return;
            }
            newTitle = dialog.NewTitle;
            newAuthor = dialog.NewAuthor;
        }

        var suggested = Path.Combine(Path.GetDirectoryName(current) ?? ".",
            Path.GetFileNameWithoutExtension(current) + "_고친책.epub");
        var save = AskSavePath("책 정보를 고친 전자책 저장", "전자책|*.epub", suggested);
        if (save is null)
        {
            return;
        }

        var r = EpubWriter.Edit(current, save, newTitle, newAuthor);
        StatusText.Text = r.Ok
            ? "책 정보를 고쳤습니다: " + Path.GetFileName(save) + " · 제목 " + (r.Title.Length > 0 ? r.Title : "(없음)")
                + " · 지은이 " + (r.Author.Length > 0 ? r.Author : "(없음)")
            : "책 정보를 고치지 못했습니다 - " + (r.Error.Length == 0 ? "까닭을 모르겠습니다" : r.Error);
    }

    private void DoEpubCover()
    {
        var current = _currentArchive;
        if (current.Length == 0)
        {
            var picked = PickedOf(FileKind.Document);
            if (picked.Count == 1)
            {
                current = picked[0];
            }
        }
        if (current.Length == 0 || !File.Exists(current))
        {
            StatusText.Text = "표지를 넣을 전자책을 하나만 끌어다 놓으세요";
            return;
        }
        if (!current.EndsWith(".epub", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "전자책(.epub)에만 표지를 넣을 수 있습니다";
            return;
        }

        var pictureFrom = AskOpenPath("표지로 쓸 그림 고르기", "그림|*.jpg;*.jpeg;*.png;*.gif;*.webp");
        if (pictureFrom is null)
        {
            return;
        }

        var suggested = Path.Combine(Path.GetDirectoryName(current) ?? ".",
            Path.GetFileNameWithoutExtension(current) + "_표지.epub");
        var save = AskSavePath("표지를 넣은 전자책 저장", "전자책|*.epub", suggested);
        if (save is null)
        {
            return;
        }

        var r = EpubWriter.SetCover(current, save, pictureFrom);
        StatusText.Text = r.Ok
            ? "표지를 넣었습니다: " + Path.GetFileName(save) + " (본문과 다른 그림은 손대지 않았습니다)"
            : "표지를 넣지 못했습니다 - " + (r.Error.Length == 0 ? "까닭을 모르겠습니다" : r.Error);
    }

    private void DoPdfShrink()
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count != 1)
        {
            StatusText.Text = "용량을 줄일 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        var save = SuggestSibling(inputs[0], "_작게.pdf");
        if (save.Length == 0)
        {
            return;
        }

        DradeRa.Core.Formats.Pdf.CompressReport r;
        try
        {
            r = DradeRa.Core.Formats.Pdf.PdfCompress.Squeeze(File.ReadAllBytes(inputs[0]));
        }
        catch (Exception e)
        {
            StatusText.Text = "못 읽었습니다 - " + FirstLine(e.Message);
            return;
        }
        if (!r.Ok)
        {
            StatusText.Text = "못 줄였습니다 - " + Labels.ErrorLine(r.Error);
            return;
        }
        if (r.SavedPercent <= 0.0)
        {
            StatusText.Text = "다시 짜 봤지만 줄지 않았습니다 (그림은 다시 안 누릅니다)";
            return;
        }
        try
        {
            File.WriteAllBytes(save, r.Data);
        }
        catch (Exception e)
        {
            StatusText.Text = "담지 못했습니다 - " + FirstLine(e.Message);
            return;
        }
        StatusText.Text = "줄였습니다: " + Path.GetFileName(save) + " · " + ByteFormat.Human(r.BeforeBytes)
            + " → " + ByteFormat.Human(r.AfterBytes) + " (" + r.SavedPercent.ToString("0.#", CultureInfo.InvariantCulture) + "% 줄임)";
    }

    private void DoPdfPick()
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count != 1)
        {
            StatusText.Text = "쪽을 고를 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(inputs[0]);
        }
        catch (Exception e)
        {
            StatusText.Text = "못 읽었습니다 - " + FirstLine(e.Message);
            return;
        }
        var total = 0;
        try
        {
            total = DradeRa.Core.Formats.Pdf.PdfDocument.Open(bytes).GetPages().Count;
        }
        catch
        {
            total = 0;
        }

        var spec = _pendingPageSpec.Length > 0 ? _pendingPageSpec
            : AskText("쪽 골라 뽑기", "남길 쪽을 적어 주세요 (전체 " + total.ToString(CultureInfo.InvariantCulture) + "쪽 · 보기: 1-3,7,10-)");
        if (spec.Length == 0)
        {
            StatusText.Text = "남길 쪽을 정해 주세요 — 명령줄: dradera pdf-pick 문서.pdf -o:골라낸것.pdf -pages:1-3,7";
            return;
        }
        var parsed = PageSpec.Parse(spec, total);
        if (!parsed.Ok)
        {
            StatusText.Text = Labels.ErrorLine(parsed.Error);
            return;
        }

        // 골라낸 것만 남기는 건 나머지를 지우는 일이다 — 지울 쪽이 없으면 멈춘다.
        var complement = PageSpec.Complement(parsed.Pages, total);
        if (complement.Count == 0)
        {
            StatusText.Text = "전체 " + total.ToString(CultureInfo.InvariantCulture) + "쪽을 다 고르셨습니다 — 지울 쪽이 없습니다";
            return;
        }
        var save = SuggestSibling(inputs[0], "_고른쪽.pdf");
        if (save.Length == 0)
        {
            return;
        }
        var r = DradeRa.Core.Formats.Pdf.PdfPageOps.Remove(bytes, complement);
        if (r.Error != null)
        {
            StatusText.Text = "못 만들었습니다 - " + Labels.ErrorLine(r.Error);
            return;
        }
        try
        {
            File.WriteAllBytes(save, r.Data);
        }
        catch (Exception e)
        {
            StatusText.Text = "담지 못했습니다 - " + FirstLine(e.Message);
            return;
        }
        StatusText.Text = "고른 쪽만 남겼습니다: " + PageSpec.Describe(parsed.Pages) + " · " + Path.GetFileName(save);
    }

    /// <summary>PDF 에 심을 한글 글꼴 바이트. 없으면 null.</summary>
    private static byte[] FindKoreanFont()
    {
        var path = FindKoreanFontPath();
        if (path is null)
        {
            return null;
        }
        try
        {
            return File.ReadAllBytes(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>글꼴 칸에 쓸 한글 글꼴 고르기 — {표시 이름, 파일 경로}.</summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> FindFillFontChoices()
    {
        var shown = new List<KeyValuePair<string, string>>();

        // 기본 한글 글꼴 — malgun.ttf 면 "맑은 고딕" 으로 보인다.
        var defaultFontPath = FindKoreanFontPath();
        if (!string.IsNullOrEmpty(defaultFontPath))
        {
            var leaf = Path.GetFileName(defaultFontPath);
            shown.Add(new KeyValuePair<string, string>(
                string.Equals(leaf, "malgun.ttf", StringComparison.OrdinalIgnoreCase) ? "맑은 고딕" : "기본 글꼴",
                defaultFontPath));
        }

        // 본고딕/본명조 — 프로그램 곁 Fonts\ 에 ttf 로 있으면
        var inFonts = Path.Combine(AppContext.BaseDirectory, "Fonts");
        var fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (var pair in new[]
        {
            new KeyValuePair<string, string>("본고딕", Path.Combine(inFonts, "LuxFillGothic.ttf")),
            new KeyValuePair<string, string>("본명조", Path.Combine(inFonts, "LuxFillMyeongjo.ttf")),
        })
        {
            try
            {
                var p = pair.Value;
                if (File.Exists(p)
                    && DradeRa.Core.Formats.Fonts.TrueTypeFont.ReadInfo(File.ReadAllBytes(p)).Ok)
                {
                    shown.Add(new KeyValuePair<string, string>(pair.Key, p));
                }
            }
            catch
            {
                /* 자물쇠·권한 — 그 글꼴만 생략. */
            }
        }

        // batang.ttc / gulim.ttc 의 한글 얼굴 — 첫 얼굴은 파일 경로 그대로, 나머지는 "#번호" 를 붙인다.
        // 한글 이름이 붙은 얼굴만, 같은 이름은 한 번만.
        foreach (var collectionName in new[] { "batang.ttc", "gulim.ttc" })
        {
            try
            {
                var path = Path.Combine(fontsDir, collectionName);
                if (!File.Exists(path))
                {
                    continue;
                }
                var bytes = File.ReadAllBytes(path);
                var faces = DradeRa.Core.Formats.Fonts.TrueTypeCollection.Count(bytes);
                for (var f = 0; f < faces; f++)
                {
                    var info = DradeRa.Core.Formats.Fonts.TrueTypeFont.ReadInfo(
                        DradeRa.Core.Formats.Fonts.TrueTypeCollection.Unwrap(bytes, f));
                    var display = DradeRa.Core.Formats.Fonts.TrueTypeCollection.KoreanFaceName(info.Family);
                    if (!info.Ok || display.Length == 0)
                    {
                        continue;
                    }
                    var already = false;
                    foreach (var pair in shown)
                    {
                        if (pair.Key == display) { already = true; break; }
                    }
                    if (!already)
                    {
                        shown.Add(new KeyValuePair<string, string>(
                            display, f == 0 ? path : path + "#" + f.ToString()));
                    }
                }
            }
            catch
            {
            }
        }
        return shown;
    }

    /// <summary>시스템 글꼴 폴더에서 읽을 수 있는 첫 한글 글꼴 경로 — 한 번만 찾고 기억한다.</summary>
    internal static string FindKoreanFontPath()
    {
        if (_koreanFontLooked)
        {
            return _koreanFontPath;
        }
        _koreanFontLooked = true;
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (var name in new[] { "malgun.ttf", "NGULIM.TTF", "gulim.ttc", "batang.ttc" })
        {
            try
            {
                var path = Path.Combine(dir, name);
                if (!File.Exists(path))
                {
                    continue;
                }
                if (!DradeRa.Core.Formats.Fonts.TrueTypeFont.ReadInfo(File.ReadAllBytes(path)).Ok)
                {
                    continue;
                }
                _koreanFontPath = path;
                return path;
            }
            catch
            {
                /* 자물쇠·권한에 걸리는 글꼴 파일 */
            }
        }
        return null;
    }

    private void DoPdfMark()
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count != 1)
        {
            StatusText.Text = "워터마크를 얹을 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        var text = _pendingMarkText.Length > 0 ? _pendingMarkText : AskText("워터마크 넣기", "쪽마다 얹을 글을 적어 주세요 (보기: 대외비)");
        if (text.Length == 0)
        {
            StatusText.Text = "얹을 글을 정해 주세요 — 명령줄: dradera pdf-mark 문서.pdf -o:표시.pdf -text:대외비";
            return;
        }
        var save = SuggestSibling(inputs[0], "_표시.pdf");
        if (save.Length == 0)
        {
            return;
        }
        var font = FindKoreanFont();
        var options = new DradeRa.Core.Formats.Pdf.WatermarkOptions
        {
            Text = text,
            FontBytes = font,
            PresetId = _pendingMarkPreset.Length > 0 ? _pendingMarkPreset : "mark.diagonal",
        };
        try
        {
            var r = DradeRa.Core.Formats.Pdf.PdfWatermark.Add(File.ReadAllBytes(inputs[0]), options);
            if (r.Error != null)
            {
                StatusText.Text = "못 얹었습니다 - " + Labels.ErrorLine(r.Error);
                return;
            }
            File.WriteAllBytes(save, r.Data);
        }
        catch (Exception e)
        {
            StatusText.Text = "못 얹었습니다 - " + FirstLine(e.Message);
            return;
        }
        var line = "워터마크를 얹었습니다: " + Path.GetFileName(save);
        if (font is null)
        {
            line += " (한글 글꼴을 못 찾아 영문·숫자만 나옵니다)";
        }
        StatusText.Text = line;
    }

    private void DoPdfNumbers()
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count != 1)
        {
            StatusText.Text = "쪽 번호를 찍을 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        var save = SuggestSibling(inputs[0], "_번호.pdf");
        if (save.Length == 0)
        {
            return;
        }
        try
        {
            var bytes = File.ReadAllBytes(inputs[0]);
            var opts = new DradeRa.Core.Formats.Pdf.PageNumberOptions
            {
                FontBytes = FindKoreanFont(),
                Suffix = " 쪽",
            };
            var r = DradeRa.Core.Formats.Pdf.PdfPageNumbers.Add(bytes, opts);
            if (r.Error != null)
            {
                StatusText.Text = "못 찍었습니다 - " + Labels.ErrorLine(r.Error);
                return;
            }
            File.WriteAllBytes(save, r.Data);
        }
        catch (Exception e)
        {
            StatusText.Text = "못 찍었습니다 - " + FirstLine(e.Message);
            return;
        }
        StatusText.Text = "쪽 번호를 찍었습니다: " + Path.GetFileName(save);
    }

    private void DoPdfImages()
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count != 1)
        {
            StatusText.Text = "그림을 꺼낼 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        var folderName = Path.GetFileNameWithoutExtension(inputs[0]) + "_안의그림";
        var folder = Path.Combine(Path.GetDirectoryName(inputs[0]) ?? ".", folderName);
        StatusText.Text = "안에 든 그림을 찾는 중입니다";
        DradeRa.Core.Formats.Pdf.PdfImageReport r;
        try
        {
            r = DradeRa.Core.Formats.Pdf.PdfImageExtract.Read(File.ReadAllBytes(inputs[0]));
        }
        catch (Exception e)
        {
            StatusText.Text = "못 읽었습니다 - " + FirstLine(e.Message);
            return;
        }
        if (!r.Ok)
        {
            StatusText.Text = "못 꺼냈습니다 - " + (r.Error.Length > 0 ? r.Error : "까닭을 모르겠습니다");
            return;
        }
        if (r.Images.Count == 0)
        {
            var why = r.Skipped > 0
                ? "이 PDF 에는 꺼낼 수 있는 그림이 없습니다 (못 푸는 그림 " + r.Skipped.ToString(CultureInfo.InvariantCulture) + "개)"
                : "이 PDF 에는 그림이 들어 있지 않습니다";
            StatusText.Text = why;
            return;
        }
        var written = 0;
        try
        {
            Directory.CreateDirectory(folder);
            for (var i = 0; i < r.Images.Count; i++)
            {
                var image = r.Images[i];
                var named = image.PageNumber.ToString("D3", CultureInfo.InvariantCulture) + "쪽_"
                            + (i + 1).ToString("D2", CultureInfo.InvariantCulture) + image.Extension;
                var dest = Path.Combine(folder, named);
                File.WriteAllBytes(dest, image.Data);
                written++;
            }
        }
        catch (Exception e)
        {
            StatusText.Text = "담지 못했습니다 - " + FirstLine(e.Message);
            return;
        }
        var line = "그림을 꺼냈습니다: " + Path.GetFileName(folder) + " · " + written.ToString(CultureInfo.InvariantCulture) + "장";
        if (r.Skipped > 0)
        {
            line += " (못 푼 그림 " + r.Skipped.ToString(CultureInfo.InvariantCulture) + "개)";
        }
        StatusText.Text = line;
    }

    private async void DoPdfToImage()
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count != 1)
        {
            StatusText.Text = "그림으로 바꿀 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        var folder = Path.Combine(Path.GetDirectoryName(inputs[0]) ?? ".", Path.GetFileNameWithoutExtension(inputs[0]) + "_그림");
        StatusText.Text = "쪽을 그리는 중입니다";
        var r = await PdfRenderer.RenderAsync(inputs[0], 1600);
        if (!r.Ok)
        {
            StatusText.Text = "못 그렸습니다 - " + Labels.ErrorLine(r.Error);
            return;
        }
        try
        {
            Directory.CreateDirectory(folder);
            for (var i = 0; i < r.Pages.Count; i++)
            {
                var file = Path.Combine(folder, (i + 1).ToString("D3", CultureInfo.InvariantCulture) + "쪽.png");
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(r.Pages[i]));
                using var stream = File.Create(file);
                encoder.Save(stream);
            }
        }
        catch (Exception e)
        {
            StatusText.Text = "담지 못했습니다 - " + FirstLine(e.Message);
            return;
        }
        StatusText.Text = "그림으로 냈습니다: " + Path.GetFileName(folder) + " · " + r.Pages.Count.ToString(CultureInfo.InvariantCulture) + "장";
    }

    private void DoPdfRedact()
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count != 1)
        {
            StatusText.Text = "가릴 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        if (IsQuiet())
        {
            // 화면 없이는 가릴 상자를 그릴 수 없다.
            StatusText.Text = "가리기 창을 엽니다: " + Path.GetFileName(inputs[0]);
            return;
        }
        var window = new RedactWindow(inputs[0]);
        OwnIfShown(window);
        window.ShowDialog();
        StatusText.Text = window.SavedPath is null ? "그만두었습니다. 원본은 그대로입니다" : "가려서 담았습니다: " + Path.GetFileName(window.SavedPath);
    }

    /// <summary>PDF 를 읽어 쪽 수를 센다. 못 읽으면 까닭을 알리고 null.</summary>
    private byte[]? ReadPdfPages(string path, out int total)
    {
        total = 0;
        try
        {
            var bytes = File.ReadAllBytes(path);
            total = DradeRa.Core.Formats.Pdf.PdfDocument.Open(bytes).GetPages().Count;
            return bytes;
        }
        catch (Exception e)
        {
            StatusText.Text = "못 읽었습니다 - " + FirstLine(e.Message);
            return null;
        }
    }

    /// <summary>PDF 쪽 손질 — 돌리기·뒤집기·첫 쪽/끝 쪽 빼기.</summary>
    private void DoPdfPageOp(string what)
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count != 1)
        {
            StatusText.Text = "손질할 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        var bytes = ReadPdfPages(inputs[0], out var total);
        if (bytes == null) return;
        if (total == 0)
        {
            StatusText.Text = "쪽을 찾지 못했습니다";
            return;
        }

        DradeRa.Core.Formats.Pdf.PdfBuildResult r;
        string tag;
        if (what == "rotate")
        {
            r = DradeRa.Core.Formats.Pdf.PdfPageOps.Rotate(bytes, new List<int>(), 90);
            tag = "_돌림";
        }
        else if (what == "reverse")
        {
            r = DradeRa.Core.Formats.Pdf.PdfPageOps.Reverse(bytes);
            tag = "_거꾸로";
        }
        else if (what == "removefirst")
        {
            r = DradeRa.Core.Formats.Pdf.PdfPageOps.Remove(bytes, new List<int> { 1 });
            tag = "_첫쪽뺌";
        }
        else
        {
            r = DradeRa.Core.Formats.Pdf.PdfPageOps.Remove(bytes, new List<int> { total });
            tag = "_끝쪽뺌";
        }

        var suggested = Path.Combine(Path.GetDirectoryName(inputs[0]) ?? ".",
            Path.GetFileNameWithoutExtension(inputs[0]) + tag + ".pdf");
        var save = AskSavePath("손질한 PDF 저장", "PDF|*.pdf", suggested);
        if (save is null)
        {
            return;
        }
        FinishPdf(r, save, "손질했습니다");
    }

    /// <summary>여러 PDF 를 끌어다 놓은 순서대로 한 파일로 합치기.</summary>
    private void DoPdfMerge()
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count < 2)
        {
            StatusText.Text = "합칠 PDF 를 둘 이상 끌어다 놓으세요";
            return;
        }
        var first = Path.Combine(Path.GetDirectoryName(inputs[0]) ?? ".", "합친것.pdf");
        var save = AskSavePath("합친 PDF 저장", "PDF|*.pdf", first);
        if (save is null)
        {
            return;
        }
        var sources = new List<byte[]>();
        try
        {
            for (var i = 0; i < inputs.Count; i++)
            {
                sources.Add(File.ReadAllBytes(inputs[i]));
            }
        }
        catch (Exception e)
        {
            StatusText.Text = "못 읽었습니다 - " + FirstLine(e.Message);
            return;
        }
        var r = DradeRa.Core.Formats.Pdf.PdfWriter.Merge(sources);
        FinishPdf(r, save, "합쳤습니다");
    }

    /// <summary>한 PDF 를 쪽마다 따로의 PDF 파일로 — 이 프로세스가 남긴 이름은 서로 비켜서 세운다.</summary>
    private void DoPdfSplit()
    {
        var inputs = PickedOf(FileKind.Pdf);
        if (inputs.Count != 1)
        {
            StatusText.Text = "나눌 PDF 를 하나만 끌어다 놓으세요";
            return;
        }
        var bytes = ReadPdfPages(inputs[0], out var total);
        if (bytes == null) return;
        if (total == 0)
        {
            StatusText.Text = "쪽을 찾지 못했습니다";
            return;
        }
        var folder = Path.GetDirectoryName(inputs[0]) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(inputs[0]);
        var written = 0;
        try
        {
            for (var one = 1; one <= total; one++)
            {
                var r = DradeRa.Core.Formats.Pdf.PdfWriter.Extract(bytes, new List<int> { one });
                if (r.Data.Length == 0)
                {
                    continue;
                }
                var dest = Path.Combine(folder, baseName + "_" + one.ToString(CultureInfo.InvariantCulture) + "쪽.pdf");
                dest = UniquePath.PickFree(dest, _splitMade);
                _splitMade.Add(dest);
                File.WriteAllBytes(dest, r.Data);
                written++;
            }
        }
        catch (Exception e)
        {
            StatusText.Text = "담지 못했습니다 (" + written.ToString(CultureInfo.InvariantCulture) + "개는 담음) - " + FirstLine(e.Message);
            return;
        }
        StatusText.Text = written > 0 ? "나눴습니다: " + written.ToString(CultureInfo.InvariantCulture) + "개" : "나누지 못했습니다";
    }

    /// <summary>영상에서 1초마다 그림 뽑기 — 많아야 200장.</summary>
    private void DoMediaFrames()
    {
        var inputs = PickedOf(FileKind.Video);
        if (inputs.Count != 1)
        {
            StatusText.Text = "그림을 뽑을 영상을 하나만 끌어다 놓으세요";
            return;
        }
        var folder = Path.Combine(Path.GetDirectoryName(inputs[0]) ?? ".", Path.GetFileNameWithoutExtension(inputs[0]) + "_그림");
        var result = MediaExtras.Frames(new FramesRequest { Source = inputs[0], OutputFolder = folder, EverySeconds = 1.0, MaxFrames = 200 }, 3600);
        StatusText.Text = result.Ok ? "그림을 뽑았습니다: " + Path.GetFileName(folder) : "뽑지 못했습니다 - " + FirstLine(result.Error);
    }

    /// <summary>영상에 들어 있는 첫 자막을 .srt 로.</summary>
    private void DoMediaSubtitle()
    {
        var inputs = PickedOf(FileKind.Video);
        if (inputs.Count != 1)
        {
            StatusText.Text = "자막을 뽑을 영상을 하나만 끌어다 놓으세요";
            return;
        }
        var save = Path.Combine(Path.GetDirectoryName(inputs[0]) ?? ".", Path.GetFileNameWithoutExtension(inputs[0]) + ".srt");
        var dest = AskSavePath("자막으로 저장", "자막|*.srt", save);
        if (dest is null)
        {
            return;
        }
        var result = MediaExtras.Subtitle(new SubtitleRequest { Source = inputs[0], Output = dest, TrackIndex = 0 }, 600);
        StatusText.Text = result.Ok ? "자막을 뽑았습니다: " + Path.GetFileName(dest) : "뽑지 못했습니다 - " + FirstLine(result.Error);
    }

    /// <summary>이번에 놓인 파일들의 이름을 한꺼번에 바꾼다 — 바꿀 규칙은 이름 바꾸기 창에서 받는다.</summary>
    private void DoBulkRename()
    {
        if (_pendingSources.Count == 0)
        {
            StatusText.Text = "이름을 바꿀 파일을 끌어다 놓으세요";
            return;
        }
        var plan = _renamePlanOverride is not null ? _renamePlanOverride(_pendingSources) : AskRenamePlan(_pendingSources);
        if (plan is null)
        {
            StatusText.Text = "그만두었습니다. 아무것도 바꾸지 않았습니다";
            return;
        }
        ApplyRenamePlan(plan);
    }

    private RenamePlan? AskRenamePlan(IReadOnlyList<string> paths)
    {
        var window = new RenameWindow(paths);
        OwnIfShown(window);
        return window.ShowDialog() == true ? window.Plan : null;
    }

    private void ApplyRenamePlan(RenamePlan plan)
    {
        var failed = new List<string>();
        var done = BulkRename.ApplyWithJournal(plan, failed, out var batch);
        if (done > 0)
        {
            try
            {
                var journal = RenameJournal.DefaultPath();
                var folder = Path.GetDirectoryName(journal);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                File.WriteAllText(journal, RenameJournal.ToText(batch));
            }
            catch (Exception e)
            {
                failed.Add("되돌리기 기록을 못 남겼습니다: " + FirstLine(e.Message));
            }
        }
        UndoLink.Visibility = done > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (done > 0) OfferAction("file.renameundo");
        StatusText.Text = failed.Count == 0
            ? "이름을 바꿨습니다: " + done.ToString(CultureInfo.InvariantCulture) + "개"
            : "이름을 바꿨습니다: " + done.ToString(CultureInfo.InvariantCulture) + "개 · 못 바꾼 것 " + failed.Count.ToString(CultureInfo.InvariantCulture) + "개 (" + FirstLine(failed[0]) + ")";
    }

    private void OnEditSaveClick(object sender, RoutedEventArgs e)
    {
        DoEditSave();
    }

    /// <summary>_busy 가 풀리거나 정한 시간이 다 될 때까지 창의 메시지를 돌린다.</summary>
    private void PumpUntilNotBusy(int millis)
    {
        var deadline = Environment.TickCount64 + millis;
        while (_busy && Environment.TickCount64 < deadline)
        {
            var frame = new DispatcherFrame();
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
    }
}
