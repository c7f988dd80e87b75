using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DradeRa.Core.Config;
using DradeRa.Core.Media;
using DradeRa.Core.Media.Encode;
using DradeRa.Ui;
using Microsoft.Win32;

namespace DradeRa.App;

/// <summary>
/// 영상 · 오디오 한꺼번에 바꾸기 창 — 받은 파일을 목록에 두고, 세 방식(모두 같은 설정 · 파일마다 설정 · 하나로 잇기)
/// 가운데 하나로 프리셋과 빠른 설정(EncodeSettingsWindow)을 먹여 차례로 인코딩한다. 인코딩은 Core 의 EncodeRunner
/// (EncodePlanner 가 짠 ffmpeg 명령), 잇기는 ConcatRunner 가 한다. 끝나면 설정의 「인코딩 완료 후」 할 일을 한다.
/// </summary>
public partial class EncodeWindow : Window
{
    private readonly ObservableCollection<EncodeRow> _rows = new();
    private readonly Dictionary<string, (EncodeProfile Profile, string Preset)> _own = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _lengths = new(StringComparer.OrdinalIgnoreCase);
    private EncodeProfile _common = new();
    private string _commonPreset = string.Empty;
    private MediaWorkMode _mode = MediaWorkMode.Same;
    private CancellationTokenSource? _cancel;
    private bool _closeWhenDone;
    private bool _loading;
    private string _ffmpeg = string.Empty;

