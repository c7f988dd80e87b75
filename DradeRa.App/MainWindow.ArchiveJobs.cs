/*
 * Runs the window's archive jobs: building new archives from dropped sources, extracting and
 * testing the open archive, and an edit round trip that sends one entry to a temp folder, watches
 * it and puts it back. User actions check their preconditions, build a request, add a job row
 * through AddJob, append a PendingWork to the shared _work queue and then call RunNext. Compress
 * and test requests carry a ByteMeter that turns done/total into a job fraction, and a compress
 * meter can also trip cancellation. The edit session is held in _edit and polled by a two-second
 * dispatcher timer, and CleanEditTemp stops that timer and closes the session. Members named
 * SelfTest drive these same paths from text commands and return a one-line report.
 */
using DradeRa.Contracts;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DradeRa.Core;
using DradeRa.Ui;

namespace DradeRa.App;

public partial class MainWindow : Window
{
    private void CleanOpenTemp()
    {
        // The field is emptied before any delete is tried, so a second call, or a delete that
        // fails, never goes back to the same folder. An empty root means nothing was opened into
        // temp.
        var root = _openTempRoot;
        _openTempRoot = string.Empty;
        if (root.Length == 0) return;
        try { if (Directory.Exists(root)) Directory.Delete(root, true); }
        catch { /* a file still held by a viewer stays behind */ }
    }

    /// <summary>
    /// Picks the first row whose name contains the text (ordinal, case-sensitive), makes it the
    /// only selection and activates it. The report lists the row kind, the selection summary, the
    /// current folder and every shown label.
    /// </summary>
    internal string SelfTestActivate(string nameHas)
    {
        EntryRow? entry = null;
        foreach (var r in _rows)
        {
            if (r.Name.Contains(nameHas, StringComparison.Ordinal)) { entry = r; break; }
        }
        if (entry is null) return "그런 줄이 없습니다: " + nameHas;
        // Clearing first leaves this row as the sole selection, so the summary counts exactly one
        // row.
        EntryList.SelectedItems.Clear();
        EntryList.SelectedItems.Add(entry);
        // The summary is read before ActivateEntry, so it describes the selection made here and
        // not the state that activation leaves behind.
        var summaryShown = SelectionText.Visibility == Visibility.Visible
            ? SelectionText.Text : "(안 보임)";
        ActivateEntry(entry);
        var shown = new List<string>();
        foreach (var r in _rows) shown.Add(r.Shown);
        return (entry.IsDirectory ? "폴더 " : "파일 ") + entry.Name
            + " · 고름=" + summaryShown
            + " · 지금 폴더=" + (_folderFilter ?? "(맨 위)")
            + " · 줄=" + string.Join(",", shown);
    }

    internal string SelfTestBrowseUp()
    {
        // A null _folderFilter stands for the top level, and the report prints it the same way.
        if (_folderFilter is null) return "이미 맨 위";
        GoToArchiveFolder(ArchiveBrowse.Parent(_folderFilter));
        return "지금 폴더=" + (_folderFilter ?? "(맨 위)")
            + " · 줄 " + _rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reports the file name and size of the last opened path, and whether it starts with the user
    /// temp path (case-insensitive). The size stays 0 if the file cannot be read.
    /// </summary>
    internal string SelfTestLastOpened()
    {
        var path = _lastOpened;
        if (path.Length == 0) return "연 것 없음";
        long size = 0;
        try { size = new FileInfo(path).Length; } catch { }
        return Path.GetFileName(path) + " · " + size.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "바이트 · 임시폴더=" + (path.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)
                ? "예" : "아니오");
    }

