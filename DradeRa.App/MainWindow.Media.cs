using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DradeRa.Core.Config;
using DradeRa.Core.Media;
using DradeRa.Core.Media.Encode;
using DradeRa.Core.Ops;
using DradeRa.Ui;

namespace DradeRa.App;

// 영상·오디오 작업 칸 — 목록의 파일, 고른 프리셋, 방식(모두 같게 · 파일마다 · 하나로 잇기), 낼 곳을 모아
// 일감 줄에서 ffmpeg(EncodeRunner · ConcatRunner)를 돌리고, 끝나면 「끝난 뒤」 할 일을 한다.
public partial class MainWindow : Window
{
    /// <summary>진행 글을 고쳐 쓰는 가장 짧은 사이(ms) — ffmpeg 는 1초에도 여러 번 진행 줄을 낸다.</summary>
    private const int MediaTickMs = 500;

    /// <summary>마지막으로 진행 글을 쓴 때(Environment.TickCount64) — 일꾼 가닥과 함께 쓴다.</summary>
    private long _mediaTickAt;

    /// <summary>길이를 재는 중인 파일 — 같은 파일을 두 번 재지 않는다.</summary>
    private readonly HashSet<string> _mediaProbing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>뒤에서 길이를 재는 일 — 다 재어 적으면 끝난다. 시작 단추가 이것을 기다린 뒤 모르는 것만 잰다.</summary>
    private Task _mediaProbeTask = Task.CompletedTask;

    /// <summary>영상 갈래 칸을 채운 파일과 갈래 수 — 같으면 칸을 다시 갈지 않는다.</summary>
    private string _mediaStreamListFor = string.Empty;

    /// <summary>합칠 파일 이름 칸에 마지막으로 채워 준 이름 — 손으로 고친 이름은 건드리지 않는다.</summary>
    private string _mediaJoinDefault = string.Empty;

    /// <summary>줄이 아직 일감의 말을 달지 않았을 때의 글 — 방식이 바뀌면 새 방식의 글로 바꾼다.</summary>
    private static readonly string[] MediaIdleStates = { "-", "대기", "공통 설정", "따로 설정" };

    /// <summary>놓인 영상·오디오로 작업 칸을 편다. 줄마다 원본을 잇고, 프리셋 목록을 채우고, 길이를 잰다.</summary>
    private void ShowMediaWorkspace(List<string> files)
    {
        WireMedia();
        EnsureMediaModeLoaded();
        FfmpegFound found = FfmpegLocator.Find();
        _mediaFfmpeg = found.Ok ? found.Path : string.Empty;

        _mediaLoading = true;
        try
        {
            (_mediaMode == MediaWorkMode.PerFile ? ModePerFileRadio : _mediaMode == MediaWorkMode.Join ? ModeJoinRadio : ModeSameRadio).IsChecked = true;
            FillMediaPresets();
        }
        finally { _mediaLoading = false; }
        SyncPresetTree();

        MediaModeStrip.Visibility = Visibility.Visible;
        MediaSidePanel.Visibility = Visibility.Visible;
        StageImage.Visibility = Visibility.Collapsed;
        StageTextScroll.Visibility = Visibility.Collapsed;
        MediaStage.Visibility = Visibility.Visible;
        KindStage.Visibility = Visibility.Visible;
        _stageSummary = (_stageKind == FileKind.Video ? "영상 " : "오디오 ") + files.Count.ToString(CultureInfo.InvariantCulture) + "개";
        StageNote.Text = _stageSummary + " — " + MediaModes.Hint(_mediaMode);

        _mediaRowPath.Clear();
        for (int i = 0; i < _rows.Count && i < files.Count; i++) _mediaRowPath[_rows[i]] = files[i];
        if (!found.Ok) StatusText.Text = FirstLine(found.Guide);
        RefreshMediaRows();
        RefreshMediaStage();
        ProbeMediaFacts(files);
        FitColumns();
    }

    /// <summary>작업 칸을 접는다 — 줄과 원본의 짝, 파일마다의 설정을 버리고 칸 이름을 되돌린다.</summary>
    private void HideMediaWorkspace()
    {
        MediaStage.Visibility = Visibility.Collapsed;
        MediaModeStrip.Visibility = Visibility.Collapsed;
        MediaSidePanel.Visibility = Visibility.Collapsed;
        _mediaRowPath.Clear();
        _perFileProfiles.Clear();
        _mediaShownPath = string.Empty;
        ColWhere.Header = "위치";
        ColPacked.Header = "압축 크기";
    }

