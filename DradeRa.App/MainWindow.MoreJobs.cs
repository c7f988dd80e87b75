/*
 * Runs a set of user commands on the files the user has dropped. The commands set file dates to
 * capture time, compare two PDFs, manage favourite extract folders, undo the last bulk rename,
 * trim, join or convert media, and clean, unlock or inspect PDFs. Each handler first checks the
 * sources in _pendingSources or from PickedOf, then asks for confirmation or a save path. It then
 * either does the work inline and writes StatusText, or registers a job with AddJob and passes
 * StartOne a delegate that returns the summary text. Worker jobs go through QueueImage, which
 * appends a PendingWork to _work and calls RunNext. DescribeImage and DescribeLookedAt read the
 * worker's JSON items back into a one-line status.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DradeRa.Contracts;
using DradeRa.Core.Config;
using DradeRa.Core.Documents;
using DradeRa.Core.Io;
using DradeRa.Core.Media;
using DradeRa.Core.Media.Encode;
using DradeRa.Core.Ops;
using DradeRa.Core.Workers;
using DradeRa.Ui;

namespace DradeRa.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Splits the dropped files into those with a capture time and those without, asks once, and
    /// then sets both timestamps of the dated files to that time; file names are never touched.
    /// </summary>
    private void DoFixDates()
    {
        if (_pendingSources.Count == 0)
        {
            StatusText.Text = "날짜를 맞출 사진이나 영상을 끌어다 놓으세요";
            return;
        }
        // 바꾸기 전에 묻는다 - 이름을 바꾸지 않고 날짜만 맞춘다는 점이 드러나게 한다.
        var dated = new List<string>();
        var without = new List<string>();
        for (int i = 0; i < _pendingSources.Count; i++)
        {
            string path = _pendingSources[i];
            // This pass only sorts the files for the question; the capture time is read again in
            // the write loop rather than kept from here.
            if (RenameMetadata.TakenAt(path).HasValue) dated.Add(path);
            else without.Add(path);
        }
        // If no file has a capture time, nothing is asked and nothing changes.
        if (dated.Count == 0)
        {
            StatusText.Text = "찍은 날짜가 적힌 파일이 없습니다 (화면 캡처에는 없습니다)";
            return;
        }
        // With 3 dated files and 2 without, the question states 3 files will be set and adds a
        // second paragraph saying 2 stay as they are.
        string question = dated.Count.ToString(CultureInfo.InvariantCulture) + "개의 파일 날짜를 찍은 날로 맞춥니다.";
        if (without.Count > 0) question += Environment.NewLine + Environment.NewLine +
            "찍은 날짜가 없는 " + without.Count.ToString(CultureInfo.InvariantCulture) + "개는 그대로 둡니다.";
        if (!Confirm(question, "날짜 맞추기", "그만두기", "Calendar", false))
        {
            StatusText.Text = "그만두었습니다. 아무것도 바꾸지 않았습니다";
            return;
        }
        int done = 0;
        var failed = new List<string>();
        // Each file gets its own try, so one failure does not stop the rest of the batch.
        for (int i = 0; i < dated.Count; i++)
        {
            try
            {
                DateTime? taken = RenameMetadata.TakenAt(dated[i]);
                // A file that has lost its capture time since the first pass is skipped and
                // counted neither as done nor as failed.
                if (!taken.HasValue) continue;
                File.SetLastWriteTime(dated[i], taken.Value);
                // If the write time is set but this call throws, the write time stays changed and
                // the file is still counted as failed.
                File.SetCreationTime(dated[i], taken.Value);
                done++;
            }
            catch (Exception ex)
            {
                failed.Add(Path.GetFileName(dated[i]) + ": " + FirstLine(ex.Message));
            }
        }
        string text = "날짜를 맞췄습니다: " + done.ToString(CultureInfo.InvariantCulture) + "개";
        if (without.Count > 0) text += " · 찍은 날짜가 없어 그대로 둔 것 " + without.Count.ToString(CultureInfo.InvariantCulture) + "개";
        // Only the first failure is shown in detail. For example, 5 done, 1 undated and 2 failed
        // reads "5개 · … 1개 · … 2개 (first name: reason)".
        if (failed.Count > 0) text += " · 못 맞춘 것 " + failed.Count.ToString(CultureInfo.InvariantCulture) + "개 (" + failed[0] + ")";
        StatusText.Text = text;
    }

    /// <summary>
    /// Picks PDFs by a case-insensitive ".pdf" extension and needs exactly two. The first in drop
    /// order becomes the left side of the comparison.
    /// </summary>
    private void DoPdfCompare()
    {
        var pdfs = new List<string>();
        for (int i = 0; i < _pendingSources.Count; i++)
        {
            if (_pendingSources[i].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) pdfs.Add(_pendingSources[i]);
        }
        if (pdfs.Count != 2)
        {
            StatusText.Text = "견줄 PDF 를 **두 개** 끌어다 놓으세요 (지금 " + pdfs.Count.ToString(CultureInfo.InvariantCulture) + "개)";
            return;
        }
        string leftPath = pdfs[0];
        string rightPath = pdfs[1];
        // When _pdfCompareCancelForTest is set, null is passed as the suggestion. An empty result
        // is then treated as a cancel before any job is created.
        string outPath = DradeRa.Ui.SaveTargets.WithExtension(
            _pdfCompareCancelForTest ? null : SuggestSibling(leftPath, "_견줌"), ".txt");
        if (outPath.Length == 0)
        {
            StatusText.Text = "그만두었습니다. 아무것도 쓰지 않았습니다";
            return;
        }
        string title = AddJob("두 PDF 견주기", JobResource.LightCpu);
        StartOne(title, "견주는 중", delegate(OpProgress step, CancellationToken token)
        {
            // Both files are read inside the job, so a read error surfaces in the job rather than
            // here.
            byte[] leftBytes = File.ReadAllBytes(leftPath);
            byte[] rightBytes = File.ReadAllBytes(rightPath);
            PdfCompareResult result = PdfCompare.Run(leftBytes, rightBytes,
                Path.GetFileName(leftPath), Path.GetFileName(rightPath));
            // On a compare error the report file is not written.
            if (result.Error != null) return "견주지 못했습니다: " + Labels.ErrorLine(result.Error);
            // The report is written as UTF-8 with a byte-order mark.
            File.WriteAllText(outPath, PdfCompare.ToText(result), new UTF8Encoding(true));
            if (result.Identical)
                return "글이 똑같습니다 · 적어 둔 곳: " + Path.GetFileName(outPath);
            // When the texts differ, the summary reports DifferentPages from the result along with
            // the report's file name.
            return "다른 쪽 " + result.DifferentPages.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "쪽 · 적어 둔 곳: " + Path.GetFileName(outPath);
        });
    }

    /// <summary>
    /// Starts the archive repair directly; no arguments are taken from the click.
    /// </summary>
    private void OnRepairLinkClick(object sender, RoutedEventArgs e)
    {
        DoRepairArchive();
    }

    // 메뉴에서 '자주 푸는 곳'으로 푼다.
    private void AddFavoriteMenuItems(ContextMenu menu)
    {
        // Adds a separator and one item per saved folder, then an "add" item. The "clear all" item
        // appears only when at least one favourite exists.
        IReadOnlyList<string> favorites = SettingsStore.Current.Favorites;
        menu.Items.Add(new Separator());
        for (int i = 0; i < favorites.Count; i++)
        {
            // This local is declared inside the loop body, so each lambda captures its own folder
            // and every item extracts to its own path.
            string folder = favorites[i];
            var item = new MenuItem { Header = "여기에 풀기: " + Shorten(folder), ToolTip = folder, Icon = MenuIcon("Folder") };
            item.Click += (a, b) => ExtractTo(folder);
            menu.Items.Add(item);
        }
        var add = new MenuItem { Header = "자주 푸는 곳 더하기...", Icon = MenuIcon("Star") };
        add.Click += (a, b) => AddFavoriteFolder();
        menu.Items.Add(add);
        if (favorites.Count > 0)
        {
            var clear = new MenuItem { Header = "자주 푸는 곳 모두 지우기" };
            // Saves an empty list and rebuilds the action list so the removed favourites disappear
            // from the UI.
            clear.Click += (a, b) => { SettingsStore.SetFavorites(new List<string>()); StatusText.Text = "자주 푸는 곳을 모두 지웠습니다"; RebuildActionList(); };
            menu.Items.Add(clear);
        }
    }

    private static string Shorten(string path)
    {
        // Paths of 44 characters or fewer are returned unchanged. Longer ones keep the first 18
        // and last 22 characters around "...", so a 60-character path becomes 43 characters.
        return path.Length <= 44 ? path : path.Substring(0, 18) + "..." + path.Substring(path.Length - 22);
    }

    private void AddFavoriteFolder()
    {
        string folder = AskFolder("자주 풀 곳 고르기");
        // A null folder means the picker was cancelled; the settings are not touched.
        if (folder == null) return;
        IReadOnlyList<string> saved = SettingsStore.AddFavorite(folder);
        // The count comes from the list AddFavorite returns, not from the list read before the
        // call.
        StatusText.Text = "자주 푸는 곳에 넣었습니다: " + Shorten(folder) + " (모두 " + saved.Count.ToString(CultureInfo.InvariantCulture) + "곳)";
        RebuildActionList();
    }

    private void OnUndoLinkClick(object sender, RoutedEventArgs e)
    {
        // The link is hidden before the undo runs, so it stays hidden even if the undo fails.
        UndoLink.Visibility = Visibility.Collapsed;
        DoRenameUndo();
    }

    // 마지막 이름 바꾸기를 되돌린다.
    private void DoRenameUndo()
    {
        // Reads the journal of the last rename and parses it into a batch. It plans the undo with
        // File.Exists as the existence check, asks once, runs BulkRename.Undo, and then deletes
        // the journal.
        string path = RenameJournal.DefaultPath();
        if (!File.Exists(path))
        {
            StatusText.Text = "되돌릴 이름 바꾸기가 없습니다";
            return;
        }
        RenameBatch batch;
        // A journal that cannot be read or parsed stops here, showing the first line of the error.
        try { batch = RenameJournal.FromText(File.ReadAllText(path)); }
        catch (Exception ex) { StatusText.Text = "기록을 못 읽었습니다 - " + FirstLine(ex.Message); return; }
        if (batch == null || batch.Items.Count == 0)
        {
            StatusText.Text = "되돌릴 이름 바꾸기가 없습니다";
            return;
        }
        UndoPlan plan = RenameJournal.PlanUndo(batch, File.Exists);
        if (plan.OkCount == 0)
        {
            // When nothing can be undone, the first step's problem is shown if it has one;
            // otherwise a general "nothing to undo" is shown.
            string reason = plan.Steps.Count > 0 && plan.Steps[0].Problem != null ? plan.Steps[0].Problem : "되돌릴 것이 없습니다";
            StatusText.Text = "되돌리지 못했습니다 - " + reason;
            return;
        }
        string question = plan.OkCount.ToString(CultureInfo.InvariantCulture) + "개를 옛 이름으로 되돌립니다.";
        if (plan.ProblemCount > 0) question += " (못 되돌리는 것 " + plan.ProblemCount.ToString(CultureInfo.InvariantCulture) + "개는 건너뜁니다)";
        if (!Confirm(question, "되돌리기", "그만두기", "RotateCcw", false)) { StatusText.Text = "되돌리지 않았습니다"; return; }
        var failures = new List<string>();
        // Undo returns how many items were renamed back and fills failures with the ones that did
        // not go.
        int undone = DradeRa.Core.Io.BulkRename.Undo(plan, failures);
        // The journal is deleted after every attempt, partial or not, and delete errors are
        // ignored. A second undo then finds nothing.
        try { File.Delete(path); } catch { }
        string text = "옛 이름으로 되돌렸습니다: " + undone.ToString(CultureInfo.InvariantCulture) + "개";
        if (plan.ProblemCount > 0) text += " · 건너뛴 것 " + plan.ProblemCount.ToString(CultureInfo.InvariantCulture) + "개";
        if (failures.Count > 0) text += " · 못 되돌린 것 " + failures.Count.ToString(CultureInfo.InvariantCulture) + "개";
        StatusText.Text = text;
    }

    // 대상을 고르는 대화상자를 먼저 띄우지 않는다 - 받는 통에 끌어다 놓은 것이 곧 대상이므로 창만 연다.
    private void DoOpenEncodeWindow()
    {
        // Videos come first and audio files are appended after them; a path already in the list is
        // not added again.
        var sources = new List<string>(PickedOf(FileKind.Video));
        foreach (string audio in PickedOf(FileKind.Audio))
        {
            if (!sources.Contains(audio)) sources.Add(audio);
        }
        if (sources.Count == 0)
        {
            StatusText.Text = "바꿀 영상이나 오디오를 끌어다 놓으세요";
            return;
        }
        // In quiet mode only the count is reported and no window opens.
        if (IsQuiet())
        {
            StatusText.Text = "영상 바꾸기 창을 엽니다: " + sources.Count.ToString(CultureInfo.InvariantCulture) + "개";
            return;
        }
        var window = new EncodeWindow();
        OwnIfShown(window);
        window.AddFiles(sources);
        // The window is modal, so the status resets to ready only after it closes.
        window.ShowDialog();
        StatusText.Text = "준비됐습니다";
    }

    private void DoMediaCut()
    {
        var sources = PickedOf(FileKind.Video);
        // Needs exactly one video. The range comes from _trimOverride when set; otherwise from a
        // TrimDialog.
        if (sources.Count != 1)
        {
            StatusText.Text = "구간을 자를 영상을 하나만 끌어다 놓으세요 (지금 " + sources.Count.ToString(CultureInfo.InvariantCulture) + "개)";
            return;
        }
        string source = sources[0];

        double from, to;
        if (_trimOverride.HasValue)
        {
            from = _trimOverride.Value.Item1;
            to = _trimOverride.Value.Item2;
        }
        else
        {
            // Without an override, quiet mode has no way to ask for the range, so nothing is cut.
            if (IsQuiet())
            {
                StatusText.Text = "자를 구간을 받지 못해 자르지 않았습니다";
                return;
            }
            var dialog = new TrimDialog(Path.GetFileName(source));
            OwnIfShown(dialog);
            if (!(dialog.ShowDialog() ?? false)) { StatusText.Text = "그만두었습니다"; return; }
            from = dialog.FromSeconds;
            to = dialog.ToSeconds;
        }

        // The default output sits beside the source with a suffix added. If the source has no
        // directory, "." is used.
        string defaultPath = Path.Combine(Path.GetDirectoryName(source) ?? ".", Path.GetFileNameWithoutExtension(source) + "_자른것.mp4");
        string outPath = AskSavePath("자른 영상 저장", "영상|*.mp4", defaultPath);
        // A null path means the save dialog was cancelled.
        if (outPath == null) return;

        string title = AddJob("구간 자르기", JobResource.LightCpu);
        StartOne(title, "자르는 중", delegate(OpProgress step, CancellationToken token)
        {
            const string copy = "스트림 복사 (다시 인코딩 안 함)";
            // The stream-copy preset is looked up by its display name; a null lookup ends the job
            // with a message.
            EncodeProfile profile = EncodePresets.ByName(copy);
            if (profile == null) return "자르지 못했습니다 - 프리셋을 찾지 못했습니다";
            profile.TrimStartSeconds = from;
            // The trim range is written onto the profile object the lookup returned.
            profile.TrimEndSeconds = to;
            EncodeRunResult result = EncodeRunner.Run(profile, source, outPath, 0, null, token, null);
            if (!result.Ok) return "자르지 못했습니다 - " + FirstLine(result.Error);
            // An end of 0 or less is shown as "끝" (the end) instead of a time.
            string span = to > 0d ? TimeSpanText.Format(to) : "끝";
            return "잘랐습니다: " + Path.GetFileName(outPath) + " · " + TimeSpanText.Format(from) + " ~ " + span;
        });
    }

    private void DoMediaJoin()
    {
        var sources = PickedOf(FileKind.Video);
        // Needs at least two videos. The default output name comes from the first one.
        if (sources.Count < 2)
        {
            StatusText.Text = "이어 붙일 영상을 둘 이상 끌어다 놓으세요 (지금 " + sources.Count.ToString(CultureInfo.InvariantCulture) + "개)";
            return;
        }
        string defaultPath = Path.Combine(Path.GetDirectoryName(sources[0]) ?? ".", Path.GetFileNameWithoutExtension(sources[0]) + "_이어붙인것.mp4");
        string outPath = AskSavePath("이어 붙인 영상 저장", "영상|*.mp4", defaultPath);
        if (outPath == null) return;

        // The job works on its own copy of the list as it was when the job was created.
        var work = new List<string>(sources);
        string title = AddJob("영상 이어 붙이기", JobResource.LightCpu);
        StartOne(title, "잇는 중", delegate(OpProgress step, CancellationToken token)
        {
            ConcatRunResult result = ConcatRunner.Run(work, outPath, string.Empty, null, 0, token, null);
            if (!result.Ok) return "잇지 못했습니다 - " + FirstLine(result.Error);
            return "이어 붙였습니다: " + Path.GetFileName(outPath) + " · " + result.SourceCount.ToString(CultureInfo.InvariantCulture) + "개";
        });
    }

    private void DoMediaConvert(bool audioOnly)
    {
        // Videos are preferred; audio is used only if no video was picked. Either way, exactly one
        // file must remain.
        var sources = PickedOf(FileKind.Video);
        if (sources.Count == 0) sources = PickedOf(FileKind.Audio);
        if (sources.Count != 1)
        {
            StatusText.Text = "바꿀 파일을 하나만 끌어다 놓으세요";
            return;
        }
        string ext = audioOnly ? ".m4a" : ".mp4";
        string defaultPath = Path.Combine(Path.GetDirectoryName(sources[0]) ?? ".", Path.GetFileNameWithoutExtension(sources[0]) + "_바꾼것" + ext);
        // The filter pairs the label with the chosen extension, for example "오디오|*.m4a" when
        // audioOnly is set.
        string outPath = AskSavePath(audioOnly ? "오디오로 저장" : "영상으로 저장", (audioOnly ? "오디오|*" : "영상|*") + ext, defaultPath);
        if (outPath == null) return;

        string source = sources[0];
        string title = AddJob(audioOnly ? "오디오로 바꾸기" : "영상으로 바꾸기", JobResource.LightCpu);
        StartOne(title, "바꾸는 중", delegate(OpProgress step, CancellationToken token)
        {
            ConvertResult done = MediaConvert.Run(new ConvertRequest { Source = source, Output = outPath, AudioOnly = audioOnly }, 3600);
            if (done.Ok) return "바꿨습니다: " + Path.GetFileName(outPath);
            return "바꾸지 못했습니다 - " + FirstLine(done.Error);
        });
    }

    private void FinishPdf(DradeRa.Core.Formats.Pdf.PdfBuildResult r, string outPath, string done)
    {
        // An empty Data array counts as failure, and nothing is written.
        if (r.Data.Length == 0) { StatusText.Text = "만들지 못했습니다: " + Labels.ErrorLine(r.Error); return; }
        byte[] data = r.Data;
        File.WriteAllBytes(outPath, data);
        StatusText.Text = done + ": " + Path.GetFileName(outPath) + " · 쪽 " + r.PageCount.ToString(CultureInfo.InvariantCulture) + "개";
        // A non-null Error after a successful build is appended, so skipped inputs are still
        // reported.
        if (r.Error != null) StatusText.Text += " · " + r.Error;   // 만들었어도 건너뛴 문서(잠김 · 못 읽음)의 말은 함께 보인다
    }

    private void DoPdfInfo()
    {
        var pdfs = new List<string>();
        for (int i = 0; i < _pendingSources.Count; i++)
        {
            // Uses FileTypes.KindOf rather than the extension check used by DoPdfCompare.
            if (FileTypes.KindOf(_pendingSources[i]) == FileKind.Pdf) pdfs.Add(_pendingSources[i]);
        }
        if (pdfs.Count == 0)
        {
            StatusText.Text = "먼저 PDF 를 끌어다 놓으세요";
            return;
        }
        // The empty output directory becomes null in QueueImage, and the job goes to
        // PdfWorkerFileName rather than the image worker.
        QueueImage("pdf-info", pdfs, string.Empty, new Dictionary<string, string>(),
            "PDF 살펴보기: " + pdfs.Count.ToString(CultureInfo.InvariantCulture) + "개", PdfWorkerFileName);
    }

    /// <summary>
    /// Gives three results: an empty string in quiet mode (no language chosen), the chosen tag on
    /// confirm, and null on cancel. Callers must tell null apart from empty.
    /// </summary>
    private string AskOcrLanguage()
    {
        if (IsQuiet()) return string.Empty;
        var dialog = new OcrDialog(OcrLanguages.Available());
        dialog.Owner = this;
        return dialog.ShowDialog() == true ? dialog.SelectedTag : null;
    }

    /// <summary>
    /// Each value must be JSON text, because QueueImage parses every value. A language such as en
    /// is stored as the quoted string "\"en\"", and joined as the JSON literal true.
    /// </summary>
    private static Dictionary<string, string> OcrOptions(string lang, bool joined)
    {
        var options = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(lang)) options["lang"] = System.Text.Json.JsonSerializer.Serialize(lang);
        if (joined) options["joined"] = "true";
        return options;
    }

    private void QueueImage(string op, List<string> inputs, string outputDir, Dictionary<string, string> options, string title)
    {
        // Sends the job to the image worker by default.
        QueueImage(op, inputs, outputDir, options, title, ImageWorkerFileName);
    }

    private void QueueImage(string op, List<string> inputs, string outputDir, Dictionary<string, string> options, string title, string workerFileName)
    {
        // An empty outputDir is passed on as null.
        JobRequest request = WorkerHost.MakeJob(op, inputs, string.IsNullOrEmpty(outputDir) ? null : outputDir);
        foreach (KeyValuePair<string, string> option in options)
        {
            // Each option string is parsed as JSON, so a value that is not valid JSON throws here.
            // Clone keeps the element usable apart from its parsed document.
            request.Options[option.Key] = JsonDocument.Parse(option.Value).RootElement.Clone();
        }
        var work = new PendingWork();
        work.Image = request;
        work.ImageWorker = workerFileName;
        // The job title is registered first, and its id ties the pending work to the job list
        // before RunNext picks work up.
        work.JobId = AddJob(title, JobResource.LightCpu);
        _work.Add(work);
        RunNext();
    }

    private void CleanComicTemp()
    {
        string temp = _comicTempToClean;
        // An empty field means there is nothing to clean.
        if (temp.Length == 0) return;
        // The field is cleared before the delete, so a second call does nothing even if the delete
        // fails; delete errors are ignored.
        _comicTempToClean = string.Empty;
        try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
    }

    private static bool IsOcrJob(JobRequest job)
    {
        // A null job counts as not OCR.
        return job != null && job.Op == "img-ocr";
    }

    private static string DescribeImage(WorkerRunResult r, string op)
    {
        return DescribeImage(r, op, string.Empty);
    }

    /// <summary>
    /// Checks run in a set order: cancelled, then no result, then OCR, then a media look (first
    /// item has "container"), then a PDF look (first item has "pages" but no "output"), and finally
    /// the bundle, resize or general wording. Only the first item decides the kind.
    /// </summary>
    private static string DescribeImage(WorkerRunResult r, string op, string outputPath)
    {
        if (r.Cancelled) return "멈췄습니다";
        if (r.Result == null) return "그림 손질이 되지 않았습니다: " + Labels.ErrorLine(r.Error);

        if (op == "img-ocr")
        {
            // Sums "lines" over all items; an item without an integer "lines" adds nothing.
            int lines = 0;
            for (int i = 0; i < r.Result.Items.Count; i++)
            {
                JsonElement item = r.Result.Items[i];
                if (item.TryGetProperty("lines", out JsonElement prop) && prop.TryGetInt32(out int n)) lines += n;
            }
            string text = "글자를 읽었습니다: " + r.Result.Items.Count.ToString(CultureInfo.InvariantCulture) + "장 · " + lines.ToString(CultureInfo.InvariantCulture) + "줄";
            if (outputPath.Length > 0) text += " → 「" + Path.GetFileName(outputPath) + "」";
            // 읽은 줄이 0인 것도 '먹통'으로 보이지 않게 한마디 붙인다.
            if (lines == 0) text += " (글자를 찾지 못했습니다 — 스캔이 흐리거나 말이 다를 수 있습니다)";
            if (r.Result.Failed.Count > 0)
            {
                text += " · 못 읽은 것 " + r.Result.Failed.Count.ToString(CultureInfo.InvariantCulture) + "개 (" +
                    Labels.ErrorText(r.Result.Failed[0].Reason) + ")";
            }
            return text;
        }

        // 영상·PDF 를 '보고' 끝낸 것은 손질한 것이 아니다 - "손질했습니다"로 묶으면 찾는 글을 건드렸다고 읽힌다.
        if (r.Result.Items.Count > 0 && r.Result.Items[0].TryGetProperty("container", out _))
            return DescribeLookedAt(r.Result, "영상·오디오");
        if (r.Result.Items.Count > 0 && r.Result.Items[0].TryGetProperty("pages", out _) &&
            !r.Result.Items[0].TryGetProperty("output", out _))
            return DescribeLookedAt(r.Result, "PDF");

        bool resized = op == "img-resize";
        // Counts items whose "sourceWidth" equals "width". The count is taken for every op but
        // used only when op is img-resize.
        int unchanged = 0;
        for (int i = 0; i < r.Result.Items.Count; i++)
        {
            JsonElement item = r.Result.Items[i];
            if (item.TryGetProperty("sourceWidth", out JsonElement src) &&
                item.TryGetProperty("width", out JsonElement wide) &&
                src.TryGetInt32(out int srcWidth) && wide.TryGetInt32(out int outWidth) && srcWidth == outWidth)
            {
                unchanged++;
            }
        }

        // PDF 는 '그림을 만들었다'가 아니라 하나로 묶었다는 일이다.
        if (r.Result.Items.Count == 1 && r.Result.Items[0].TryGetProperty("pages", out JsonElement pages) &&
            pages.TryGetInt32(out int pageCount))
        {
            return "PDF 로 묶었습니다: " + pageCount.ToString(CultureInfo.InvariantCulture) + "쪽";
        }

        string said = "손질했습니다: " + r.Result.Items.Count.ToString(CultureInfo.InvariantCulture) + "장";
        // With 4 resized items and all 4 unchanged, the whole message says they were already
        // small. With 1 of 4 unchanged, a note is appended instead.
        if (resized && unchanged > 0 && unchanged == r.Result.Items.Count)
        {
            said = "이미 작아서 크기는 그대로 두었습니다 (" + r.Result.Items.Count.ToString(CultureInfo.InvariantCulture) + "장)";
        }
        else if (resized && unchanged > 0)
        {
            said += " · 그중 " + unchanged.ToString(CultureInfo.InvariantCulture) + "장은 이미 작아 그대로";
        }
        if (r.Result.Failed.Count > 0)
        {
            said += " · 못 한 것 " + r.Result.Failed.Count.ToString(CultureInfo.InvariantCulture) + "장 (" +
                Labels.ErrorText(r.Result.Failed[0].Reason) + ")";
        }
        return said;
    }

    // '보기'로 끝낸 작업의 화면 글이다.
    private static string DescribeLookedAt(JobResult result, string what)
    {
        var parts = new List<string>();
        for (int i = 0; i < result.Items.Count && i < 3; i++)
        {
            JsonElement item = result.Items[i];
            if (item.TryGetProperty("container", out JsonElement c) && item.TryGetProperty("seconds", out JsonElement d) &&
                d.TryGetDouble(out double seconds))
            {
                TimeSpan t = TimeSpan.FromSeconds(seconds);
                // For 125.7 seconds, TotalMinutes 2.095 truncates to 2 and Seconds is 5, giving
                // "2:05". Minutes do not roll into hours, so 3700 seconds shows "61:40". A null
                // container shows "?".
                parts.Add((c.GetString() ?? "?") + " " + string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", (int)t.TotalMinutes, t.Seconds));
            }
            else if (item.TryGetProperty("pages", out JsonElement p) && p.TryGetInt32(out int pages))
            {
                parts.Add(pages.ToString(CultureInfo.InvariantCulture) + "쪽");
            }
        }
        string text = what + " " + result.Items.Count.ToString(CultureInfo.InvariantCulture) + "개를 봤습니다";
        if (parts.Count > 0)
        {
            text += ": " + string.Join(" · ", parts);
            // The ellipsis appears whenever fewer items were summarized than exist, whether
            // because of the limit of three or because an item lacked the fields.
            if (result.Items.Count > parts.Count) text += " …";
        }
        return text + " (바꾼 것은 없습니다)";
    }

    private void DoPdfClean()
    {
        // Needs exactly one PDF. The cleaning runs inline rather than as a job, and every failure,
        // thrown or reported, ends in the status text.
        var pdfs = new List<string>(PickedOf(FileKind.Pdf));
        if (pdfs.Count != 1) { StatusText.Text = "문서 정보를 지울 PDF 를 하나만 끌어다 놓으세요"; return; }
        string source = pdfs[0];
        string defaultPath = Path.Combine(Path.GetDirectoryName(source) ?? ".", Path.GetFileNameWithoutExtension(source) + "_깨끗한것.pdf");
        string outPath = AskSavePath("문서 정보를 지운 PDF 로 저장", "PDF|*.pdf", defaultPath);
        if (outPath == null) return;
        try
        {
            var result = DradeRa.Core.Formats.Pdf.PdfPageOps.Clean(File.ReadAllBytes(source));
            // A null or empty Data counts as failure even when no Error is set.
            if (result.Error != null || result.Data == null || result.Data.Length == 0)
            {
                StatusText.Text = "문서 정보를 지우지 못했습니다 - " + (result.Error == null ? "낸 것이 비었습니다" : Labels.ErrorLine(result.Error));
                return;
            }
            File.WriteAllBytes(outPath, result.Data);
            StatusText.Text = "문서 정보를 지웠습니다: " + Path.GetFileName(outPath);
        }
        catch (Exception ex) { StatusText.Text = "문서 정보를 지우지 못했습니다 - " + FirstLine(ex.Message); }
    }

    private void DoPdfUnlock()
    {
        // PDF 칸이 열려 있으면 칸에 보이는 PDF — 칸의 「암호 풀기」도, 여럿을 놓았을 때도 그것을 푼다
        var pdfs = IsPdfView ? new List<string> { _pdfShown } : new List<string>(PickedOf(FileKind.Pdf));
        if (pdfs.Count != 1) { StatusText.Text = "암호를 풀 PDF 를 하나만 끌어다 놓으세요"; return; }
        string source = pdfs[0];
        byte[] bytes;
        try { bytes = File.ReadAllBytes(source); }
        catch (Exception ex) { StatusText.Text = "PDF 를 읽지 못했습니다 - " + FirstLine(ex.Message); return; }
        // The lock check runs before any password is asked, so an unlocked file never prompts.
        if (!DradeRa.Core.Formats.Pdf.PdfUnlock.IsLocked(bytes)) { StatusText.Text = "이 PDF 는 잠겨 있지 않습니다"; return; }

        string password;
        if (_passwordOverride != null)
        {
            // _passwordAsked counts every request. In the dialog path it is raised before
            // ShowDialog, so a cancelled dialog still counts.
            _passwordAsked++;
            // A null answer from the override is turned into an empty password.
            password = _passwordOverride(Path.GetFileName(source)) ?? string.Empty;
        }
        else
        {
            if (IsQuiet()) { StatusText.Text = "암호를 받지 못해 풀지 않았습니다"; return; }
            var dialog = new PasswordDialog(Path.GetFileName(source));
            OwnIfShown(dialog);
            _passwordAsked++;
            if (!(dialog.ShowDialog() ?? false)) { StatusText.Text = "그만두었습니다"; return; }
            password = dialog.Password;
        }

        var result = DradeRa.Core.Formats.Pdf.PdfUnlock.Run(bytes, password);
        if (result.Error != null || result.Data == null)
        {
            StatusText.Text = result.Error == null ? "풀지 못했습니다" : Labels.ErrorLine(result.Error);
            return;
        }
        string defaultPath = Path.Combine(Path.GetDirectoryName(source) ?? ".", Path.GetFileNameWithoutExtension(source) + "_푼것.pdf");
        // The save path is asked only after a successful unlock, and cancelling it discards the
        // unlocked bytes.
        string outPath = AskSavePath("암호를 푼 PDF 로 저장", "PDF|*.pdf", defaultPath);
        if (outPath == null) return;
        try
        {
            File.WriteAllBytes(outPath, result.Data);
            // The status names what the file was opened with (OpenedWith) along with the saved
            // file name.
            StatusText.Text = "암호를 풀었습니다(" + result.OpenedWith + "): " + Path.GetFileName(outPath);
        }
        catch (Exception ex) { StatusText.Text = "푼 것을 저장하지 못했습니다 - " + FirstLine(ex.Message); }
    }
}