    private void ShowSelectionSummary()
    {
        // With no archive, while busy, or with nothing selected, the summary is hidden. The
        // visibility check avoids setting the same value again.
        if (_currentArchive.Length == 0 || _busy || EntryList.SelectedItems.Count == 0)
        {
            if (SelectionText.Visibility != Visibility.Collapsed)
                SelectionText.Visibility = Visibility.Collapsed;
            return;
        }
        // Sizes are looked up by row name, and a name missing from a map adds nothing. For
        // example, A has 100 bytes and 40 packed, and B is only in _rowSizeUnknown: this gives
        // count 2, orig 100, packed 40, unknown 1.
        long orig = 0, packed = 0;
        int count = 0, unknown = 0;
        foreach (var item in EntryList.SelectedItems)
        {
            // Selected items that are not EntryRow are skipped and not counted.
            if (item is not EntryRow row) continue;
            count++;
            if (_rowSizes.TryGetValue(row.Name, out var size)) orig += size;
            if (_rowPacked.TryGetValue(row.Name, out var pkt)) packed += pkt;
            if (_rowSizeUnknown.Contains(row.Name)) unknown++;
        }
        SelectionText.Text = ArchiveBrowse.SelectionSummary(count, orig, packed, unknown);
        SelectionText.Visibility = Visibility.Visible;
    }