    /// <summary>프리셋 목록(기본 + 내 프리셋)을 다시 읽어 칸과 나무에 채운다. 고른 프리셋은 이어 간다.</summary>
    private void FillMediaPresets()
    {
        var names = new List<string>();
        _mediaPresets.Clear();
        foreach (string name in EncodePresets.AllNamesWithUser())
        {
            EncodeProfile? preset = EncodePresets.ByName(name);
            if (preset is null || _mediaPresets.ContainsKey(name)) continue;
            _mediaPresets[name] = preset;
            names.Add(name);
        }
        if (names.Count == 0) return;
        if (!_mediaPresets.ContainsKey(_mediaPresetShown))
        {
            _mediaPresetShown = names[0];
            _mediaProfile = _mediaPresets[names[0]].Clone();
        }
        bool wasLoading = _mediaLoading;
        _mediaLoading = true;
        try
        {
            MediaPresetBox.ItemsSource = names;
            MediaPresetBox.SelectedItem = _mediaPresetShown;
        }
        finally { _mediaLoading = wasLoading; }
        BuildPresetTree(names);
    }

    /// <summary>길이를 모르는 파일을 ffmpeg 로 잰다(일꾼 가닥). 잰 대로 줄과 칸을 고쳐 쓴다.</summary>
    private void ProbeMediaFacts(IReadOnlyList<string> files)
    {
        var todo = new List<string>();
        foreach (string f in files)
            if (!_mediaFacts.ContainsKey(f) && _mediaProbing.Add(f)) todo.Add(f);
        if (todo.Count == 0) return;
        _mediaProbeTask = Task.WhenAll(_mediaProbeTask, ProbeMediaFactsAsync(todo, _mediaFfmpeg));
    }

    /// <summary>한 파일씩 일꾼 가닥에서 재고, 잰 값은 창 가닥에서 적는다 — 마지막 값을 적고 나서 끝난다.</summary>
    private async Task ProbeMediaFactsAsync(List<string> todo, string ffmpeg)
    {
        foreach (string f in todo)
        {
            ConcatFacts facts = await Task.Run(() => ffmpeg.Length > 0 ? ConcatProbeRunner.Probe(ffmpeg, f, 20) : new ConcatFacts());
            _mediaProbing.Remove(f);
            _mediaFacts[f] = facts;
            RefreshMediaRows();
            if (string.Equals(f, _mediaShownPath, StringComparison.OrdinalIgnoreCase)) FillMediaStage(f);
        }
    }

    /// <summary>줄의 두 칸을 방식에 맞게 쓴다 — 길이(잇기면 차례도)와, 일감 전에는 대기·설정, 돈 뒤에는 그 결과.</summary>
    private void RefreshMediaRows()
    {
        bool join = _mediaMode == MediaWorkMode.Join;
        bool perFile = _mediaMode == MediaWorkMode.PerFile;
        ColWhere.Header = join ? "차례 · 길이" : "길이";
        ColPacked.Header = perFile ? "설정" : "상태";
        int order = 0;
        foreach (EntryRow row in _rows)
        {
            if (!_mediaRowPath.TryGetValue(row, out string? path)) continue;
            order++;
            string length = MediaDurationText(path);
            row.Location = join ? order.ToString(CultureInfo.InvariantCulture) + ". " + length : length;
            if (Array.IndexOf(MediaIdleStates, row.PackedText) >= 0)
                row.PackedText = perFile ? (_perFileProfiles.ContainsKey(path) ? "따로 설정" : "공통 설정") : "대기";
        }
    }

    /// <summary>고른 줄(없으면 첫 줄)로 칸을 다시 채우고, 방식에 맞게 낼 곳 줄 · 시작 단추를 바꾼다.</summary>
    private void RefreshMediaStage()
    {
        if (MediaStage.Visibility != Visibility.Visible) return;
        var files = CurrentMediaFiles();
        var picked = SelectedMediaFiles();
        bool join = _mediaMode == MediaWorkMode.Join;
        MediaJoinRow.Visibility = join ? Visibility.Visible : Visibility.Collapsed;
        MediaFolderRow.Visibility = join ? Visibility.Collapsed : Visibility.Visible;
        MediaOutFolderBox.IsEnabled = MediaNextToSourceBox.IsChecked != true;
        MediaStartButton.Content = MediaModes.StartLabel(_mediaMode, files.Count);
        MediaStartButton.IsEnabled = files.Count > (join ? 1 : 0);
        MediaDetailButton.Content = MediaModes.DetailLabel(_mediaMode);
        MediaModeHint.Text = MediaModes.Hint(_mediaMode);
        MediaOwnClearButton.Visibility = _mediaMode == MediaWorkMode.PerFile && picked.Exists(_perFileProfiles.ContainsKey)
            ? Visibility.Visible : Visibility.Collapsed;
        if (join)
        {
            string name = (MediaJoinNameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0 || string.Equals(name, _mediaJoinDefault, StringComparison.OrdinalIgnoreCase))
            {
                _mediaJoinDefault = DefaultJoinName(files);
                MediaJoinNameBox.Text = _mediaJoinDefault;
            }
        }
        FillMediaStage(picked.Count > 0 ? picked[0] : files.Count > 0 ? files[0] : string.Empty);
    }

