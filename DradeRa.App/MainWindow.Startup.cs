/*
 * Sets up the main window. The constructor wires list sources, drag-and-drop, key and resize
 * handlers, then starts the capability probe, the update watcher and the first-run help. Batches
 * of jobs started from the command line are tracked: each time the status text or the job row list
 * changes, any batch with no job still queued or running gets its per-job messages filled in and
 * its summary written to the status bar. The update path downloads an installer in the background
 * and records it as pending; on close it launches msiexec through a delayed cmd line if ClosePlan
 * and CanInstallNow allow it. Self-test entry points drive these paths and return readable result
 * strings.
 */
using System.Collections.ObjectModel;
using System.IO;
using DradeRa.Core;
using DradeRa.Core.Config;
using DradeRa.Ui;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace DradeRa.App;

public partial class MainWindow : Window
{
    private readonly Dictionary<string, long> _rowPacked = new(StringComparer.Ordinal);

    /// <summary>
    /// Hooks batch checking to two triggers, status text changes and job row list changes; the flag
    /// keeps repeated calls from adding duplicate handlers.
    /// </summary>
    private void WatchStartupBatches()
    {
        if (_startupBatchWatched) return;
        _startupBatchWatched = true;
        // DependencyPropertyDescriptor lets a plain TextBlock raise a callback when its Text
        // changes, since TextBlock has no Text-changed event of its own.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))
            ?.AddValueChanged(StatusText, (_, _) => CheckStartupBatches());
        _jobRows.CollectionChanged += (_, _) => CheckStartupBatches();
    }

    /// <summary>
    /// A batch counts as finished when none of its known jobs is Running or Queued. Each finished
    /// batch gets a message and facts for every job, is removed, and its summary replaces the
    /// status text.
    /// </summary>
    private void CheckStartupBatches()
    {
        // The re-entry flag is needed because writing StatusText.Text below fires the Text-changed
        // handler, which would call this method again in the middle of the loop.
        if (_startupBatchChecking || _startupBatches.Count == 0) return;
        _startupBatchChecking = true;
        try
        {
            // Walks the list from the end so RemoveAt(r) does not shift batches that are still to
            // be visited.
            for (int r = _startupBatches.Count - 1; r >= 0; r--)
            {
                var run = _startupBatches[r];
                bool done = true;
                foreach (var kv in run.ByJob)
                {
                    var j = FindStartupJob(kv.Key);
                    // A job id no longer present in the queue does not hold the batch open; it is
                    // treated as finished.
                    if (j is null) continue;
                    if (j.State == JobState.Running || j.State == JobState.Queued) { done = false; break; }
                }
                if (!done) continue;
                foreach (var kv in run.ByJob)
                {
                    var j = FindStartupJob(kv.Key);
                    // A missing job or an empty message both get the fixed fallback text, so Said
                    // is never left empty.
                    string said = (j?.Message ?? string.Empty);
                    kv.Value.Said = said.Length > 0 ? said : "끝났는지 알 수 없습니다";
                    kv.Value.Facts = TakeJobFacts(kv.Key);
                }
                _startupBatches.RemoveAt(r);
                // With several batches finishing in one pass, each overwrites the status, so the
                // last summary written is the one left showing.
                StatusText.Text = StartupBatch.Summary(run.Items, run.Others);
            }
        }
        finally { _startupBatchChecking = false; }
    }

    /// <summary>
    /// Linear ordinal search over the queue items by id; null when no item matches.
    /// </summary>
    private JobItem? FindStartupJob(string id)
    {
        for (int i = 0; i < _jobs.Items.Count; i++)
            if (string.Equals(_jobs.Items[i].Id, id, StringComparison.Ordinal)) return _jobs.Items[i];
        return null;
    }

    public string SelfTestStartup(string joined) => SelfTestStartup(StartupArgs.SplitStart(joined));

