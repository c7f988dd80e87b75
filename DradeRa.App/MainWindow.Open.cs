/*
 * Handles opening and the work around it. It explains why a dropped item cannot be opened, builds
 * the folder tree from the loaded rows, and opens archives from a dialog. For passwords, it tries
 * saved passwords from the vault before asking the user once, and it settles each job's password
 * verdict when the job ends. It also runs the PDF workspace: events are wired once, and unsaved
 * edits are kept as snapshots keyed by path while the user switches between PDFs. Previews read
 * fast formats directly and read slow formats as a background job after a 350 ms delay. The
 * members share state through _currentArchive, _allRows, _archivePassword with _passwordState,
 * _pdfShown with _pdfKept, and _previewJobFor with _previewStop, and the SelfTest members report
 * that state as one-line text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using DradeRa.Core.Config;
using DradeRa.Core.Safety;
using DradeRa.Contracts;
using DradeRa.Core.Update;
using DradeRa.Core.Ops;
using DradeRa.Ui;

namespace DradeRa.App;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// 놓인 단일 항목이 열 수 없는 압축 형식이면 그 경로, 아니면 빈 문자열.
    /// </summary>
    private string UnopenableDropped()
    {
        // The note applies only before an archive is loaded and only for exactly one pending
        // source. With two dropped items, the result is empty even if one of them is unopenable.
        if (_currentArchive.Length != 0) return string.Empty;
        if (_pendingSources.Count != 1) return string.Empty;
        string path = _pendingSources[0];
        return FileTypes.IsArchiveWeCannotOpen(path)
            ? path : string.Empty;
    }

    /// <summary>
    /// Built on UnopenableDropped, so it is empty in every case where that returns empty; otherwise
    /// it appends that the item was kept as something to compress.
    /// </summary>
    private string UnopenableDropNote()
    {
        string path = UnopenableDropped();
        return path.Length == 0 ? string.Empty
            : FileTypes.CannotOpenText(path) + " — 풀기 · 검사는 할 수 없고, 압축할 것으로 담았습니다";
    }

    /// <summary>
    /// 「먼저 압축파일을 여세요」 자리의 문안. 놓인 것이 열 수 없는 형식이면 그 사유를 싣는다.
    /// </summary>
    internal string NoArchiveOpenText()
    {
        // Falls back to the plain "open an archive first" prompt whenever UnopenableDropped gives
        // an empty path.
        string path = UnopenableDropped();
        return path.Length == 0 ? "먼저 압축파일을 여세요"
            : FileTypes.CannotOpenText(path) + " — 풀거나 검사할 수 없습니다";
    }

    internal string SelfTestNoArchiveOpenText() => NoArchiveOpenText();

    /// <summary>
    /// _allRows로 폴더 트리를 만든다. 뿌리의 이름은 압축파일 이름이다.
    /// </summary>
    private void BuildFolderTree()
    {
        // Only the name and directory flag of each row go to ArchiveTree.Build, in row order.
        var entries = new List<(string Name, bool IsDirectory)>();
        for (int i = 0; i < _allRows.Count; i++)
            entries.Add((_allRows[i].Name, _allRows[i].IsDirectory));

        TreeNode root = ArchiveTree.Build(entries);
        // For "C:\x\a.zip" the root becomes "a.zip". With no archive open, _currentArchive is
        // empty, GetFileName gives "", and the root falls back to the "all" label.
        string archiveName = System.IO.Path.GetFileName(_currentArchive);
        root.Name = archiveName.Length > 0 ? archiveName : "전체";

        FolderTree.ItemsSource = new List<TreeNode> { root };
        // The old tree nodes are replaced, so any folder filter chosen in the previous tree is
        // cleared to show every row again.
        _folderFilter = null;
        // 폴더가 하나도 없으면(평면 목록) 굳이 자리를 차지하지 않는다.
        FolderTree.Visibility = root.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OpenByDialog()
    {
        // CheckFileExists keeps the dialog from returning a path that does not exist.
        var dialog = new OpenFileDialog { Title = "압축파일 열기", Filter = ArchiveDialogFilter, CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        // Formats ArchiveSession cannot open stop here with a status message, and LoadArchive is
        // not called.
        if (!ArchiveSession.CanOpen(dialog.FileName)) { StatusText.Text = "아직 열 수 없는 형식입니다"; return; }
        LoadArchive(dialog.FileName);
    }

    public string SelfTestKind()
    {
        return "형식: " + _archiveKindLabel + " · 글자표: " + _archiveEncoding;
    }

    internal string SelfTestNotes()
    {
        return _archiveNotes.Count == 0 ? "없음" : string.Join(" | ", _archiveNotes);
    }

    /// <summary>지금 적용되는 글자표 번호.</summary>
    internal string SelfTestCodePage()
    {
        return CodePageChoice.Current().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>특정 파일에 대한 적용 결과 — 압축파일을 안 열어 둔 상태에서도 읽힌다.</summary>
    internal string SelfTestCodePageFor(string path)
    {
        return CodePageChoice.For(path).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// settings.json 의 강제 번호를 바꾸고 실제로 읽히는지 본다(자기 검사 전용).
    /// </summary>
    internal string SelfTestSetCodePageSetting(string value)
    {
        int number;
        // Rejects text that is not an integer and rejects negative numbers; zero is accepted. A
        // null problem from Save means success.
        if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number) || number < 0)
            return "번호가 아닙니다: " + value;
        AppSettings settings = SettingsStore.Current;
        settings.ForcedCodePage = number;
        string problem = SettingsStore.Save(settings);
        if (problem != null) return "설정을 적지 못했습니다";
        // Reports the number read back through CodePageChoice.FromSettings, not the typed value,
        // so the reply shows what the settings actually yield.
        return "설정 " + CodePageChoice.FromSettings().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    internal string SelfTestSelectionLine()
    {
        // The summary is refreshed first so the returned text matches the current selection.
        ShowSelectionSummary();
        return SelectionText.Visibility != Visibility.Visible ? "(안 보임)" : SelectionText.Text;
    }

    internal string SelfTestRepairOffered()
    {
        return RepairLink.Visibility != Visibility.Visible ? "안 권함" : "권함";
    }

    internal string SelfTestRowSizes()
    {
        var parts = new List<string>();
        // Lists at most the first 40 rows of _allRows.
        for (int i = 0; i < _allRows.Count && i < 40; i++)
        {
            EntryRow row = _allRows[i];
            parts.Add(row.Name + " · " + row.SizeText + " · " + row.PackedText);
        }
        return parts.Count == 0 ? "없음" : string.Join(" | ", parts);
    }

    public string SelfTestDrop(string[] paths)
    {
        AcceptPaths(paths);
        // When the drop opened the PDF stage, waits for loading to settle so the summary reflects
        // the loaded file.
        if (PdfStage.Visibility == Visibility.Visible) SelfTestWaitPdf();
        return "항목 " + _rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "개 · 보이는 단추 " + BarCommandCount().ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "가지 / 전체 " + _allActions.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "가지 · 더보기["
            + MoreActionsText.Text + "] · " + StatusText.Text
            + " · 연 파일: " + TopSubtitle.Text;
    }

    public string SelfTestLoad(string archivePath)
    {
        LoadArchive(archivePath);
        return "항목 " + _rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "개 · 형식: " + _archiveKindLabel + " · " + StatusText.Text;
    }

    /// <summary>
    /// 보관함에 기억해 둔 암호로 이 압축파일을 열어 본다.
    /// </summary>
    private PasswordProbeResult ProbeSavedPasswords(string archive, bool listingLocked)
    {
        // _vaultTrace always records the outcome so SelfTestSavedPasswordLog can show why the
        // saved passwords did or did not work.
        if (archive.Length == 0)
        {
            _vaultTrace = "연 압축파일이 없다";
            return new PasswordProbeResult { Trace = _vaultTrace };
        }

        IReadOnlyList<string> saved;
        // A vault that cannot be read gives a result without a password, and EnsurePassword then
        // goes on to ask the user.
        try { saved = PasswordVault.Load(PasswordVault.DefaultPath()); }
        catch (Exception exception)
        {
            _vaultTrace = "보관함을 못 읽었다: " + FirstLine(exception.Message);
            return new PasswordProbeResult { Trace = _vaultTrace };
        }

        // Run receives a factory rather than a tester, so OpenPasswordProbe is called only when
        // Run decides to use it.
        PasswordProbeResult result = PasswordProbe.Run(saved, () => OpenPasswordProbe(archive, listingLocked));
        _vaultTrace = result.Trace;
        return result;
    }

    /// <summary>
    /// 이 압축파일에 맞는 암호 시험 함수. listingLocked 는 목록을 읽을 수 없던 경우이다.
    /// 지금 열린 파일이 아니면(ZIP 제외) 시험할 방법이 없어 null 을 돌려준다.
    /// </summary>
    private Func<string, bool>? OpenPasswordProbe(string archive, bool listingLocked)
    {
        // A locked listing always uses the listing probe. ZIP files can be tested by path even
        // when they are not open. Other formats can be tested only for the open archive, because
        // the tester needs the sizes stored for _allRows.
        if (listingLocked) return PasswordProbe.ByListing(archive);
        if (ArchiveSession.KindOfFile(archive) == ArchiveKind.Zip) return PasswordProbe.OpenZipOnce(archive);
        if (!string.Equals(archive, _currentArchive, StringComparison.OrdinalIgnoreCase)) return null;
        var files = new List<ProbeFile>();
        for (int i = 0; i < _allRows.Count; i++)
        {
            EntryRow row = _allRows[i];
            if (row.IsDirectory) continue;
            // When a name has no entry, TryGetValue leaves size or packed at 0.
            _rowSizes.TryGetValue(row.Name, out long size);
            _rowPacked.TryGetValue(row.Name, out long packed);
            files.Add(new ProbeFile(row.Name, size, packed));
        }
        long total = 0;
        // The archive length falls back to 0 if the file cannot be inspected.
        try { total = new FileInfo(archive).Length; } catch (Exception) { total = 0; }
        // The code page is captured once, so every trial inside the lambda uses the same one.
        int codePage = CodePageChoice.Current();
        return PasswordProbe.OpenByExtracting(files, total, (name, password) =>
            PickOperation.PasswordOpens(archive, name, password, codePage,
                System.Threading.CancellationToken.None));
    }

    /// <summary>
    /// 자기검사에서는 보관함을 메모리로만 쓰도록 돌린다(DRADERA_VAULT 가 주어지면 그대로 둔다).
    /// </summary>
    private static bool IsolateVaultInSelfTest()
    {
        // Isolation happens only in quiet mode, and a DRADERA_VAULT value takes priority over it.
        // The return value tells whether the vault was switched to memory.
        if (!IsQuiet()) return false;
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRADERA_VAULT"))) return false;
        PasswordVault.UseMemoryOnly();
        return true;
    }

    /// <summary>
    /// _passwordState 를 _archivePassword 에 맞춘다.
    /// </summary>
    private void SyncPasswordState()
    {
        // An empty password counts as none. When the state already holds this password, its
        // verdict and remember flag are kept unchanged. Otherwise the password is taken with
        // remember off and an Unknown verdict, so this path never marks a password for the vault.
        bool hasPassword = _archivePassword != null && _archivePassword.Length > 0;
        if (hasPassword && _passwordState.Holds(_archivePassword)) return;
        _passwordState.Forget();
        if (hasPassword) _passwordState.Take(_archivePassword, remember: false, PasswordVerdict.Unknown);
    }

    /// <summary>
    /// 작업이 쓴 암호와 그 판결을 적어 둔다.
    /// </summary>
    private void NoteJobPassword(string used, PasswordVerdict verdict)
    {
        // The verdict is stored as an int; SettleJobPassword resets it to 0. An empty password is
        // stored as null, meaning "no password used".
        _jobPasswordVerdict = (int)verdict;
        _jobPasswordUsed = string.IsNullOrEmpty(used) ? null : used;
    }

    /// <summary>
    /// 작업이 끝난 뒤 쓴 암호의 판결을 반영하고, 다시 물어야 하면 그 뜻을 결과 문구에 싣는다.
    /// </summary>
    private string SettleJobPassword(string said, string passwordAtStart)
    {
        string? used = _jobPasswordUsed;
        var verdict = (PasswordVerdict)_jobPasswordVerdict;
        // Both fields are cleared before any return, so the next job starts without a stale
        // verdict.
        _jobPasswordUsed = null; _jobPasswordVerdict = 0;
        if (used == null)
        {
            // When the job recorded nothing, a password held at start plus a message that says the
            // password was wrong is treated as a Wrong verdict for that password.
            if (string.IsNullOrEmpty(passwordAtStart) || !PasswordRetry.SaysWrongPassword(said)) return said;
            used = passwordAtStart;
            verdict = PasswordVerdict.Wrong;
        }
        SyncPasswordState();
        // If the password changed during the job, SyncPasswordState has replaced it, Holds fails,
        // and the old password's verdict is dropped.
        if (!_passwordState.Holds(used)) return said;
        _passwordState.Note(used, verdict);
        // When the state says to ask again, the password and state are cleared so the next
        // EnsurePassword asks, and the message gains the ask-again wording.
        if (_passwordState.MustAskAgain)
        {
            _archivePassword = null;
            _passwordState.Forget();
            return PasswordRetry.WithAskAgain(said);
        }
        RememberIfProven();
        return said;
    }

    /// <summary>
    /// 검사가 보관함에 암호를 적어 넣는다.
    /// </summary>
    public string SelfTestRememberPassword(string password)
    {
        IReadOnlyList<string> kept = PasswordVault.Remember(PasswordVault.DefaultPath(), password, 20);
        return "기억한 암호 " + kept.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "개";
    }

    public string SelfTestSavedPasswordLog()
    {
        return (_savedPasswordWorked ? "기억한 암호로 열림" : "기억한 암호로 못 엶")
            + " · 여쭌 횟수 " + _passwordAsked.ToString(System.Globalization.CultureInfo.InvariantCulture) + " · " + _vaultTrace;
    }

    /// <summary>
    /// 암호가 필요하면 보관함을 먼저 둘러보고, 끝내 못 정했을 때만 한 번 묻는다.
    /// </summary>
    private bool EnsurePassword(bool required)
    {
        SyncPasswordState();
        // Returns true without asking when a password is already held, or when it is not required
        // and no encrypted entries are known.
        if (_archivePassword != null && _archivePassword.Length > 0) return true;
        if (!required && !_archiveHasEncrypted) return true;
        string archiveName = _currentArchive.Length == 0 ? string.Empty
            : System.IO.Path.GetFileName(_currentArchive);
        // _pendingArchiveForPassword takes priority, so vault probing targets the archive being
        // opened before it becomes _currentArchive.
        string savedOf = _pendingArchiveForPassword.Length > 0 ? _pendingArchiveForPassword : _currentArchive;
        // `required` is passed as listingLocked, so a required password is probed through the
        // listing.
        PasswordProbeResult probe = ProbeSavedPasswords(savedOf, required);
        if (probe.Password != null)
        {
            // A vault password is marked Reads and not remembered again, since it came from the
            // vault.
            _archivePassword = probe.Password; _savedPasswordWorked = true;
            _passwordState.Take(probe.Password, remember: false, PasswordVerdict.Reads);
            return true;
        }
        string asked;
        bool rememberThis;
        Func<string, bool>? tryOpen;
        bool verified;
        if (_passwordOverride != null)
        {
            _passwordAsked++;
            string answer = _passwordOverride(archiveName);
            // An empty or null override answer returns false, just like cancelling the dialog.
            if (answer == null || answer.Length == 0) return false;   // 자기검사가 「그만하기」를 누른 경우
            asked = answer;
            rememberThis = _rememberNextAnswer;
        }
        else
        {
            var dialog = new PasswordDialog(archiveName);
            OwnIfShown(dialog);
            _passwordAsked++;
            bool? result = dialog.ShowDialog();
            // On cancel or an empty entry, false is returned and _archivePassword stays unset.
            if (result != true || dialog.Password.Length == 0) return false;
            asked = dialog.Password;
            rememberThis = dialog.Remember;
        }
        tryOpen = probe.TryOpen;
        // When the probe gave no tester, one is built only if the user asked to remember, the
        // probe did not report that it cannot tell, and there is a path. Any failure while
        // building it leaves no tester.
        if (tryOpen == null && rememberThis && !probe.CannotTell && savedOf.Length > 0)
            try { tryOpen = OpenPasswordProbe(savedOf, required); } catch { tryOpen = null; }
        verified = false;
        // A tester that throws counts as not verified. Without a tester, the verdict stays
        // Unknown.
        if (tryOpen != null)
            try { verified = tryOpen(asked); } catch { verified = false; }
        _archivePassword = asked;
        _passwordState.Take(asked, remember: rememberThis,
            verified ? PasswordVerdict.Reads : PasswordVerdict.Unknown);
        // A remembered password is written to the vault here only if the state now deems it
        // proven, for example when the tester confirmed it.
        RememberIfProven();
        return true;
    }

    /// <summary>기억해 두기로 한 암호가 맞는 것으로 드러났으면 보관함에 적어 둔다.</summary>
    private void RememberIfProven()
    {
        // Null means nothing is waiting to be written.
        string toRemember = _passwordState.TakeToRemember();
        if (toRemember == null) return;
        try { PasswordVault.Remember(PasswordVault.DefaultPath(), toRemember, 20); }
        catch (Exception exception)
        {
            // A failed vault write is reported in the status line only; the password stays in use.
            StatusText.Text = "암호를 기억해 두지 못했습니다 - " + FirstLine(exception.Message);
        }
    }

    /// <summary>
    /// 자기검사가 다음 EnsurePassword 에 돌려줄 답을 정한다.
    /// </summary>
    public void SelfTestAnswerPassword(string password)
    {
        // The lambda ignores the archive name and always returns this password.
        _passwordOverride = archiveName => password;
    }

    /// <summary>검사가 보는 보관함의 자리 — 격리 중이면 메모리.</summary>
    internal string SelfTestVaultWhere()
    {
        // Reports memory only when both the window's flag and the vault's MemoryOnly agree.
        if (_vaultInMemory && PasswordVault.MemoryOnly) return "보관함: 메모리 (자기검사 — 디스크의 보관함은 읽지도 쓰지도 않습니다)";
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRADERA_VAULT"))) return "보관함: 따로 준 자리 (DRADERA_VAULT)";
        return "보관함: 이 PC 의 기본 자리";
    }

    internal string SelfTestVaultCount()
    {
        int count = PasswordVault.Load(PasswordVault.DefaultPath()).Count;
        return "기억한 암호 " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "개";
    }

    internal string SelfTestRememberNext(string value)
    {
        // Any value other than "off" (any case), including an empty string, turns remembering on.
        _rememberNextAnswer = !string.Equals(value, "off", StringComparison.OrdinalIgnoreCase);
        return "다음 암호 답의 「기억하기」: " + (_rememberNextAnswer ? "켬" : "끔");
    }

    public string SelfTestPasswordLog()
    {
        return "암호 여쭌 횟수 " + _passwordAsked.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " · 받아 둠: " + (_archivePassword != null && _archivePassword.Length > 0 ? "예" : "아니오");
    }

    private bool IsPdfView
    {
        // All three conditions must hold, so an open archive always rules out the PDF view.
        get { return _currentArchive.Length == 0 && _stageKind == FileKind.Pdf && PdfStage.Visibility == Visibility.Visible; }
    }

    /// <summary>PDF 작업 칸의 신호를 한 번만 묶는다.</summary>
    private void WirePdf()
    {
        // The guard keeps the handlers from being added twice when the workspace is shown again.
        if (_pdfWired) return;
        _pdfWired = true;
        PdfStage.Said += message => StatusText.Text = message;
        PdfStage.Saved += OnPdfSaved;
        PdfStage.UnlockRequested += () => RunActionById("pdf.unlock");
        PdfStage.AskOpenPath = AskOpenPath;
        PdfStage.AskSavePath = AskSavePath;
        PdfStage.KoreanFontPath = FindKoreanFontPath;
        PdfStage.FillFontChoices = FindFillFontChoices;
        Closing += (_, closing) =>
        {
            // 저장하지 않은 손질이 남아 있고 버리기를 고르지 않으면 닫지 않는다.
            if (!ConfirmLeavePdf()) closing.Cancel = true;
        };
    }

    /// <summary>PDF 쪽 정리 칸을 열고, 파일 표에서 고른 PDF(없으면 첫 파일)를 싣는다.</summary>
    private void ShowPdfWorkspace(IReadOnlyList<string> files)
    {
        WirePdf();
        _pdfKept.Clear();                        // 새로 여는 자리 — 앞의 손질은 버리기로 이미 승낙받았다
        KindStage.Visibility = Visibility.Collapsed;
        PdfStage.Visibility = Visibility.Visible;
        // Clamps the selection into the file list. With 3 files and SelectedIndex 5, index 2 is
        // shown; with SelectedIndex -1, index 0 is shown. With no files, the index is 0 but an
        // empty path is used.
        int shownAt = Math.Max(0, Math.Min(EntryList.SelectedIndex, files.Count - 1));
        string shown = files.Count > 0 ? files[shownAt] : string.Empty;
        _pdfShown = shown;
        // Not awaited; LoadPdfAsync reports its own failures in the status line.
        LoadPdfAsync(shown, null);
    }

    private async System.Threading.Tasks.Task LoadPdfAsync(string path, PdfWorkSnapshot? keep)
    {
        try { await PdfStage.LoadAsync(path, keep); }
        catch (Exception failure) { StatusText.Text = "PDF 를 싣지 못했습니다 - " + FirstLine(failure.Message); }
    }

    /// <summary>PDF 칸을 닫고 실린 파일과 남겨 둔 손질을 비운다.</summary>
    private void HidePdfWorkspace()
    {
        // Skips the unload when the stage is already hidden and no file is recorded.
        if (PdfStage.Visibility != Visibility.Visible && _pdfShown.Length == 0) return;
        PdfStage.Visibility = Visibility.Collapsed;
        PdfStage.Unload();
        _pdfShown = string.Empty;
        _pdfKept.Clear();
    }

    /// <summary>파일 표의 다른 PDF 로 간다. 저장하지 않은 손질은 남겨 두었다가 돌아오면 되살린다.</summary>
    private async void SwitchPdfTo(string path)
    {
        // Ignores empty, missing and non-PDF paths.
        if (path.Length == 0 || !File.Exists(path) || FileTypes.KindOf(path) != FileKind.Pdf) return;
        // The target is set before the busy check, so a running loop picks up the newest target.
        // Rapid selections collapse into loads of whichever path is wanted when each pass begins.
        _pdfWanted = path;
        if (_pdfSwitching) return;               // 이미 도는 옮김이 새 목표를 맡는다
        _pdfSwitching = true;
        try
        {
            // Keeps loading until the wanted path equals the shown one.
            while (_pdfWanted.Length > 0 && !SamePath(_pdfWanted, _pdfShown))
            {
                string switchTo = _pdfWanted;
                if (PdfStage.IsDirty)
                {
                    PdfWorkSnapshot? snapshot = await PdfStage.SnapshotAsync();
                    // A null snapshot abandons the switch: the target goes back to the shown file
                    // and its row is selected again. The return still runs the finally block.
                    if (snapshot == null)
                    {
                        _pdfWanted = _pdfShown;
                        SelectRowOf(_pdfShown);
                        return;
                    }
                    // Only snapshots with real edits are kept, keyed by the path being left.
                    if (snapshot.Dirty) _pdfKept[_pdfShown] = snapshot;
                }
                _pdfShown = switchTo;
                PdfWorkSnapshot? revived = null;
                // A kept snapshot is removed as it is revived, so it is applied only once.
                if (_pdfKept.TryGetValue(switchTo, out PdfWorkSnapshot? kept))
                {
                    revived = kept;
                    _pdfKept.Remove(switchTo);
                }
                await LoadPdfAsync(switchTo, revived);
            }
        }
        finally { _pdfSwitching = false; }
    }

    /// <summary>파일 표에서 그 경로의 행을 고른다.</summary>
    private void SelectRowOf(string path)
    {
        // Rows share indexes with _pendingSources, so the loop stops at the shorter of the two.
        for (int i = 0; i < _pendingSources.Count && i < _rows.Count; i++)
            if (SamePath(_pendingSources[i], path)) { EntryList.SelectedIndex = i; return; }
    }

    private static bool SamePath(string left, string right)
    {
        // Empty paths never match. GetFullPath makes relative and full forms compare equal; if it
        // throws, the raw strings are compared ignoring case.
        if (left.Length == 0 || right.Length == 0) return false;
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>PDF 를 새 파일로 저장한 뒤 — 파일 표의 행·제목·최근 목록을 새 경로에 맞춘다.</summary>
    private void OnPdfSaved(string from, string to)
    {
        for (int i = 0; i < _pendingSources.Count; i++)
        {
            // Only the first matching source is updated. When its index has no row, only the
            // source path changes.
            if (SamePath(_pendingSources[i], from))
            {
                _pendingSources[i] = to;
                if (i >= _rows.Count) break;
                EntryRow row = _rows[i];
                row.Name = NameOf(to);
                row.Shown = row.Name;
                row.Location = Path.GetDirectoryName(to) ?? string.Empty;
                // If the new file cannot be read, the row keeps its old size and date.
                try { FileInfo info = new(to); row.SizeText = ByteFormat.Human(info.Length); row.DateText = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture); }
                catch { }
                break;
            }
        }
        _pdfShown = to;
        // The old path's snapshot is dropped because the edits now live in the saved file.
        _pdfKept.Remove(from);
        if (_pendingSources.Count == 1) SetOpenedTitle(NameOf(to), NameOf(to), false);
        ((CollectionView)EntryList.Items).Refresh();
        RememberRecent(to);
    }

    /// <summary>실린 파일이나 남겨 둔 PDF 에 저장하지 않은 손질이 있는가.</summary>
    private bool HasUnsavedPdfWork()
    {
        // Nothing can be dirty before the stage has been wired.
        if (!_pdfWired) return false;
        if (PdfStage.Visibility == Visibility.Visible && PdfStage.IsDirty) return true;
        // Kept snapshots of PDFs not currently shown also count as unsaved work.
        foreach (var kv in _pdfKept) if (kv.Value.Dirty) return true;
        return false;
    }

    /// <summary>저장하지 않은 PDF 손질이 있으면 한 번 묻는다 — 「버리기」면 넘어간다.</summary>
    private bool ConfirmLeavePdf()
    {
        if (!HasUnsavedPdfWork()) return true;
        return Confirm("저장하지 않은 PDF 손질이 있습니다. 버리고 넘어갈까요?", "버리기", "돌아가서 저장", "TriangleAlert", destructive: true);
    }

    /// <summary>저장하지 않은 손질이 있으면, 손질하기 전의 파일로 작업을 해도 될지 묻는다.</summary>
    private bool ConfirmRunOnSavedFile(string label)
    {
        if (!HasUnsavedPdfWork()) return true;
        // Unlike ConfirmLeavePdf, this is not shown as destructive, and declining leaves a hint in
        // the status line.
        bool go = Confirm("저장하지 않은 손질이 있습니다. 「" + label + "」은 손질하기 전의 파일로 합니다. 그래도 할까요?",
            "그대로 하기", "돌아가서 저장", "TriangleAlert", false);
        if (!go) StatusText.Text = "그만두었습니다. 먼저 「새 파일로 저장」을 눌러 주세요";
        return go;
    }

    /// <summary>PDF 칸에 키를 넘긴다 — 파일 표나 찾기 칸에 포커스가 있으면 넘기지 않는다.</summary>
    private bool PdfKey(KeyEventArgs e)
    {
        if (!IsPdfView) return false;
        // Keys typed into the file list or search box stay there; the return value tells whether
        // the stage handled the key.
        if (EntryList.IsKeyboardFocusWithin || SearchBox.IsKeyboardFocusWithin) return false;
        return PdfStage.HandleKey(e);
    }

    private void DoPageEditor()
    {
        if (!IsPdfView) { StatusText.Text = "손질할 PDF 를 끌어다 놓으세요"; return; }
        // 「쪽 정리」는 쪽 정리 방식으로 맞춘다
        PdfStage.SetModeAsync(PdfWorkMode.Pages);
        StatusText.Text = "쪽 정리 칸입니다 — " + PdfWorkModes.Guide(PdfWorkMode.Pages);
    }

    /// <summary>쪽 정리 칸 자신 — 자기검사의 손잡이.</summary>
    public PdfWorkspace SelfTestPdfStage() => PdfStage;

    /// <summary>PDF 칸이 싣거나 파일을 옮기는 중이면 조용해질 때까지 기다린다(최대 180초).</summary>
    public void SelfTestWaitPdf()
    {
        // Waits up to 180000 ms. Each pass pushes a dispatcher frame that ends once
        // Background-priority work has run. It needs 3 quiet passes in a row, and any busy pass
        // resets the count. On timeout it returns silently.
        long deadline = Environment.TickCount64 + 180000;
        int quiet = 0;
        while (Environment.TickCount64 < deadline)
        {
            DispatcherFrame frame = new();
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => frame.Continue = false);
            Dispatcher.PushFrame(frame);
            if (PdfStage.IsBusy || _pdfSwitching) quiet = 0; else quiet++;
            if (quiet >= 3) return;
            Thread.Sleep(5);
        }
    }

    public string SelfTestPdfState()
    {
        if (PdfStage.Visibility != Visibility.Visible) return "PDF 작업 칸 없음";
        return PdfStage.SelfTestState() + " · 실린 파일 " + Path.GetFileName(_pdfShown)
            + " · 남겨 둔 손질 " + _pdfKept.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>주어진 폭·높이에서 창 배치를 재어 한 줄로 적는다.</summary>
    public string SelfTestLayoutAt(int width, int height)
    {
        return LayoutProbe.Measure(this, width, height);
    }

    /// <summary>
    /// 고른 항목을 미리 본다. 빠른 형식은 곧장 읽고, 느린 형식은 잠깐 기다렸다가 작업으로 읽는다.
    /// </summary>
    private void ShowPreview()
    {
        // With no archive open, a pending delay and any running job are cancelled.
        if (_currentArchive.Length == 0) { StopPreviewWait(); CancelPreviewJob(); return; }
        StageImage.Visibility = Visibility.Collapsed;
        StageImage.Source = null;
        StageTextScroll.Visibility = Visibility.Collapsed;
        StageText.Text = string.Empty;
        EntryRow? row = EntryList.SelectedItem as EntryRow;
        if (row == null) { StopPreviewWait(); CancelPreviewJob(); CloseStage(); return; }
        OpenStage();
        // A size text of "-" marks a folder row.
        bool folder = row.SizeText == "-";
        // The size counts as known only when it was recorded and is not listed as unknown.
        bool stagedSizeKnown = _rowSizes.TryGetValue(row.Name, out long stagedSize) && !_rowSizeUnknown.Contains(row.Name);
        PreviewPlan stagePlan = PreviewPlanner.StagePlanFor(row.Name, folder, stagedSize, stagedSizeKnown, false);
        if (!stagePlan.CanPreview)
        {
            StopPreviewWait();
            CancelPreviewJob();
            StageNote.Text = PreviewPlanner.ReasonText(stagePlan);
            return;
        }
        PeekRequest request = new();
        request.ArchivePath = _currentArchive;
        request.EntryName = row.Name;
        request.ForcedCodePage = CodePageChoice.For(_currentArchive);
        request.Password = _archivePassword;
        // A read limit of 0 or less falls back to 1048576 bytes (1 MiB).
        request.MaxBytes = stagePlan.ReadLimitBytes > 0 ? stagePlan.ReadLimitBytes : 1048576L;
        // Fast formats are read synchronously on this thread, after any delay and slow job are
        // cancelled.
        if (PeekOperation.IsFast(_currentArchive))
        {
            StopPreviewWait();
            CancelPreviewJob();
            RenderPreview(row, stagePlan, PeekOperation.Run(request));
            return;
        }
        string key = PreviewKey(_currentArchive, row.Name);
        // While a slow job runs, a job for another entry is cancelled, and the waiting note is
        // shown in either case. The job's completion then calls ShowPreview again for the new
        // selection.
        if (_previewJobFor != null)
        {
            if (!string.Equals(_previewJobFor, key, StringComparison.Ordinal)) CancelPreviewJob();
            StageNote.Text = "미리 보기를 준비하는 중입니다… (Esc 를 누르면 멈춥니다)";
            return;
        }
        if (_busy)
        {
            StopPreviewWait();
            StageNote.Text = "지금 하는 일이 끝나면 미리 볼 수 있습니다";
            return;
        }
        StageNote.Text = "미리 보기를 준비하는 중입니다… (Esc 를 누르면 멈춥니다)";
        // _previewNow is set only by ShowPreviewNow. Otherwise the 350 ms timer restarts, so fast
        // selection changes start one job for the last row.
        if (_previewNow) { StopPreviewWait(); StartSlowPreview(row, stagePlan, request, key); return; }
        if (_previewDelay == null)
        {
            _previewDelay = new DispatcherTimer();
            _previewDelay.Interval = TimeSpan.FromMilliseconds(350);
            // The timer is created once; each tick stops it before previewing, so it fires once
            // per restart.
            _previewDelay.Tick += (_, _) => { _previewDelay.Stop(); ShowPreviewNow(); };
        }
        _previewDelay.Stop();
        _previewDelay.Start();
    }

    /// <summary>지연을 기다리지 않고 곧장 미리 본다.</summary>
    private void ShowPreviewNow()
    {
        _previewNow = true;
        // The flag is reset even if ShowPreview throws.
        try { ShowPreview(); } finally { _previewNow = false; }
    }

    private static string PreviewKey(string archive, string entryName)
    {
        return archive + "\n" + entryName;
    }

    private void StopPreviewWait()
    {
        if (_previewDelay != null) _previewDelay.Stop();
    }

    private void CancelPreviewJob()
    {
        // The source may already be disposed by a finished job's completion, so that exception is
        // ignored.
        try { _previewStop?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private void StopPreviewJob()
    {
        StopPreviewWait();
        YieldPreview(true);
    }

    /// <summary>느린 형식의 미리 보기를 작업으로 읽는다. 끝났을 때 고른 항목이 그대로면 그리고, 바뀌었으면 다시 미리 본다.</summary>
    private void StartSlowPreview(EntryRow row, PreviewPlan plan, PeekRequest request, string key)
    {
        string shown = PickedExtract.Shown(row.Shown);
        var stop = new CancellationTokenSource();
        _previewStop = stop;
        _previewJobFor = key;
        PeekResult? peeked = null;
        // The sequence number gives each preview job a distinct id.
        _previewSeq++;
        string jobId = "preview-" + _previewSeq.ToString(System.Globalization.CultureInfo.InvariantCulture);
        bool started = StartOneCore(jobId, "미리 보기를 준비하는 중", (step, token) =>
        {
            PeekResult result;
            try
            {
                // The linked token lets either the job's own cancellation or CancelPreviewJob stop
                // the read.
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token))
                    result = PickOperation.ReadOne(request, step, linked.Token);
            }
            catch (OperationCanceledException) { result = new PeekResult { Error = "멈췄습니다" }; }
            catch (Exception failure) { result = new PeekResult { Error = Labels.ErrorText(failure.Message) }; }
            peeked = result;
            if (result.Error == null) return "미리 보기: " + shown;
            if (string.Equals(result.Error, "멈췄습니다", StringComparison.Ordinal)) return "미리 보기를 멈췄습니다";
            return "미리 보지 못했습니다: " + shown + " (" + PickedExtract.ReasonText(result.Error, "내용을 읽지 못했습니다") + ")";
        }, true, said =>
        {
            // The stored source is cleared only if it is still this job's, so a newer job's source
            // is kept.
            _previewLastSaid = said;
            _previewJobFor = null;
            if (_previewStop == stop) _previewStop = null;
            stop.Dispose();
            EntryRow? current = EntryList.SelectedItem as EntryRow;
            // Renders only if the selection still has the job's key; otherwise ShowPreview is
            // queued at ApplicationIdle for the new row.
            if (current != null && peeked != null && string.Equals(PreviewKey(_currentArchive, current.Name), key, StringComparison.Ordinal))
            {
                // If rendering fails, the returned message reports the failure instead of the
                // job's own text.
                try { RenderPreview(current, plan, peeked); }
                catch (Exception)
                {
                    StageNote.Text = PreviewPlanner.ReadFailureText((string?)null);
                    return "미리 보지 못했습니다: " + shown + " (" + PickedExtract.ReasonText((string?)null, "내용을 읽지 못했습니다") + ")";
                }
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(ShowPreview), DispatcherPriority.ApplicationIdle);
            }
            return said;
        }, true);
        // When StartOneCore does not start the job, the markers set above are undone and the
        // source is disposed.
        if (!started)
        {
            _previewJobFor = null;
            if (_previewStop == stop) _previewStop = null;
            stop.Dispose();
            StageNote.Text = "지금 하는 일이 끝나면 미리 볼 수 있습니다";
        }
    }
}