    /// <summary>낼 곳 줄이 바뀌면 — 칸의 글과 결과 이름을 새로 쓴다.</summary>
    private void RefreshMediaFolderRow()
    {
        MediaOutFolderBox.IsEnabled = MediaNextToSourceBox.IsChecked != true;
        MediaOutFolderBox.ToolTip = MediaNextToSourceBox.IsChecked == true ? "원본 옆에 저장합니다" : MediaOutFolderBox.Text;
        if (_mediaShownPath.Length > 0) FillMediaStage(_mediaShownPath);
    }

    /// <summary>한 파일의 칸 — 원본의 사실, 낼 파일 이름, 쓸 설정의 요약, 영상 갈래가 여럿이면 고를 칸.</summary>
    private void FillMediaStage(string path)
    {
        _mediaShownPath = path;
        if (path.Length == 0)
        {
            MediaInText.Text = "목록에 영상이나 오디오가 없습니다";
            MediaOutText.Text = string.Empty;
            MediaSummary.Text = string.Empty;
            MediaStreamRow.Visibility = Visibility.Collapsed;
            return;
        }
        _mediaFacts.TryGetValue(path, out ConcatFacts? facts);
        var seen = new List<string> { Path.GetFileName(path), MediaDurationText(path) };
        if (facts is not null)
        {
            if (facts.Width > 0) seen.Add(facts.Width.ToString(CultureInfo.InvariantCulture) + "×" + facts.Height.ToString(CultureInfo.InvariantCulture));
            if (facts.VideoCodec.Length > 0) seen.Add("영상 " + facts.VideoCodec + (facts.Fps > 0 ? " " + facts.Fps.ToString("0.##", CultureInfo.InvariantCulture) + "fps" : string.Empty));
            if (facts.AudioCodec.Length > 0) seen.Add("오디오 " + facts.AudioCodec);
        }
        MediaInText.Text = "원본: " + string.Join(" · ", seen);

        EncodeProfile profile = MediaProfileFor(path);
        if (_mediaMode == MediaWorkMode.Join)
        {
            string target = (MediaJoinNameBox.Text ?? string.Empty).Trim();
            MediaOutText.Text = "결과: " + (target.Length > 0 ? Path.GetFileName(target) : "(이름을 정해 주세요)")
                + " — 목록 " + CurrentMediaFiles().Count.ToString(CultureInfo.InvariantCulture) + "개를 차례대로 잇습니다";
        }
        else
        {
            string? output = OutputNaming.Build(profile, path, MediaOutFolder(), DateTime.Now, File.Exists);
            MediaOutText.Text = output is null
                ? "결과: 건너뜀 — 같은 이름의 파일이 이미 있습니다"
                : "결과: " + Path.GetFileName(output) + " → " + (Path.GetDirectoryName(output) ?? string.Empty);
        }
        bool own = _mediaMode == MediaWorkMode.PerFile && _perFileProfiles.ContainsKey(path);
        MediaSummary.Text = (own ? "따로 설정 · " : "「" + _mediaPresetShown + "」 · ") + string.Join(" · ", SettingsSummary.Describe(profile, string.Empty));

        int videos = facts?.VideoStreamCount ?? 0;
        MediaStreamRow.Visibility = videos > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (videos > 1)
        {
            var picks = new List<SettingPick<int>>();
            for (int i = 0; i < videos && i < 4; i++)
                picks.Add(new SettingPick<int>(i, (i + 1).ToString(CultureInfo.InvariantCulture) + "번째 영상만"
                    + (i < facts!.VideoStreamLabels.Count ? " (" + facts.VideoStreamLabels[i] + ")" : string.Empty)));
            picks.Add(new SettingPick<int>(StreamAll, "영상 " + videos.ToString(CultureInfo.InvariantCulture) + "개 전부 담기"));
            int now = _mediaStreamChoice.Kind == VideoStreamKind.All ? StreamAll
                : _mediaStreamChoice.Kind == VideoStreamKind.Pick ? _mediaStreamChoice.Index : 0;
            _mediaStreamLoading = true;
            try
            {
                // 같은 파일의 칸이면 고름만 맞춘다 — 고르는 도중(SelectionChanged)에 칸을 갈지 않는다.
                string key = path + "|" + picks.Count.ToString(CultureInfo.InvariantCulture);
                if (key != _mediaStreamListFor)
                {
                    _mediaStreamListFor = key;
                    MediaStreamBox.ItemsSource = picks;
                }
                if (MediaStreamBox.ItemsSource is List<SettingPick<int>> shownPicks)
                    MediaStreamBox.SelectedItem = shownPicks.Find(p => p.Value == now) ?? shownPicks[0];
            }
            finally { _mediaStreamLoading = false; }
        }
    }