    /// <summary>
    /// Parses the tokens into a startup plan, applies it, waits for the PDF stage if one became
    /// visible, then reports the action, the wait result and the opened-file subtitle.
    /// </summary>
    public string SelfTestStartup(string[] tokens)
    {
        var plan = StartupArgs.Parse(tokens);
        ApplyStartup(plan);
        if (PdfStage.Visibility == Visibility.Visible) SelfTestWaitPdf();
        return plan.Action + " → " + SelfTestWait() + " · 연 파일: " + TopSubtitle.Text;
    }
    /// <summary>
    /// Trailing separators are trimmed so a folder path such as "C:\Data\" gives "Data"; when
    /// nothing is left, for example for "/", the original path is returned.
    /// </summary>
    private static string NameOf(string path)
    {
        string name = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
        return name.Length == 0 ? path : name;
    }
    private readonly ObservableCollection<EntryRow> _rows = new();
    private readonly ObservableCollection<SuggestedAction> _actions = new();
    private string _currentArchive = string.Empty;
    private readonly List<string> _pendingSources = new();
    private readonly List<EntryRow> _allRows = new();
    private readonly Dictionary<string, long> _rowSizes = new(StringComparer.Ordinal);
    private readonly JobQueue _jobs = new(1, 1, 1);
    private readonly ObservableCollection<JobRow> _jobRows = new();
    private readonly List<PendingWork> _work = new();
    private readonly JobLane _lane = new();
    private string _lastCrashSaid = string.Empty;
    private string _baseTitle = string.Empty;
    private string _jobWhat = string.Empty;
    private int _jobPermille = -1;
    private string _jobTitleSeen = string.Empty;
    private string _jobBarSeen = string.Empty;
    private DradeRa.Core.Media.Encode.EncodeProfile _mediaProfile = new();
    private string _mediaPresetShown = string.Empty;
    private readonly Dictionary<string, DradeRa.Core.Media.Encode.EncodeProfile> _mediaPresets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DradeRa.Core.Media.Encode.EncodeProfile> _perFileProfiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DradeRa.Core.Media.Encode.ConcatFacts> _mediaFacts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<EntryRow, string> _mediaRowPath = new();
    private string _mediaShownPath = string.Empty;
    private string _mediaFfmpeg = string.Empty;
    private string _prefPriority = string.Empty, _prefExisting = string.Empty, _prefDecoder = string.Empty, _prefThreads = string.Empty;
    private readonly Dictionary<DradeRa.Core.Formats.Zip.ZipEditPlan, EditSession> _editSaves = new();
    private string _mediaTickSample = string.Empty;
    private readonly List<string> _archiveNotes = new();
    private readonly HashSet<string> _rowSizeUnknown = new(StringComparer.Ordinal);
    private string _openTempRoot = string.Empty;
    private string _lastOpened = string.Empty;
    private readonly Dictionary<string, Dictionary<string, string>> _hashAll = new(StringComparer.OrdinalIgnoreCase);
    private readonly PasswordRetry _passwordState = new();
    private readonly bool _vaultInMemory = IsolateVaultInSelfTest();
    private string _vaultTrace = string.Empty;
    private string _pendingArchiveForPassword = string.Empty;
    private string _pdfShown = string.Empty;
    private string _pdfWanted = string.Empty;
    private readonly Dictionary<string, PdfWorkSnapshot> _pdfKept = new(StringComparer.OrdinalIgnoreCase);
    private string _previewLastSaid = string.Empty;
    /// <summary>
    /// Batches still waiting for their jobs; CheckStartupBatches removes each one once its jobs are
    /// done.
    /// </summary>
    private readonly List<StartupBatchRun> _startupBatches = new();
    private readonly StartupFactsBook _jobFacts = new();
    private string _lastConfirmQuestion = string.Empty;
    private string _renameMeasure = string.Empty;
    private string _selfTestStampImage = string.Empty;

