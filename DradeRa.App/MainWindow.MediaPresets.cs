/*
 * Handles the media worker pane of the main window: job progress in the bar, title and taskbar,
 * the preset tree, the file list, and the saved encode settings menu. WireMedia runs once and
 * hooks every control. While it fills controls from the saved settings, the _mediaLoading and
 * _mediaStreamLoading flags keep those changes from being saved back. The preset tree is built
 * from names and kept in step with _mediaPresetShown, while _presetTreeLoading stops programmatic
 * selection from looping back. Per-setting choices are read from SettingsStore into the _pref*
 * fields, which ApplyMediaPrefs lays over a preset's EncodeProfile.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shell;

namespace DradeRa.App;

public partial class MainWindow
{
    /// <summary>
    /// Records a job fraction as a whole permille and updates the progress bar on the UI thread.
    /// For example, 0.4567 clamps and floors to 456, and 1.3 clamps to 1000. NaN is ignored, and a
    /// repeat of the last permille returns early, so a stream of small byte updates only posts to
    /// the dispatcher when the shown value changes.
    /// </summary>
    private void NoteJobFraction(double fraction)
    {
        if (double.IsNaN(fraction)) return;
        var permille = (int)Math.Floor(Math.Max(0, Math.Min(1, fraction)) * 1000);
        if (permille == _jobPermille) return;
        _jobPermille = permille;
        _jobByBytes = true;
        // This can be called off the UI thread, so control updates are queued; the queued work
        // does nothing if the job has ended by the time it runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_busy) return;
            // A permille of 0 gives no visible progress, so the bar switches to indeterminate and
            // the text gets no numbers.
            if (permille <= 0)
            {
                JobBar.IsIndeterminate = true;
                ShowJobProgress(_jobWhat, 0, 0);
                return;
            }
            JobBar.IsIndeterminate = false;
            JobBar.Maximum = 1000;
            JobBar.Value = permille;
            ShowJobProgress(_jobWhat, permille, 1000);
        });
    }

    /// <summary>
    /// Resets the progress state after a job. Setting _jobPermille to -1, a value no clamped
    /// permille can equal, makes the next job's first NoteJobFraction always pass the duplicate
    /// check, even at 0.
    /// </summary>
    private void ClearJobProgress()
    {
        if (_baseTitle.Length > 0) Title = _baseTitle;
        _jobPermille = -1;
        if (TaskbarItemInfo != null) TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
        // Asks Windows to flash the window only when the user is looking elsewhere and quiet mode
        // is off. Any failure in the interop call is swallowed, so a lost flash never breaks job
        // cleanup.
        if (!IsActive && !IsQuiet())
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // A zero handle means no native window exists yet, so there is nothing to flash.
                if (h != nint.Zero)
                {
                    var f = new FLASHWINFO
                    {
                        cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
                        hwnd = h,
                        dwFlags = 14,
                        uCount = 3,
                        dwTimeout = 0,
                    };
                    _ = FlashWindowEx(ref f);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a one-line snapshot of the progress flags, the current title and the taskbar progress
    /// state for self-tests. It reports "None" when no TaskbarItemInfo is attached.
    /// </summary>
    internal string SelfTestJobTitle()
    {
        var b = TaskbarItemInfo == null ? "None" : TaskbarItemInfo.ProgressState.ToString();
        return $"도는중={_jobTitleSeen} · 막대={_jobBarSeen} · 바이트눈금={(_jobByBytes ? "예" : "아니오")} · 지금={Title} · 지금막대={b}";
    }

    /// <summary>미디어 작업자 창이 펼쳐졌는가.</summary>
    private bool IsMediaView => _currentArchive.Length == 0 &&
                                (_stageKind == DradeRa.Ui.FileKind.VideoMedia || _stageKind == DradeRa.Ui.FileKind.AudioMedia);

    /// <summary>모드는 첫 펼침 때만 읽는다.</summary>
    private void EnsureMediaModeLoaded()
    {
        // The flag is set before parsing, so a failed read falls back to Same once and is not
        // retried on every later opening.
        if (_mediaModeLoaded) return;
        _mediaModeLoaded = true;
        try { _mediaMode = DradeRa.Ui.MediaModes.Parse(DradeRa.Core.Config.SettingsStore.Load().MediaMode); }
        catch { _mediaMode = DradeRa.Ui.MediaWorkMode.Same; }
    }

    private void WireMedia()
    {
        // Handlers must be attached only once, or each click would run its action several times.
        if (_mediaWired) return;
        _mediaWired = true;
        ModeSameRadio.Checked += (_, _) => { OnMediaModePicked(DradeRa.Ui.MediaWorkMode.Same); };
        ModePerFileRadio.Checked += (_, _) => { OnMediaModePicked(DradeRa.Ui.MediaWorkMode.PerFile); };
        ModeJoinRadio.Checked += (_, _) => { OnMediaModePicked(DradeRa.Ui.MediaWorkMode.Join); };
        MediaPresetBox.SelectionChanged += OnMediaPresetPicked;
        MediaDetailButton.Click += (_, _) => { OpenMediaDetail(); };
        MediaRemoveButton.Click += (_, _) => { RemoveSelectedMedia(); };
        MediaClearButton.Click += (_, _) => { ClearMediaList(); };
        MediaItemButton.Click += (_, _) => { OpenMediaItemMenu(); };
        MediaAddButton.Click += (_, _) => { AddMediaFiles(); };
        MediaPrefButton.Click += (_, _) => { OpenMediaPrefMenu(); };
        MediaPresetTree.SelectedItemChanged += (_, _) => { OnPresetTreePicked(); };
        LoadMediaPrefs();
        MediaOwnClearButton.Click += (_, _) => { ClearOwnMediaSettings(); };
        // The saved output folder is restored only if it still exists on disk. The next-to-source
        // choice is restored only together with that folder.
        try
        {
            var s = DradeRa.Core.Config.SettingsStore.Load();
            _mediaLoading = true;
            if (!string.IsNullOrWhiteSpace(s.MediaOutFolder) && System.IO.Directory.Exists(s.MediaOutFolder))
            {
                MediaOutFolderBox.Text = s.MediaOutFolder;
                MediaNextToSourceBox.IsChecked = s.MediaNextToSource;
            }
        }
        catch { }
        finally { _mediaLoading = false; }
        // These handlers are attached after the restore above, so setting IsChecked during loading
        // does not write the same value back to settings.
        MediaNextToSourceBox.Checked += (_, _) => { SaveMediaFolderChoice(); };
        MediaNextToSourceBox.Unchecked += (_, _) => { SaveMediaFolderChoice(); };
        MediaNextToSourceBox.Checked += (_, _) => { RefreshMediaFolderRow(); };
        MediaNextToSourceBox.Unchecked += (_, _) => { RefreshMediaFolderRow(); };
        MediaPickFolderButton.Click += (_, _) => { PickMediaFolder(); };
        MediaOpenFolderButton.Click += (_, _) => { OpenMediaFolder(); };
        MediaJoinPickButton.Click += (_, _) => { PickJoinName(); };
        MediaTrialButton.Click += async (_, _) => { await RunMediaTrialAsync(); };
        MediaStartButton.Click += async (_, _) => { await StartMediaAsync(); };
        // 끝난 뒤 — 저장된 값을 고르게, 고르는 즉시 저장
        var afters = new List<SettingPick<DradeRa.Core.Media.Encode.AfterDoneKind>>();
        // Distinct drops enum values that share a number, so aliased members give only one row.
        foreach (DradeRa.Core.Media.Encode.AfterDoneKind k in Enum.GetValues<DradeRa.Core.Media.Encode.AfterDoneKind>().Distinct())
            afters.Add(new SettingPick<DradeRa.Core.Media.Encode.AfterDoneKind>(k, DradeRa.Core.Media.Encode.AfterDonePlan.Label(k)));
        MediaAfterBox.ItemsSource = afters;
        var savedAfter = DradeRa.Core.Media.Encode.AfterDoneKind.KeepOpen;
        // If the setting cannot be read or parsed, the box falls back to KeepOpen.
        try { savedAfter = MediaAfterDone.KindFrom(DradeRa.Core.Config.SettingsStore.Load().MediaAfterDone); } catch { }
        _mediaStreamLoading = true;          // 칸을 채우는 동안은 저장하지 않는다
        try { MediaAfterBox.SelectedItem = afters.Find(x => x.Value == savedAfter); }
        finally { _mediaStreamLoading = false; }
        // Saves only a real user pick. The load flag and the late subscription both keep the
        // initial selection from being saved.
        MediaAfterBox.SelectionChanged += (_, _) =>
        {
            if (_mediaStreamLoading || MediaAfterBox.SelectedItem is not SettingPick<DradeRa.Core.Media.Encode.AfterDoneKind> a) return;
            SaveMediaAfter(a.Value);
        };
        MediaStreamBox.SelectionChanged += (_, _) =>
        {
            if (_mediaStreamLoading || MediaStreamBox.SelectedItem is not SettingPick<int> p) return;   // 칸을 채우는 동안·고른 것 없음
            // The picked value is decoded three ways: the StreamAll value means all tracks, 0
            // means the video stream, and any other number is taken as an audio stream with that
            // value as its index. The stage is then redrawn for the file shown.
            _mediaStreamChoice = p.Value == StreamAll
                ? ((DradeRa.Core.Media.Encode.VideoStreamKind, int))(DradeRa.Core.Media.Encode.VideoStreamKind.AllTracks, 0)
                : p.Value == 0
                    ? ((DradeRa.Core.Media.Encode.VideoStreamKind, int))(DradeRa.Core.Media.Encode.VideoStreamKind.Video, 0)
                    : ((DradeRa.Core.Media.Encode.VideoStreamKind, int))(DradeRa.Core.Media.Encode.VideoStreamKind.Audio, p.Value);
            FillMediaStage(_mediaShownPath);
        };
    }

    /// <summary>
    /// Sorts a preset's display name into a tree group, checking the rules in order so the first
    /// match wins. A "★ " prefix is checked first, so a user preset named after a web target still
    /// lands in the user group. Names that match no rule go to the last group.
    /// </summary>
    private static string PresetGroup(string shown)
    {
        if (shown.StartsWith("★ ", StringComparison.Ordinal)) return "내 프리셋";
        if (shown.Contains("유튜브") || shown.Contains("메신저") || shown.Contains("웹에")) return "올리고 보낼 것";
        if (shown.Contains("폰") || shown.Contains("TV") || shown.Contains("옛 기기")) return "기기에서 볼 것";
        if (shown.Contains("오래 둘") || shown.Contains("무손실")) return "보관할 것";
        if (shown.Contains("스트림 복사") || shown.Contains("오디오만")) return "그대로 옮기기 · 오디오";
        return "그 밖";
    }

    /// <summary>
    /// Rebuilds the tree with one header per group in PresetGroupOrder, skipping empty groups. A
    /// name whose group is not listed in PresetGroupOrder gets no row. Headers carry a null Tag and
    /// cannot take focus, which lets OnPresetTreePicked tell them apart from preset rows.
    /// </summary>
    private void BuildPresetTree(IReadOnlyList<string> names)
    {
        _presetTreeLoading = true;
        try
        {
            MediaPresetTree.Items.Clear();
            foreach (var group in PresetGroupOrder)
            {
                var members = new List<string>(System.Linq.Enumerable.Where(names, n => PresetGroup(n) == group));
                if (members.Count == 0) continue;
                var head = new TreeViewItem
                {
                    Header = new TextBlock { Text = group, FontSize = 12 },
                    Tag = null,
                    IsExpanded = true,
                    Focusable = false,
                };
                head.SetResourceReference(Control.ForegroundProperty, "InkSub");
                TightenTreeRow(head, 24);
                foreach (var n in members)
                {
                    var item = new TreeViewItem
                    {
                        Header = new TextBlock { Text = n, TextTrimming = TextTrimming.CharacterEllipsis },
                        Tag = n,
                    };
                    item.SetResourceReference(Control.ForegroundProperty, "Ink");
                    TightenTreeRow(item, 25);
                    // A tooltip is added only when the preset is known and has a non-blank
                    // purpose.
                    if (_mediaPresets.TryGetValue(n, out var pp) && !string.IsNullOrWhiteSpace(pp.Purpose))
                        item.ToolTip = new TextBlock { Text = pp.Purpose, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
                    head.Items.Add(item);
                }
                MediaPresetTree.Items.Add(head);
            }
        }
        finally { _presetTreeLoading = false; }
    }

    /// <summary>가지 줄의 최소 높이를 정한다.</summary>
    private static void TightenTreeRow(TreeViewItem item, double minHeight) =>
        item.MinHeight = minHeight;

    /// <summary>
    /// Shows the current preset name and selects its row by ordinal Tag match, clearing every other
    /// row. The loading flag stops these IsSelected changes from being treated as user picks.
    /// </summary>
    private void SyncPresetTree()
    {
        MediaPresetNow.Text = _mediaPresetShown.Length > 0 ? _mediaPresetShown : "(프리셋 없음)";
        MediaPresetNow.ToolTip = MediaPresetNow.Text;
        _presetTreeLoading = true;
        try
        {
            foreach (var head in MediaPresetTree.Items)
                if (head is TreeViewItem h)
                    foreach (var item in h.Items)
                        if (item is TreeViewItem t) t.IsSelected = string.Equals(t.Tag as string, _mediaPresetShown, StringComparison.Ordinal);
        }
        finally { _presetTreeLoading = false; }
    }

    /// <summary>
    /// Forwards a user pick in the tree to MediaPresetBox, so that box's selection handler stays
    /// the single place where a preset is applied. Header rows, programmatic changes, loading, and
    /// re-picking the preset already shown are all ignored.
    /// </summary>
    private void OnPresetTreePicked()
    {
        if (_presetTreeLoading || _mediaLoading) return;
        if (MediaPresetTree.SelectedItem is not TreeViewItem item || item.Tag is not string name) return;
        if (string.Equals(name, _mediaPresetShown, StringComparison.Ordinal)) return;
        MediaPresetBox.SelectedItem = name;
        StatusText.Text = "프리셋: " + name;
    }

    /// <summary>작업자 창의 단축 — F6 설정 펴기·F7 거르기 펴기·F8 심화 펴기, Insert 파일 더하기, Delete 고른 파일 빼기.</summary>
    private bool MediaKey(Key key, bool typing)
    {
        // Returning false when the pane is hidden or a text field has focus lets the caller handle
        // the key in its usual way.
        if (!IsMediaView || typing) return false;
        switch (key)
        {
            case Key.F6: OpenMediaDetail(); return true;              // 설정
            case Key.F7: OpenMediaDetail("filter"); return true;      // 거르기
            case Key.F8: OpenMediaDetail("args"); return true;        // 심화(ffmpeg 옵션)
            case Key.Insert: AddMediaFiles(); return true;            // 파일 더하기
            case Key.Delete: RemoveSelectedMedia(); return true;      // 고른 파일 하나만
            default: return false;
        }
    }

    /// <summary>
    /// Opens a multi-select file picker filtered to common video and audio extensions and passes
    /// the chosen paths to AddMediaPaths. Nothing happens while a job runs or in quiet mode.
    /// </summary>
    private void AddMediaFiles()
    {
        // 도는 동안엔 목록을 바꾸지 않는다
        if (_busy) { StatusText.Text = "도는 동안에는 더할 수 없습니다"; return; }
        if (IsQuiet()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "영상·오디오 파일 추가",
            Multiselect = true,
            Filter = "영상·오디오|*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.ts;*.m2ts;*.mts;*.webm;*.flv;*.mpg;*.mpeg;*.m4v;*.3gp;*.vob;*.mp3;*.m4a;*.aac;*.flac;*.wav;*.ogg;*.opus;*.wma|모든 파일|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;
        AddMediaPaths(dlg.FileNames);
    }

    /// <summary>이미 든 파일은 다시 들이지 않는다.</summary>
    internal void AddMediaPaths(IEnumerable<string> more)
    {
        // Merges paths into the current list, ignoring case when checking for duplicates. Because
        // the list grows as it goes, duplicates within the new batch are dropped as well. For
        // example, adding "A.mp4" and "a.MP4" to an empty list keeps only the first.
        var all = new List<string>(CurrentMediaFiles());
        var before = all.Count;
        foreach (var p in more)
            if (!all.Exists(a => string.Equals(a, p, StringComparison.OrdinalIgnoreCase))) all.Add(p);
        // If nothing new was added, the list is left alone and only the status text changes.
        if (all.Count == before) { StatusText.Text = "이미 목록에 있는 파일입니다"; return; }  // 더해서 달라진 줄이 없다
        AcceptPaths(all);
    }

    /// <summary>목록을 비운다 — 파일은 그대로 둔다.</summary>
    private void ClearMediaList()
    {
        if (_busy) { StatusText.Text = "도는 동안에는 비울 수 없습니다"; return; }
        // Only the pending list and the view are reset; files on disk are never touched.
        _pendingSources.Clear();
        ShowIdle();
        StatusText.Text = "목록을 비웠습니다 (파일은 그대로입니다)";
    }

    /// <summary>미디어 칸이 보이면 종류 칸의 높이를 창 높이에 맞춰 줄이고, 아니면 되돌린다.</summary>
    private void FitMediaStage()
    {
        // While the media stage is hidden or not yet wired, the cap on the kind stage is removed,
        // and it is only written back if one was set.
        if (!_mediaWired || MediaStage.Visibility != Visibility.Visible)
        {
            if (!double.IsPositiveInfinity(KindStage.MaxHeight))
                KindStage.MaxHeight = double.PositiveInfinity;
            return;
        }
        // Before layout, ActualHeight is 0, so the stored shot height stands in. The cap is the
        // height minus 345 with a floor of 170, so 700 gives 355 and 400 gives 170. Changes under
        // half a unit are skipped to avoid layout churn.
        var h = ActualHeight > 0 ? ActualHeight : _shotHeight;
        var cap = Math.Max(170, h - 345);
        if (Math.Abs(KindStage.MaxHeight - cap) > 0.5) KindStage.MaxHeight = cap;
    }
    /// <summary>
    /// The item menu is built fresh on each opening and shown above its button.
    /// </summary>
    private void OpenMediaItemMenu()
    {
        var m = BuildMediaContextMenu();
        FillMediaContextMenu(m);
        m.PlacementTarget = MediaItemButton;
        m.Placement = PlacementMode.Top;
        m.IsOpen = true;
    }

    // ── 설정: 인코딩 때 설정만 — 프리셋은 건드리지 않는다 ──

    /// <summary>저장된 설정에서 미디어 설정 값만 읽는다.</summary>
    private void LoadMediaPrefs()
    {
        // A missing setting becomes an empty string, which every consumer reads as "follow the
        // preset". A failed load keeps the previous values.
        try
        {
            var s = DradeRa.Core.Config.SettingsStore.Load();
            _prefPriority = s.MediaPriority ?? string.Empty;
            _prefExisting = s.MediaExisting ?? string.Empty;
            _prefDecoder = s.MediaDecoder ?? string.Empty;
            _prefThreads = s.MediaThreads ?? string.Empty;
        }
        catch { }
    }

    /// <summary>고른 한 칸을 저장하고 다시 읽는다.</summary>
    private void SaveMediaPref(Action<DradeRa.Core.Config.AppSettings> change)
    {
        // Loads, changes and saves the settings file in one pass, swallowing errors. It then
        // reloads the fields from disk, so the fields match whatever was actually saved, and
        // refreshes the stage so the change shows at once.
        try
        {
            var s = DradeRa.Core.Config.SettingsStore.Load();
            change(s);
            DradeRa.Core.Config.SettingsStore.Save(s);
        }
        catch { }
        LoadMediaPrefs();
        if (_mediaShownPath.Length > 0) FillMediaStage(_mediaShownPath);
    }

    /// <summary>저장된 설정을 프리셋 위에 얹는다.</summary>
    private void ApplyMediaPrefs(DradeRa.Core.Media.Encode.EncodeProfile p)
    {
        // Each override applies only when set and parseable; otherwise the preset's own value
        // stays. Choosing Software also turns off hardware decoding. The thread count must be a
        // non-negative integer in invariant culture, so "8" sets 8, while "-1" or "x" leaves the
        // preset alone.
        if (_prefPriority.Length > 0 && Enum.TryParse<DradeRa.Core.Media.Encode.PriorityKind>(_prefPriority, out var pr)) p.Priority = pr;
        if (_prefExisting.Length > 0 && Enum.TryParse<DradeRa.Core.Media.Encode.ExistingFileKind>(_prefExisting, out var ex)) p.ExistingFile = ex;
        if (_prefDecoder == "Auto") p.Decoders.Default = DradeRa.Core.Media.Encode.DecoderKind.Auto;
        else if (_prefDecoder == "Software") { p.Decoders.Default = DradeRa.Core.Media.Encode.DecoderKind.Software; p.HardwareDecode = false; }
        if (_prefThreads.Length > 0 && int.TryParse(_prefThreads, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var th) && th >= 0) p.Threads = th;
    }

    /// <summary>
    /// Adds a submenu whose header names the current choice, with one checkable item per choice.
    /// When no choice matches now, Array.Find returns a default tuple whose Label is null, so the
    /// header falls back to the first choice's label. The choices array must therefore not be
    /// empty.
    /// </summary>
    private static void AddPrefGroup(ContextMenu menu, string title, string now, (string Value, string Label)[] choices, Action<string> pick)
    {
        var nowLabel = Array.Find(choices, c => c.Value == now).Label ?? choices[0].Label;
        var g = new MenuItem { Header = title + " — " + nowLabel };
        foreach (var (value, label) in choices)
        {
            // The value is copied into its own variable so each click handler keeps the value of
            // its own row.
            var v = value;
            var mi = new MenuItem { Header = label, IsCheckable = true, IsChecked = value == now };
            mi.Click += (_, _) => pick(v);
            g.Items.Add(mi);
        }
        menu.Items.Add(g);
    }

    private ContextMenu BuildMediaPrefMenu()
    {
        DradeRa.Core.Config.AppSettings s;
        // If settings cannot be loaded, the menu opens with default settings instead of failing.
        try { s = DradeRa.Core.Config.SettingsStore.Load(); } catch { s = new DradeRa.Core.Config.AppSettings(); }
        var menu = new ContextMenu();

        AddPrefGroup(menu, "프로세스 우선순위", s.MediaPriority ?? string.Empty,
            new[] { ("", "프리셋대로"), ("Normal", "보통"), ("BelowNormal", "낮게 (다른 일을 하면서)"), ("Idle", "가장 낮게") },
            v => SaveMediaPref(x => x.MediaPriority = v));
        AddPrefGroup(menu, "같은 이름 파일", s.MediaExisting ?? string.Empty,
            new[] { ("", "프리셋대로"), ("Number", "번호 붙이기"), ("Overwrite", "덮어쓰기"), ("Skip", "건너뛰기") },
            v => SaveMediaPref(x => x.MediaExisting = v));
        var afters = new List<(string Value, string Label)>();
        foreach (DradeRa.Core.Media.Encode.AfterDoneKind k in Enum.GetValues<DradeRa.Core.Media.Encode.AfterDoneKind>().Distinct())
            afters.Add((k.ToString(), DradeRa.Core.Media.Encode.AfterDonePlan.Label(k)));
        // After-done and keep-awake rows come from the enums, and their current value is the
        // parsed kind's name, matching the values the rows store. An after-done pick also updates
        // the pane's box and status text.
        AddPrefGroup(menu, "인코딩 완료 후", MediaAfterDone.KindFrom(s.MediaAfterDone).ToString(), afters.ToArray(),
            v => { if (Enum.TryParse<DradeRa.Core.Media.Encode.AfterDoneKind>(v, out var k)) { SaveMediaAfter(k); ShowMediaAfter(k); StatusText.Text = "인코딩 완료 후: " + DradeRa.Core.Media.Encode.AfterDonePlan.Label(k); } });
        var awakes = new List<(string Value, string Label)>();
        foreach (DradeRa.Core.Media.Encode.KeepAwakeKind k in Enum.GetValues<DradeRa.Core.Media.Encode.KeepAwakeKind>().Distinct())
            awakes.Add((k.ToString(), DradeRa.Core.Media.Encode.AfterDonePlan.Label(k)));
        AddPrefGroup(menu, "화면 및 절전", MediaAfterDone.AwakeFrom(s.MediaKeepAwake).ToString(), awakes.ToArray(),
            v => SaveMediaPref(x => x.MediaKeepAwake = v));
        AddPrefGroup(menu, "디코더 설정", s.MediaDecoder ?? string.Empty,
            new[] { ("", "프리셋대로"), ("Software", "CPU 로 풀기"), ("Auto", "그래픽카드 (알아서)") },
            v => SaveMediaPref(x => x.MediaDecoder = v));
        AddPrefGroup(menu, "멀티 스레드", s.MediaThreads ?? string.Empty,
            new[] { ("", "프리셋대로"), ("0", "알아서"), ("1", "1"), ("2", "2"), ("4", "4"), ("8", "8"), ("16", "16") },
            v => SaveMediaPref(x => x.MediaThreads = v));

        // 끝줄 — 설정 창 열기
        menu.Items.Add(new Separator());
        // The last row opens the full settings dialog through the same handler as its own button.
        var more = new MenuItem { Header = "설정 창 열기 (ffmpeg 자리 · 화면 모양 · 알림 소리)…" };
        more.Click += (_, _) => OnSettingsClick(this, new RoutedEventArgs());
        menu.Items.Add(more);
        return menu;
    }

    private void OpenMediaPrefMenu()
    {
        var m = BuildMediaPrefMenu();
        m.PlacementTarget = MediaPrefButton;
        m.Placement = PlacementMode.Top;
        m.IsOpen = true;
    }

    /// <summary>줄의 길이 글 — 분석 전엔 "…", 길이를 모르면 "-".</summary>
    private string MediaDurationText(string path)
    {
        // A path with no facts yet, or null facts, shows "…" meaning not yet analysed. A duration
        // that formats to an empty string shows "-".
        if (!_mediaFacts.TryGetValue(path, out var f) || f == null) return "…";
        var d = DradeRa.Core.Media.Encode.MediaPreview.Duration(f.DurationSeconds);
        return d.Length > 0 ? d : "-";
    }
}