    private void DoCompress()
    {
        if (_pendingSources.Count == 0)
        {
            StatusText.Text = "먼저 압축할 파일이나 폴더를 끌어다 놓으세요";
            return;
        }
        // The first dropped source sets both the default folder and the default name for the
        // archive.
        var firstTarget = _pendingSources[0];
        // GetDirectoryName gives null for a root path, and "." then falls back to the current
        // directory.
        var archiveDir = Path.GetDirectoryName(firstTarget) ?? ".";
        var suggestedName = Path.GetFileNameWithoutExtension(firstTarget);
        // A name part that comes out empty falls back to the fixed default name.
        if (suggestedName.Length == 0) suggestedName = "새 압축";

        // Quiet mode skips both dialogs and uses zip with the defaults of the one-argument
        // StartCompress.
        if (IsQuiet())
        {
            // The quiet check has to reach these lines without drawing a window.
            StartCompress(Path.Combine(archiveDir, SuggestArchiveName(archiveDir, suggestedName, ".zip")));
            return;
        }

        var dialog = new CompressDialog();
        OwnIfShown(dialog);
        // Cancelling either dialog returns without queueing anything.
        if (dialog.ShowDialog() != true) return;

        // The save filter and default extension follow the format picked in the first dialog, so
        // only that type is offered.
        var ext = CompressDialog.ExtensionOf(dialog.Format);
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "압축파일로 저장",
            Filter = dialog.Format.ToUpperInvariant() + " 압축파일|*" + ext,
            DefaultExt = ext,
            FileName = SuggestArchiveName(archiveDir, suggestedName, ext),
            InitialDirectory = archiveDir,
            OverwritePrompt = true
        };
        if (save.ShowDialog(this) != true) return;
        StartCompress(save.FileName, dialog.Format, dialog.Level, dialog.FastArchiving, dialog.Password,
            dialog.Threads, dialog.VolumeSize);
    }

    // The first name under baseDir that is not itself one of the things dropped here.
    private string SuggestArchiveName(string baseDir, string suggested, string ext)
    {
        // The plain name is tried first, then "name (2)" through "name (99)". A candidate is
        // passed over only when the guard matches it to a pending source, not just because some
        // file exists. Dropping "report.zip" itself gives "report.zip" as a match, so the result
        // is "report (2).zip". If every candidate matches, the loop ends returning the "(99)"
        // name.
        var name = suggested + ext;
        for (var n = 2; n < 100; n++)
        {
            var full = Path.Combine(baseDir, name);
            var taken = false;
            for (var i = 0; i < _pendingSources.Count; i++)
            {
                if (DradeRa.Core.Ops.CreateTargetGuard.IsSameAsTarget(_pendingSources[i], full, false))
                {
                    taken = true;
                    break;
                }
            }
            if (!taken) break;
            name = suggested + " (" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + ext;
        }
        return name;
    }

    // Brand-new archive from what is sitting in the list.
    private void StartCompress(string archivePath) => StartCompress(archivePath, "zip", 5, true, null, 0, 0L);
    // When an earlier split left numbered files near the new name, ask before replacing them.
    // Declining leaves the old volumes as they were.
    private bool AskAboutOldVolumes(string archivePath, long volumeSize, out bool replaceOld)
    {
        // Starts false, so every early return leaves the old volumes untouched.
        replaceOld = false;
        var question = DradeRa.Ui.VolumeTargets.OverwriteQuestion(archivePath, volumeSize);
        // A null question means nothing numbered is near the target, so the caller goes on.
        if (question is null) return true;
        // When quiet and no _confirmOverride is set, the work goes on without replacing anything,
        // because no question can be shown.
        if (IsQuiet() && _confirmOverride is null) return true;

        if (!Confirm(question, "덮어쓰기", "그만두기", "TriangleAlert", destructive: false))
        {
            StatusText.Text = "그만두었습니다. 있던 조각은 바꾸지 않았습니다";
            return false;
        }
        replaceOld = true;
        return true;
    }

    /// <summary>
    /// A cancelAfterBytes of -1 turns off the automatic stop in the byte meter.
    /// </summary>
    private void StartCompress(string archivePath, string format, int level, bool fastArchiving, string? password, int threads, long volumeSize) =>
        StartCompress(archivePath, format, level, fastArchiving, password, threads, volumeSize, -1L);

    private void StartCompress(string archivePath, string format, int level, bool fastArchiving, string? password, int threads, long volumeSize, long cancelAfterBytes)
    {
        // An archive that would land on one of its own sources is refused here, before any
        // question is asked.
        var selfRefusal = DradeRa.Core.Ops.CreateTargetGuard.RefusalIfGiven(_pendingSources, archivePath,
            splitting: volumeSize > 0L);
        if (selfRefusal is not null)
        {
            // The refusal is wrapped in a CompressResult that holds only the path and the error,
            // so it reads like the summary of a finished job.
            StatusText.Text = DescribeCompress(new DradeRa.Core.Ops.CompressResult { ArchivePath = archivePath, Error = selfRefusal });
            return;
        }
        // Ask about old volumes once, up front, before the work is queued.
        if (!AskAboutOldVolumes(archivePath, volumeSize, out var replaceOld)) return;

        // Sources is a new list, so later changes to _pendingSources do not reach this queued
        // request.
        var req = new DradeRa.Core.Ops.CompressRequest
        {
            Format = string.IsNullOrEmpty(format) ? "zip" : format,
            ArchivePath = archivePath,
            Sources = new List<string>(_pendingSources),
            Level = level,
            FastArchiving = fastArchiving,
            Password = password,
            Threads = threads,
            VolumeSize = volumeSize,
            ReplaceOldVolumes = replaceOld
        };
        var verb = format == "zip" ? "압축" : "압축(" + format + ")";
        QueueCompress(req, verb + ": " + Path.GetFileName(archivePath), cancelAfterBytes);
    }

    // Turn the structured service result into a human sentence.
    private static string DescribeCompress(DradeRa.Core.Ops.CompressResult result) =>
        CompressSummary.Render(result);

    private void QueueCompress(DradeRa.Core.Ops.CompressRequest req, string title) =>
        QueueCompress(req, title, -1L);

    private void QueueCompress(DradeRa.Core.Ops.CompressRequest req, string title, long cancelAfterBytes)
    {
        // Progress is done/total, or NaN when the total is 0. With cancelAfterBytes 1000, total
        // 5000 and done 1200, the fraction is 0.24 and Cancel fires. ObjectDisposedException is
        // swallowed so a callback that arrives after the token source is disposed does nothing.
        req.Bytes = new DradeRa.Core.Ops.ByteMeter((done, total) =>
        {
            NoteJobFraction(total > 0 ? (double)done / total : double.NaN);
            if (cancelAfterBytes >= 0 && total > 0 && done >= cancelAfterBytes)
            {
                try { _cancel?.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        });
        // The work is added before RunNext is called, so RunNext can find it in the queue.
        _work.Add(new PendingWork { Compress = req, JobId = AddJob(title, JobResource.Disk) });
        RunNext();
    }

    private void DoCompressAs(string format)
    {
        if (_pendingSources.Count == 0)
        {
            StatusText.Text = "먼저 압축할 파일이나 폴더를 끌어다 놓으세요";
            return;
        }
        // This path has no dialogs. The name comes from the first source and counts the others:
        // three sources starting with "photo.jpg" in tgz give "photo 외 2개.tar.gz".
        var chosen = string.IsNullOrEmpty(format) ? "zip" : format;
        var first = _pendingSources[0];
        // A root path gives an empty dir, so Path.Combine leaves a bare file name relative to the
        // current directory.
        var dir = Path.GetDirectoryName(first) ?? "";
        var stem = Path.GetFileNameWithoutExtension(first);
        if (string.IsNullOrEmpty(stem)) stem = "새 압축";
        if (_pendingSources.Count > 1)
            stem = stem + " 외 " + (_pendingSources.Count - 1).ToString() + "개";
        var ext = chosen switch
        {
            "zip" => ".zip",
            "tar" => ".tar",
            "tgz" => ".tar.gz",
            "txz" => ".tar.xz",
            "bz2" => ".bz2",
            "zst" => ".zst",
            "7z" => ".7z",
            "gz" => ".gz",
            "xz" => ".xz",
            "tbz2" => ".tar.bz2",
            "tzst" => ".tar.zst",
            _ => "." + chosen
        };
        var target = Path.Combine(dir, stem + ext);
        var n = 2;
        // Unlike SuggestArchiveName, this skips any existing file and has no upper bound: "(2)",
        // "(3)" and so on.
        while (File.Exists(target))
        {
            target = Path.Combine(dir, $"{stem} ({n}){ext}");
            n++;
        }
        StartCompress(target, chosen, 5, true, null, 0, 0L);
    }

    public string SelfTestCompress(string archivePath) => SelfTestCompress(archivePath, "zip", null);

    public string SelfTestCompress(string archivePath, string format, string? password) =>
        SelfTestCompress(archivePath, format, password, "");

    public string SelfTestCompress(string archivePath, string format, string? password, string volume)
    {
        if (_pendingSources.Count == 0) return "담을 것이 없습니다 (먼저 떨궈야 합니다)";
        long volumeBytes = 0;
        // Blank volume text means no splitting. Any other text must parse as a size, and a
        // positive size is accepted only for formats that CompressOperation says can be split.
        if (!string.IsNullOrWhiteSpace(volume) && !VolumeChoice.TryParseSize(volume, out volumeBytes))
            return "조각 크기를 알아볼 수 없습니다: " + volume;
        if (volumeBytes > 0 && !DradeRa.Core.Ops.CompressOperation.VolumeSupported(format))
            return "이 형식은 조각내지 못합니다: " + format;
        StartCompress(archivePath, format, level: 5, fastArchiving: true, password, 0, volumeBytes);
        // SelfTestWait waits for the queued job, and its text becomes the report.
        return SelfTestWait();
    }

    // "<format>|<path>[|<level>[|<volume bytes>[|<password>]]]" — the same values the compress
    // dialog collects.
    internal string SelfTestCreate(string value)
    {
        // ParseCreate checks every field first, so a bad value returns its message without
        // queueing a job.
        if (!ParseCreate(value, out var format, out var path, out var level, out var bytes, out var password, out var bad))
            return bad;
        StartCompress(path, format, level, fastArchiving: true, password, threads: 0, volumeSize: bytes);
        return SelfTestWait();
    }

    // "<format>|<path>|<stop after bytes>": start, and make the flow stop writing at that point by
    // itself — the self test needs a half-finished result on disk and cannot press a button at the
    // right moment. The report says whether the final name exists and what was left beside it.
    internal string SelfTestCreateCancel(string value)
    {
        var parts = (value ?? string.Empty).Split('|');
        // The third field must be an invariant integer. It goes in as cancelAfterBytes, so the
        // byte meter cancels once that many bytes are counted.
        if (parts.Length < 3 || !long.TryParse(parts[2],
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var after))
            return "꼴이 맞지 않습니다 (형식|낼곳|바이트)";
        if (_pendingSources.Count == 0) return "담을 것이 없습니다 (먼저 떨궈야 합니다)";
        StartCompress(parts[1], parts[0], 5, true, null, 0, 0L, after);
        var status = SelfTestWait();
        var parent = Path.GetDirectoryName(parts[1]) ?? ".";
        var stem = Path.GetFileName(parts[1]);
        var stray = 0;
        // Counts files in the target folder whose names start with the target file name, other
        // than the target itself (compared case-insensitively). For "out.zip", a file named
        // "out.zip.part" counts as one.
        foreach (var f in Directory.GetFiles(parent, stem + "*"))
        {
            if (!string.Equals(f, parts[1], StringComparison.OrdinalIgnoreCase)) stray++;
        }
        return status + " | 끝이름 " + (File.Exists(parts[1]) ? "있음" : "없음")
            + " | 곁에 남은 것 " + stray.ToString(System.Globalization.CultureInfo.InvariantCulture) + "개";
    }

    // The compress dialog's state for a format and level, without showing it.
    internal string SelfTestCreateDialog(string value)
    {
        var parts = (value ?? string.Empty).Split('|');
        // Level stays 5 when no second field is given.
        int level = 5;
        if (parts.Length > 1) int.TryParse(parts[1],
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out level);
        var dialog = new CompressDialog();
        return dialog.SelfTestState(parts[0], level);
    }

    private bool ParseCreate(string value, out string format, out string path, out int level,
        out long bytes, out string? password, out string bad)
    {
        // Every out value is set first, so any false return leaves the defaults and only bad
        // carries meaning.
        format = "zip"; path = string.Empty; level = 5; bytes = 0L; password = null; bad = string.Empty;
        var parts = (value ?? string.Empty).Split('|');
        // The checks run in order: shape, sources, level, size, whether the format can split, then
        // the password. "7z|C:\a.7z|9||secret" gives level 9, bytes 0 (an empty field is skipped)
        // and password "secret".
        if (parts.Length < 2 || parts[1].Length == 0)
        {
            bad = "꼴이 맞지 않습니다 (형식|낼곳[|강도[|조각[|암호]]])";
            return false;
        }
        if (_pendingSources.Count == 0) { bad = "담을 것이 없습니다 (먼저 떨궈야 합니다)"; return false; }
        format = parts[0];
        path = parts[1];
        if (parts.Length > 2 && parts[2].Length > 0
            && !int.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out level))
        {
            bad = "강도를 알아볼 수 없습니다: " + parts[2];
            return false;
        }
        if (parts.Length > 3 && parts[3].Length > 0 && !VolumeChoice.TryParseSize(parts[3], out bytes))
        {
            bad = "조각 크기를 알아볼 수 없습니다: " + parts[3];
            return false;
        }
        if (bytes > 0 && !CompressChoices.For(format).CanSplit)
        {
            bad = "이 형식은 조각내지 못합니다: " + format;
            return false;
        }
        password = parts.Length > 4 ? parts[4] : null;
        // An empty fifth field counts as no password, as when it is absent.
        if (password is not null && password.Length == 0) password = null;
        return true;
    }

    // Send one selected file out to a temp folder, open it, and watch it for changes.
    private void DoEditEntry()
    {
        // The checks run in order: open archive, archive-level refusal, exactly one selected file,
        // entry-level refusal, then the password. Each one stops with a status message.
        if (_currentArchive.Length == 0) { StatusText.Text = "먼저 압축파일을 여세요"; return; }
        var refusal = EditSession.OfferRefusal(_currentArchive);
        if (refusal is not null) { StatusText.Text = refusal; return; }
        EntryRow? picked = null;
        var files = 0;
        foreach (var item in EntryList.SelectedItems)
        {
            // Only files are counted, so folders in the selection are ignored, but two or more
            // files are refused.
            if (item is EntryRow row && !row.IsDirectory) { picked = row; files++; }
        }
        if (picked is null) { StatusText.Text = "고칠 파일 하나를 고르세요"; return; }
        if (files > 1) { StatusText.Text = "한 번에 하나만 고칠 수 있습니다"; return; }
        var entryRefusal = EditSession.EntryRefusal(picked.Name);
        if (entryRefusal is not null) { StatusText.Text = entryRefusal; return; }
        if (!EnsurePassword(false)) { StatusText.Text = "암호를 받지 못해 열지 않았습니다"; return; }

        // Any earlier session is closed before a new one starts, and the note it returns is added
        // to the final message.
        var kept = CleanEditTemp();
        var name = picked.Name;
        // A GUID folder name keeps each session's temp copy apart.
        var dir = Path.Combine(Path.GetTempPath(), "dradera-edit-" + Guid.NewGuid().ToString("N"));
        // These values are captured into locals, so the background step uses the archive and
        // password as they were at start.
        var archive = _currentArchive;
        var locked = _archiveHasEncrypted;
        var password = _archivePassword;
        var one = new List<string> { name };
        var jobId = AddJob("열어서 고치기: " + name, JobResource.Disk);
        StartOne(jobId, "꺼내는 중", (step, token) =>
        {
            var said = PickAndWrite(archive, one, dir, step, token, password);
            var told = string.Empty;
            // BeginEditing sets window fields and touches controls, so it runs on the dispatcher
            // through a blocking Invoke. Its text is then returned as the job's result.
            Dispatcher.Invoke(() => { told = BeginEditing(archive, name, dir, locked, said); });
            return told + EditSession.KeptNote(kept);
        });
    }

    private string BeginEditing(string archive, string entryName, string dir, bool locked, string pickSaid)
    {
        var session = EditSession.Begin(archive, entryName, dir, locked);
        if (session is null)
        {
            // When no session can be made, the temp folder is dropped so nothing is left in temp.
            EditSession.DropFolder(dir);
            return "그 항목을 꺼내지 못했습니다 · " + pickSaid;
        }
        _edit = session;
        var path = session.TempPath;
        // The Closed handler is attached only once per window, so the temp copy is cleaned when
        // the window closes.
        if (!_editCleanupHooked)
        {
            _editCleanupHooked = true;
            Closed += (_, _) => CleanEditTemp();
        }
        if (!_editNoShell)
        {
            try
            {
                // The file opens with the shell's associated program. If that throws, watching
                // still starts so the file can be put back after opening it by hand, and the
                // message gives its path.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                StartEditWatch();
                return "여는 프로그램을 못 찾았습니다 - " + FirstLine(e.Message) + " · 꺼낸 파일: " + path;
            }
        }
        StartEditWatch();
        return "열었습니다: " + Path.GetFileName(path) + " · 고치고 저장하면 여기에 「고친 것 넣기」가 뜹니다";
    }

    private void StartEditWatch()
    {
        // One timer is made and reused. Each new session simply starts it again.
        if (_editWatch is null)
        {
            _editWatch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _editWatch.Tick += (_, _) => LookForEdit();
        }
        _editWatch.Start();
    }

    private void LookForEdit()
    {
        var session = _edit;
        if (session is null) return;
        // Offer shows the link with its hint and Withdraw hides it. Any other result leaves the
        // link as it is.
        var offer = session.Look();
        if (offer == EditOffer.Offer)
        {
            EditSaveLink.ToolTip = session.OfferHint();
            EditSaveLink.Visibility = Visibility.Visible;
            return;
        }
        if (offer == EditOffer.Withdraw) EditSaveLink.Visibility = Visibility.Collapsed;
    }

    // Put the edited file back into its archive, as a queued job.
    private void DoEditSave()
    {
        var session = _edit;
        if (session is null) { StatusText.Text = "고친 파일이 없습니다"; return; }
        var plan = session.PlanSave();
        if (!plan.Ok) { StatusText.Text = plan.Refusal; return; }

        var zipPlan = EditPlans.ForPutBack(plan);
        // The link is hidden at once, and LookForEdit can show it again later.
        EditSaveLink.Visibility = Visibility.Collapsed;
        // The session is kept, keyed by the plan, so the finished job can be paired with the
        // session it came from.
        _editSaves[zipPlan] = session;
        _work.Add(new PendingWork { Edit = zipPlan, EditArchive = plan.ArchivePath,
            JobId = AddJob("고친 것 넣기: " + plan.EntryName, JobResource.Disk) });
        RunNext();
    }

    // After the put-back: a refusal only looks at the offer again; otherwise the open archive
    // reloads if it was the one changed.
    private string AfterEditSave(EditSession session, DradeRa.Core.Ops.ArchiveEditResult result, string path, string? gone)
    {
        // A non-null gone marks a refusal: the session records the result, and only the current
        // session checks its offer again.
        session.AfterSave(result);
        if (gone is not null)
        {
            if (ReferenceEquals(session, _edit)) LookForEdit();
            return session.DescribeRefused(gone);
        }
        // On success the open archive reloads if it is the one written to. A session that is no
        // longer current is closed, while the current one keeps being watched.
        if (EditSession.SamePath(_currentArchive, path)) LoadArchive(path);
        if (ReferenceEquals(session, _edit)) LookForEdit();
        else session.Close();
        return session.DescribePutBack(result);
    }
    private string CleanEditTemp()
    {
        // The timer stops and _edit is cleared before Close, so no tick reaches a closing session.
        // The result is Close's text, or empty when there was no session.
        _editWatch?.Stop();
        EditSaveLink.Visibility = Visibility.Collapsed;
        var session = _edit;
        _edit = null;
        return session?.Close() ?? string.Empty;
    }

    // The whole round trip without a keyboard: pick the entry, send it out, and say where it
    // went. The editor never opens: the shell step is skipped.
    public string SelfTestEditEntry(string entryName)
    {
        // Once set, the shell launch stays off for every later edit in this window.
        _editNoShell = true;
        for (var i = 0; i < _allRows.Count; i++)
        {
            if (string.Equals(_allRows[i].Name, entryName, StringComparison.Ordinal))
            {
                SelectEntryByName(entryName);
            }
        }
        var before = _edit;
        DoEditEntry();
        PumpUntilNotBusy(120_000);
        // Success means a new session object appeared, compared by reference with the one held
        // before.
        if (_edit is null || ReferenceEquals(_edit, before)) return "못 꺼냈습니다: " + StatusText.Text;
        return "꺼냄: " + _edit.TempPath + (StatusText.Text.Contains("앞서 고친 파일") ? " | " + StatusText.Text : "");
    }
    public string SelfTestEditWrite(string body)
    {
        if (_edit is null) return "연 것이 없습니다";
        // UTF-8 without a BOM writes only the bytes of the given text. The reported count is in
        // UTF-16 characters.
        File.WriteAllText(_edit.TempPath, body, new System.Text.UTF8Encoding(false));
        return "썼습니다: " + body.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "자";
    }
    public string SelfTestEditWatch()
    {
        if (_edit is null) return "고치는 중이 아닙니다";
        // Let the dispatcher run for three seconds so the watch gets its ticks, then report.
        var until = Environment.TickCount64 + 3000L;
        while (Environment.TickCount64 < until)
        {
            // Each pass pushes a frame that ends once Background-priority work is reached, so
            // timer ticks and queued work run, then sleeps 20 ms.
            var frame = new System.Windows.Threading.DispatcherFrame();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            Thread.Sleep(20);
        }
        var running = _editWatch is not null && _editWatch.IsEnabled;
        var shown = EditSaveLink.Visibility == Visibility.Visible;
        return (running ? "지켜보는 중 · " : "지켜보기 멈춤 · ") + (shown ? "단추 보임 · " : "단추 안 보임 · ")
            + "넣을 곳: " + _edit!.ArchivePath + " · 고친 파일: " + _edit.TempPath;
    }
    public string SelfTestEditClose()
    {
        if (_edit is null) return "고치는 중이 아닙니다";
        var kept = CleanEditTemp();
        // A non-empty result from CleanEditTemp means Close reported something left behind.
        return kept.Length > 0 ? "남김: " + kept : "지움";
    }
    public string SelfTestEditSave()
    {
        // LookForEdit is called directly, so the report reflects the file's state now rather than
        // the last timer tick.
        LookForEdit();
        var offered = EditSaveLink.Visibility == Visibility.Visible;
        DoEditSave();
        PumpUntilNotBusy(120_000);
        return (offered ? "단추 보임 · " : "단추 안 보임 · ") + StatusText.Text;
    }

    private void ExtractTo(string folder)
    {
        // Extracts into the given folder as is, with none of the folder decision that DoExtract
        // makes.
        if (_currentArchive.Length == 0) { StatusText.Text = "먼저 압축파일을 여세요"; return; }
        if (!EnsurePassword(false)) { StatusText.Text = "암호를 받지 못해 풀지 않았습니다"; return; }
        QueueExtract(NewExtractRequest(folder), "풀기: " + Path.GetFileName(_currentArchive), false);
    }

    // Remember the folder as a favourite, then extract there.
    public string SelfTestExtractToFavorite(string folder)
    {
        // The favourite is stored before extracting, and the reported count is the total after
        // adding it.
        DradeRa.Core.Config.SettingsStore.AddFavorite(folder);
        ExtractTo(folder);
        PumpUntilNotBusy(120_000);
        return "자주 푸는 곳 " + DradeRa.Core.Config.SettingsStore.Current.Favorites.Count
            .ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "곳 · " + StatusText.Text;
    }
    private void DoExtract(bool intoFolder)
    {
        if (_currentArchive.Length == 0) { StatusText.Text = "먼저 압축파일을 여세요"; return; }
        if (!EnsurePassword(false)) { StatusText.Text = "암호를 받지 못해 풀지 않았습니다"; return; }
        var parent = Path.GetDirectoryName(_currentArchive);
        if (string.IsNullOrEmpty(parent)) parent = ".";
        var target = parent;
        string why = string.Empty;
        if (intoFolder)
        {
            // Into-folder mode always makes a folder named from the archive under its parent.
            target = Path.Combine(parent, DradeRa.Core.Safety.SmartExtract.MakeFolderName(_currentArchive));
        }
        else
        {
            var names = new List<string>();
            // The decision uses every entry name in _allRows, not only the rows of the folder
            // being viewed.
            for (var i = 0; i < _allRows.Count; i++) names.Add(_allRows[i].Name);
            var decided = DradeRa.Core.Safety.SmartExtract.Decide(_currentArchive, names, parent);
            target = decided.TargetDirectory;
            why = decided.Reason;
        }
        // The reason, when there is one, is shown before the job is queued.
        if (why.Length > 0) StatusText.Text = why;
        QueueExtract(NewExtractRequest(target), "풀기: " + Path.GetFileName(_currentArchive), false);
    }

    // The chosen code page and the remembered password ride along.
    private DradeRa.Core.Ops.ExtractRequest NewExtractRequest(string destination) => new()
    {
        ArchivePath = _currentArchive,
        DestinationRoot = destination,
        PreservePaths = true,
        ForcedCodePage = CodePageChoice.Current(),
        Password = _archivePassword,
        Overwrite = OverwriteChoice.Current(),
        // An explicit answer, so a changed default cannot move this behaviour.
        RestoreAttributes = true
    };

    private void DoTest()
    {
        if (_currentArchive.Length == 0) { StatusText.Text = "먼저 압축파일을 여세요"; return; }
        // The result of EnsurePassword is not checked, so the test is queued whether or not a
        // password was obtained.
        EnsurePassword(false);
        QueueTest(_currentArchive, CodePageChoice.Current(), _archivePassword);
    }

    // Test as a job: it counts bytes like the others (the row title says "검사:").
    private void QueueTest(string archive, int codePage, string? password)
    {
        // Each test gets a fresh scratch path from TestRunner.
        var test = new TestWork { Archive = archive, CodePage = codePage,
            Password = password, Scratch = TestRunner.NewScratchPath(),
            Bytes = new DradeRa.Core.Ops.ByteMeter((done, total) => NoteJobFraction(total > 0 ? (double)done / total : double.NaN)) };
        _work.Add(new PendingWork { Test = test,
            JobId = AddJob("검사: " + Path.GetFileName(archive), JobResource.Disk) });
        RunNext();
    }
    private string? RunTestWork(TestWork test, DradeRa.Core.Ops.OpProgress step,
        CancellationToken token)
    {
        // NoteJobPassword receives both the password given and the one the run ended with. The
        // outcome is kept in _lastTest for SelfTestTestVerdict, and its sentence becomes the job
        // result.
        var outcome = TestRunner.Run(test, step, token);
        NoteJobPassword(test.Password, outcome.Password);
        _lastTest = outcome;
        return outcome.Sentence;
    }

    internal string SelfTestTestVerdict()
    {
        // Waits for running work first, so the verdict comes from the latest finished test.
        PumpUntilNotBusy(120_000);
        var outcome = _lastTest;
        if (outcome is null) return "검사한 적이 없습니다";
        return "판정 " + outcome.Verdict + " · 끝값 " + outcome.ExitCode
            .ToString(System.Globalization.CultureInfo.InvariantCulture) + " · " + outcome.Sentence;
    }

    internal string SelfTestTestPlan(string? path)
    {
        // An empty or null path means the archive that is open now.
        var plan = TestPlan.For(string.IsNullOrEmpty(path) ? _currentArchive : path);
        var text = "길 " + plan.Route + " · 풀어 보기만 " + (plan.VerifyOnly ? "예" : "아니오");
        return plan.Caveat.Length > 0 ? text + " · " + plan.Caveat : text;
    }

    internal string SelfTestExistingFiles() => "이미 있는 파일: " + OverwriteChoice.Current();
}