    /// <summary>
    /// Puts the text in the status bar, then reports the status dot together with the tone
    /// StatusTones reads from the text, whether a caveat was flagged, and the phrase that decided
    /// it when there is one.
    /// </summary>
    internal string SelfTestSay(string said)
    {
        StatusText.Text = said;
        var verdict = StatusTones.Read(said);
        return SelfTestStatusDot() + " · 판정 " + verdict.Tone + (verdict.Caveat ? " · 살펴볼 것 있음" : string.Empty) + (verdict.Why.Length > 0 ? " · 가른 말 «" + verdict.Why + "»" : string.Empty);
    }

    /// <summary>
    /// Runs a PDF compare with the test cancel flag raised and pumps until the window is no longer
    /// busy; the finally block lowers the flag even if the compare throws.
    /// </summary>
    internal string SelfTestPdfCompareCancel()
    {
        _pdfCompareCancelForTest = true;
        try
        {
            DoPdfCompare();
            PumpUntilNotBusy(60000);
        }
        finally { _pdfCompareCancelForTest = false; }
        return StatusText.Text;
    }

    /// <summary>
    /// Turns the two-character sequence backslash-n into a real newline, so a multi-line error can
    /// be passed as one argument, then wraps the first error line in guillemets.
    /// </summary>
    internal string SelfTestErrorLine(string text) => "«" + FirstLine(text.Replace("\\" + "n", "\n", StringComparison.Ordinal)) + "»";

    private static string FirstLine(string text) => Labels.ErrorLine(text);
    private string _pendingInstallPath = string.Empty;
    private string _pendingInstallSha = string.Empty;
    private string _pendingInstallVersion = string.Empty;

