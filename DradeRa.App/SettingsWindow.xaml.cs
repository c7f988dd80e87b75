using System.Windows;
using DradeRa.Core.Config;
using DradeRa.Core.Media;
using DradeRa.Core.Media.Encode;
using DradeRa.Core.Ops;
using DradeRa.Ui;
using Microsoft.Win32;

namespace DradeRa.App;

/// <summary>
/// 설정 창 — 화면 모양, ffmpeg 자리, 영상 작업이 끝난 뒤(할 일 · 알림 소리 · 절전), 압축파일 이름의 글자표와
/// 같은 이름 처리, 새 판 · 도움말. 열 때 settings.json 을 새로 읽어 칸에 앉히고, 「담기」가 고친 설정을
/// 저장한 뒤 <see cref="Result"/> 에 건넨다. 장치 능력 글(<see cref="CapsText"/>)은 부른 쪽이 채운다.
/// </summary>
public partial class SettingsWindow : Window
{
    private static readonly int[] CodePages = { 0, 949, 65001, 932, 936, 950, 1252, 437 };

    private readonly AppSettings _settings;

    /// <summary>「담기」로 저장한 설정. 그만두었거나 저장하지 못했으면 null.</summary>
    public AppSettings? Result { get; private set; }

    public SettingsWindow()
    {
        InitializeComponent();
        _settings = SettingsStore.Load();

        ThemeBox.ItemsSource = new List<SettingPick<string>>
        {
            new("system", "윈도 설정 따르기"), new("light", "밝게"), new("dark", "어둡게"),
        };
        AfterBox.ItemsSource = Enum.GetValues<AfterDoneKind>().Distinct()
            .Select(k => new SettingPick<AfterDoneKind>(k, AfterDonePlan.Label(k))).ToList();
        AwakeBox.ItemsSource = Enum.GetValues<KeepAwakeKind>().Distinct()
            .Select(k => new SettingPick<KeepAwakeKind>(k, AfterDonePlan.Label(k))).ToList();
        CodePageBox.ItemsSource = CodePages
            .Select(cp => new SettingPick<int>(cp, cp == 0 ? "알아서 가리기" : Labels.CodePageName(cp))).ToList();
        OverwriteBox.ItemsSource = new List<SettingPick<ExtractOverwrite>>
        {
            new(ExtractOverwrite.KeepBoth, "둘 다 남기기 (새 것에 번호)"),
            new(ExtractOverwrite.Overwrite, "덮어쓰기"),
            new(ExtractOverwrite.Skip, "건너뛰기"),
        };
        Load();

        FfmpegBox.TextChanged += (_, _) => ShowFfmpeg();
        FfmpegPickButton.Click += (_, _) => Pick(FfmpegBox, "ffmpeg 고르기", OperatingSystem.IsWindows() ? "ffmpeg|ffmpeg.exe|실행 파일|*.exe" : "ffmpeg|ffmpeg");
        FfmpegClearButton.Click += (_, _) => FfmpegBox.Text = string.Empty;
        BellPickButton.Click += (_, _) => Pick(BellBox, "알림 소리 고르기", "소리|*.wav");
        BellPlayButton.Click += (_, _) => PlayBell();
        CheckUpdatesBox.Checked += (_, _) => AutoInstallBox.IsEnabled = true;
        CheckUpdatesBox.Unchecked += (_, _) => AutoInstallBox.IsEnabled = false;
        OkButton.Click += (_, _) => Accept();
        CancelButton.Click += (_, _) => Close();
    }

    /// <summary>읽은 설정을 칸에 앉힌다. 모르는 값은 첫 고름으로.</summary>
    private void Load()
    {
        Select(ThemeBox, (_settings.Theme ?? string.Empty).Trim().ToLowerInvariant());
        Select(AfterBox, MediaAfterDone.KindFrom(_settings.MediaAfterDone));
        Select(AwakeBox, MediaAfterDone.AwakeFrom(_settings.MediaKeepAwake));
        Select(CodePageBox, _settings.ForcedCodePage);
        Select(OverwriteBox, _settings.Overwrite);
        FfmpegBox.Text = _settings.FfmpegPath ?? string.Empty;
        BellBox.Text = _settings.MediaBellPath ?? string.Empty;
        CheckUpdatesBox.IsChecked = _settings.CheckUpdates;
        AutoInstallBox.IsChecked = _settings.AutoInstallUpdates;
        AutoInstallBox.IsEnabled = _settings.CheckUpdates;
        HelpBox.IsChecked = !_settings.HelpSeen;
        ShowFfmpeg();
    }