    /// <summary>결과를 둘 폴더 — 「원본 옆」이거나 비었으면 빈 글(원본 곁).</summary>
    private string MediaOutFolder() =>
        MediaNextToSourceBox.IsChecked == true ? string.Empty : (MediaOutFolderBox.Text ?? string.Empty).Trim();

    /// <summary>한 파일에 쓸 설정 — 파일마다 방식이면 그 파일의 따로 설정, 아니면 모두에 쓰는 설정. 늘 복사본이다.</summary>
    private EncodeProfile MediaProfileFor(string path)
    {
        EncodeProfile p = (_mediaMode == MediaWorkMode.PerFile && _perFileProfiles.TryGetValue(path, out EncodeProfile? own) ? own : _mediaProfile).Clone();
        FinishMediaProfile(p);
        return p;
    }

    /// <summary>설정에 저장한 인코딩 고름(우선순위 · 같은 이름 · 디코더 · 스레드)과 칸에서 고른 영상 갈래를 얹는다.</summary>
    private void FinishMediaProfile(EncodeProfile p)
    {
        ApplyMediaPrefs(p);
        if (_mediaStreamChoice.Kind != VideoStreamKind.None)
        {
            p.VideoStreams = _mediaStreamChoice.Kind;
            p.VideoTrackIndex = _mediaStreamChoice.Index;
        }
    }

    /// <summary>목록에 든 영상·오디오 — 목록 차례(잇기의 차례)대로.</summary>
    private List<string> CurrentMediaFiles() =>
        _pendingSources.FindAll(p => FileTypes.KindOf(p) is FileKind.Video or FileKind.Audio);

    /// <summary>목록에서 고른 줄의 원본 — 목록 차례대로.</summary>
    private List<string> SelectedMediaFiles()
    {
        var picked = new List<string>();
        foreach (EntryRow row in _rows)
            if (EntryList.SelectedItems.Contains(row) && _mediaRowPath.TryGetValue(row, out string? path)) picked.Add(path);
        return picked;
    }

    /// <summary>고른 줄을 한 칸 위(-1)나 아래(+1)로 옮긴다 — 잇기의 차례와 놓인 차례가 함께 바뀐다.</summary>
    private void MoveMediaRows(int delta)
    {
        if (_busy) { StatusText.Text = "도는 동안에는 차례를 바꿀 수 없습니다"; return; }
        var moving = new List<EntryRow>();
        foreach (EntryRow row in _rows)
            if (EntryList.SelectedItems.Contains(row) && _mediaRowPath.ContainsKey(row)) moving.Add(row);
        if (moving.Count == 0) { StatusText.Text = "옮길 줄을 고르세요"; return; }
        int edge = delta < 0 ? 0 : _rows.Count - 1;
        if (moving.Exists(r => _rows.IndexOf(r) == edge))
        {
            StatusText.Text = delta < 0 ? "이미 맨 위입니다" : "이미 맨 아래입니다";
            return;
        }
        if (delta > 0) moving.Reverse();
        foreach (EntryRow row in moving)
        {
            int at = _rows.IndexOf(row);
            _rows.Move(at, at + delta);
        }

        // 놓인 차례도 줄 차례를 따른다 — 시작하면 이 차례로 잇는다.
        var ordered = new List<string>();
        foreach (EntryRow row in _rows)
            if (_mediaRowPath.TryGetValue(row, out string? path)) ordered.Add(path);
        var rest = _pendingSources.FindAll(p => !ordered.Exists(o => string.Equals(o, p, StringComparison.OrdinalIgnoreCase)));
        _pendingSources.Clear();
        _pendingSources.AddRange(ordered);
        _pendingSources.AddRange(rest);

        EntryList.SelectedItems.Clear();
        foreach (EntryRow row in moving) EntryList.SelectedItems.Add(row);
        RefreshMediaRows();
        RefreshMediaStage();
        StatusText.Text = "차례를 바꿨습니다: " + string.Join(" → ", ordered.Select(Path.GetFileName));
    }