    public EncodeWindow()
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        FileList.ItemsSource = _rows;
        SameModeButton.Content = MediaModes.Label(MediaWorkMode.Same);
        PerFileModeButton.Content = MediaModes.Label(MediaWorkMode.PerFile);
        JoinModeButton.Content = MediaModes.Label(MediaWorkMode.Join);
        AppSettings s = SettingsStore.Load();
        _mode = MediaModes.Parse(s.MediaMode);
        NextToSourceBox.IsChecked = s.MediaNextToSource || s.MediaOutFolder.Length == 0;
        OutFolderBox.Text = s.MediaOutFolder;
        PresetBox.ItemsSource = EncodePresets.AllNamesWithUser();
        PickPreset(EncodePresets.All()[0].Name);
        Wire();
        ShowMode();
    }

    private void Wire()
    {
        SameModeButton.Checked += (_, _) => SetMode(MediaWorkMode.Same);
        PerFileModeButton.Checked += (_, _) => SetMode(MediaWorkMode.PerFile);
        JoinModeButton.Checked += (_, _) => SetMode(MediaWorkMode.Join);
        PresetBox.SelectionChanged += (_, _) => { if (!_loading && PresetBox.SelectedItem is string name) PickPreset(name); };
        FileList.SelectionChanged += (_, _) => RefreshPreview();
        FileList.Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped)
                AddFiles(dropped.Where(f => FileTypes.KindOf(f) is FileKind.Video or FileKind.Audio).ToList());
        };
        AddButton.Click += (_, _) => AddByDialog();
        RemoveButton.Click += (_, _) => RemoveSelected();
        UpButton.Click += (_, _) => MoveSelected(-1);
        DownButton.Click += (_, _) => MoveSelected(1);
        DetailButton.Click += (_, _) => OpenDetail(string.Empty);
        OwnClearButton.Click += (_, _) => ClearOwn();
        LogoPickButton.Click += (_, _) => PickLogo();
        LogoClearButton.Click += (_, _) => SetLogo(string.Empty);
        NextToSourceBox.Checked += (_, _) => RefreshFolderRow();
        NextToSourceBox.Unchecked += (_, _) => RefreshFolderRow();
        OutFolderBox.TextChanged += (_, _) => RefreshPreview();
        FolderPickButton.Click += (_, _) => PickFolder();
        JoinNameBox.TextChanged += (_, _) => RefreshPreview();
        JoinPickButton.Click += (_, _) => PickJoinName();
        PreflightButton.Click += async (_, _) => await PreflightAsync();
        StartButton.Click += async (_, _) => await StartAsync();
        StopButton.Click += (_, _) => { _cancel?.Cancel(); StatusText.Text = "멈추는 중..."; };
        CloseButton.Click += (_, _) => Close();
        PreviewKeyDown += OnKey;
        Closing += OnClosing;
    }

    /// <summary>바꿀 파일을 목록에 더한다 — 이미 든 것은 다시 넣지 않는다. 길이는 뒤에서 잰다.</summary>
    public void AddFiles(IReadOnlyList<string> paths)
    {
        int before = _rows.Count;
        foreach (string path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || _rows.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            _rows.Add(new EncodeRow(path) { StateText = "대기" });
        }
        if (FileList.SelectedIndex < 0 && _rows.Count > 0) FileList.SelectedIndex = 0;
        ShowMode();
        if (_rows.Count > before) MeasureLengths();
    }

    /// <summary>길이를 모르는 줄을 ffmpeg 로 잰다 — 진행률과 미리 보기가 쓴다.</summary>
    private async void MeasureLengths()
    {
        if (!EnsureFfmpeg())
        {
            foreach (EncodeRow row in _rows.Where(r => !_lengths.ContainsKey(r.Path))) row.LengthText = "-";
            return;
        }
        string ffmpeg = _ffmpeg;
        foreach (EncodeRow row in _rows.Where(r => !_lengths.ContainsKey(r.Path)).ToList())
        {
            double seconds = await Task.Run(() => File.Exists(row.Path) ? ConcatProbeRunner.Probe(ffmpeg, row.Path, 20)?.DurationSeconds ?? 0 : 0);
            _lengths[row.Path] = seconds;
            string shown = MediaPreview.Duration(seconds);
            row.LengthText = shown.Length > 0 ? shown : "-";
        }
    }

    private bool EnsureFfmpeg()
    {
        if (_ffmpeg.Length > 0 && File.Exists(_ffmpeg)) return true;
        FfmpegFound found = FfmpegLocator.Find();
        _ffmpeg = found.Ok ? found.Path : string.Empty;
        if (!found.Ok) StatusText.Text = found.Guide.Split('\n')[0];
        return found.Ok;
    }

    // ── 방식 · 프리셋 · 따로 설정 ────────────────────────────────────

    private void SetMode(MediaWorkMode mode)
    {
        if (_loading) return;
        _mode = mode;
        ShowMode();
    }

    private void ShowMode()
    {
        _loading = true;
        try
        {
            SameModeButton.IsChecked = _mode == MediaWorkMode.Same;
            PerFileModeButton.IsChecked = _mode == MediaWorkMode.PerFile;
            JoinModeButton.IsChecked = _mode == MediaWorkMode.Join;
        }
        finally { _loading = false; }
        ModeHint.Text = MediaModes.Hint(_mode);
        DetailButton.Content = MediaModes.DetailLabel(_mode) + "…";
        StartButton.Content = MediaModes.StartLabel(_mode, _rows.Count);
        OwnClearButton.Visibility = _mode == MediaWorkMode.PerFile ? Visibility.Visible : Visibility.Collapsed;
        UpButton.IsEnabled = DownButton.IsEnabled = _mode == MediaWorkMode.Join && _cancel == null;
        ShowFolderRow();
        RefreshRows();
    }

    /// <summary>프리셋을 고른다 — 파일마다 방식에서 고른 줄이 있으면 그 줄들에, 아니면 모두에 쓰는 설정에.</summary>
    private bool PickPreset(string name)
    {
        EncodeProfile? preset = EncodePresets.ByName(name);
        if (preset == null)
        {
            StatusText.Text = "그런 프리셋이 없습니다: " + name;
            return false;
        }
        List<string> targets = _mode == MediaWorkMode.PerFile ? SelectedFiles() : new List<string>();
        foreach (string path in targets) _own[path] = (preset.Clone(), name);
        if (targets.Count == 0)
        {
            _common = preset.Clone();
            _commonPreset = name;
        }
        _loading = true;
        try { PresetBox.SelectedItem = name; }
        finally { _loading = false; }
        PresetPurpose.Text = preset.Purpose;
        RefreshRows();
        StatusText.Text = "프리셋: " + name + (targets.Count > 0 ? " — 고른 파일 " + targets.Count.ToString(CultureInfo.InvariantCulture) + "개에" : string.Empty);
        return true;
    }

    /// <summary>그 파일에 쓸 설정의 원본 — 따로 준 것이 있고 파일마다 방식이면 그것.</summary>
    private (EncodeProfile Profile, string Preset) SettingOf(string path) =>
        _mode == MediaWorkMode.PerFile && _own.TryGetValue(path, out var own) ? own : (_common, _commonPreset);

    /// <summary>그 파일을 돌릴 설정 — 복사본에 설정 창에서 고른 인코딩 고름(우선순위 · 같은 이름 · 디코더 · 스레드)을 얹는다.</summary>
    private EncodeProfile ProfileFor(string path)
    {
        EncodeProfile p = SettingOf(path).Profile.Clone();
        AppSettings s = SettingsStore.Current;
        if (s.MediaPriority.Length > 0 && Enum.TryParse(s.MediaPriority, out PriorityKind priority)) p.Priority = priority;
        if (s.MediaExisting.Length > 0 && Enum.TryParse(s.MediaExisting, out ExistingFileKind existing)) p.ExistingFile = existing;
        if (s.MediaDecoder == "Auto") p.Decoders.Default = DecoderKind.Auto;
        else if (s.MediaDecoder == "Software") { p.Decoders.Default = DecoderKind.Software; p.HardwareDecode = false; }
        if (int.TryParse(s.MediaThreads, NumberStyles.Integer, CultureInfo.InvariantCulture, out int threads) && threads >= 0) p.Threads = threads;
        return p;
    }

    /// <summary>빠른 설정을 고칠 곳 — 파일마다 방식이면 고른 파일들(따로 설정이 없으면 모두에 쓰는 설정을 옮겨 받는다).</summary>
    private List<EncodeProfile> Targets()
    {
        if (_mode != MediaWorkMode.PerFile) return new List<EncodeProfile> { _common };
        var picked = new List<EncodeProfile>();
        foreach (string path in SelectedFiles())
        {
            if (!_own.ContainsKey(path)) _own[path] = (_common.Clone(), _commonPreset);
            picked.Add(_own[path].Profile);
        }
        return picked;
    }

    private void ClearOwn()
    {
        List<string> picked = SelectedFiles();
        int cleared = picked.Count(path => _own.Remove(path));
        RefreshRows();
        StatusText.Text = cleared > 0 ? "따로 설정을 지웠습니다: " + cleared.ToString(CultureInfo.InvariantCulture) + "개 — 모두에 쓰는 설정을 따릅니다" : "고른 파일에 따로 설정이 없습니다";
    }

    /// <summary>빠른 설정 창을 연다 — what 이 filter · args 면 그 칸으로 바로 간다.</summary>
    private void OpenDetail(string what)
    {
        if (_rows.Count == 0 && _mode != MediaWorkMode.Same) { StatusText.Text = "바꿀 파일을 먼저 더하세요"; return; }
        if (_mode == MediaWorkMode.PerFile && SelectedFiles().Count == 0) { StatusText.Text = "따로 설정할 파일을 목록에서 고르세요"; return; }
        EncodeSettingsWindow detail = MakeDetail();
        detail.Owner = this;
        if (what.Length > 0) detail.StartAt(what);
        if (detail.ShowDialog() == true && detail.Result != null) TakeDetail(detail.Result, detail.SavedPresetName);
        else StatusText.Text = "빠른 설정을 그만두었습니다";
    }

    private EncodeSettingsWindow MakeDetail()
    {
        string sample = ShownFile();
        (EncodeProfile current, string preset) = _mode == MediaWorkMode.PerFile && sample.Length > 0 ? SettingOf(SelectedFiles().FirstOrDefault() ?? sample) : (_common, _commonPreset);
        EncodeProfile basePreset = EncodePresets.ByName(preset) ?? EncodePresets.ByName(current.Name) ?? current;
        return new EncodeSettingsWindow(current, basePreset, preset, FfmpegCapsCache.GetOrMeasure(), sample);
    }

    /// <summary>빠른 설정 창이 돌려준 설정을 받는다. 프리셋으로 저장했으면 목록에 그 이름을 더한다.</summary>
    private void TakeDetail(EncodeProfile result, string savedPreset)
    {
        if (savedPreset.Length > 0)
        {
            _loading = true;
            try { PresetBox.ItemsSource = EncodePresets.AllNamesWithUser(); }
            finally { _loading = false; }
        }
        List<string> targets = _mode == MediaWorkMode.PerFile ? SelectedFiles() : new List<string>();
        string label = savedPreset.Length > 0 ? EncodePresets.UserMark + savedPreset : Plain(targets.Count > 0 ? SettingOf(targets[0]).Preset : _commonPreset) + " · 손봄";
        foreach (string path in targets) _own[path] = (result.Clone(), label);
        if (targets.Count == 0)
        {
            _common = result.Clone();
            _commonPreset = label;
        }
        RefreshRows();
        StatusText.Text = "빠른 설정을 " + (targets.Count > 0 ? "고른 파일 " + targets.Count.ToString(CultureInfo.InvariantCulture) + "개에" : "모두에") + " 먹였습니다";
    }

    private static string Plain(string label) => label.EndsWith(" · 손봄", StringComparison.Ordinal) ? label[..^" · 손봄".Length] : label;

    private void PickLogo()
    {
        var dialog = new OpenFileDialog { Title = "로고 그림 고르기", Filter = "그림|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (dialog.ShowDialog(this) == true) SetLogo(dialog.FileName);
    }

    /// <summary>로고 그림을 얹거나(자리 · 크기 같은 나머지 값은 둔다) 빈 글이면 뺀다.</summary>
    private void SetLogo(string path)
    {
        List<EncodeProfile> targets = Targets();
        if (targets.Count == 0) { StatusText.Text = "로고를 얹을 파일을 목록에서 고르세요"; return; }
        foreach (EncodeProfile p in targets)
        {
            if (path.Length == 0) p.Logo = null;
            else
            {
                p.Logo ??= new LogoSpec();
                p.Logo.ImagePath = path;
                p.Logo.Text = string.Empty;
            }
        }
        RefreshRows();
        StatusText.Text = path.Length == 0 ? "로고를 뺐습니다" : "로고: " + Path.GetFileName(path);
    }

    // ── 목록 ─────────────────────────────────────────────────────────

    private List<string> SelectedFiles() => _rows.Where(r => FileList.SelectedItems.Contains(r)).Select(r => r.Path).ToList();

    /// <summary>미리 보기에 쓸 파일 — 고른 첫 줄, 없으면 첫 줄.</summary>
    private string ShownFile() => SelectedFiles().FirstOrDefault() ?? _rows.FirstOrDefault()?.Path ?? string.Empty;

    private void AddByDialog()
    {
        if (_cancel != null) { StatusText.Text = "도는 동안에는 더할 수 없습니다"; return; }
        var dialog = new OpenFileDialog
        {
            Title = "영상 · 오디오 파일 더하기", Multiselect = true,
            Filter = "영상 · 오디오|*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.ts;*.m2ts;*.mts;*.webm;*.flv;*.mpg;*.mpeg;*.m4v;*.3gp;*.vob;*.mp3;*.m4a;*.aac;*.flac;*.wav;*.ogg;*.opus;*.wma|모든 파일|*.*",
        };
        if (dialog.ShowDialog(this) == true) AddFiles(dialog.FileNames);
    }

    private void RemoveSelected()
    {
        if (_cancel != null) { StatusText.Text = "도는 동안에는 뺄 수 없습니다"; return; }
        List<EncodeRow> picked = _rows.Where(r => FileList.SelectedItems.Contains(r)).ToList();
        foreach (EncodeRow row in picked)
        {
            _rows.Remove(row);
            _own.Remove(row.Path);
        }
        ShowMode();
        StatusText.Text = picked.Count.ToString(CultureInfo.InvariantCulture) + "개를 목록에서 뺐습니다 (파일은 그대로입니다)";
    }

    /// <summary>고른 줄을 한 칸 위(-1)나 아래(+1)로 — 잇는 차례가 바뀐다.</summary>
    private void MoveSelected(int delta)
    {
        var picked = _rows.Where(r => FileList.SelectedItems.Contains(r)).ToList();
        if (picked.Count == 0) return;
        var order = delta < 0 ? picked : Enumerable.Reverse(picked).ToList();
        foreach (EncodeRow row in order)
        {
            int at = _rows.IndexOf(row), to = at + delta;
            if (to < 0 || to >= _rows.Count || picked.Contains(_rows[to])) continue;
            _rows.Move(at, to);
        }
        RefreshPreview();
    }

    /// <summary>줄마다 쓸 설정의 이름을 다시 적고 미리 보기를 고친다.</summary>
    private void RefreshRows()
    {
        foreach (EncodeRow row in _rows)
        {
            bool own = _mode == MediaWorkMode.PerFile && _own.ContainsKey(row.Path);
            row.SettingText = (own ? "따로 · " : string.Empty) + SettingOf(row.Path).Preset;
        }
        StartButton.Content = MediaModes.StartLabel(_mode, _rows.Count);
        RefreshPreview();
    }

    private void RefreshFolderRow()
    {
        ShowFolderRow();
        RefreshPreview();
    }

    /// <summary>방식에 맞게 낼 곳 줄과 합칠 이름 줄을 바꾼다(미리 보기는 부르는 쪽이 고친다).</summary>
    private void ShowFolderRow()
    {
        bool join = _mode == MediaWorkMode.Join;
        FolderRow.Visibility = join ? Visibility.Collapsed : Visibility.Visible;
        JoinRow.Visibility = join ? Visibility.Visible : Visibility.Collapsed;
        OutFolderBox.IsEnabled = FolderPickButton.IsEnabled = NextToSourceBox.IsChecked != true;
    }

    private string OutFolder() => NextToSourceBox.IsChecked == true ? string.Empty : OutFolderBox.Text.Trim();

    private void PickFolder()
    {
        var dialog = new OpenFolderDialog { Title = "결과를 둘 폴더 고르기" };
        if (Directory.Exists(OutFolderBox.Text.Trim())) dialog.InitialDirectory = OutFolderBox.Text.Trim();
        if (dialog.ShowDialog(this) != true) return;
        OutFolderBox.Text = dialog.FolderName;
        NextToSourceBox.IsChecked = false;
    }

    /// <summary>합친 파일의 이름 — 적은 것, 없으면 첫 파일 옆의 「첫이름_합친것」(확장자는 설정의 담는 형식).</summary>
    private string JoinTarget()
    {
        string typed = JoinNameBox.Text.Trim();
        if (typed.Length > 0 || _rows.Count == 0) return typed;
        string first = _rows[0].Path;
        return Path.Combine(Path.GetDirectoryName(first) ?? ".", Path.GetFileNameWithoutExtension(first) + "_합친것." + ContainerArgs.OutputExtension(_common));
    }

    private void PickJoinName()
    {
        string now = JoinTarget();
        var dialog = new SaveFileDialog { Title = "합친 파일 저장", FileName = Path.GetFileName(now), InitialDirectory = Path.GetDirectoryName(now) ?? string.Empty };
        if (dialog.ShowDialog(this) == true) JoinNameBox.Text = dialog.FileName;
    }

    /// <summary>보이는 파일에 무엇을 하는지 — 설정 요약, 낼 이름, ffmpeg 명령.</summary>
    private void RefreshPreview()
    {
        string source = ShownFile();
        EncodeProfile p = source.Length > 0 ? ProfileFor(source) : _common;
        LogoBox.Text = p.Logo?.ImagePath ?? string.Empty;
        var lines = SettingsSummary.Describe(p, string.Empty);
        if (source.Length == 0)
        {
            PreviewText.Text = string.Join("\n", lines) + "\n바꿀 영상이나 오디오를 더하세요 (여기로 끌어다 놓아도 됩니다)";
            CommandText.Text = string.Empty;
            return;
        }
        string? output;
        if (_mode == MediaWorkMode.Join)
        {
            output = JoinTarget();
            lines.Add("합칠 파일 " + _rows.Count.ToString(CultureInfo.InvariantCulture) + "개 → " + Path.GetFileName(output));
        }
        else
        {
            output = OutputNaming.Build(p, source, OutFolder(), DateTime.Now, File.Exists);
            lines.Add(output == null ? Path.GetFileName(source) + " — 같은 이름의 결과가 있어 건너뜁니다"
                : Path.GetFileName(source) + " → " + Path.GetFileName(output) + " (" + (Path.GetDirectoryName(output) ?? string.Empty) + ")");
        }
        PreviewText.Text = string.Join("\n", lines);
        EncodePlan plan = EncodePlanner.Build(p, source, output ?? Path.Combine(Path.GetTempPath(), "낼것." + ContainerArgs.OutputExtension(p)));
        CommandText.Text = _mode == MediaWorkMode.Join ? string.Empty
            : plan.Ok ? "ffmpeg " + string.Join(" ", plan.Passes[^1].Select(a => a.IndexOf(' ') < 0 ? a : "\"" + a + "\"")) : plan.Error;
    }

    // ── 미리 재 보기 · 시작 ──────────────────────────────────────────

    private async Task PreflightAsync()
    {
        string source = ShownFile();
        if (source.Length == 0) { StatusText.Text = "해 볼 영상이나 오디오를 더하세요"; return; }
        if (!EnsureFfmpeg()) return;
        EncodeProfile p = ProfileFor(source);
        string ffmpeg = _ffmpeg;
        PreflightButton.IsEnabled = false;
        StatusText.Text = "이 PC 에서 되는지 재 보는 중... (" + Path.GetFileName(source) + ")";
        try { StatusText.Text = await Task.Run(() => Preflight(ffmpeg, p, source)); }
        finally { PreflightButton.IsEnabled = _cancel == null; }
    }

    /// <summary>인코더가 이 PC 에서 되는지 검은 화면 몇 장으로 재고, 되면 그 파일의 앞 1초를 실제로 인코딩해 본다.</summary>
    private static string Preflight(string ffmpeg, EncodeProfile p, string source)
    {
        var lines = new List<string>();
        string? encoder = VideoArgs.EncoderNameOf(p);
        if (encoder != null && p.VideoCodec != VideoCodecKind.Copy)
        {
            PreflightResult step = PreflightRunner.RunStep(ffmpeg, new PreflightStep
            {
                Title = encoder, Why = "이 PC 에서 되는 인코더인지 봅니다", EncoderName = encoder, Arguments = PreflightPlanner.TestEncodeArgs(encoder),
            }, 30);
            lines.Add("인코더 " + encoder + ": " + (step.Ok ? "됩니다" : "안 됩니다 - " + Labels.ErrorLine(step.Error)));
            if (!step.Ok) return string.Join(" · ", lines);
        }
        TrialResult trial = EncodeTrial.Run(ffmpeg, p, source, 60);
        lines.Add(trial.Ok ? trial.Message : "앞 1초를 해 보니 안 됩니다 - " + Labels.ErrorLine(trial.Message));
        return string.Join(" · ", lines);
    }

    /// <summary>
    /// 시작 — 방식에 따라 파일마다 낼 이름을 정해 차례로 인코딩하거나 하나로 잇는다. 도는 동안 PC 가 잠들지 않게 하고,
    /// 끝나면 설정의 「인코딩 완료 후」 할 일을 한다.
    /// </summary>
    private async Task StartAsync()
    {
        if (_cancel != null) return;
        var files = _rows.Select(r => r.Path).ToList();
        if (files.Count == 0) { StatusText.Text = "바꿀 영상이나 오디오를 더하세요"; return; }
        if (_mode == MediaWorkMode.Join && files.Count < 2) { StatusText.Text = "합치려면 둘 이상 더하세요"; return; }
        if (!EnsureFfmpeg()) return;
        string outFolder = OutFolder();
        if (_mode != MediaWorkMode.Join && outFolder.Length > 0 && !Directory.Exists(outFolder))
        {
            StatusText.Text = "결과를 둘 폴더가 없습니다 — 「고르기」로 다시 골라 주세요: " + outFolder;
            return;
        }
        SaveFolderChoice();

        var plan = new List<(EncodeRow Row, string Output, EncodeProfile Profile, double Length)>();
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_mode == MediaWorkMode.Join)
        {
            string output = JoinTarget();
            if (files.Any(f => string.Equals(f, output, StringComparison.OrdinalIgnoreCase)))
            {
                StatusText.Text = "합친 파일 이름이 원본과 같습니다 — 다른 이름을 적으세요";
                return;
            }
            plan.Add((_rows[0], UniquePath.PickFree(output, claimed), ProfileFor(files[0]), files.Sum(f => _lengths.GetValueOrDefault(f))));
        }
        else
        {
            foreach (EncodeRow row in _rows)
            {
                EncodeProfile p = ProfileFor(row.Path);
                string? output = OutputNaming.Build(p, row.Path, outFolder, DateTime.Now, x => File.Exists(x) || claimed.Contains(x));
                if (output == null) { row.StateText = "건너뜀"; continue; }
                claimed.Add(output);
                plan.Add((row, output, p, TargetSizeMath.EffectiveSeconds(_lengths.GetValueOrDefault(row.Path), p.TrimStartSeconds, p.TrimEndSeconds, p.Speed)));
                row.StateText = "대기";
            }
            if (plan.Count == 0) { StatusText.Text = "같은 이름의 결과가 모두 이미 있어 건너뛰었습니다"; return; }
        }

        using var cancel = new CancellationTokenSource();
        _cancel = cancel;
        SetRunning(true);
        MediaAfterDone.BeginWork();
        bool allOk = false;
        string said;
        try
        {
            (allOk, said) = _mode == MediaWorkMode.Join
                ? await Task.Run(() => RunJoin(_rows.ToList(), plan[0].Output, plan[0].Profile, plan[0].Length, cancel.Token))
                : await Task.Run(() => RunEach(plan, cancel.Token));
        }
        catch (Exception ex) { said = "인코딩하지 못했습니다 - " + Labels.ErrorLine(ex); }
        finally
        {
            MediaAfterDone.EndWork();
            _cancel = null;
            SetRunning(false);
        }
        bool cancelled = cancel.IsCancellationRequested;
        StatusText.Text = said;
        MediaAfterDone.Finish(Owner ?? this, allOk, cancelled);
        if (_closeWhenDone) Close();
    }

    /// <summary>파일마다 EncodeRunner 로 차례로 인코딩한다(일꾼 가닥).</summary>
    private (bool AllOk, string Said) RunEach(List<(EncodeRow Row, string Output, EncodeProfile Profile, double Length)> plan, CancellationToken token)
    {
        double total = plan.Sum(x => x.Length), done = 0;
        int ok = 0;
        var failed = new List<string>();
        string lastOutput = string.Empty;
        for (int i = 0; i < plan.Count; i++)
        {
            var (row, output, profile, length) = plan[i];
            if (token.IsCancellationRequested) { Show(row, "멈춤", null); continue; }
            string head = (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + plan.Count.ToString(CultureInfo.InvariantCulture) + " · " + row.Name + " · ";
            Show(row, "도는 중", "인코딩하는 중 " + head);
            double before = done;
            long shownAt = 0;
            EncodeRunResult r;
            try
            {
                r = EncodeRunner.Run(profile, row.Path, output, 0, null, token, tick =>
                {
                    long now = Environment.TickCount64;
                    if (now - shownAt < 250) return;
                    shownAt = now;
                    double fraction = total > 0 ? (before + Math.Min(tick.Seconds, length)) / total : -1;
                    Progress(fraction, "인코딩하는 중 " + head + FfmpegProgress.Label(tick, length));
                });
            }
            catch (Exception ex) { r = new EncodeRunResult { Ok = false, Error = Labels.ErrorLine(ex) }; }
            done += length;
            if (r.Ok) { ok++; lastOutput = output; Show(row, "끝", null); }
            else if (token.IsCancellationRequested) Show(row, "멈춤", null);
            else { failed.Add(row.Name + ": " + Labels.ErrorLine(r.Error)); Show(row, "못 함", null); }
        }
        if (token.IsCancellationRequested)
            return (false, "멈췄습니다 — " + ok.ToString(CultureInfo.InvariantCulture) + "개는 끝냈고, 끝을 못 맺은 파일은 치웠습니다");
        if (ok == 0) return (false, "인코딩하지 못했습니다 - " + (failed.Count > 0 ? failed[0] : "까닭을 모르겠습니다"));
        return (ok == plan.Count, "인코딩했습니다: " + (ok == 1 ? Path.GetFileName(lastOutput) : ok.ToString(CultureInfo.InvariantCulture) + "개")
            + " → " + (Path.GetDirectoryName(lastOutput) ?? string.Empty)
            + (failed.Count > 0 ? " · 못 한 것 " + failed.Count.ToString(CultureInfo.InvariantCulture) + "개 (" + failed[0] + ")" : string.Empty));
    }

    /// <summary>목록 차례대로 ConcatRunner 로 하나로 잇는다(일꾼 가닥).</summary>
    private (bool AllOk, string Said) RunJoin(List<EncodeRow> rows, string output, EncodeProfile profile, double length, CancellationToken token)
    {
        var files = rows.Select(r => r.Path).ToList();
        foreach (EncodeRow row in rows) Show(row, "합치는 중", null);
        long shownAt = 0;
        ConcatRunResult r;
        try
        {
            r = ConcatRunner.Run(files, output, string.Empty, profile, 0, token, tick =>
            {
                long now = Environment.TickCount64;
                if (now - shownAt < 250) return;
                shownAt = now;
                Progress(length > 0 ? tick.Seconds / length : -1, "합치는 중 " + FfmpegProgress.Label(tick, length));
            });
        }
        catch (Exception ex) { r = new ConcatRunResult { Ok = false, Error = Labels.ErrorLine(ex) }; }
        string state = r.Ok ? "끝" : token.IsCancellationRequested ? "멈춤" : "못 함";
        foreach (EncodeRow row in rows) Show(row, state, null);
        if (r.Ok)
            return (true, "하나로 합쳤습니다: " + Path.GetFileName(output) + " · " + files.Count.ToString(CultureInfo.InvariantCulture) + "개"
                + (r.Note.Length > 0 ? " · " + Labels.ErrorLine(r.Note) : string.Empty));
        if (token.IsCancellationRequested) return (false, "멈췄습니다 — 끝을 못 맺은 파일은 치웠습니다");
        return (false, "합치지 못했습니다 - " + Labels.ErrorLine(r.Error));
    }

    private void Show(EncodeRow row, string state, string? said) => Dispatcher.BeginInvoke(() =>
    {
        row.StateText = state;
        if (said != null) StatusText.Text = said;
    });

    private void Progress(double fraction, string said) => Dispatcher.BeginInvoke(() =>
    {
        JobBar.IsIndeterminate = fraction < 0;
        if (fraction >= 0) JobBar.Value = Math.Max(0, Math.Min(1, fraction)) * 1000;
        StatusText.Text = said + " (멈추려면 「멈추기」)";
    });

    private void SetRunning(bool running)
    {
        foreach (UIElement part in new UIElement[]
        {
            StartButton, PreflightButton, AddButton, RemoveButton, PresetBox, DetailButton, OwnClearButton,
            LogoPickButton, LogoClearButton, SameModeButton, PerFileModeButton, JoinModeButton, FolderRow, JoinRow,
        })
            part.IsEnabled = !running;
        UpButton.IsEnabled = DownButton.IsEnabled = !running && _mode == MediaWorkMode.Join;
        StopButton.IsEnabled = running;
        JobBar.Value = 0;
        JobBar.IsIndeterminate = running;
        JobBar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (!running) RefreshFolderRow();
    }

    /// <summary>고른 낼 자리를 설정에 담는다 — 다음에 열 때 그대로 고른다.</summary>
    private void SaveFolderChoice()
    {
        AppSettings s = SettingsStore.Load();
        s.MediaNextToSource = NextToSourceBox.IsChecked == true;
        s.MediaOutFolder = OutFolderBox.Text.Trim();
        SettingsStore.Save(s);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        bool typing = Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase;
        switch (e.Key)
        {
            case Key.F6: OpenDetail(string.Empty); break;
            case Key.F7: OpenDetail("filter"); break;
            case Key.F8: OpenDetail("args"); break;
            case Key.Insert when !typing: AddByDialog(); break;
            case Key.Delete when !typing: RemoveSelected(); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>도는 중에 닫으면 묻고, 멈추기로 하면 멈춘 뒤에 닫는다.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_cancel == null) return;
        e.Cancel = true;
        if (_closeWhenDone) return;
        var ask = new AskDialog("영상 바꾸기가 도는 중입니다. 멈추고 닫을까요? 끝을 못 맺은 파일은 치웁니다.", "멈추고 닫기", "계속하기", "TriangleAlert", danger: true) { Owner = this };
        if (ask.ShowDialog() != true) return;
        _closeWhenDone = true;
        _cancel.Cancel();
        StatusText.Text = "멈추는 중... 멈추면 닫습니다";
    }

    // ── 자기검사 손잡이 ──────────────────────────────────────────────

    /// <summary>주어진 폭 · 높이에서 잘리는 칸이 있는지 잰다.</summary>
    public string SelfTestLayout(int width, int height) => LayoutProbe.Measure(this, width, height);

    /// <summary>그 파일을 목록에 넣고 골라, 미리 보기 칸(요약 · 낼 이름 · 명령)을 한 줄로.</summary>
    public string SelfTestPreview(string path)
    {
        AddFiles(new[] { path });
        FileList.SelectedItem = _rows.First(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        RefreshPreview();
        UpdateLayout();
        return (PreviewText.Text + " / " + CommandText.Text).Replace("\n", " / ");
    }

    /// <summary>적은 이름(한 토막도 됨)으로 프리셋을 고른다.</summary>
    public bool SelfTestPickPreset(string name)
    {
        PresetPick pick = PresetPicker.Pick(name, EncodePresets.AllNamesWithUser().ToList());
        if (pick.Error.Length > 0) { StatusText.Text = pick.Error; return false; }
        return PickPreset(pick.Name);
    }

    /// <summary>same · each · join 으로 방식을 바꾸고 띠 · 시작 단추 · 낼 자리를 한 줄로.</summary>
    public string SelfTestSetMode(string mode)
    {
        SetMode(mode == "each" ? MediaWorkMode.PerFile : MediaModes.Parse(mode));
        return MediaModes.Label(_mode) + " · 시작=" + StartButton.Content + " · 낼 자리=" + (JoinRow.Visibility == Visibility.Visible ? "합칠 이름 " + Path.GetFileName(JoinTarget()) : "폴더")
            + " · 따로 지우기=" + (OwnClearButton.Visibility == Visibility.Visible ? "보임" : "숨김")
            + " · 위아래=" + (UpButton.IsEnabled ? "켜짐" : "꺼짐");
    }

    public string SelfTestSetLogo(string path)
    {
        SetLogo(path);
        return "로고 칸=" + LogoBox.Text + " · " + PreviewText.Text.Replace("\n", " / ") + " · " + CommandText.Text;
    }

    /// <summary>파일마다 방식에서 첫 파일에만 다른 프리셋을 주고, 두 줄의 설정을 견준다.</summary>
    public string SelfTestPerFile(string first, string second)
    {
        AddFiles(new[] { first, second });
        SetMode(MediaWorkMode.PerFile);
        FileList.SelectedItems.Clear();
        FileList.SelectedItems.Add(_rows.First(r => string.Equals(r.Path, first, StringComparison.OrdinalIgnoreCase)));
        string other = EncodePresets.AllNamesWithUser().First(n => n != _commonPreset);
        PickPreset(other);
        return string.Join(" · ", _rows.Where(r => r.Path == first || r.Path == second).Select(r => r.Name + "=" + r.SettingText))
            + " · 돌릴 설정 " + ProfileFor(first).Name + " / " + ProfileFor(second).Name;
    }

    /// <summary>그 파일로 빠른 설정 창을 열어 칸을 채우고 「적용」한 값을 받아, 받은 뒤의 미리 보기를 돌려준다.</summary>
    public string SelfTestDetailRoundTrip(string sample, string logoPath)
    {
        AddFiles(new[] { sample });
        FileList.SelectedItem = _rows.First(r => string.Equals(r.Path, sample, StringComparison.OrdinalIgnoreCase));
        EncodeSettingsWindow detail = MakeDetail();
        detail.WindowStartupLocation = WindowStartupLocation.Manual;
        detail.Left = -32000;
        detail.Top = -32000;
        detail.ShowInTaskbar = false;
        detail.Show();
        string driven = detail.SelfTestDrive(logoPath);
        detail.ApplyForSelfTest();
        EncodeProfile? result = detail.Result;
        string saved = detail.SavedPresetName;
        detail.Close();
        if (result == null) return "세부창이 돌려주지 않았습니다 · " + driven;
        TakeDetail(result, saved);
        return "받음 · 줄 설정=" + _rows[0].SettingText + " · " + PreviewText.Text.Replace("\n", " / ") + " · " + CommandText.Text;
    }

    /// <summary>그 파일로 「미리 재 보기」를 끝까지 돌린다.</summary>
    public string SelfTestPreflight(string path)
    {
        AddFiles(new[] { path });
        if (!EnsureFfmpeg()) return StatusText.Text;
        return Preflight(_ffmpeg, ProfileFor(path), path);
    }
}