    private static void Select<T>(System.Windows.Controls.ComboBox box, T value)
    {
        var picks = (List<SettingPick<T>>)box.ItemsSource;
        box.SelectedItem = picks.Find(p => EqualityComparer<T>.Default.Equals(p.Value, value)) ?? picks[0];
    }

    private static T Picked<T>(System.Windows.Controls.ComboBox box) => ((SettingPick<T>)box.SelectedItem).Value;

    /// <summary>적힌 ffmpeg 자리가 맞는지, 비었으면 어디서 찾아 쓰는지 알린다.</summary>
    private void ShowFfmpeg()
    {
        string given = FfmpegBox.Text.Trim();
        if (given.Length > 0)
        {
            FfmpegNote.Text = File.Exists(given) ? "이 ffmpeg 를 씁니다" : "그 자리에 파일이 없습니다 — 비우면 럭스집 곁과 PATH 에서 찾습니다";
            return;
        }
        FfmpegFound found = FfmpegLocator.Find();
        FfmpegNote.Text = found.Ok && found.Where != "설정"
            ? "비워 두면 찾은 것을 씁니다: " + found.Path + " (" + found.Where + ")"
            : found.Ok ? "담으면 럭스집 곁과 PATH 에서 찾습니다"
            : FfmpegLocator.Guidance().Split('\n')[0];
    }

    private void Pick(System.Windows.Controls.TextBox box, string title, string filter)
    {
        string now = box.Text.Trim();
        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        if (now.Length > 0 && Directory.Exists(Path.GetDirectoryName(now))) dialog.InitialDirectory = Path.GetDirectoryName(now);
        if (dialog.ShowDialog(this) == true) box.Text = dialog.FileName;
    }

    private void PlayBell()
    {
        string path = BellBox.Text.Trim();
        try
        {
            if (path.Length > 0 && File.Exists(path) && string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                new System.Media.SoundPlayer(path).Play();
                return;
            }
            System.Media.SystemSounds.Asterisk.Play();
            if (path.Length > 0) FooterNote.Text = "그 소리는 울리지 못해 기본 소리를 냈습니다 (.wav 파일만 울립니다)";
        }
        catch (Exception ex) { FooterNote.Text = "소리를 내지 못했습니다 - " + Labels.ErrorLine(ex); }
    }

    /// <summary>칸의 값을 설정에 적고 저장한다. 빛깔은 곧바로 바꾼다.</summary>
    private void Accept()
    {
        string ffmpeg = FfmpegBox.Text.Trim().Trim('"');
        if (ffmpeg.Length > 0 && !File.Exists(ffmpeg))
        {
            FooterNote.Text = "ffmpeg 자리에 파일이 없습니다 — 고쳐 적거나 비워 주세요";
            return;
        }
        string bell = BellBox.Text.Trim().Trim('"');
        if (bell.Length > 0 && !File.Exists(bell))
        {
            FooterNote.Text = "알림 소리 파일이 없습니다 — 고쳐 적거나 비워 주세요";
            return;
        }
        _settings.Theme = Picked<string>(ThemeBox);
        _settings.FfmpegPath = ffmpeg;
        _settings.MediaAfterDone = Picked<AfterDoneKind>(AfterBox).ToString();
        _settings.MediaBellPath = bell;
        _settings.MediaKeepAwake = Picked<KeepAwakeKind>(AwakeBox).ToString();
        _settings.ForcedCodePage = Picked<int>(CodePageBox);
        _settings.Overwrite = Picked<ExtractOverwrite>(OverwriteBox);
        _settings.CheckUpdates = CheckUpdatesBox.IsChecked == true;
        _settings.AutoInstallUpdates = _settings.CheckUpdates && AutoInstallBox.IsChecked == true;
        _settings.HelpSeen = HelpBox.IsChecked != true;
        string? problem = SettingsStore.Save(_settings);
        if (problem != null)
        {
            FooterNote.Text = problem;
            return;
        }
        Result = _settings;
        ThemeManager.Refresh();
        DialogResult = true;
    }
}