    /// <summary>방식 띠에서 고르면 — 저장하고, 명령띠 · 줄 · 칸을 새 방식에 맞춘다.</summary>
    private void OnMediaModePicked(MediaWorkMode mode)
    {
        if (_mediaLoading) return;
        _mediaMode = mode;
        _mediaModeLoaded = true;
        try
        {
            AppSettings s = SettingsStore.Load();
            s.MediaMode = MediaModes.Key(mode);
            SettingsStore.Save(s);
        }
        catch { }
        RebuildActionList();
        RefreshMediaRows();
        RefreshMediaStage();
        StatusText.Text = MediaModes.Label(mode) + " — " + MediaModes.Hint(mode);
    }

    /// <summary>고른 파일의 따로 설정을 지운다 — 그 파일은 다시 모두에 쓰는 설정을 따른다.</summary>
    private void ClearOwnMediaSettings()
    {
        var picked = SelectedMediaFiles();
        int cleared = 0;
        foreach (string path in picked)
            if (_perFileProfiles.Remove(path)) cleared++;
        RefreshMediaRows();
        RefreshMediaStage();
        StatusText.Text = cleared == 0
            ? "고른 파일에 따로 설정이 없습니다"
            : cleared.ToString(CultureInfo.InvariantCulture) + "개의 따로 설정을 지웠습니다 — 「" + _mediaPresetShown + "」을 따릅니다";
    }

    /// <summary>빠른 설정 창을 연다. 파일마다 방식이면 고른 파일의 따로 설정을, 아니면 모두에 쓰는 설정을 고친다.</summary>
    private void OpenMediaDetail() => OpenMediaDetail(string.Empty);

    /// <param name="startAt">「filter」면 영상 필터 칸, 「args」면 ffmpeg 매개변수 칸에서 연다.</param>
    private void OpenMediaDetail(string startAt)
    {
        if (!IsMediaView) { StatusText.Text = "바꿀 영상이나 오디오를 끌어다 놓으세요"; return; }
        bool perFile = _mediaMode == MediaWorkMode.PerFile;
        var picked = perFile ? SelectedMediaFiles() : CurrentMediaFiles();
        if (perFile && picked.Count == 0) { StatusText.Text = "따로 설정할 파일을 목록에서 고르세요"; return; }
        string sample = picked.Count > 0 ? picked[0] : string.Empty;
        EncodeProfile current = perFile && _perFileProfiles.TryGetValue(sample, out EncodeProfile? own) ? own : _mediaProfile;
        if (IsQuiet())
        {
            StatusText.Text = "빠른 설정 창을 엽니다: " + (perFile ? picked.Count.ToString(CultureInfo.InvariantCulture) + "개의 따로 설정" : "「" + _mediaPresetShown + "」");
            return;
        }

        EncodeProfile basePreset = _mediaPresets.TryGetValue(_mediaPresetShown, out EncodeProfile? preset) ? preset : _mediaProfile;
        var window = new EncodeSettingsWindow(current, basePreset, _mediaPresetShown, FfmpegCapsCache.GetOrMeasure(), sample);
        OwnIfShown(window);
        if (startAt.Length > 0) window.StartAt(startAt);
        bool applied = window.ShowDialog() == true && window.Result is not null;
        if (window.SavedPresetName.Length > 0) FillMediaPresets();
        if (!applied)
        {
            StatusText.Text = "설정을 바꾸지 않았습니다";
            return;
        }
        if (perFile)
            foreach (string path in picked) _perFileProfiles[path] = window.Result!.Clone();
        else
            _mediaProfile = window.Result!.Clone();
        RefreshMediaRows();
        RefreshMediaStage();
        StatusText.Text = perFile
            ? picked.Count.ToString(CultureInfo.InvariantCulture) + "개에 따로 설정을 얹었습니다"
            : "빠른 설정을 이번 일에 씁니다 (프리셋 「" + _mediaPresetShown + "」은 그대로입니다)";
    }

    /// <summary>결과를 둘 폴더를 고른다 — 고르면 「원본 옆」은 풀린다.</summary>
    private void PickMediaFolder()
    {
        string? folder = AskFolder("결과를 둘 폴더 고르기");
        if (folder is null) return;
        MediaOutFolderBox.Text = folder;
        if (MediaNextToSourceBox.IsChecked == true) MediaNextToSourceBox.IsChecked = false;
        else
        {
            SaveMediaFolderChoice();
            RefreshMediaFolderRow();
        }
        StatusText.Text = "결과를 둘 폴더: " + folder;
    }