    /// <summary>
    /// The return value tells the caller whether auto-download is handling this manifest. False
    /// means settings could not be loaded or ShouldDownload declined; true means a download is
    /// running, finished, or was just started.
    /// </summary>
    private bool TryBeginAutoDownload(DradeRa.Core.Update.UpdateManifest m)
    {
        DradeRa.Core.Config.AppSettings st;
        try { st = DradeRa.Core.Config.SettingsStore.Load(); }
        catch { return false; }
        if (!DradeRa.Core.Update.AutoUpdate.ShouldDownload(st.AutoInstallUpdates, st.CheckUpdates, m.Version, st.SkipVersion)) return false;
        // An active download or an already pending installer counts as handled, so the caller does
        // not also open the update window.
        if (_autoDownloading || _pendingInstallPath.Length > 0) return true;
        string target = DradeRa.Core.Update.UpdateDownloader.TargetPath(m.Version);
        // A null result means the file at the target path already passes CanInstallNow with zero
        // other processes counted, so it is marked pending without downloading again.
        if (DradeRa.Core.Update.AutoUpdate.CanInstallNow(target, m.Sha256, 0) == null)
        {
            MarkPendingInstall(target, m);
            return true;
        }
        // Set on the UI thread before the task starts, so a second call arriving meanwhile returns
        // at the check above.
        _autoDownloading = true;
        UpdateBanner.Text = "새 판(" + m.Version + ")을 받는 중입니다…";
        UpdateBanner.Visibility = Visibility.Visible;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            DradeRa.Core.Update.UpdateDownload got;
            try
            {
                // A 30-minute timeout and no cancellation token; any exception is turned into a
                // failed result rather than escaping the task.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                got = await DradeRa.Core.Update.UpdateDownloader.RunAsync(http, m.Url, m.Sha256, m.SizeBytes, m.Version, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) { got = new DradeRa.Core.Update.UpdateDownload { Ok = false, Error = ex.Message }; }
            // Field and banner updates are sent back through the Dispatcher because the download
            // finishes on a thread-pool thread.
            await Dispatcher.BeginInvoke(new Action(() =>
            {
                _autoDownloading = false;
                if (got.Ok) MarkPendingInstall(got.SavedPath, m);
                else UpdateBanner.Text = "새 판이 나왔습니다 (" + m.Version + ") — 눌러서 받기";
            }));
        });
        return true;
    }

    /// <summary>
    /// Keeps the path, hash and version together; PlanPendingInstall checks the file against this
    /// hash when the window closes.
    /// </summary>
    private void MarkPendingInstall(string path, DradeRa.Core.Update.UpdateManifest m)
    {
        _pendingInstallPath = path;
        _pendingInstallSha = m.Sha256;
        _pendingInstallVersion = m.Version;
        UpdateBanner.Text = "새 판(" + m.Version + ")을 받아 두었습니다 — 럭스집을 닫으면 설치됩니다";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns whether to install and either the refusal text or the full command line. Nothing
    /// pending gives a refusal, and CanInstallNow now sees the real count of other app processes.
    /// </summary>
    private (bool Go, string HowLine) PlanPendingInstall()
    {
        if (_pendingInstallPath.Length == 0) return (false, "받아 둔 새 판이 없습니다");
        string refuse = DradeRa.Core.Update.AutoUpdate.CanInstallNow(_pendingInstallPath, _pendingInstallSha, CountOtherDradeRaProcesses());
        if (refuse != null) return (false, refuse);
        string msi = System.IO.Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        // Only arguments with a space or backslash are quoted: an installer path such as
        // C:\x\a.msi becomes "C:\x\a.msi", while a switch such as /qn stays bare.
        string args = string.Join(" ", DradeRa.Core.Update.AutoUpdate.InstallerArguments(_pendingInstallPath).Select(a => a.Contains(' ') || a.Contains('\\') ? "\"" + a + "\"" : a));
        return (true, "\"" + msi + "\" " + args);
    }

    /// <summary>
    /// Skipped in quiet mode, when ClosePlan forbids install given stopped or still-running work,
    /// or when the plan refuses.
    /// </summary>
    private void LaunchPendingInstall()
    {
        if (IsQuiet()) return;
        if (!DradeRa.Ui.ClosePlan.MayInstallOnClose(_stoppedWorkToClose || IsWorkStillRunning())) return;
        var plan = PlanPendingInstall();
        if (!plan.Go) return;
        try
        {
            // Three loopback pings act as a pause of about two seconds before msiexec runs; the
            // command goes through cmd so the pause and the installer run in one hidden process,
            // and start failures are ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = System.IO.Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = "/d /c ping -n 3 127.0.0.1 >nul & " + plan.HowLine,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch { }
    }

    /// <summary>
    /// Counts processes under both executable names, skipping this one; each Process handle is
    /// disposed even if reading its Id throws.
    /// </summary>
    private static int CountOtherDradeRaProcesses()
    {
        int me = Environment.ProcessId;
        int other = 0;
        foreach (string name in new[] { "dradera-app", "dradera" })
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(name))
            {
                try { if (p.Id != me) other++; }
                finally { p.Dispose(); }
            }
        return other;
    }

    /// <summary>
    /// Builds a manifest with zero size, runs the auto-download and install planning, and reports
    /// whether auto-download took the manifest, the banner text, and what closing would do.
    /// </summary>
    public string SelfTestAutoUpdate(string version, string sha, string url)
    {
        var m = new DradeRa.Core.Update.UpdateManifest { Version = version, Sha256 = sha, Url = url, SizeBytes = 0 };
        bool went = TryBeginAutoDownload(m);
        var plan = PlanPendingInstall();
        return "알아서받기=" + (went ? "예" : "아니오") + " · 띠=" + (UpdateBanner.Visibility == Visibility.Visible ? UpdateBanner.Text : "(안 보임)") + " · 닫으면=" + (plan.Go ? "설치 " + plan.HowLine : "안 함: " + plan.HowLine);
    }
    private readonly ObservableCollection<RecentRow> _recentRows = new();
    private readonly List<RecentRow> _recentAll = new();
    private readonly List<SuggestedAction> _allActions = new();
    private string _kindKey = "other";
    private string _archiveKindLabel = string.Empty;
    private string _archiveEncoding = string.Empty;
    /// <summary>
    /// Default tree width, replaced in the constructor by the clamped saved setting.
    /// </summary>
    private double _treePreferred = 220;
    /// <summary>
    /// Placeholder shown until StartCapsProbe writes the measured text.
    /// </summary>
    private string _capsText = "재는 중...";
    private FileKind _stageKind = FileKind.Other;
    private string _stageSummary = string.Empty;
    private string _pendingShrinkId = string.Empty;
    private string _lastEcho = string.Empty;
    private readonly HashSet<string> _splitMade = new(StringComparer.OrdinalIgnoreCase);
    private string _selfTestSavePath = string.Empty;
    private string _selfTestOpenPath = string.Empty;
    private string _selfTestFind = string.Empty;
    private string _selfTestReplace = string.Empty;
    private string _pendingMarkText = string.Empty;
    private string _pendingMarkPreset = string.Empty;
    private string _pendingPageSpec = string.Empty;
    private string _brokenArchive = string.Empty;
    private double _shotWidth = 1280;
    private double _shotHeight = 800;
    private string _ocrLang = string.Empty;
    private string _ocrOutPath = string.Empty;
    private string _comicTempToClean = string.Empty;

    public MainWindow()
    {
        // Must come first: every named element used below exists only after InitializeComponent.
        InitializeComponent();
        ThemeManager.Attach(this);
        _treePreferred = ClampTree(SettingsStore.Current.FolderTreeWidth);
        RestoreWindowPlace();
        TreeColumn.Width = new System.Windows.GridLength(_treePreferred);
        EntryList.ItemsSource = _rows;
        WatchStatusText();
        DragOver += OnDragOver;
        DragEnter += OnDragEnterVeil;
        DragLeave += OnDragLeaveVeil;
        Drop += OnDrop;
        PreviewKeyDown += OnKeyDown;
        SearchBox.TextChanged += OnSearchChanged;
        // A window resize refits both the list columns and the command bar; resizing just the list
        // refits only its columns.
        SizeChanged += (_, _) => { FitColumns(); FitCommandBar(); };
        EntryList.SizeChanged += (_, _) => FitColumns();
        EntryList.SelectionChanged += OnEntrySelected;
        WireBrowse();
        JobList.ItemsSource = _jobRows;
        RecentList.ItemsSource = _recentRows;
        ContentCard.SizeChanged += (_, _) => FitHome();
        StateChanged += (_, _) => ApplyWindowStateLook();
        ShowIdle();
        WarnIfElevated();
        StartCapsProbe();
        StartUpdateWatch();
        ShowHelpOnFirstRun();
    }

    /// <summary>
    /// Shows a banner when the process runs as Administrator; the identity is disposed, and any
    /// failure of the check is ignored.
    /// </summary>
    private void WarnIfElevated()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            if (principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
            {
                ElevatedBanner.Text = "관리자 권한으로 실행 중이라 탐색기에서 끌어다 놓기가 막힙니다 — 「파일 열기」 단추를 쓰세요";
                ElevatedBanner.Visibility = Visibility.Visible;
            }
        }
        catch { }
    }

    /// <summary>
    /// Gathers capabilities on the thread pool and assigns the text through the Dispatcher, so the
    /// field is only written on the UI thread. Skipped in quiet mode.
    /// </summary>
    private void StartCapsProbe()
    {
        if (IsQuiet()) return;
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            string text = GatherCaps(compact: true);
            Dispatcher.BeginInvoke(() => _capsText = text);
        });
    }

    /// <summary>
    /// Combines image worker probes, store packages, GPUs and cached ffmpeg capabilities into one
    /// text; any exception becomes a single failure line instead of propagating.
    /// </summary>
    private static string GatherCaps(bool compact)
    {
        try
        {
            var probes = DradeRa.Core.Media.MachineCaps.ReadImageProbes(DradeRa.Core.Workers.WorkerHost.ResolvePath(ImageWorkerFileName));
            var packages = DradeRa.Core.Media.MachineCaps.ReadStorePackages();
            var gpus = DradeRa.Core.Media.MachineCaps.ReadGpus();
            var ff = DradeRa.Core.Media.FfmpegCapsCache.GetOrMeasure();
            return DradeRa.Core.Media.CapsText.Render(probes, packages, gpus, ff, compact);
        }
        catch (Exception e) { return "못 쟀습니다 - " + Labels.ErrorLine(e); }
    }

    private void OnOpenFileClick(object sender, RoutedEventArgs e)
    {
        PickAndAccept("파일 고르기", "모든 파일|*.*");
    }

    /// <summary>
    /// Returns null in quiet mode or when the dialog is cancelled.
    /// </summary>
    private string? AskFolder(string title)
    {
        if (IsQuiet()) return null;
        var dialog = new OpenFolderDialog { Title = title, };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        if (IsQuiet()) return;
        var dialog = new OpenFolderDialog { Title = "폴더 고르기", };
        if (dialog.ShowDialog(this) != true)
            return;
        AcceptPaths(new[] { dialog.FolderName });
    }

    private void PickAndAccept(string title, string filter)
    {
        if (IsQuiet()) return;
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
            Multiselect = true,
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // Guards against an OK result that carries no file names before passing them on.
        if (dialog.FileNames.Length == 0)
            return;
        AcceptPaths(dialog.FileNames);
    }

    private void OnUpdateBannerClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        ShowUpdateWindow();
    }

    /// <summary>
    /// Without a manifest, only the update page is opened. Otherwise the dialog's outcome is
    /// handled in priority order: skip, then settings, then installer started.
    /// </summary>
    private void ShowUpdateWindow()
    {
        var m = _newManifest;
        if (m is null) { OpenUpdatePage(); return; }
        var dialog = new UpdateWindow(m) { Owner = this };
        dialog.ShowDialog();
        // Saves the skipped version so the notify gate can suppress it, and hides the banner; a
        // save failure is reported in the status bar.
        if (dialog.Skipped)
        {
            try
            {
                var st = DradeRa.Core.Config.SettingsStore.Load();
                st.SkipVersion = m.Version;
                DradeRa.Core.Config.SettingsStore.Save(st);
                UpdateBanner.Visibility = Visibility.Collapsed;
                StatusText.Text = "이 판(" + m.Version + ")은 다시 알리지 않겠습니다.";
            }
            catch (Exception e) { StatusText.Text = "설정을 담지 못했습니다: " + Labels.ErrorText(e.Message); }
            return;
        }
        if (dialog.WantsSettings)
        {
            OnSettingsClick(this, new RoutedEventArgs());
            return;
        }
        // Closes the window once the dialog reports the installer has started.
        if (dialog.InstallerStarted)
        {
            StatusText.Text = "설치를 시작했습니다. 럭스집을 닫습니다.";
            Close();
            return;
        }
    }

    private void OpenUpdatePage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UpdatePageUrl) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            StatusText.Text = "안내 페이지를 열지 못했습니다: " + Labels.ErrorText(e.Message);
        }
    }

    private string _newVersion = string.Empty;

    /// <summary>
    /// No watcher is started in self-test runs or when update checks are off; if settings cannot be
    /// loaded, checking goes ahead.
    /// </summary>
    private void StartUpdateWatch()
    {
        foreach (var a in Environment.GetCommandLineArgs())
            if (string.Equals(a, "--selftest", StringComparison.Ordinal)) return;
        try { if (!DradeRa.Core.Config.SettingsStore.Load().CheckUpdates) return; } catch { }
        // Falls back to "0.0.0" when the entry assembly or its version is unavailable.
        string now = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
        _updateWatch = new DradeRa.Ui.UpdateWatcher(
            async ct =>
            {
                using var svc = new DradeRa.Core.Update.UpdateService();
                var r = await svc.CheckAsync(now, ct).ConfigureAwait(false);
                // Written from the check callback, which continues off the UI thread after
                // ConfigureAwait(false); the found callback reads these fields back on the
                // Dispatcher.
                _newVersion = r.Manifest?.Version ?? string.Empty;
                _newManifest = r.Manifest;
                string skipped = string.Empty;
                try { skipped = DradeRa.Core.Config.SettingsStore.Load().SkipVersion; } catch { }
                // Notification depends on availability, the new version and the skipped version
                // read fresh from settings on each check.
                return DradeRa.Core.Update.UpdateGate.ShouldNotify(r.Available, _newVersion, skipped);
            },
            found =>
            {
                if (!found) return;
                Dispatcher.BeginInvoke(() =>
                {
                    UpdateBanner.Text = _newVersion.Length > 0 ? "새 판이 나왔습니다 (" + _newVersion + ")" : "새 판이 나왔습니다";
                    UpdateBanner.Visibility = Visibility.Visible;
                    // When auto-download takes the manifest, the update window is not shown.
                    if (_newManifest is not null && TryBeginAutoDownload(_newManifest)) return;
                    // The update window is shown at most once per run, however many later checks
                    // find an update.
                    if (!_updateShown) { _updateShown = true; ShowUpdateWindow(); }
                });
            },
            TimeSpan.FromSeconds(20), TimeSpan.FromHours(6));
        _updateWatch.Start();
    }

    private void ShowHelpOnFirstRun()
    {
        if (IsQuiet()) return;
        if (!HelpWindow.ShouldShow()) return;
        // Queued at Loaded priority so the help window opens only after the main window has
        // loaded.
        Dispatcher.BeginInvoke(OpenHelp, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The two callbacks keep the hover and pressed flags current, and each repaints the
        // maximize button.
        _caption = CaptionHooks.Attach(this, MaxButton,
            hover => { _maxHover = hover; PaintMaxButton(); },
            pressed => { _maxPressed = pressed; PaintMaxButton(); });
        ApplyWindowStateLook();
    }

    private void PaintMaxButton()
    {
        // Pressed wins over hover; with neither set, the background is cleared to transparent.
        string resource = _maxPressed ? "CaptionPressed" : _maxHover ? "CaptionHover" : string.Empty;
        if (resource.Length == 0) { MaxButton.Background = System.Windows.Media.Brushes.Transparent; return; }
        // A resource reference rather than a fixed brush, so the colour follows later theme
        // changes.
        MaxButton.SetResourceReference(Button.BackgroundProperty, resource);
    }

    private void ApplyWindowStateLook()
    {
        bool maximized = WindowState == WindowState.Maximized;
        WindowFrame.Margin = maximized ? CaptionHooks.MaximizedInset(this) : new Thickness(0);
        // A one-pixel frame border is drawn only when the window is not maximized and the build is
        // below 22000, the first Windows 11 build.
        WindowFrame.BorderThickness = !maximized && Environment.OSVersion.Version.Build < 22000 ? new Thickness(1) : new Thickness(0);
        MaxButton.Content = maximized ? "\uE923" : "\uE922";
        MaxButton.ToolTip = maximized ? "이전 크기로" : "최대화";
    }

    private void OnMinClick(object sender, RoutedEventArgs e) => System.Windows.SystemCommands.MinimizeWindow(this);

    private void OnMaxClick(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized) System.Windows.SystemCommands.RestoreWindow(this);
        else System.Windows.SystemCommands.MaximizeWindow(this);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => System.Windows.SystemCommands.CloseWindow(this);

    /// <summary>
    /// A null iconFor means no icon and a muted, normal-weight subtitle; a path gives its shell
    /// icon and a semibold subtitle in the Ink colour.
    /// </summary>
    private void SetOpenedTitle(string text, string? iconFor, bool isFolder)
    {
        TopSubtitle.Text = text;
        var icon = iconFor is null ? null : ShellIcons.For(iconFor, isFolder);
        TitleFileIcon.Source = icon;
        TitleFileIcon.Visibility = icon is null ? Visibility.Collapsed : Visibility.Visible;
        bool address = iconFor is not null;
        TopSubtitle.SetResourceReference(TextBlock.ForegroundProperty, address ? "Ink" : "InkMuted");
        TopSubtitle.FontWeight = address ? FontWeights.SemiBold : FontWeights.Normal;
    }
}