    /// <summary>결과가 놓일 폴더를 탐색기로 연다.</summary>
    private void OpenMediaFolder()
    {
        string folder = MediaOutFolder();
        if (folder.Length == 0)
        {
            string first = _mediaShownPath.Length > 0 ? _mediaShownPath : CurrentMediaFiles().FirstOrDefault() ?? string.Empty;
            folder = Path.GetDirectoryName(first) ?? string.Empty;
        }
        if (folder.Length == 0 || !Directory.Exists(folder)) { StatusText.Text = "열 폴더가 없습니다"; return; }
        if (IsQuiet()) { StatusText.Text = "폴더를 엽니다: " + folder; return; }
        try { Process.Start("explorer.exe", "\"" + folder + "\""); }
        catch (Exception error) { StatusText.Text = "폴더를 열지 못했습니다: " + Labels.ErrorText(error.Message); }
    }

    /// <summary>「원본 옆에 저장」과 폴더 칸을 설정에 담는다.</summary>
    private void SaveMediaFolderChoice()
    {
        if (_mediaLoading) return;
        try
        {
            AppSettings s = SettingsStore.Load();
            s.MediaNextToSource = MediaNextToSourceBox.IsChecked == true;
            s.MediaOutFolder = (MediaOutFolderBox.Text ?? string.Empty).Trim();
            SettingsStore.Save(s);
        }
        catch { }
    }

    /// <summary>합친 파일의 이름과 자리를 고른다.</summary>
    private void PickJoinName()
    {
        var files = CurrentMediaFiles();
        string now = (MediaJoinNameBox.Text ?? string.Empty).Trim();
        string suggested = now.Length > 0 ? now : DefaultJoinName(files);
        if (suggested.Length == 0) { StatusText.Text = "합칠 파일이 없습니다"; return; }
        string ext = Path.GetExtension(suggested);
        string? picked = AskSavePath("합친 파일 저장", "영상|*" + ext + "|모든 파일|*.*", suggested);
        if (picked is null) return;
        MediaJoinNameBox.Text = picked;
        FillMediaStage(_mediaShownPath);
    }

    /// <summary>합친 파일의 처음 이름 — 첫 파일 옆의 「첫이름_합친것」, 확장자는 고른 설정의 담는 형식.</summary>
    private string DefaultJoinName(List<string> files)
    {
        if (files.Count == 0) return string.Empty;
        return Path.Combine(Path.GetDirectoryName(files[0]) ?? ".",
            Path.GetFileNameWithoutExtension(files[0]) + "_합친것." + ContainerArgs.OutputExtension(_mediaProfile));
    }

    /// <summary>「끝난 뒤」 고름을 설정에 담는다.</summary>
    private void SaveMediaAfter(AfterDoneKind kind)
    {
        try
        {
            AppSettings s = SettingsStore.Load();
            s.MediaAfterDone = kind.ToString();
            SettingsStore.Save(s);
        }
        catch { }
    }

    /// <summary>「끝난 뒤」 칸에 그 고름을 보인다(칸을 고쳐 쓰는 동안 다시 담지 않는다).</summary>
    private void ShowMediaAfter(AfterDoneKind kind)
    {
        if (MediaAfterBox.ItemsSource is not List<SettingPick<AfterDoneKind>> afters) return;
        _mediaStreamLoading = true;
        try { MediaAfterBox.SelectedItem = afters.Find(x => x.Value == kind); }
        finally { _mediaStreamLoading = false; }
    }

    /// <summary>보이는 파일의 앞 1초만 지금 설정으로 실제로 인코딩해 본다 — 끝까지 돌리기 전에 안 되는 것을 알린다.</summary>
    private async Task RunMediaTrialAsync()
    {
        string path = _mediaShownPath.Length > 0 ? _mediaShownPath : CurrentMediaFiles().FirstOrDefault() ?? string.Empty;
        if (path.Length == 0) { StatusText.Text = "해 볼 영상이나 오디오를 끌어다 놓으세요"; return; }
        if (!EnsureMediaFfmpeg()) return;
        EncodeProfile profile = MediaProfileFor(path);
        string ffmpeg = _mediaFfmpeg;
        MediaTrialButton.IsEnabled = false;
        StatusText.Text = "앞 1초를 실제로 인코딩해 보는 중... (" + Path.GetFileName(path) + ")";
        TrialResult result;
        try { result = await Task.Run(() => EncodeTrial.Run(ffmpeg, profile, path, 60)); }
        finally { MediaTrialButton.IsEnabled = true; }
        StatusText.Text = result.Ok ? result.Message : "미리 해 보니 안 됩니다 - " + FirstLine(result.Message);
    }

    /// <summary>ffmpeg 자리를 아직 모르면 찾는다. 없으면 안내를 알리고 거짓.</summary>
    private bool EnsureMediaFfmpeg()
    {
        if (_mediaFfmpeg.Length > 0 && File.Exists(_mediaFfmpeg)) return true;
        FfmpegFound found = FfmpegLocator.Find();
        _mediaFfmpeg = found.Ok ? found.Path : string.Empty;
        if (!found.Ok) StatusText.Text = FirstLine(found.Guide);
        return found.Ok;
    }

    /// <summary>
    /// 시작 단추 — 길이를 모르는 파일을 먼저 재고(진행률이 쓴다), 잇기 방식이면 합치기를, 아니면 파일마다
    /// 낼 이름을 정해 한 일감으로 차례로 인코딩한다.
    /// </summary>
    private async Task StartMediaAsync()
    {
        var files = CurrentMediaFiles();
        if (files.Count == 0) { StatusText.Text = "바꿀 영상이나 오디오를 끌어다 놓으세요"; return; }
        if (!EnsureMediaFfmpeg()) return;

        var unknown = files.FindAll(f => !_mediaFacts.ContainsKey(f));
        if (unknown.Count > 0)
        {
            StatusText.Text = "길이를 재는 중... (" + unknown.Count.ToString(CultureInfo.InvariantCulture) + "개)";
            await _mediaProbeTask;
            unknown = files.FindAll(f => !_mediaFacts.ContainsKey(f));
            string ffmpeg = _mediaFfmpeg;
            var measured = await Task.Run(() => unknown.ConvertAll(f => ConcatProbeRunner.Probe(ffmpeg, f, 20)));
            for (int i = 0; i < unknown.Count; i++) _mediaFacts[unknown[i]] = measured[i];
            RefreshMediaRows();
        }
        if (_mediaMode == MediaWorkMode.Join)
        {
            StartMediaJoin(files);
            return;
        }

        string outFolder = MediaOutFolder();
        if (outFolder.Length > 0 && !Directory.Exists(outFolder))
        {
            StatusText.Text = "결과를 둘 폴더가 없습니다 — 「고르기」로 다시 골라 주세요: " + outFolder;
            return;
        }
        var plan = new List<(string Source, string Output, EncodeProfile Profile, double Length)>();
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int skipped = 0;
        foreach (string f in files)
        {
            EncodeProfile p = MediaProfileFor(f);
            string? output = OutputNaming.Build(p, f, outFolder, DateTime.Now, x => File.Exists(x) || claimed.Contains(x));
            if (output is null) { skipped++; SetMediaRowState(f, "건너뜀"); continue; }
            claimed.Add(output);
            double length = _mediaFacts.TryGetValue(f, out ConcatFacts? facts)
                ? TargetSizeMath.EffectiveSeconds(facts.DurationSeconds, p.TrimStartSeconds, p.TrimEndSeconds, p.Speed) : 0;
            plan.Add((f, output, p, length));
            SetMediaRowState(f, "대기");
        }
        if (plan.Count == 0)
        {
            StatusText.Text = "같은 이름의 결과가 모두 이미 있어 건너뛰었습니다 (설정의 「같은 이름 파일」이 건너뛰기입니다)";
            return;
        }

        double total = plan.Sum(x => x.Length);
        bool lengthsKnown = plan.TrueForAll(x => x.Length > 0);
        bool[] allOk = new bool[1];
        string jobId = AddJob(MediaModes.Label(_mediaMode) + " " + plan.Count.ToString("N0", CultureInfo.InvariantCulture) + "개", JobResource.Cpu);
        StartOne(jobId, "인코딩하는 중", MediaJob(allOk, (step, token) =>
        {
            int ok = 0;
            double doneSeconds = 0;
            var failed = new List<string>();
            string lastOutput = string.Empty;
            for (int i = 0; i < plan.Count; i++)
            {
                var (source, output, profile, length) = plan[i];
                if (token.IsCancellationRequested) { SetMediaRowState(source, "멈춤"); continue; }
                string name = Path.GetFileName(source);
                string head = "인코딩하는 중 " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + plan.Count.ToString(CultureInfo.InvariantCulture) + " · " + name + " · ";
                SetMediaRowState(source, "도는 중");
                double before = doneSeconds;
                EncodeRunResult r;
                try
                {
                    r = EncodeRunner.Run(profile, source, output, 0, null, token, tick =>
                    {
                        if (lengthsKnown && total > 0) NoteJobFraction((before + Math.Min(tick.Seconds, length)) / total);
                        if (!MediaTickDue()) return;
                        string said = head + FfmpegProgress.Label(tick, length)
                            + RemainingText(FfmpegProgress.RemainingSeconds(tick, length)) + " (Esc 를 누르면 멈춥니다)";
                        NoteMediaTick(said);
                        Dispatcher.BeginInvoke(new Action(() => { if (_busy) StatusText.Text = said; }));
                    });
                }
                catch (Exception error) { r = new EncodeRunResult { Ok = false, Error = Labels.ErrorText(error.Message) }; }
                doneSeconds += length;
                if (r.Ok)
                {
                    ok++;
                    lastOutput = output;
                    SetMediaRowState(source, "끝");
                }
                else if (token.IsCancellationRequested) SetMediaRowState(source, "멈춤");
                else
                {
                    failed.Add(name + ": " + FirstLine(r.Error));
                    SetMediaRowState(source, "못 함");
                }
            }
            allOk[0] = ok == plan.Count;
            string skippedNote = skipped > 0 ? " · 같은 이름이 있어 건너뛴 것 " + skipped.ToString(CultureInfo.InvariantCulture) + "개" : string.Empty;
            if (token.IsCancellationRequested)
                return "멈췄습니다 — " + ok.ToString(CultureInfo.InvariantCulture) + "개는 끝냈고, 끝을 못 맺은 파일은 치웠습니다";
            if (ok == 0) return "인코딩하지 못했습니다 - " + (failed.Count > 0 ? failed[0] : "까닭을 모르겠습니다") + skippedNote;
            string where = Path.GetDirectoryName(lastOutput) ?? string.Empty;
            return "인코딩했습니다: " + (ok == 1 ? Path.GetFileName(lastOutput) : ok.ToString(CultureInfo.InvariantCulture) + "개") + " → " + where
                + skippedNote
                + (failed.Count > 0 ? " · 못 한 것 " + failed.Count.ToString(CultureInfo.InvariantCulture) + "개 (" + failed[0] + ")" : string.Empty);
        }));
    }

    /// <summary>
    /// 영상 일감의 몸을 감싼다 — 도는 동안 PC 가 잠들지 않게 하고, 끝나면(일감이 끝난 말을 보인 뒤) 설정의
    /// 「끝난 뒤」 할 일(소리 · 닫기 · 절전 · 끄기 · 프로그램)을 한다. <paramref name="allOk"/> 는 몸이 채운다.
    /// </summary>
    private Func<OpProgress, CancellationToken, string> MediaJob(bool[] allOk, Func<OpProgress, CancellationToken, string> body) =>
        (step, token) =>
        {
            Interlocked.Exchange(ref _mediaTickAt, 0);
            MediaAfterDone.BeginWork();
            try
            {
                return body(step, token);
            }
            finally
            {
                MediaAfterDone.EndWork();
                bool ok = allOk[0];
                bool cancelled = token.IsCancellationRequested;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => MediaAfterDone.Finish(this, ok, cancelled)));
            }
        };

    /// <summary>진행 글을 고쳐 쓸 때가 되었는지 — <see cref="MediaTickMs"/> 에 한 번만 참(일꾼 가닥에서 부른다).</summary>
    private bool MediaTickDue()
    {
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _mediaTickAt);
        if (now - last < MediaTickMs) return false;
        return Interlocked.CompareExchange(ref _mediaTickAt, now, last) == last;
    }

    /// <summary>마지막 진행 글을 적어 둔다 — 자기검사가 무엇이 보였는지 읽는다.</summary>
    private void NoteMediaTick(string said) => _mediaTickSample = said;

    /// <summary>남은 시간 글(앞에 「 · 」). 모르면 빈 글.</summary>
    private static string RemainingText(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0) return string.Empty;
        if (seconds < 60) return " · 약 " + Math.Max(5, (int)Math.Ceiling(seconds / 5) * 5).ToString(CultureInfo.InvariantCulture) + "초 남음";
        if (seconds < 3600) return " · 약 " + ((int)Math.Ceiling(seconds / 60)).ToString(CultureInfo.InvariantCulture) + "분 남음";
        int hours = (int)Math.Floor(seconds / 3600);
        int minutes = (int)Math.Ceiling((seconds - hours * 3600) / 60);
        if (minutes >= 60) { hours++; minutes -= 60; }
        return " · 약 " + hours.ToString(CultureInfo.InvariantCulture) + "시간" + (minutes > 0 ? " " + minutes.ToString(CultureInfo.InvariantCulture) + "분" : string.Empty) + " 남음";
    }
}
