/*
 * Edits a working copy of an EncodeProfile across five pages grouped under four navigation tabs,
 * and returns it through Result when applied. Load pushes a profile into the controls while
 * _loading is set, so change handlers stay silent. Read builds a fresh profile from the controls,
 * starting from a clone of _start, and can gather (page, message) errors. Most edits end in
 * Changed, which refreshes enabled states and redraws the summary, the example output name and the
 * ffmpeg command preview. Choices cascade in a fixed order: container, then codec lists, then
 * devices, then encoder knobs, then audio channels and sample rates. Apply validates first, and
 * saving a preset goes through UserPresetStore with a two-click overwrite.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DradeRa.Core.Media;
using DradeRa.Core.Media.Encode;

namespace DradeRa.App;

public partial class EncodeSettingsWindow : Window
{
    /// <summary>「원본 그대로」 표식.</summary>
    private const string AsIs = "원본 그대로";

    /// <summary>시작할 때의 설정 (이 설정창은 복사본으로 일함).</summary>
    private readonly EncodeProfile _start;
    /// <summary>고른 본(프리셋) 그대로 — 「프리셋으로 되돌림」에 씁니다.</summary>
    private readonly EncodeProfile _base;
    /// <summary>
    /// Shown in BaseNote and footer messages, used to suggest a name when saving a preset, and
    /// written into the saved preset's Purpose text.
    /// </summary>
    private readonly string _baseName;
    /// <summary>
    /// Probe results for the ffmpeg build, or an empty report when null is passed. An empty
    /// Encoders or Filters list is treated as "not probed", which lets AV1 CPU encoders and the
    /// rubberband controls through.
    /// </summary>
    private readonly FfmpegCapsReport _caps;
    /// <summary>
    /// Empty when no file was given; Changed then substitutes a placeholder file in the temp folder
    /// for the name and command previews.
    /// </summary>
    private readonly string _sample;
    /// <summary>
    /// The order fixes the page numbers used everywhere: 0 encode, 1 video, 2 subtitle, 3 audio, 4
    /// other. The page numbers in Read's errors and the TabOfPage indices follow this order.
    /// </summary>
    private readonly StackPanel[] _pages;

    /// <summary>
    /// Guard flag for programmatic updates. While it is true, the handlers wired in Wire skip their
    /// cascades and Changed returns at once. Nested helpers save the old value and restore it, so
    /// an inner call cannot clear a flag that an outer Load still needs.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Makes EnsureFonts fill the font lists once, the first time tab 1 is shown.
    /// </summary>
    private bool _fontsLoaded;
    /// <summary>
    /// Set after a save fails because the name exists; the next confirm click passes true to
    /// UserPresetStore.Save. It is cleared when the save row is reopened or a save succeeds.
    /// </summary>
    private bool _overwriteArmed;

    /// <summary>「전부 담기」 번호.</summary>
    private const int StreamAll = 99;

    /// <summary>「적용」을 누르면 들어 있는 값. 취소면 <c>null</c>.</summary>
    public EncodeProfile? Result { get; private set; }

    /// <summary>
    /// Ten band boxes created by BuildEqGrid; index i is band i from 31 Hz up to 16 kHz.
    /// OnEqPreset, LoadEq and Read all assume exactly ten entries.
    /// </summary>
    private readonly TextBox[] _eq = new TextBox[10];
    /// <summary>
    /// Capabilities of the encoder behind the selected device: quality range and default, speeds,
    /// profiles, levels, tunes, 10-bit and rate modes. It stays Generic until ApplyKnobs replaces
    /// it.
    /// </summary>
    private EncoderKnob _knob = EncoderKnobs.Generic;

    /// <summary>「프리셋으로 저장」으로 남긴 이름 — 없으면 빈 글.</summary>
    public string SavedPresetName { get; private set; } = string.Empty;

    /// <param name="sampleFile">이름 보기·명령 보기에 쓰는 첫 파일(없어도 됩니다).</param>
    public EncodeSettingsWindow(EncodeProfile current, EncodeProfile basePreset, string presetName, FfmpegCapsReport caps, string sampleFile)
    {
        // Named controls exist only after InitializeComponent, so it must run before anything
        // below touches them.
        InitializeComponent();
        ThemeManager.Attach(this);
        // Every Read clones _start, so profile fields that have no control here keep their
        // starting values.
        _start = current.Clone();
        _base = basePreset.Clone();
        _baseName = presetName ?? string.Empty;
        _caps = caps ?? new FfmpegCapsReport();
        _sample = sampleFile ?? string.Empty;
        // Page order matters: index i is shown under tab TabOfPage[i].
        _pages = [PageEncode, PageVideo, PageSubtitle, PageAudio, PageEtc];

        BaseNote.Text = $"프리셋 「{_baseName}」에서 시작합니다. 「적용」은 이번 일에만 쓰이고 프리셋은 그대로 둡니다.";
        // Lists are filled before Load, because SelectValue can only select items that already
        // exist.
        FillStaticLists();
        // The EQ boxes must exist before Load, because LoadEq writes into _eq.
        BuildEqGrid();
        SetPositionTips(SubPosGrid);
        SetPositionTips(LogoPosGrid);
        // Handlers are wired before Load; Load raises _loading so they stay quiet, then calls
        // Changed once itself.
        Wire();
        Load(_start);
        ShowPage(0);
    }

    private void FillStaticLists()
    {
        // One entry for every MediaContainer value, labelled by ContainerRules.
        ContainerBox.ItemsSource = Enum.GetValues<MediaContainer>()
            .Select(c => new SettingPick<MediaContainer>(c, ContainerRules.Label(c))).ToList();
        // The first entry is the as-is marker; Read turns it, or empty text, into 0 frames per
        // second.
        FpsBox.ItemsSource = new[] { AsIs, "10", "12", "15", "20", "23.976", "24", "25", "29.97", "30", "48", "50", "59.94", "60", "90", "119.88", "120" };
        BitrateBox.ItemsSource = new[] { "500", "1000", "1500", "2500", "4000", "6000", "8000", "12000", "20000", "35000", "50000" };
        // The last entry is the (-1, -1) custom item that SelectSizePreset falls back to.
        SizePresetBox.ItemsSource = SizePresets;
        FitBox.ItemsSource = new List<SettingPick<FitMode>>
        {
            new(FitMode.FitBox, "띠 넣기 (레터박스 · 비율 지킴)"),
            new(FitMode.Crop, "잘라 맞추기 (비율 지킴)"),
            new(FitMode.Stretch, "늘리기 (비율 무시)"),
            new(FitMode.FitWidth, "가로만 정하고 세로는 비율대로"),
        };
        AspectBox.ItemsSource = new List<SettingPick<string>>
        {
            new(string.Empty, "크기대로 (자동)"),
            new("16:9", "16:9 (가로 영상)"),
            new("4:3", "4:3 (옛 TV)"),
            new("9:16", "9:16 (세로 · 쇼츠)"),
            new("1:1", "1:1 (정사각)"),
            new("21:9", "21:9 (와이드)"),
            new("2.35:1", "2.35:1 (영화)"),
            new("1.85:1", "1.85:1 (영화)"),
        };
        ResizeFilterBox.ItemsSource = new List<SettingPick<string>>
        {
            new(string.Empty, "기본 (bicubic)"),
            new("fast_bilinear", "fast_bilinear · 빠름"),
            new("bilinear", "bilinear"),
            new("bicubic", "bicubic"),
            new("experimental", "experimental"),
            new("neighbor", "neighbor · 픽셀 그대로"),
            new("area", "area · 줄일 때 좋음"),
            new("bicublin", "bicublin"),
            new("gauss", "gauss · 부드럽게"),
            new("sinc", "sinc"),
            new("lanczos", "lanczos · 선명하게"),
            new("spline", "spline"),
        };
        ToneMapKindBox.ItemsSource = new List<SettingPick<ToneMapKind>>
        {
            new(ToneMapKind.Hable, "hable · 자연스럽게 (기본)"),
            new(ToneMapKind.Mobius, "mobius · 밝은 곳을 살림"),
            new(ToneMapKind.Reinhard, "reinhard · 부드럽게"),
            new(ToneMapKind.Clip, "clip · 넘치는 곳을 자름"),
            new(ToneMapKind.Linear, "linear · 그대로 줄임"),
        };
        RotateBox.ItemsSource = new List<SettingPick<RotateKind>>
        {
            new(RotateKind.None, "그대로"),
            new(RotateKind.Right90, "오른쪽으로 90°"),
            new(RotateKind.Left90, "왼쪽으로 90°"),
            new(RotateKind.Half180, "거꾸로 (180°)"),
        };
        SharpenBox.ItemsSource = new List<SettingPick<double>>
        {
            new(0, "안 함"), new(0.3, "조금"), new(0.6, "보통"), new(1.0, "많이"), new(1.5, "아주 많이"),
        };
        SubtitleModeBox.ItemsSource = new List<SettingPick<SubtitleMode>>
        {
            new(SubtitleMode.None, "넣지 않음"),
            new(SubtitleMode.Burn, "영상에 입히기 (어디서나 보임 · 끌 수 없음)"),
            new(SubtitleMode.Embed, "따로 담기 (재생기에서 켜고 끔)"),
            new(SubtitleMode.CopyOriginal, "원본 자막 그대로 옮기기"),
        };
        AudioBitrateBox.ItemsSource = new[] { "64", "96", "128", "160", "192", "224", "256", "320", "384", "448", "512" };
        VideoStreamsBox.ItemsSource = new List<SettingPick<int>>
        {
            new(0, "첫째 영상만 (기본 · 블랙박스의 앞 카메라)"),
            new(1, "둘째 영상만 (블랙박스의 뒤 카메라)"),
            new(2, "셋째 영상만"),
            new(3, "넷째 영상만"),
            new(StreamAll, "전부 담기 (재생기에서 영상 트랙을 바꿔 봅니다)"),
        };
        // Each decoder override box lists every DecoderKind.
        foreach (ComboBox box in DecoderBoxes())
        {
            List<SettingPick<DecoderKind>> list = [];
            foreach (DecoderKind kind in Enum.GetValues<DecoderKind>())
            {
                // DecDefaultBox skips Inherit, since the default has nothing to inherit from; Load
                // maps a stored Inherit default to Software.
                if (box != DecDefaultBox || kind != DecoderKind.Inherit)
                {
                    list.Add(new SettingPick<DecoderKind>(kind, DecoderPick.Label(kind)));
                }
            }
            box.ItemsSource = list;
        }
        AudioTrackBox.ItemsSource = new List<SettingPick<int>>
        {
            new(-1, "알아서 (기본)"), new(0, "첫째 오디오"), new(1, "둘째 오디오"), new(2, "셋째 오디오"), new(3, "넷째 오디오"),
        };
        NormalizeBox.ItemsSource = new List<SettingPick<AudioNormalizeKind>>
        {
            new(AudioNormalizeKind.Off, "안 함"),
            new(AudioNormalizeKind.DynaNorm, "고르게 (다이나믹 노멀라이저 · 샤나와 같은 값)"),
            new(AudioNormalizeKind.LoudNorm, "방송 기준 크기 (EBU R128 · -16 LUFS)"),
        };
        EqPresetBox.ItemsSource = EqPresets;
        ExistingBox.ItemsSource = new List<SettingPick<ExistingFileKind>>
        {
            new(ExistingFileKind.Rename, "번호 붙이기 — (2), (3) …"),
            new(ExistingFileKind.Overwrite, "덮어쓰기"),
            new(ExistingFileKind.Skip, "건너뛰기"),
        };
        LogoOpacityBox.ItemsSource = new List<SettingPick<double>>
        {
            new(1.0, "진하게"), new(0.7, "보통"), new(0.4, "흐리게"), new(0.2, "아주 흐리게"),
        };
        SpeedBox.ItemsSource = new[] { "0.25", "0.5", "0.75", "1", "1.25", "1.5", "2", "3", "4" };
        PriorityBox.ItemsSource = new List<SettingPick<PriorityKind>>
        {
            new(PriorityKind.Normal, "보통"), new(PriorityKind.Low, "낮게 (다른 일 하면서)"), new(PriorityKind.Idle, "아주 낮게 (쉴 때만)"),
        };
        ThreadsBox.ItemsSource = new List<SettingPick<int>>
        {
            new(0, "자동"), new(1, "1"), new(2, "2"), new(4, "4"), new(8, "8"), new(16, "16"),
        };
        // The HE-AAC items stay in the list but are disabled without libfdk_aac, and SelectAac
        // never selects a disabled item.
        bool heAac = HasEncoder("libfdk_aac");
        // AAC profiles use ComboBoxItems tagged with AacProfileKind instead of SettingPick, so
        // Read takes the value from Tag.
        AacProfileBox.Items.Clear();
        ItemCollection aacItems = AacProfileBox.Items;
        aacItems.Add(new ComboBoxItem { Content = "LC (기본)", Tag = AacProfileKind.Lc });
        aacItems.Add(new ComboBoxItem { Content = heAac ? "HE-AAC (낮은 비트레이트)" : "HE-AAC — 이 ffmpeg 로는 못 함", Tag = AacProfileKind.HeAac, IsEnabled = heAac });
        aacItems.Add(new ComboBoxItem { Content = heAac ? "HE-AACv2 (아주 낮은 비트레이트)" : "HE-AACv2 — 이 ffmpeg 로는 못 함", Tag = AacProfileKind.HeAacV2, IsEnabled = heAac });
    }

    private void BuildEqGrid()
    {
        // Band labels in the same order as _eq and as the gain arrays in EqPresets.
        string[] bands = ["31", "62", "125", "250", "500", "1k", "2k", "4k", "8k", "16k"];
        for (int i = 0; i < 10; i++)
        {
            StackPanel cell = new StackPanel { Margin = new Thickness(0, 0, 8, 8) };
            TextBlock label = new TextBlock { Text = bands[i] + "Hz", HorizontalAlignment = HorizontalAlignment.Center, Style = (Style)FindResource("MutedText") };
            TextBox input = new TextBox
            {
                Style = (Style)FindResource("Input"), HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0), ToolTip = bands[i] + "Hz 를 몇 dB 올리거나 내릴지 (-24 ~ 24)",
            };
            cell.Children.Add(label);
            cell.Children.Add(input);
            EqGrid.Children.Add(cell);
            _eq[i] = input;
            // Typing in any band switches the preset box to custom through EqBox_TextChanged.
            input.TextChanged += EqBox_TextChanged;
        }
    }

    private static void SetPositionTips(UniformGrid grid)
    {
        // Tags follow the numeric keypad: 7 8 9 is the top row, 4 5 6 the middle and 1 2 3 the
        // bottom, so "5" is the centre.
        Dictionary<string, string> names = new()
        {
            ["7"] = "왼쪽 위", ["8"] = "가운데 위", ["9"] = "오른쪽 위",
            ["4"] = "왼쪽 가운데", ["5"] = "한가운데", ["6"] = "오른쪽 가운데",
            ["1"] = "왼쪽 아래", ["2"] = "가운데 아래", ["3"] = "오른쪽 아래",
        };
        foreach (RadioButton cell in grid.Children.OfType<RadioButton>())
        {
            string tag = cell.Tag as string ?? string.Empty;
            // A cell whose tag is not one of the nine keys gets no tooltip or automation name.
            if (names.TryGetValue(tag, out string? name))
            {
                cell.ToolTip = name;
                System.Windows.Automation.AutomationProperties.SetName(cell, name);
            }
        }
    }

    // ── 이벤트 묶음 ────────────────────────────────────

    private void Wire()
    {
        // The navigation list index is the tab number (0 to 3), not the page index.
        NavList.SelectionChanged += (_, _) => ShowTab(NavList.SelectedIndex);

        ShowCommandBox.Checked += (_, _) => CommandPreview.Visibility = Visibility.Visible;
        ShowCommandBox.Unchecked += (_, _) => CommandPreview.Visibility = Visibility.Collapsed;

        // Controls that reshape other lists get dedicated handlers, each skipped while _loading is
        // set.
        ContainerBox.SelectionChanged += (_, _) => { if (!_loading) OnContainerChanged(); };
        VideoCodecBox.SelectionChanged += (_, _) => { if (!_loading) OnVideoCodecChanged(); };
        DeviceBox.SelectionChanged += (_, _) => { if (!_loading) OnDeviceChanged(); };
        RateModeBox.SelectionChanged += (_, _) => { if (!_loading) { RefreshRateRows(); Changed(); } };
        AudioCodecBox.SelectionChanged += (_, _) => { if (!_loading) OnAudioCodecChanged(); };
        SizePresetBox.SelectionChanged += (_, _) => { if (!_loading) OnSizePreset(); };
        EqPresetBox.SelectionChanged += (_, _) => { if (!_loading) OnEqPreset(); };
        // This handler has no _loading guard, so the colour swatch follows the text during Load
        // too.
        FontColorBox.TextChanged += (_, _) => RefreshSwatch();
        // Typing a width or height reselects the matching size preset, or the custom entry.
        WidthBox.TextChanged += (_, _) => { if (!_loading) MarkSizeCustom(); };
        HeightBox.TextChanged += (_, _) => { if (!_loading) MarkSizeCustom(); };

        // 쪽 안의 칸이 바뀌면 요약·명령을 다시 그립니다.
        foreach (StackPanel page in _pages)
        {
            // Registered after the dedicated handlers above, so a control that has both runs its
            // cascade first and this Changed as well.
            foreach (TextBox box in Find<TextBox>(page))
            {
                box.TextChanged += (_, _) => { if (!_loading) Changed(); };
            }
            foreach (ComboBox box in Find<ComboBox>(page))
            {
                box.SelectionChanged += (_, _) => { if (!_loading) Changed(); };
                if (box.IsEditable)
                {
                    // An editable combo box raises TextBoxBase.TextChanged from its inner text box
                    // when typed into. Without this handler, a typed value such as a custom frame
                    // rate would not refresh the preview.
                    box.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => { if (!_loading) Changed(); }));
                }
            }
            // Only check boxes and radio buttons are hooked; other toggle buttons in the tree are
            // skipped.
            foreach (ToggleButton toggle in Find<ToggleButton>(page).Where(t => t is CheckBox || t is RadioButton))
            {
                toggle.Checked += (_, _) => { if (!_loading) Changed(); };
                toggle.Unchecked += (_, _) => { if (!_loading) Changed(); };
            }
        }

        ColorResetButton.Click += ColorResetButton_Click;
        SubtitlePickButton.Click += SubtitlePickButton_Click;
        SubPosClearButton.Click += SubPosClearButton_Click;
        LogoPickButton.Click += LogoPickButton_Click;
        ResetButton.Click += ResetButton_Click;
        SavePresetButton.Click += SavePresetButton_Click;
        SavePresetConfirmButton.Click += SavePresetConfirmButton_Click;
        CancelButton.Click += CancelButton_Click;
        ApplyButton.Click += ApplyButton_Click;
    }

    /// <summary>
    /// Depth-first walk of the logical tree that yields each match before its descendants.
    /// Non-DependencyObject children, such as plain string content, are skipped. Collapsed pages
    /// are still walked, so every page gets wired.
    /// </summary>
    private static IEnumerable<T> Find<T>(DependencyObject root) where T : DependencyObject
    {
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject node)
            {
                continue;
            }
            if (node is T hit)
            {
                yield return hit;
            }
            foreach (T inner in Find<T>(node))
            {
                yield return inner;
            }
        }
    }

    /// <summary>
    /// Turns a page index (as stored in Read's errors) into its tab. Example: page 2 (subtitles)
    /// opens tab 1, which also holds the video page, then scrolls the subtitle page into view after
    /// ShowTab has scrolled to the top.
    /// </summary>
    private void ShowPage(int index)
    {
        if (index < 0 || index >= _pages.Length)
        {
            return;
        }
        ShowTab(TabOfPage[index]);
        if (_pages[index] == PageSubtitle)
        {
            PageSubtitle.BringIntoView();
        }
    }

    private void ShowTab(int tab)
    {
        // Only tabs 0 to 3 exist; anything else is ignored.
        if (tab is < 0 or > 3)
        {
            return;
        }
        for (int i = 0; i < _pages.Length; i++)
        {
            // Example: tab 1 shows both PageVideo and PageSubtitle, because TabOfPage maps pages 1
            // and 2 to it.
            _pages[i].Visibility = TabOfPage[i] == tab ? Visibility.Visible : Visibility.Collapsed;
        }
        // Setting SelectedIndex raises NavList.SelectionChanged, which calls ShowTab again. This
        // check ends that second call without another change.
        if (NavList.SelectedIndex != tab)
        {
            NavList.SelectedIndex = tab;
        }
        PageScroll.ScrollToTop();
        // The subtitle font boxes live on tab 1, so the font lists are loaded lazily here.
        if (tab == 1)
        {
            EnsureFonts();
        }
    }

    /// <summary>칸마다 알맞은 설정이 보이는지 재봅니다.</summary>
    public string SelfTestTabs()
    {
        // Visibility and ActualHeight only mean something after layout, which needs a shown
        // window, so an unloaded window is shown far off screen and left out of the taskbar.
        if (!IsLoaded)
        {
            // 보이지 않는 창은 화면 그림도 없어, WPF 가 재는 일도 없습니다.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -32000;
            Top = -32000;
            ShowInTaskbar = false;
            Show();
        }
        List<string> names = [];
        foreach (object item in NavList.Items)
        {
            // The tab's name is taken from the first TextBlock in each navigation item's
            // StackPanel.
            if (item is ListBoxItem tab && tab.Content is StackPanel row && row.Children.Count > 0
                && row.Children[0] is TextBlock name)
            {
                names.Add(name.Text);
            }
        }
        ShowTab(0);
        UpdateLayout();
        bool mainOnly = AudioCodecBox.IsVisible && AudioBitrateBox.IsVisible && ContainerBox.IsVisible;
        // Height of the container combo after layout, reported as a layout check.
        int multiTop = (int)ContainerBox.ActualHeight;
        ShowTab(1);
        UpdateLayout();
        bool combined = FlipHBox.IsVisible && SubtitleModeBox.IsVisible;
        // StartAt switches to tab 3 at once and defers only the focus, so the visibility checks
        // after UpdateLayout already see the new tab.
        StartAt("filter");
        UpdateLayout();
        bool filter = NavList.SelectedIndex == 3 && ExtraVideoBox.IsVisible;
        StartAt("args");
        UpdateLayout();
        bool args = NavList.SelectedIndex == 3 && CustomArgsBox.IsVisible;
        ShowTab(0);
        return "칸=" + string.Join(",", names)
            + " · 첫칸에오디오코덱=" + (mainOnly ? "예" : "아니오")
            + " · 영상과자막한칸=" + (combined ? "예" : "아니오")
            + " · 고르기칸높이=" + multiTop.ToString(CultureInfo.InvariantCulture)
            + " · 명령=" + (CommandPreview.Visibility == Visibility.Visible ? "펴짐" : "접힘")
            + " · F7=" + (filter ? "필터 칸" : "못 감")
            + " · F8=" + (args ? "매개변수 칸" : "못 감");
    }

    /// <summary>「filter」면 덧붙일 영상 필터 칸, 「args」면 덧붙일 매개변수 칸으로 바로 갑니다.</summary>
    public void StartAt(string what)
    {
        // Only "filter" and "args" are recognised; any other value does nothing.
        TextBox? box = what == "filter" ? ExtraVideoBox : what == "args" ? CustomArgsBox : null;
        if (box is null)
        {
            return;
        }
        ShowTab(3);
        // Deferred to Loaded priority so the scroll and focus happen after the tab switch has been
        // laid out.
        Dispatcher.BeginInvoke(() =>
        {
            box.BringIntoView();
            box.Focus();
        }, DispatcherPriority.Loaded);
    }

    // ── 읽어 오기 (설정 → 칸) ──────────────────────────

    private void Load(EncodeProfile p)
    {
        // Everything below fills controls while handlers stay silent. The finally block clears the
        // flag even if a step throws.
        _loading = true;
        try
        {
            // Order matters: the codec lists depend on the selected container, devices on the
            // selected codec, and knobs on the selected device.
            SelectValue(ContainerBox, p.Container);
            RebuildCodecLists(p.VideoCodec, p.AudioCodec);
            RebuildDevices(p);
            ApplyKnobs(p);
            // Quality is always shown, even when the rate mode hides its row.
            QualityBox.Text = Num(p.Quality);
            // Zero is shown as empty; Read's empty default for this field is 0 again.
            BitrateBox.Text = p.VideoBitrateKbps > 0 ? p.VideoBitrateKbps.ToString(CultureInfo.InvariantCulture) : string.Empty;
            TargetSizeBox.Text = p.TargetSizeMb > 0 ? Num(p.TargetSizeMb) : string.Empty;
            MaxRateBox.Text = p.MaxBitrateKbps > 0 ? p.MaxBitrateKbps.ToString(CultureInfo.InvariantCulture) : string.Empty;
            // Zero frames per second means keep the source rate, shown as the as-is marker.
            FpsBox.Text = p.Fps > 0 ? Num(p.Fps) : AsIs;
            CfrBox.IsChecked = p.FpsHandling == FpsMode.Constant;
            KeyframeBox.Text = p.KeyframeSeconds > 0 ? Num(p.KeyframeSeconds) : string.Empty;
            WidthBox.Text = p.Width > 0 ? p.Width.ToString(CultureInfo.InvariantCulture) : string.Empty;
            HeightBox.Text = p.Height > 0 ? p.Height.ToString(CultureInfo.InvariantCulture) : string.Empty;
            // Run after the width and height texts are set, so the preset box matches them.
            SelectSizePreset(p.Width, p.Height);
            SelectValue(FitBox, p.Fit);
            SelectValue(AspectBox, p.AspectRatio ?? string.Empty);
            SelectValue(ResizeFilterBox, p.ResizeFilter ?? string.Empty);
            ToneMapBox.IsChecked = p.ToneMap != ToneMapKind.None;
            // While tone mapping is off, the kind box still holds Hable, so ticking the check box
            // yields a valid kind.
            SelectValue(ToneMapKindBox, p.ToneMap == ToneMapKind.None ? ToneMapKind.Hable : p.ToneMap);

            // 예전 설정의 「뒤집기」 돌리기는 뒤집기 칸으로 옮깁니다.
            bool mirrorH = p.Rotate == RotateKind.FlipH;
            // Stored FlipH and FlipV rotations move into the flip check boxes. Example: Rotate
            // FlipH with FlipHorizontal false shows as horizontal flip ticked and rotation None,
            // and the next Read stores exactly that.
            bool mirrorV = p.Rotate == RotateKind.FlipV;
            FlipHBox.IsChecked = p.FlipHorizontal | mirrorH;
            FlipVBox.IsChecked = p.FlipVertical | mirrorV;
            DeinterlaceBox.IsChecked = p.Deinterlace;
            SelectValue(RotateBox, mirrorH | mirrorV ? RotateKind.None : p.Rotate);
            // Neutral values (brightness 0, contrast, saturation and gamma 1, hue 0) within 0.0001
            // are left empty. Read's empty defaults give back the same neutrals.
            BrightnessBox.Text = Math.Abs(p.Brightness) > 0.0001 ? Num(p.Brightness) : string.Empty;
            ContrastBox.Text = Math.Abs(p.Contrast - 1) > 0.0001 ? Num(p.Contrast) : string.Empty;
            SaturationBox.Text = Math.Abs(p.Saturation - 1) > 0.0001 ? Num(p.Saturation) : string.Empty;
            GammaBox.Text = Math.Abs(p.Gamma - 1) > 0.0001 ? Num(p.Gamma) : string.Empty;
            HueBox.Text = Math.Abs(p.Hue) > 0.0001 ? Num(p.Hue) : string.Empty;
            // Stream choice: All becomes 99; Single with index 0 to 3 selects that index; anything
            // else falls to 0, the first stream.
            SelectValue(VideoStreamsBox, p.VideoStreams == VideoStreamKind.All
                ? StreamAll
                : p.VideoStreams == VideoStreamKind.Single && p.VideoTrackIndex >= 0 && p.VideoTrackIndex <= 3 ? p.VideoTrackIndex : 0);
            // Snaps to the closest listed level. Example: 0.5 is 0.2 from 0.3 and 0.1 from 0.6, so
            // 0.6 is selected.
            SelectNearest(SharpenBox, p.Sharpen);
            // A missing crop is read as a new EdgeBox; each side shows empty unless it is above 0.
            EdgeBox crop = p.Crop ?? new EdgeBox();
            CropLeftBox.Text = crop.Left > 0 ? crop.Left.ToString(CultureInfo.InvariantCulture) : string.Empty;
            CropRightBox.Text = crop.Right > 0 ? crop.Right.ToString(CultureInfo.InvariantCulture) : string.Empty;
            CropTopBox.Text = crop.Top > 0 ? crop.Top.ToString(CultureInfo.InvariantCulture) : string.Empty;
            CropBottomBox.Text = crop.Bottom > 0 ? crop.Bottom.ToString(CultureInfo.InvariantCulture) : string.Empty;

            SelectValue(SubtitleModeBox, p.Subtitle);
            SubtitlePathBox.Text = p.SubtitlePath ?? string.Empty;
            // A track index of -1 means none and shows as empty; Read maps empty back to -1.
            SubtitleTrackBox.Text = p.SubtitleTrackIndex >= 0 ? p.SubtitleTrackIndex.ToString(CultureInfo.InvariantCulture) : string.Empty;
            DropSubtitlesBox.IsChecked = p.DropSubtitles;
            SubtitleStyle style = p.SubtitleStyle ?? new SubtitleStyle();
            FontBox.Text = style.FontName ?? string.Empty;
            FontSizeBox.Text = style.FontSize > 0 ? style.FontSize.ToString(CultureInfo.InvariantCulture) : string.Empty;
            FontColorBox.Text = style.FontColor ?? string.Empty;
            OutlineBox.Text = style.OutlineWidth > 0 ? Num(style.OutlineWidth) : string.Empty;
            ShadowBox.Text = style.ShadowDepth > 0 ? Num(style.ShadowDepth) : string.Empty;
            MarginLeftBox.Text = style.MarginLeft > 0 ? style.MarginLeft.ToString(CultureInfo.InvariantCulture) : string.Empty;
            MarginRightBox.Text = style.MarginRight > 0 ? style.MarginRight.ToString(CultureInfo.InvariantCulture) : string.Empty;
            MarginVBox.Text = style.MarginVertical > 0 ? style.MarginVertical.ToString(CultureInfo.InvariantCulture) : string.Empty;
            // Alignment 0 leaves every position cell unchecked.
            SetGridPosition(SubPosGrid, style.Alignment);
            SubDelayBox.Text = Math.Abs(style.DelaySeconds) > 0.0001 ? Num(style.DelaySeconds) : string.Empty;
            ForceAssBox.IsChecked = style.ForceAssStyle;
            ScaledBorderBox.IsChecked = style.ScaledBorderAndShadow;
            FallbackFontBox.Text = style.FallbackFont ?? string.Empty;

            // Run before RebuildAudioDependent; only enabled AAC items can be selected.
            SelectAac(p.AacProfile);
            AudioBitrateBox.Text = p.AudioBitrateKbps > 0 ? p.AudioBitrateKbps.ToString(CultureInfo.InvariantCulture) : string.Empty;
            // Uses the audio codec that RebuildCodecLists has just selected.
            RebuildAudioDependent(p.AudioChannels, p.SampleRate);
            // An index outside -1 to 3 falls back to -1, the automatic choice.
            SelectValue(AudioTrackBox, p.AudioTrackIndex >= -1 && p.AudioTrackIndex <= 3 ? p.AudioTrackIndex : -1);
            SelectValue(NormalizeBox, p.Normalize);
            VolumeBox.Text = Math.Abs(p.VolumeDb) > 0.0001 ? Num(p.VolumeDb) : string.Empty;
            LoadEq(p.EqGains);
            VocalRemoveBox.IsChecked = p.VocalRemove;
            ExtraStereoBox.IsChecked = p.ExtraStereo;
            EarwaxBox.IsChecked = p.Earwax;

            PrefixBox.Text = p.OutputPrefix ?? string.Empty;
            SuffixBox.Text = p.OutputSuffix ?? string.Empty;
            AddTimeBox.IsChecked = p.OutputAddTime;
            ExtensionBox.Text = p.OutputExtension ?? string.Empty;
            SelectValue(ExistingBox, p.ExistingFile);
            MetadataSpec meta = p.Metadata ?? new MetadataSpec();
            StripMetaBox.IsChecked = meta.StripSource;
            TitleBox.Text = meta.Title ?? string.Empty;

            LogoSpec? logo = p.Logo;
            LogoPathBox.Text = logo?.ImagePath ?? string.Empty;
            // With no logo, position 9 (top right) and 16-pixel margins are shown, which match
            // Read's empty defaults for the margins.
            SetGridPosition(LogoPosGrid, logo?.Position ?? 9);
            LogoMarginXBox.Text = (logo?.MarginX ?? 16).ToString(CultureInfo.InvariantCulture);
            LogoMarginYBox.Text = (logo?.MarginY ?? 16).ToString(CultureInfo.InvariantCulture);
            LogoWidthBox.Text = logo is not null && logo.WidthPx > 0 ? logo.WidthPx.ToString(CultureInfo.InvariantCulture) : string.Empty;
            LogoHeightBox.Text = logo is not null && logo.HeightPx > 0 ? logo.HeightPx.ToString(CultureInfo.InvariantCulture) : string.Empty;
            SelectNearest(LogoOpacityBox, logo?.Opacity ?? 1.0);
            LogoStartBox.Text = logo is not null && logo.StartSeconds > 0 ? Num(logo.StartSeconds) : string.Empty;
            LogoEndBox.Text = logo is not null && logo.EndSeconds > 0 ? Num(logo.EndSeconds) : string.Empty;
            LogoFadeInBox.Text = logo is not null && logo.FadeInSeconds > 0 ? Num(logo.FadeInSeconds) : string.Empty;
            LogoFadeOutBox.Text = logo is not null && logo.FadeOutSeconds > 0 ? Num(logo.FadeOutSeconds) : string.Empty;

            // A stored speed of 0 or less is shown as 1.
            SpeedBox.Text = Num(p.Speed > 0 ? p.Speed : 1);
            SpeedPitchBox.IsChecked = p.SpeedChangesPitch;
            // A pitch of 1, or a non-positive pitch, is left empty, which Read reads as 1.
            PitchBox.Text = Math.Abs(p.Pitch - 1) > 0.0001 && p.Pitch > 0 ? Num(p.Pitch) : string.Empty;
            HwDecodeBox.IsChecked = p.HardwareDecode;
            // The advanced codec section opens when any of its fields is not at default, so those
            // values are not hidden.
            if (p.Fps > 0 || p.KeyframeSeconds > 0 || p.FpsHandling != FpsMode.Auto)
            {
                CodecMoreBox.IsExpanded = true;
            }
            DecoderSpec decoders = p.Decoders ?? new DecoderSpec();
            // The default decoder box has no Inherit item, so Inherit is shown as Software.
            SelectValue(DecDefaultBox, decoders.Default == DecoderKind.Inherit ? DecoderKind.Software : decoders.Default);
            SelectValue(DecH264Box, decoders.H264);
            SelectValue(DecHevcBox, decoders.Hevc);
            SelectValue(DecAv1Box, decoders.Av1);
            SelectValue(DecVp9Box, decoders.Vp9);
            SelectValue(DecMpeg2Box, decoders.Mpeg2);
            SelectValue(DecVc1Box, decoders.Vc1);
            // The decoder section stays collapsed only when every decoder is software.
            DecoderMoreBox.IsExpanded = !DecoderPick.IsAllSoftware(decoders);
            RealtimeBox.IsChecked = p.RealtimeSpeed;
            SelectValue(PriorityBox, p.Priority);
            // Ties keep the earlier item. Example: 6 threads is 2 from both 4 and 8, and 4 comes
            // first, so 4 is selected.
            SelectNearest(ThreadsBox, p.Threads);
            ExtraVideoBox.Text = p.ExtraVideoFilters ?? string.Empty;
            ExtraAudioBox.Text = p.ExtraAudioFilters ?? string.Empty;
            // Arguments are joined with single spaces; Read splits on spaces and tabs, so each
            // whitespace-separated token becomes one argument.
            CustomArgsBox.Text = string.Join(" ", p.CustomArguments ?? new List<string>());
        }
        finally
        {
            _loading = false;
        }
        // Runs after the flag is cleared, so rate rows and the preview refresh exactly once for
        // the whole load.
        RefreshRateRows();
        Changed();
    }

    /// <summary>
    /// Labels for the codec list; any kind without a case shows its enum name.
    /// </summary>
    private static string VideoLabel(VideoCodecKind codec) => codec switch
    {
        VideoCodecKind.Copy => "그대로 옮기기 (다시 인코딩 안 함 · 빠름)",
        VideoCodecKind.None => "빼기 (영상 없이)",
        VideoCodecKind.H264 => "H.264 (AVC) — 어디서나 재생",
        VideoCodecKind.Hevc => "H.265 (HEVC) — 같은 화질에 더 작게",
        VideoCodecKind.Av1 => "AV1 — 가장 작게 · 최신 기기",
        VideoCodecKind.Vp9 => "VP9 — 누리집용",
        VideoCodecKind.Vp8 => "VP8",
        VideoCodecKind.Mpeg4 => "MPEG-4 (Xvid 계열) — 옛 기기",
        VideoCodecKind.Theora => "Theora",
        VideoCodecKind.Gif => "GIF (움짤)",
        VideoCodecKind.Wmv => "WMV",
        VideoCodecKind.WebP => "WebP",
        _ => codec.ToString(),
    };

    private static string AudioLabel(AudioCodecKind codec) => codec switch
    {
        AudioCodecKind.Copy => "그대로 옮기기",
        AudioCodecKind.None => "빼기 (오디오 없이)",
        AudioCodecKind.Aac => "AAC",
        AudioCodecKind.Mp3 => "MP3",
        AudioCodecKind.Opus => "Opus",
        AudioCodecKind.Vorbis => "Vorbis",
        AudioCodecKind.Flac => "FLAC (무손실)",
        AudioCodecKind.Ac3 => "AC3 (돌비 디지털)",
        AudioCodecKind.Eac3 => "E-AC3 (돌비 디지털 플러스)",
        AudioCodecKind.Wav => "WAV (PCM · 원음)",
        _ => codec.ToString(),
    };

    /// <summary>컨테이너가 받는 코덱만 목록에 둡니다 — 바라던 코덱이 없으면 H.264 / AAC, 그것도 없으면 첫째.</summary>
    private void RebuildCodecLists(VideoCodecKind wantVideo, AudioCodecKind wantAudio)
    {
        // Saves and restores the caller's flag, so calling from Load keeps the guard up.
        bool was = _loading;
        _loading = true;
        try
        {
            // Mp4 is only the fallback when nothing is selected.
            MediaContainer container = ValueOf(ContainerBox, MediaContainer.Mp4);
            List<SettingPick<VideoCodecKind>> videos = ContainerRules.VideoCodecsFor(container)
                .Select(v => new SettingPick<VideoCodecKind>(v, VideoLabel(v))).ToList();
            VideoCodecBox.ItemsSource = videos;
            // Fallback chain: the wanted codec if the container allows it, else H264, else the
            // first allowed codec. With an empty list it is None, and SelectValue leaves an empty
            // box untouched.
            VideoCodecKind video = videos.Any(x => x.Value == wantVideo)
                ? wantVideo
                : videos.Any(x => x.Value == VideoCodecKind.H264) ? VideoCodecKind.H264
                : videos.Count > 0 ? videos[0].Value : VideoCodecKind.None;
            SelectValue(VideoCodecBox, video);

            List<SettingPick<AudioCodecKind>> audios = ContainerRules.AudioCodecsFor(container)
                .Select(a => new SettingPick<AudioCodecKind>(a, AudioLabel(a))).ToList();
            AudioCodecBox.ItemsSource = audios;
            // Same chain for audio, with AAC as the second choice.
            AudioCodecKind audio = audios.Any(x => x.Value == wantAudio)
                ? wantAudio
                : audios.Any(x => x.Value == AudioCodecKind.Aac) ? AudioCodecKind.Aac
                : audios.Count > 0 ? audios[0].Value : AudioCodecKind.None;
            SelectValue(AudioCodecBox, audio);
        }
        finally
        {
            _loading = was;
        }
    }

    /// <summary>고른 코덱을 만들 수 있는 장치 목록 — 이 PC 에서 못 쓰는 것은 까닭과 함께 알려 줍니다.</summary>
    private void RebuildDevices(EncodeProfile want)
    {
        // Same save-and-restore of the guard as RebuildCodecLists.
        bool was = _loading;
        _loading = true;
        try
        {
            // Reads the codec that RebuildCodecLists selected; H264 is only the fallback when
            // nothing is selected.
            VideoCodecKind codec = ValueOf(VideoCodecBox, VideoCodecKind.H264);
            List<DeviceChoice> choices = [];
            List<string> unusable = [];
            // Only these three codecs get a choice of GPU or CPU devices; other encoding codecs
            // get a single CPU entry.
            if (codec is VideoCodecKind.H264 or VideoCodecKind.Hevc or VideoCodecKind.Av1)
            {
                // An empty probe list is passed as null.
                IReadOnlyList<EncoderCheck>? checks = _caps.Encoders.Count > 0 ? _caps.Encoders : null;
                EnginePick pick = EnginePicker.Choose(codec, checks);
                // The automatic entry always comes first for these codecs. Its label names what
                // EnginePicker chose on this machine.
                choices.Add(new DeviceChoice
                {
                    Auto = true,
                    Hardware = pick.Hardware,
                    Av1Cpu = pick.Av1CpuEncoder,
                    Encoder = pick.EncoderName,
                    Short = "자동 · " + pick.Label,
                    Label = "자동 — 지금은 " + pick.Label + (pick.EncoderName.Length > 0 ? " (" + pick.EncoderName + ")" : string.Empty),
                });
                // Hardware encoder names are stem plus suffix. Example: Hevc with "_amf" gives
                // "hevc_amf".
                string stem = codec == VideoCodecKind.H264 ? "h264" : codec == VideoCodecKind.Hevc ? "hevc" : "av1";
                foreach ((string suffix, HardwareKind hardware, string device) in new[]
                {
                    ("_nvenc", HardwareKind.Nvidia, "NVIDIA 그래픽카드"),
                    ("_amf", HardwareKind.Amd, "AMD 그래픽카드"),
                    ("_qsv", HardwareKind.Intel, "Intel 그래픽"),
                })
                {
                    string name = stem + suffix;
                    EncoderCheck? check = _caps.Encoders.FirstOrDefault(e => e.Name == name);
                    // An encoder that is missing from the report or not listed is skipped
                    // silently: no entry and no note.
                    if (check is null || !check.Listed)
                    {
                        continue;
                    }
                    // Works has three states: true adds the device, null adds it marked as
                    // untested, and false adds only an explanation to the unusable note.
                    if (check.Works == true)
                    {
                        choices.Add(new DeviceChoice { Hardware = hardware, Encoder = name, Short = device, Label = device + " (" + name + ")" });
                    }
                    else if (check.Works is null)
                    {
                        choices.Add(new DeviceChoice { Hardware = hardware, Encoder = name, Short = device, Label = device + " (" + name + " · 아직 안 재 봄)" });
                    }
                    else
                    {
                        string reason = ShortReason(check.Detail);
                        // The device name is prefixed unless the reason already contains it, so it
                        // is not written twice.
                        unusable.Add(reason.Contains(device, StringComparison.Ordinal) ? reason : device + " — " + reason);
                    }
                }
                if (codec == VideoCodecKind.Av1)
                {
                    foreach ((string encoder, string label) in new[]
                    {
                        ("libsvtav1", "프로세서 · SVT-AV1 (libsvtav1)"),
                        ("libaom-av1", "프로세서 · libaom (libaom-av1 · 느림)"),
                    })
                    {
                        EncoderCheck? check = _caps.Encoders.FirstOrDefault(e => e.Name == encoder);
                        // A probed AV1 CPU encoder must be listed and not known to fail. An
                        // unprobed one is offered only when the report holds no encoders at all.
                        bool ok = check is not null
                            ? check.Listed && check.Works != false
                            : _caps.Encoders.Count == 0;
                        if (ok)
                        {
                            choices.Add(new DeviceChoice { Hardware = HardwareKind.Cpu, Av1Cpu = encoder, Encoder = encoder, Short = "프로세서", Label = label });
                        }
                    }
                }
                else
                {
                    // For H264 and HEVC the CPU encoder is always added, without checking the
                    // probe.
                    string cpu = codec == VideoCodecKind.H264 ? "libx264" : "libx265";
                    choices.Add(new DeviceChoice { Hardware = HardwareKind.Cpu, Encoder = cpu, Short = "프로세서", Label = "프로세서 (" + cpu + ")" });
                }
            }
            else if (codec != VideoCodecKind.Copy && codec != VideoCodecKind.None)
            {
                // Other encoding codecs get one CPU entry named by VideoArgs; a null name becomes
                // empty text.
                string encoder = VideoArgs.EncoderNameOf(new EncodeProfile { VideoCodec = codec }) ?? string.Empty;
                choices.Add(new DeviceChoice { Hardware = HardwareKind.Cpu, Encoder = encoder, Short = "프로세서", Label = "프로세서 (" + encoder + ")" });
            }

            DeviceBox.ItemsSource = choices;
            DeviceChoice? chosen = null;
            // When the profile is not set to automatic, the first non-auto entry with the same
            // hardware is chosen. For AV1 on CPU the encoder name must match too, so SVT-AV1 and
            // libaom stay distinct.
            if (!want.HardwareAuto)
            {
                chosen = choices.FirstOrDefault(d => !d.Auto && d.Hardware == want.Hardware
                    && (codec != VideoCodecKind.Av1 || d.Hardware != HardwareKind.Cpu || string.Equals(d.Av1Cpu, want.Av1CpuEncoder, StringComparison.Ordinal)));
            }
            // With no match, or in automatic mode, the first entry is used, which is the auto
            // entry when present.
            DeviceBox.SelectedItem = chosen ?? choices.FirstOrDefault();
            // A single choice, or none, leaves nothing to pick, so the box is disabled.
            DeviceBox.IsEnabled = choices.Count > 1;
            DeviceNote.Text = unusable.Count > 0 ? "이 PC 에서 못 쓰는 장치: " + string.Join(" · ", unusable) : string.Empty;
            DeviceNote.Visibility = DeviceNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _loading = was;
        }
    }

    /// <summary>
    /// Trims a probe detail to a short reason. Example: "x — cannot open ([details])" is cut at "
    /// ([" to "x — cannot open", then after the last " — " to "cannot open". Text over 60
    /// characters is cut with an ellipsis.
    /// </summary>
    private static string ShortReason(string detail)
    {
        string text = detail ?? string.Empty;
        int bracket = text.IndexOf(" ([", StringComparison.Ordinal);
        if (bracket >= 0)
        {
            text = text.Substring(0, bracket);
        }
        int dash = text.LastIndexOf(" — ", StringComparison.Ordinal);
        if (dash >= 0)
        {
            // The 3 skips the three characters of " — ".
            text = text.Substring(dash + 3);
        }
        return text.Length <= 60 ? text : text.Substring(0, 60) + "…";
    }

    /// <summary>
    /// Empty when no device is selected.
    /// </summary>
    private string CurrentEncoder() => DeviceBox.SelectedItem is DeviceChoice choice ? choice.Encoder : string.Empty;

    /// <summary>고른 인코더가 받는 속도·프로파일·레벨·튠·화질 방식으로 칸을 다시 채웁니다.</summary>
    private void ApplyKnobs(EncodeProfile want)
    {
        bool was = _loading;
        _loading = true;
        try
        {
            // CurrentEncoder reads the device box, so this must run after RebuildDevices has
            // selected a device.
            _knob = EncoderKnobs.For(CurrentEncoder());
            SpeedTitle.Text = _knob.SpeedTitle;
            // Translates the stored speed, profile, level and tune into this encoder's vocabulary.
            // Changes lists what was remapped, and it is shown in the note below.
            KnobValues values = KnobTranslate.Translate(CurrentEncoder(), want.SpeedPreset, want.CodecProfile, want.CodecLevel, want.Tune);

            // The empty "default" entry always comes first; an unknown speed falls back to it.
            List<KnobChoice> speeds = [new KnobChoice(string.Empty, "기본 (인코더에 맡김)")];
            speeds.AddRange(_knob.Speeds);
            SpeedPresetBox.ItemsSource = speeds;
            SpeedPresetBox.SelectedItem = speeds.FirstOrDefault(k => k.Value == values.Speed) ?? speeds[0];
            // With no speeds the box is disabled but still holds the default entry, which Read
            // stores as empty text.
            SpeedPresetBox.IsEnabled = _knob.Speeds.Count > 0;
            FillKnob(ProfileBox, _knob.Profiles, values.Profile, string.Empty);
            // An empty level is selected as "auto", and Read turns "auto" back into empty text.
            FillKnob(LevelBox, _knob.Levels, string.IsNullOrEmpty(values.Level) ? "auto" : values.Level, "auto");
            FillKnob(TuneBox, _knob.Tunes, values.Tune, string.Empty);
            TenBitBox.IsEnabled = _knob.TenBit;
            // 10-bit stays ticked only when the new encoder supports it.
            TenBitBox.IsChecked = _knob.TenBit && want.TenBit;

            List<string> notes = [];
            if (!_knob.TenBit && CurrentEncoder().Length > 0)
            {
                notes.Add("이 인코더로는 10비트를 못 누릅니다.");
            }
            if (_knob.Levels.Count == 0 && CurrentEncoder().Length > 0)
            {
                notes.Add("레벨은 인코더가 알아서 정합니다.");
            }
            if (values.Changes.Count > 0)
            {
                notes.Add("이 인코더에 맞게 옮김: " + string.Join(" · ", values.Changes) + ".");
            }
            KnobNote.Text = string.Join(" ", notes);
            KnobNote.Visibility = KnobNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Quality, Bitrate and TargetSize are always offered; Quantizer and TwoPass only when
            // the knob supports them. A wanted mode that is not offered falls back to Quality.
            List<SettingPick<RateMode>> modes = [new SettingPick<RateMode>(RateMode.Quality, "화질 고정 (크기는 알아서)")];
            if (_knob.Quantizer)
            {
                modes.Add(new SettingPick<RateMode>(RateMode.Quantizer, "양자화 고정 (QP · 전문가)"));
            }
            modes.Add(new SettingPick<RateMode>(RateMode.Bitrate, "비트레이트 고정"));
            if (_knob.TwoPass)
            {
                modes.Add(new SettingPick<RateMode>(RateMode.TwoPass, "비트레이트 · 두 번 보기 (더 고르게)"));
            }
            modes.Add(new SettingPick<RateMode>(RateMode.TargetSize, "파일 크기 맞추기"));
            RateModeBox.ItemsSource = modes;
            RateModeBox.SelectedItem = modes.FirstOrDefault(m => m.Value == want.Rate) ?? modes[0];
        }
        finally
        {
            _loading = was;
        }
    }

    /// <summary>
    /// With an empty list, a single disabled placeholder carrying emptyValue is shown. Read ignores
    /// disabled boxes, so the stored value is empty text anyway.
    /// </summary>
    private static void FillKnob(ComboBox box, IReadOnlyList<KnobChoice> list, string want, string emptyValue)
    {
        if (list.Count == 0)
        {
            box.ItemsSource = new List<KnobChoice> { new KnobChoice(emptyValue, "고를 것 없음") };
            box.SelectedIndex = 0;
            box.IsEnabled = false;
            return;
        }
        box.ItemsSource = list;
        // Values match without regard to case; with no match the first entry is selected.
        box.SelectedItem = list.FirstOrDefault(k => string.Equals(k.Value, want, StringComparison.OrdinalIgnoreCase)) ?? list[0];
        box.IsEnabled = true;
    }

    /// <summary>
    /// The profile is read before any rebuild, so the user's current choices become the wanted
    /// values for every list.
    /// </summary>
    private void OnContainerChanged()
    {
        EncodeProfile now = Read(null);
        RebuildCodecLists(now.VideoCodec, now.AudioCodec);
        RebuildDevices(now);
        ApplyKnobs(now);
        // No previous knob is passed here, so quality resets only when it falls outside the new
        // encoder's range.
        FitQualityToKnob(now.Quality, null);
        RebuildAudioDependent(now.AudioChannels, now.SampleRate);
        RefreshRateRows();
        Changed();
    }

    /// <summary>
    /// The old knob is kept before ApplyKnobs replaces _knob, so FitQualityToKnob can tell whether
    /// quality was still the old default.
    /// </summary>
    private void OnVideoCodecChanged()
    {
        EncodeProfile now = Read(null);
        EncoderKnob previous = _knob;
        RebuildDevices(now);
        ApplyKnobs(now);
        FitQualityToKnob(now.Quality, previous);
        RefreshRateRows();
        Changed();
    }

    /// <summary>
    /// A device change keeps the codec and device lists and only reloads the knobs.
    /// </summary>
    private void OnDeviceChanged()
    {
        EncodeProfile now = Read(null);
        EncoderKnob previous = _knob;
        ApplyKnobs(now);
        FitQualityToKnob(now.Quality, previous);
        RefreshRateRows();
        Changed();
    }

    /// <summary>화질 값이 새 인코더의 범위를 벗어나거나 앞 인코더의 권장값 그대로였으면 새 권장값으로 바꿉니다.</summary>
    private void FitQualityToKnob(double current, EncoderKnob? previous)
    {
        // Example: if the old default was 23 and the box still holds 23, it moves to the new
        // default. A hand-typed 20 stays unless it lies outside the new range. The guard is raised
        // so writing QualityBox does not start a refresh.
        bool outOfRange = current < _knob.QualityMin || current > _knob.QualityMax;
        bool wasDefault = previous is not null && Math.Abs(current - previous.QualityDefault) < 0.0001;
        if (outOfRange | wasDefault)
        {
            bool was = _loading;
            _loading = true;
            QualityBox.Text = Num(_knob.QualityDefault);
            _loading = was;
        }
    }

    /// <summary>
    /// Only channels and sample rates depend on the audio codec; the container and video lists are
    /// left alone.
    /// </summary>
    private void OnAudioCodecChanged()
    {
        EncodeProfile now = Read(null);
        RebuildAudioDependent(now.AudioChannels, now.SampleRate);
        Changed();
    }

    /// <summary>오디오 코덱이 받는 채널·샘플레이트만 목록에 둡니다.</summary>
    private void RebuildAudioDependent(AudioChannelKind wantChannels, int wantRate)
    {
        bool was = _loading;
        _loading = true;
        try
        {
            // The AAC profile row appears only for AAC.
            AudioCodecKind codec = ValueOf(AudioCodecBox, AudioCodecKind.Aac);
            AacRow.Visibility = codec == AudioCodecKind.Aac ? Visibility.Visible : Visibility.Collapsed;
            // Channel items are added by threshold: 1 gives mono, 2 stereo, 6 5.1 and 8 7.1.
            // Example: a maximum of 2 gives as-is, mono and stereo. The as-is item is always
            // there, and a wanted layout that is not offered falls back to it.
            int maxChannels = ContainerRules.MaxChannels(codec);
            List<SettingPick<AudioChannelKind>> channels = [new SettingPick<AudioChannelKind>(AudioChannelKind.Original, AsIs)];
            if (maxChannels >= 1)
            {
                channels.Add(new SettingPick<AudioChannelKind>(AudioChannelKind.Mono, "모노"));
            }
            if (maxChannels >= 2)
            {
                channels.Add(new SettingPick<AudioChannelKind>(AudioChannelKind.Stereo, "스테레오"));
            }
            if (maxChannels >= 6)
            {
                channels.Add(new SettingPick<AudioChannelKind>(AudioChannelKind.Surround51, "5.1 채널"));
            }
            if (maxChannels >= 8)
            {
                channels.Add(new SettingPick<AudioChannelKind>(AudioChannelKind.Surround71, "7.1 채널"));
            }
            ChannelsBox.ItemsSource = channels;
            ChannelsBox.SelectedItem = channels.FirstOrDefault(x => x.Value == wantChannels) ?? channels[0];

            // Rate 0 means keep the source rate. A wanted rate the codec does not take falls back
            // to it.
            List<SettingPick<int>> rates = [new SettingPick<int>(0, AsIs)];
            rates.AddRange(ContainerRules.SampleRatesFor(codec)
                .Select(r => new SettingPick<int>(r, r.ToString(CultureInfo.InvariantCulture) + " Hz")));
            SampleRateBox.ItemsSource = rates;
            SampleRateBox.SelectedItem = rates.FirstOrDefault(x => x.Value == wantRate) ?? rates[0];

            string note = string.Empty;
            if (codec == AudioCodecKind.Mp3)
            {
                note = "MP3 는 스테레오까지 · 48000Hz 까지입니다. 「원본 그대로」면 알아서 맞춥니다.";
            }
            else if (codec == AudioCodecKind.Opus)
            {
                note = "Opus 는 48000·24000·16000·12000·8000Hz 만 받습니다. 「원본 그대로」면 알아서 맞춥니다.";
            }
            else if (codec == AudioCodecKind.Ac3 || codec == AudioCodecKind.Eac3)
            {
                note = "돌비는 5.1 채널까지 · 48000Hz 까지입니다.";
            }
            AudioNote.Text = note;
            AudioNote.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _loading = was;
        }
    }

    /// <summary>
    /// Quality and Quantizer show the quality row; Bitrate and TwoPass show the bitrate and maximum
    /// rows; TargetSize shows only its row. The note and label follow the mode.
    /// </summary>
    private void RefreshRateRows()
    {
        RateMode mode = ValueOf(RateModeBox, RateMode.Quality);
        bool byQuality = mode == RateMode.Quality || mode == RateMode.Quantizer;
        bool byBitrate = mode == RateMode.Bitrate || mode == RateMode.TwoPass;
        QualityRow.Visibility = byQuality ? Visibility.Visible : Visibility.Collapsed;
        BitrateRow.Visibility = byBitrate ? Visibility.Visible : Visibility.Collapsed;
        MaxRateRow.Visibility = byBitrate ? Visibility.Visible : Visibility.Collapsed;
        TargetRow.Visibility = mode == RateMode.TargetSize ? Visibility.Visible : Visibility.Collapsed;
        QualityLabel.Text = mode == RateMode.Quantizer ? "양자화 값 (QP)" : "화질 값";
        if (byQuality)
        {
            QualityNote.Text = _knob.QualityHint + " · 권장 " + Num(_knob.QualityDefault);
            return;
        }
        if (byBitrate)
        {
            QualityNote.Text = "1080p 는 4000~8000, 720p 는 1500~4000 이 흔합니다. 최대 비트레이트는 비워도 됩니다.";
            return;
        }
        QualityNote.Text = "원본 길이를 살펴 비트레이트를 셈합니다 — 오디오 몫과 담는 몫(2%)을 뺍니다.";
    }

    /// <summary>
    /// Choosing a preset writes width and height while guarded, so MarkSizeCustom and the per-box
    /// handlers stay quiet; Changed runs once at the end.
    /// </summary>
    private void OnSizePreset()
    {
        if (SizePresetBox.SelectedItem is not SettingPick<(int, int)> pick)
        {
            return;
        }
        // The custom item (-1) leaves the typed sizes alone.
        if (pick.Value.Item1 < 0)
        {
            Changed();
            return;
        }
        _loading = true;
        try
        {
            // The original-size item (0, 0) clears both boxes, which Read reads as 0.
            WidthBox.Text = pick.Value.Item1 <= 0 ? string.Empty : pick.Value.Item1.ToString(CultureInfo.InvariantCulture);
            HeightBox.Text = pick.Value.Item2 <= 0 ? string.Empty : pick.Value.Item2.ToString(CultureInfo.InvariantCulture);
        }
        finally
        {
            _loading = false;
        }
        Changed();
    }

    private void SelectSizePreset(int width, int height)
    {
        // Negative sizes count as 0, so (0, 0) matches the original-size item. Without a match the
        // last, custom item is selected.
        SettingPick<(int, int)>? match = SizePresets.FirstOrDefault(s => s.Value.Item1 == Math.Max(0, width) && s.Value.Item2 == Math.Max(0, height));
        SizePresetBox.SelectedItem = match ?? SizePresets[SizePresets.Count - 1];
    }

    private void MarkSizeCustom()
    {
        // Invalid or non-positive text counts as 0. Example: 1280 and 720 select the HD item,
        // while 1281 and 720 select custom.
        int width = ParseIntOrZero(WidthBox.Text);
        int height = ParseIntOrZero(HeightBox.Text);
        _loading = true;
        try
        {
            SelectSizePreset(width, height);
        }
        finally
        {
            _loading = false;
        }
        Changed();
    }

    /// <summary>
    /// Three cases: the "off" item (null) zeroes the boxes and hides the grid; a ten-value curve
    /// fills the boxes; the custom marker (an empty array) keeps what was typed and shows the grid.
    /// </summary>
    private void OnEqPreset()
    {
        if (EqPresetBox.SelectedItem is not SettingPick<int[]> pick)
        {
            return;
        }
        _loading = true;
        try
        {
            if (pick.Value is not null && pick.Value.Length == 10)
            {
                for (int i = 0; i < 10; i++)
                {
                    _eq[i].Text = pick.Value[i].ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (pick.Value is null)
            {
                for (int i = 0; i < 10; i++)
                {
                    _eq[i].Text = "0";
                }
            }
        }
        finally
        {
            _loading = false;
        }
        EqGrid.Visibility = pick.Value is null ? Visibility.Collapsed : Visibility.Visible;
        Changed();
    }

    /// <summary>
    /// Preset changes write the boxes while guarded, so this handler reacts only to typing. Typing
    /// switches the preset to the custom item, the last in EqPresets.
    /// </summary>
    private void EqBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        _loading = true;
        try
        {
            EqPresetBox.SelectedItem = EqPresets[EqPresets.Count - 1];
        }
        finally
        {
            _loading = false;
        }
        EqGrid.Visibility = Visibility.Visible;
        Changed();
    }

    /// <summary>
    /// Runs inside Load's guard, so writing the boxes does not switch the preset to custom.
    /// </summary>
    private void LoadEq(int[] gains)
    {
        // A missing gain array, or one whose length is not ten, is shown as ten zeros.
        int[] values = gains is not null && gains.Length == 10 ? gains : new int[10];
        for (int i = 0; i < 10; i++)
        {
            _eq[i].Text = values[i].ToString(CultureInfo.InvariantCulture);
        }
        // All zeros select "off". An exact match selects that curve (for example 6, 5, 3 then
        // zeros selects the first real curve); anything else selects custom.
        SettingPick<int[]> preset = values.All(x => x == 0)
            ? EqPresets[0]
            : EqPresets.FirstOrDefault(p => p.Value is not null && p.Value.Length == 10 && p.Value.SequenceEqual(values)) ?? EqPresets[EqPresets.Count - 1];
        EqPresetBox.SelectedItem = preset;
        EqGrid.Visibility = preset.Value is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <param name="errors">항목(쪽 번호, 할 말) — <c>null</c>이면 모으지 않고 틀린 칸은 기본값으로 읽습니다.</param>
    private EncodeProfile Read(List<(int, string)>? errors)
    {
        // A fresh clone each time keeps this window from changing _start. Fields with no control
        // here, such as the trim points, pass through as they were.
        EncodeProfile p = _start.Clone();
        p.Container = ValueOf(ContainerBox, p.Container);
        p.VideoCodec = ValueOf(VideoCodecBox, p.VideoCodec);
        if (DeviceBox.SelectedItem is DeviceChoice device)
        {
            p.HardwareAuto = device.Auto;
            p.Hardware = device.Hardware;
            // The AV1 CPU encoder is only overwritten when the chosen device carries one;
            // otherwise the starting value stays.
            if (device.Av1Cpu.Length > 0)
            {
                p.Av1CpuEncoder = device.Av1Cpu;
            }
        }
        p.SpeedPreset = (SpeedPresetBox.SelectedItem as KnobChoice)?.Value ?? string.Empty;
        // A disabled knob box, or its placeholder, always gives empty text.
        p.CodecProfile = ProfileBox.IsEnabled ? (ProfileBox.SelectedItem as KnobChoice)?.Value ?? string.Empty : string.Empty;
        string level = LevelBox.IsEnabled ? (LevelBox.SelectedItem as KnobChoice)?.Value ?? string.Empty : string.Empty;
        p.CodecLevel = level == "auto" ? string.Empty : level;
        p.Tune = TuneBox.IsEnabled ? (TuneBox.SelectedItem as KnobChoice)?.Value ?? string.Empty : string.Empty;
        // 10-bit counts only when the box is enabled for this encoder.
        p.TenBit = TenBitBox.IsEnabled && TenBitBox.IsChecked == true;
        p.Rate = ValueOf(RateModeBox, RateMode.Quality);

        // Errors are collected only for fields the current mode uses. The others get null instead
        // of the list: bad text still falls back to its default, but silently. Example: in Bitrate
        // mode, a bad quality value keeps the starting quality without a message.
        bool encodes = p.VideoCodec != VideoCodecKind.Copy && p.VideoCodec != VideoCodecKind.None;
        bool byQuality = encodes && (p.Rate == RateMode.Quality || p.Rate == RateMode.Quantizer);
        // Empty quality keeps the starting profile's value; the range comes from the current knob.
        p.Quality = ReadNumber(QualityBox.Text, p.Quality, _knob.QualityMin, _knob.QualityMax, byQuality ? errors : null, 0, "화질 값");
        bool byBitrate = encodes && (p.Rate == RateMode.Bitrate || p.Rate == RateMode.TwoPass);
        // Empty is 0; otherwise 50 to 500000. In a bitrate mode, 0 is reported as missing just
        // below.
        p.VideoBitrateKbps = (int)ReadNumber(BitrateBox.Text, 0, 50, 500000, byBitrate ? errors : null, 0, "비트레이트(kbps)");
        if (byBitrate && p.VideoBitrateKbps <= 0)
        {
            errors?.Add((0, "비트레이트(kbps)를 적어 주세요"));
        }
        bool bySize = encodes && p.Rate == RateMode.TargetSize;
        p.TargetSizeMb = ReadNumber(TargetSizeBox.Text, 0, 0.1, 1e6, bySize ? errors : null, 0, "낼 파일 크기(MB)");
        if (bySize && p.TargetSizeMb <= 0)
        {
            errors?.Add((0, "낼 파일 크기(MB)를 적어 주세요"));
        }
        // The maximum bitrate is always checked; empty or 0 means none.
        p.MaxBitrateKbps = (int)ReadNumber(MaxRateBox.Text, 0, 0, 1e6, errors, 0, "최대 비트레이트(kbps)");
        string fps = (FpsBox.Text ?? string.Empty).Trim();
        // Empty text or the as-is marker gives 0; otherwise 1 to 240.
        p.Fps = fps.Length == 0 || fps == AsIs ? 0 : ReadNumber(fps, 0, 1, 240, errors, 0, "한 초에 몇 장");
        // Ticked gives Constant. Unticked keeps Variable only if the starting profile had it,
        // since no control chooses Variable; otherwise Auto.
        p.FpsHandling = CfrBox.IsChecked == true
            ? FpsMode.Constant
            : p.FpsHandling == FpsMode.Variable ? FpsMode.Variable : FpsMode.Auto;
        p.KeyframeSeconds = ReadNumber(KeyframeBox.Text, 0, 0.1, 60, errors, 0, "키 프레임 간격(초)");
        p.Width = ReadSize(WidthBox.Text, errors, "가로");
        p.Height = ReadSize(HeightBox.Text, errors, "세로");
        p.Fit = ValueOf(FitBox, p.Fit);
        p.AspectRatio = ValueOf(AspectBox, string.Empty);
        p.ResizeFilter = ValueOf(ResizeFilterBox, string.Empty);
        p.ToneMap = ToneMapBox.IsChecked == true ? ValueOf(ToneMapKindBox, ToneMapKind.Hable) : ToneMapKind.None;

        p.FlipHorizontal = FlipHBox.IsChecked == true;
        p.FlipVertical = FlipVBox.IsChecked == true;
        p.Deinterlace = DeinterlaceBox.IsChecked == true;
        p.Rotate = ValueOf(RotateBox, RotateKind.None);
        p.Brightness = ReadNumber(BrightnessBox.Text, 0, -1, 1, errors, 1, "밝기");
        p.Contrast = ReadNumber(ContrastBox.Text, 1, 0, 2, errors, 1, "대비");
        p.Saturation = ReadNumber(SaturationBox.Text, 1, 0, 3, errors, 1, "채도");
        p.Gamma = ReadNumber(GammaBox.Text, 1, 0.1, 10, errors, 1, "감마");
        p.Hue = ReadNumber(HueBox.Text, 0, -180, 180, errors, 1, "색상");
        int streams = ValueOf(VideoStreamsBox, 0);
        // Maps the stream item back: 99 gives All with index 0, 1 to 3 give Single with that
        // index, and 0 gives First.
        p.VideoStreams = streams == StreamAll ? VideoStreamKind.All : streams > 0 ? VideoStreamKind.Single : VideoStreamKind.First;
        p.VideoTrackIndex = streams == StreamAll ? 0 : streams;
        p.Sharpen = ValueOf(SharpenBox, 0.0);
        p.Crop = new EdgeBox
        {
            Left = (int)ReadNumber(CropLeftBox.Text, 0, 0, 8000, errors, 1, "자를 왼쪽"),
            Right = (int)ReadNumber(CropRightBox.Text, 0, 0, 8000, errors, 1, "자를 오른쪽"),
            Top = (int)ReadNumber(CropTopBox.Text, 0, 0, 8000, errors, 1, "자를 위"),
            Bottom = (int)ReadNumber(CropBottomBox.Text, 0, 0, 8000, errors, 1, "자를 아래"),
        };

        p.Subtitle = ValueOf(SubtitleModeBox, SubtitleMode.None);
        // Surrounding double quotes, as left by a pasted path, are stripped.
        p.SubtitlePath = (SubtitlePathBox.Text ?? string.Empty).Trim().Trim('"');
        // The file check runs on every Read, including silent previews, but is reported only when
        // errors are collected.
        if (p.SubtitlePath.Length > 0 && !File.Exists(p.SubtitlePath))
        {
            errors?.Add((2, "자막 파일이 없습니다: " + p.SubtitlePath));
        }
        string track = (SubtitleTrackBox.Text ?? string.Empty).Trim();
        // Empty text gives -1, meaning no track; otherwise 0 to 99.
        p.SubtitleTrackIndex = track.Length == 0 ? -1 : (int)ReadNumber(track, -1, 0, 99, errors, 2, "원본 안 자막 번호");
        // Burning or embedding needs either a subtitle file or a track inside the source.
        if ((p.Subtitle == SubtitleMode.Burn || p.Subtitle == SubtitleMode.Embed)
            && p.SubtitlePath.Length == 0 && p.SubtitleTrackIndex < 0)
        {
            errors?.Add((2, "자막을 넣으려면 자막 파일을 고르거나 원본 안 자막 번호를 적어 주세요"));
        }
        p.DropSubtitles = DropSubtitlesBox.IsChecked == true;
        string color = (FontColorBox.Text ?? string.Empty).Trim();
        // An invalid colour is reported and stored as empty text; a valid one is stored in upper
        // case.
        if (color.Length > 0 && !IsHexColor(color))
        {
            errors?.Add((2, "글자 색은 #FFFFFF 처럼 적어 주세요"));
            color = string.Empty;
        }
        p.SubtitleStyle = new SubtitleStyle
        {
            FontName = (FontBox.Text ?? string.Empty).Trim(),
            FontSize = (int)ReadNumber(FontSizeBox.Text, 0, 6, 200, errors, 2, "글꼴 크기"),
            FontColor = color.ToUpperInvariant(),
            OutlineWidth = ReadNumber(OutlineBox.Text, 0, 0, 20, errors, 2, "외곽선"),
            ShadowDepth = ReadNumber(ShadowBox.Text, 0, 0, 20, errors, 2, "그림자"),
            MarginLeft = (int)ReadNumber(MarginLeftBox.Text, 0, 0, 4000, errors, 2, "왼쪽 여백"),
            MarginRight = (int)ReadNumber(MarginRightBox.Text, 0, 0, 4000, errors, 2, "오른쪽 여백"),
            MarginVertical = (int)ReadNumber(MarginVBox.Text, 0, 0, 4000, errors, 2, "아래 여백"),
            Alignment = GetGridPosition(SubPosGrid),
            DelaySeconds = ReadNumber(SubDelayBox.Text, 0, -600, 600, errors, 2, "자막 시간"),
            ForceAssStyle = ForceAssBox.IsChecked == true,
            ScaledBorderAndShadow = ScaledBorderBox.IsChecked == true,
            FallbackFont = (FallbackFontBox.Text ?? string.Empty).Trim(),
        };

        p.AudioCodec = ValueOf(AudioCodecBox, p.AudioCodec);
        // Uses the Tag of the selected AAC item; anything else gives LC.
        p.AacProfile = (AacProfileBox.SelectedItem as ComboBoxItem)?.Tag is AacProfileKind aac ? aac : AacProfileKind.Lc;
        // Empty is 0; otherwise 8 to 1536 kbps.
        p.AudioBitrateKbps = (int)ReadNumber(AudioBitrateBox.Text, 0, 8, 1536, errors, 0, "오디오 비트레이트(kbps)");
        p.AudioChannels = ValueOf(ChannelsBox, AudioChannelKind.Original);
        p.SampleRate = ValueOf(SampleRateBox, 0);
        p.AudioTrackIndex = ValueOf(AudioTrackBox, -1);
        p.Normalize = ValueOf(NormalizeBox, AudioNormalizeKind.Off);
        p.VolumeDb = ReadNumber(VolumeBox.Text, 0, -60, 30, errors, 3, "볼륨(dB)");
        int[] gains = new int[10];
        // Gains are read only when a curve or custom is selected; "off" stores ten zeros.
        if ((EqPresetBox.SelectedItem as SettingPick<int[]>)?.Value is not null)
        {
            for (int i = 0; i < 10; i++)
            {
                gains[i] = (int)ReadNumber(_eq[i].Text, 0, -24, 24, errors, 3, "이퀄라이저 " + (i + 1).ToString(CultureInfo.InvariantCulture) + "번 칸");
            }
        }
        p.EqGains = gains;
        p.VocalRemove = VocalRemoveBox.IsChecked == true;
        p.ExtraStereo = ExtraStereoBox.IsChecked == true;
        p.Earwax = EarwaxBox.IsChecked == true;

        p.OutputPrefix = PrefixBox.Text ?? string.Empty;
        p.OutputSuffix = SuffixBox.Text ?? string.Empty;
        // Prefix and suffix are checked together against the characters a file name cannot hold.
        if ((p.OutputPrefix + p.OutputSuffix).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            errors?.Add((4, "이름에 쓸 수 없는 글자가 있습니다 (\\ / : * ? \" < > |)"));
        }
        p.OutputAddTime = AddTimeBox.IsChecked == true;
        p.OutputExtension = ContainerArgs.CleanExtension(ExtensionBox.Text);
        p.ExistingFile = ValueOf(ExistingBox, ExistingFileKind.Rename);
        // The language fields have no control here and are copied from the starting profile.
        MetadataSpec startMeta = _start.Metadata ?? new MetadataSpec();
        p.Metadata = new MetadataSpec
        {
            Title = (TitleBox.Text ?? string.Empty).Trim(),
            VideoLanguage = startMeta.VideoLanguage,
            AudioLanguage = startMeta.AudioLanguage,
            SubtitleLanguage = startMeta.SubtitleLanguage,
            StripSource = StripMetaBox.IsChecked == true,
        };

        string logoPath = (LogoPathBox.Text ?? string.Empty).Trim().Trim('"');
        // An empty logo path drops the logo, and the other logo fields are not read or checked.
        if (logoPath.Length == 0)
        {
            p.Logo = null;
        }
        else
        {
            if (!File.Exists(logoPath))
            {
                errors?.Add((4, "로고 그림이 없습니다: " + logoPath));
            }
            double start = ReadNumber(LogoStartBox.Text, 0, 0, 86400, errors, 4, "로고 나오는 때(시작)");
            double end = ReadNumber(LogoEndBox.Text, 0, 0, 86400, errors, 4, "로고 나오는 때(끝)");
            // An end of 0 means no end. Otherwise the end must be after the start; a start of 5
            // with an end of 5 is an error.
            if (end > 0 && end <= start)
            {
                errors?.Add((4, "로고 끝 시각이 시작보다 늦어야 합니다"));
            }
            p.Logo = new LogoSpec
            {
                ImagePath = logoPath,
                Position = Math.Max(1, GetGridPosition(LogoPosGrid)),
                MarginX = (int)ReadNumber(LogoMarginXBox.Text, 16, 0, 4000, errors, 4, "로고 여백(가로)"),
                MarginY = (int)ReadNumber(LogoMarginYBox.Text, 16, 0, 4000, errors, 4, "로고 여백(세로)"),
                WidthPx = (int)ReadNumber(LogoWidthBox.Text, 0, 0, 8000, errors, 4, "로고 크기(가로)"),
                HeightPx = (int)ReadNumber(LogoHeightBox.Text, 0, 0, 8000, errors, 4, "로고 크기(세로)"),
                Opacity = ValueOf(LogoOpacityBox, 1.0),
                StartSeconds = start,
                EndSeconds = end,
                FadeInSeconds = ReadNumber(LogoFadeInBox.Text, 0, 0, 60, errors, 4, "페이드 인"),
                FadeOutSeconds = ReadNumber(LogoFadeOutBox.Text, 0, 0, 60, errors, 4, "페이드 아웃"),
            };
        }

        string speed = (SpeedBox.Text ?? string.Empty).Trim();
        // Empty text gives 1, normal speed; otherwise 0.25 to 4.
        p.Speed = speed.Length == 0 ? 1 : ReadNumber(speed, 1, 0.25, 4, errors, 4, "빠르기");
        p.SpeedChangesPitch = SpeedPitchBox.IsChecked == true;
        p.Pitch = ReadNumber(PitchBox.Text, 1, 0.5, 2, errors, 4, "음 높이");
        p.HardwareDecode = HwDecodeBox.IsChecked == true;
        // The default decoder falls back to Software and each per-codec box to Inherit, matching
        // the lists built in FillStaticLists.
        p.Decoders = new DecoderSpec
        {
            Default = ValueOf(DecDefaultBox, DecoderKind.Software),
            H264 = ValueOf(DecH264Box, DecoderKind.Inherit),
            Hevc = ValueOf(DecHevcBox, DecoderKind.Inherit),
            Av1 = ValueOf(DecAv1Box, DecoderKind.Inherit),
            Vp9 = ValueOf(DecVp9Box, DecoderKind.Inherit),
            Mpeg2 = ValueOf(DecMpeg2Box, DecoderKind.Inherit),
            Vc1 = ValueOf(DecVc1Box, DecoderKind.Inherit),
        };
        p.RealtimeSpeed = RealtimeBox.IsChecked == true;
        p.Priority = ValueOf(PriorityBox, PriorityKind.Normal);
        p.Threads = ValueOf(ThreadsBox, 0);
        p.ExtraVideoFilters = (ExtraVideoBox.Text ?? string.Empty).Trim();
        p.ExtraAudioFilters = (ExtraAudioBox.Text ?? string.Empty).Trim();
        // Tokens are split on spaces and tabs only; quotes are not interpreted.
        p.CustomArguments = (CustomArgsBox.Text ?? string.Empty)
            .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        // Audio-only containers always drop subtitles and the logo, whatever the controls say.
        if (ContainerRules.IsAudioOnly(p.Container))
        {
            p.Subtitle = SubtitleMode.None;
            p.Logo = null;
        }
        return p;
    }

    /// <summary>가로·세로 칸 — 비우면 0(원본·비율대로), 홀수는 하나 올려 짝수로 맞춥니다.</summary>
    private static int ReadSize(string text, List<(int, string)>? errors, string what)
    {
        // "-1" is read like empty text: 0, meaning original size or keep the ratio.
        string value = (text ?? string.Empty).Trim();
        if (value.Length == 0 || value == "-1")
        {
            return 0;
        }
        // Only whole numbers from 16 to 8192 are accepted; anything else is reported and read as
        // 0.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int size) || size < 16 || size > 8192)
        {
            errors?.Add((0, what + ": 16~8192 사이 숫자로 적어 주세요 (비우면 원본·비율대로)"));
            return 0;
        }
        // Odd sizes are raised to even ones. Example: 1081 becomes 1082 and 8191 becomes 8192.
        return size % 2 != 0 ? size + 1 : size;
    }

    private static double ReadNumber(string text, double emptyValue, double min, double max, List<(int, string)>? errors, int page, string what)
    {
        // A comma is accepted as the decimal point, so "1,5" reads as 1.5.
        string value = (text ?? string.Empty).Trim().Replace(',', '.');
        if (value.Length == 0)
        {
            return emptyValue;
        }
        // Both bounds are inclusive and NaN is rejected. A rejected value is reported with its
        // bounds formatted by Num and replaced by emptyValue.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            && !double.IsNaN(number) && number >= min && number <= max)
        {
            return number;
        }
        errors?.Add((page, what + ": " + Num(min) + "~" + Num(max) + " 사이 숫자로 적어 주세요"));
        return emptyValue;
    }

    /// <summary>
    /// Used only to match size presets; invalid, zero or negative text gives 0.
    /// </summary>
    private static int ParseIntOrZero(string text) =>
        int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0 ? value : 0;

    private static bool IsHexColor(string s)
    {
        // Exactly a hash sign and six hex digits. Example: "#ff00AA" passes, "#FFF" fails.
        if (s.Length != 7 || s[0] != '#')
        {
            return false;
        }
        for (int i = 1; i < 7; i++)
        {
            if (!Uri.IsHexDigit(s[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>코덱·컨테이너에 따라 쓸 수 없는 칸을 잠급니다.</summary>
    private void RefreshEnables()
    {
        // Copy and None disable every encoding field and the whole video page; the subtitle page
        // is disabled for audio-only containers.
        VideoCodecKind video = ValueOf(VideoCodecBox, VideoCodecKind.H264);
        bool encodes = video != VideoCodecKind.Copy && video != VideoCodecKind.None;
        foreach (UIElement element in new UIElement[] { CodecMoreBox, RateModeBox, QualityBox, BitrateBox, TargetSizeBox, MaxRateBox, FpsBox, CfrBox, KeyframeBox, SizePresetBox, WidthBox, HeightBox, FitBox, AspectBox, ResizeFilterBox, ToneMapBox, PageVideo })
        {
            element.IsEnabled = encodes;
        }
        ToneMapKindBox.IsEnabled = encodes && ToneMapBox.IsChecked == true;
        PageSubtitle.IsEnabled = !ContainerRules.IsAudioOnly(ValueOf(ContainerBox, MediaContainer.Mp4));

        AudioCodecKind audio = ValueOf(AudioCodecBox, AudioCodecKind.Aac);
        bool audioEncodes = audio != AudioCodecKind.Copy && audio != AudioCodecKind.None;
        // FLAC and WAV take no bitrate.
        AudioBitrateBox.IsEnabled = audioEncodes && audio != AudioCodecKind.Flac && audio != AudioCodecKind.Wav;
        ChannelsBox.IsEnabled = audioEncodes;
        SampleRateBox.IsEnabled = audioEncodes;
        AacProfileBox.IsEnabled = audio == AudioCodecKind.Aac;
        foreach (UIElement element in new UIElement[] { NormalizeBox, VolumeBox, EqPresetBox, EqGrid, VocalRemoveBox, ExtraStereoBox, EarwaxBox })
        {
            element.IsEnabled = audioEncodes;
        }

        // An empty filter list means the filters were not probed, so the pitch controls stay
        // enabled.
        bool rubberband = _caps.Filters.Count == 0 || _caps.Filters.Contains("rubberband");
        PitchBox.IsEnabled = rubberband;
        SpeedPitchBox.IsEnabled = rubberband;
        PitchNote.Text = rubberband
            ? "1 이 원래 높이입니다. 1.2 면 조금 높게, 0.8 이면 조금 낮게."
            : "이 ffmpeg 에는 rubberband 가 없어 음 높이를 못 바꿉니다.";

        bool hasLogo = (LogoPathBox.Text ?? string.Empty).Trim().Length > 0;
        foreach (UIElement element in new UIElement[] { LogoPosGrid, LogoMarginXBox, LogoMarginYBox, LogoWidthBox, LogoHeightBox, LogoOpacityBox, LogoStartBox, LogoEndBox, LogoFadeInBox, LogoFadeOutBox })
        {
            // Logo settings need both an image path and video encoding.
            element.IsEnabled = hasLogo & encodes;
        }
    }

    /// <summary>칸이 바뀌면 요약·이름 보기·명령 보기를 다시 적습니다.</summary>
    private void Changed()
    {
        // Skipped during guarded updates; the guarded code calls Changed itself once the guard is
        // lowered.
        if (_loading)
        {
            return;
        }
        RefreshEnables();
        // A silent Read: invalid fields fall back to defaults, so the preview always has a profile
        // to show.
        EncodeProfile profile = Read(null);
        string device = string.Empty;
        // The device label is shown only for codecs that have a device choice.
        if (DeviceBox.SelectedItem is DeviceChoice choice
            && profile.VideoCodec is VideoCodecKind.H264 or VideoCodecKind.Hevc or VideoCodecKind.Av1)
        {
            device = choice.Short;
        }
        SummaryText.Text = string.Join("\n", SettingsSummary.Describe(profile, device));
        // Without a sample file, a placeholder name in the temp folder stands in for the input.
        string input = _sample.Length > 0 ? _sample : Path.Combine(Path.GetTempPath(), "원본.mp4");
        // The last argument is a predicate that answers false for every path.
        string? output = OutputNaming.Build(profile, input, string.Empty, DateTime.Now, _ => false);
        NameExample.Text = output is null ? string.Empty : "보기: " + Path.GetFileName(output);
        // For multi-pass plans only the final pass is shown; a failed plan shows its error
        // instead.
        EncodePlan plan = EncodePlanner.Build(profile, input, output ?? Path.Combine(Path.GetTempPath(), "낼것.mp4"));
        CommandPreview.Text = plan.Ok
            ? "ffmpeg " + string.Join(" ", plan.Passes[plan.Passes.Count - 1].Select(Show))
            : plan.Error;
    }

    /// <summary>
    /// Quotes an argument that contains a space, for display only.
    /// </summary>
    private static string Show(string arg) => arg.IndexOf(' ') < 0 ? arg : "\"" + arg + "\"";

    private void RefreshSwatch()
    {
        string text = (FontColorBox.Text ?? string.Empty).Trim();
        if (IsHexColor(text))
        {
            // A valid colour paints the swatch; otherwise it goes back to the theme's Surface
            // brush.
            FontColorSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(text));
            return;
        }
        FontColorSwatch.SetResourceReference(Border.BackgroundProperty, "Surface");
    }

    /// <summary>글꼴 목록은 영상·자막 칸을 처음 열 때 한 번만 채웁니다.</summary>
    private void EnsureFonts()
    {
        if (_fontsLoaded)
        {
            return;
        }
        _fontsLoaded = true;
        // The typed font names are saved before the lists are set and written back afterwards.
        string font = FontBox.Text ?? string.Empty;
        string fallback = FallbackFontBox.Text ?? string.Empty;
        XmlLanguage korean = XmlLanguage.GetLanguage("ko-kr");
        List<SettingPick<string>> fonts = [];
        try
        {
            foreach (FontFamily family in Fonts.SystemFontFamilies)
            {
                string source = family.Source;
                // When the family has a Korean name that differs from its source name, both are
                // shown; otherwise only the source.
                string label = family.FamilyNames.TryGetValue(korean, out string? local) && !string.IsNullOrEmpty(local) && local != source
                    ? local + " · " + source
                    : source;
                fonts.Add(new SettingPick<string>(source, label));
            }
        }
        catch
        {
            // 글꼴 목록을 못 읽어도 글꼴 이름은 직접 적을 수 있습니다.
        }
        // Families are deduplicated by source name, keeping the first, and sorted by label in the
        // current culture.
        fonts = fonts.GroupBy(x => x.Value).Select(g => g.First()).OrderBy(x => x.Label, StringComparer.CurrentCulture).ToList();

        bool was = _loading;
        _loading = true;
        try
        {
            // The text path points at Value, so a picked item fills the box with the family source
            // name, not the label.
            TextSearch.SetTextPath(FontBox, "Value");
            FontBox.ItemsSource = fonts;
            FontBox.Text = font;
            TextSearch.SetTextPath(FallbackFontBox, "Value");
            FallbackFontBox.ItemsSource = fonts;
            FallbackFontBox.Text = fallback;
        }
        finally
        {
            _loading = was;
        }
    }

    // ── 창 안 누름단추 ─────────────────────────────────

    private void ColorResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing reads back as the neutral values, and each cleared box refreshes the preview
        // through its own handler.
        BrightnessBox.Text = string.Empty;
        ContrastBox.Text = string.Empty;
        SaturationBox.Text = string.Empty;
        GammaBox.Text = string.Empty;
        HueBox.Text = string.Empty;
    }

    /// <summary>
    /// The same seven boxes are filled in FillStaticLists, and their values go into DecoderSpec in
    /// Read.
    /// </summary>
    private ComboBox[] DecoderBoxes() => [DecDefaultBox, DecH264Box, DecHevcBox, DecAv1Box, DecVp9Box, DecMpeg2Box, DecVc1Box];

    private void SubtitlePickButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog { Filter = "자막 파일|*.srt;*.ass;*.ssa;*.smi;*.vtt|모든 파일|*.*" };
        if (dialog.ShowDialog(this) == true)
        {
            SubtitlePathBox.Text = dialog.FileName;

            // 파일을 고르면 그것을 넣으려는 것 — 「넣지 않음」으로 두면 애써 고른 파일은 값으로만 남고 넣지 않습니다.
            if (ValueOf(SubtitleModeBox, SubtitleMode.None) == SubtitleMode.None)
            {
                SelectValue(SubtitleModeBox, SubtitleMode.Burn);
            }
        }
    }

    /// <summary>
    /// Position 0 leaves every cell unchecked; Read then stores alignment 0.
    /// </summary>
    private void SubPosClearButton_Click(object sender, RoutedEventArgs e)
    {
        SetGridPosition(SubPosGrid, 0);
        Changed();
    }

    private void LogoPickButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog { Filter = "그림 파일|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|모든 파일|*.*" };
        if (dialog.ShowDialog(this) == true)
        {
            LogoPathBox.Text = dialog.FileName;
        }
    }

    /// <summary>프리셋 값으로 되돌림 — 자르기 시작·끝은 이번 일의 것을 그대로 둡니다.</summary>
    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Restores the preset, but keeps this job's trim start and end.
        EncodeProfile profile = _base.Clone();
        profile.TrimStartSeconds = _start.TrimStartSeconds;
        profile.TrimEndSeconds = _start.TrimEndSeconds;
        Load(profile);
        FooterNote.Text = "프리셋 「" + _baseName + "」 값으로 되돌렸습니다.";
    }

    private void SavePresetButton_Click(object sender, RoutedEventArgs e)
    {
        SaveRow.Visibility = Visibility.Visible;
        if ((PresetNameBox.Text ?? string.Empty).Trim().Length == 0)
        {
            // User presets start with "★ ", which is stripped to reuse the name; any other name
            // gets a suffix instead.
            PresetNameBox.Text = _baseName.StartsWith("★ ", StringComparison.Ordinal) ? _baseName.Substring(2) : _baseName + " (내 것)";
        }
        _overwriteArmed = false;
        SavePresetConfirmButton.Content = "저장";
        PresetNameBox.Focus();
        PresetNameBox.SelectAll();
    }

    /// <summary>같은 이름이 있으면 한 번 더 눌러야 덮어씁니다.</summary>
    private void SavePresetConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Saving validates like Apply: the first error is shown and its page opened.
        List<(int, string)> errors = [];
        EncodeProfile profile = Read(errors);
        if (errors.Count > 0)
        {
            FooterNote.Text = errors[0].Item2;
            ShowPage(errors[0].Item1);
            return;
        }
        string name = (PresetNameBox.Text ?? string.Empty).Trim();
        // Trim points belong to one job, so they are cleared before saving.
        profile.TrimStartSeconds = 0;
        profile.TrimEndSeconds = 0;
        profile.Purpose = "내가 저장한 프리셋 (「" + _baseName + "」에서 고침)";
        // Save returns null on success or a message on failure. The names of the built-in presets
        // are passed along with the overwrite flag.
        string? error = UserPresetStore.Save(profile, name, _overwriteArmed, EncodePresets.All().Select(x => x.Name));
        if (error is null)
        {
            SavedPresetName = name;
            _overwriteArmed = false;
            SavePresetConfirmButton.Content = "저장";
            FooterNote.Text = "「" + name + "」으로 저장했습니다 — 프리셋 목록 아래 「★ " + name + "」에 있습니다.";
            return;
        }
        // An existing name is recognised by the message text. The first time, overwrite is armed
        // and the button text changes, so the next click overwrites.
        if (!_overwriteArmed && error.Contains("이미 있습니다", StringComparison.Ordinal))
        {
            _overwriteArmed = true;
            SavePresetConfirmButton.Content = "덮어쓰기";
            FooterNote.Text = error + " — 한 번 더 누르면 덮어씁니다.";
            return;
        }
        FooterNote.Text = error;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Result = null;
        CloseWith(false);
    }

    /// <summary>
    /// Apply shows the first error plus a count of the rest, and opens the page of the first error.
    /// </summary>
    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        List<(int, string)> errors = [];
        EncodeProfile profile = Read(errors);
        if (errors.Count > 0)
        {
            FooterNote.Text = errors[0].Item2
                + (errors.Count > 1 ? " (그 밖에 " + (errors.Count - 1).ToString(CultureInfo.InvariantCulture) + "군데)" : string.Empty);
            ShowPage(errors[0].Item1);
            return;
        }
        Result = profile;
        CloseWith(true);
    }

    /// <summary>대화상자로 열리지 않았으면 그냥 닫습니다.</summary>
    private void CloseWith(bool ok)
    {
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog; Close is used instead.
        try
        {
            DialogResult = ok;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }

    /// <summary>
    /// True if the full encoder list names it, or a probe entry with that name is listed.
    /// </summary>
    private bool HasEncoder(string name) =>
        _caps.AllEncoders.Contains(name) || _caps.Encoders.Any(e => e.Name == name && e.Listed);

    /// <summary>
    /// Matches only items of exactly SettingPick&lt;T&gt;. Example: ValueOf(ThreadsBox, 0) works
    /// because its items are SettingPick&lt;int&gt;.
    /// </summary>
    private static T ValueOf<T>(ComboBox box, T fallback) =>
        box.SelectedItem is SettingPick<T> pick ? pick.Value : fallback;

    /// <summary>
    /// With no match the first item is selected; an empty box is left alone.
    /// </summary>
    private static void SelectValue<T>(ComboBox box, T value)
    {
        foreach (object item in box.Items)
        {
            if (item is SettingPick<T> pick && EqualityComparer<T>.Default.Equals(pick.Value, value))
            {
                box.SelectedItem = item;
                return;
            }
        }
        if (box.Items.Count > 0)
        {
            box.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Handles lists of either double or int items; other items are skipped. With no numeric item,
    /// SelectedItem becomes null.
    /// </summary>
    private static void SelectNearest(ComboBox box, double value)
    {
        object? best = null;
        double bestDistance = double.MaxValue;
        foreach (object item in box.Items)
        {
            double candidate = item is SettingPick<double> d ? d.Value
                : item is SettingPick<int> n ? n.Value
                : double.NaN;
            if (double.IsNaN(candidate))
            {
                continue;
            }
            double distance = Math.Abs(candidate - value);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = item;
            }
        }
        box.SelectedItem = best;
    }

    /// <summary>
    /// Lets int values, such as Threads, use the double search.
    /// </summary>
    private static void SelectNearest(ComboBox box, int value) => SelectNearest(box, (double)value);

    /// <summary>
    /// Only an enabled item with the matching tag is selected; otherwise LC, the first item.
    /// </summary>
    private void SelectAac(AacProfileKind kind)
    {
        foreach (ComboBoxItem item in AacProfileBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is AacProfileKind tag && tag == kind && item.IsEnabled)
            {
                AacProfileBox.SelectedItem = item;
                return;
            }
        }
        AacProfileBox.SelectedIndex = 0;
    }

    /// <summary>숫자 자판 자리(7 8 9 / 4 5 6 / 1 2 3)로 고릅니다 — 0 이면 아무것도 고르지 않습니다.</summary>
    private static void SetGridPosition(UniformGrid grid, int position)
    {
        // Checks only the cell whose tag equals the position and unchecks all others; 0 checks
        // none.
        string tag = position.ToString(CultureInfo.InvariantCulture);
        foreach (RadioButton cell in grid.Children.OfType<RadioButton>())
        {
            cell.IsChecked = cell.Tag as string == tag;
        }
    }

    /// <summary>
    /// Returns the first checked cell with a numeric tag, or 0 when none is checked.
    /// </summary>
    private static int GetGridPosition(UniformGrid grid)
    {
        foreach (RadioButton cell in grid.Children.OfType<RadioButton>())
        {
            if (cell.IsChecked == true && int.TryParse(cell.Tag as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int position))
            {
                return position;
            }
        }
        return 0;
    }

    /// <summary>
    /// Up to three decimals, invariant culture. Example: 23.976 gives "23.976", 0.33333 gives
    /// "0.333" and 2.0 gives "2".
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>쪽마다 잘리는 칸이 있는지 주어진 크기로 재봅니다.</summary>
    public string SelfTestLayout(int width, int height)
    {
        // Each page is shown with the advanced codec section open and measured by LayoutProbe at
        // the given size. The seen and clipped counts are parsed from its report, and pages with
        // clipping are listed.
        List<string> clipped = [];
        int seen = 0;
        int cut = 0;
        for (int i = 0; i < _pages.Length; i++)
        {
            ShowPage(i);
            CodecMoreBox.IsExpanded = true;
            string report = LayoutProbe.Measure(this, width, height);
            seen += TakeNumber(report, "본것 ");
            int pageCut = TakeNumber(report, "잘림 ");
            cut += pageCut;
            if (pageCut > 0)
            {
                clipped.Add("쪽" + (i + 1).ToString(CultureInfo.InvariantCulture) + ": " + report);
            }
        }
        ShowPage(0);
        return width.ToString(CultureInfo.InvariantCulture) + "x" + height.ToString(CultureInfo.InvariantCulture)
            + " · 쪽 " + _pages.Length.ToString(CultureInfo.InvariantCulture)
            + " · 본것 " + seen.ToString(CultureInfo.InvariantCulture)
            + " · 잘림 " + cut.ToString(CultureInfo.InvariantCulture)
            + (clipped.Count > 0 ? " · " + string.Join(" / ", clipped) : string.Empty);
    }

    /// <summary>
    /// Reads the digits right after the marker text. A missing marker, or no digits, gives 0.
    /// </summary>
    private static int TakeNumber(string text, string after)
    {
        int at = text.IndexOf(after, StringComparison.Ordinal);
        if (at < 0)
        {
            return 0;
        }
        int start = at + after.Length;
        int end = start;
        while (end < text.Length && char.IsDigit(text[end]))
        {
            end++;
        }
        return int.TryParse(text.AsSpan(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
    }

    /// <summary>칸을 여럿 채워 보고 읽은 값·요약·명령을 돌려줍니다.</summary>
    public string SelfTestDrive(string logoPath)
    {
        // Controls are set without the guard, so each change cascades as a user edit would. For
        // example, choosing Mkv rebuilds the codec lists before Hevc is picked.
        SelectValue(ContainerBox, MediaContainer.Mkv);
        SelectValue(VideoCodecBox, VideoCodecKind.Hevc);
        RateModeBox.SelectedItem = RateModeBox.Items.OfType<SettingPick<RateMode>>().First(m => m.Value == RateMode.Quality);
        QualityBox.Text = "22";
        SelectValue(SizePresetBox, (1280, 720));
        SelectValue(FitBox, FitMode.FitBox);
        SelectValue(AspectBox, "16:9");
        FpsBox.Text = "30";
        CfrBox.IsChecked = true;
        KeyframeBox.Text = "2";
        DeinterlaceBox.IsChecked = true;
        FlipHBox.IsChecked = true;
        BrightnessBox.Text = "0.05";
        SelectValue(SharpenBox, 0.6);
        SelectValue(AudioCodecBox, AudioCodecKind.Opus);
        AudioBitrateBox.Text = "160";
        SelectValue(ChannelsBox, AudioChannelKind.Stereo);
        SelectValue(SampleRateBox, 48000);
        SelectValue(NormalizeBox, AudioNormalizeKind.DynaNorm);
        // Index 1 is the first real curve.
        EqPresetBox.SelectedItem = EqPresets[1];
        PrefixBox.Text = "블박_";
        HueBox.Text = "20";
        SelectValue(VideoStreamsBox, StreamAll);
        ScaledBorderBox.IsChecked = true;
        ExtensionBox.Text = ".MK4";
        SelectValue(DecDefaultBox, DecoderKind.Auto);
        SelectValue(DecHevcBox, DecoderKind.Software);
        if (!string.IsNullOrEmpty(logoPath))
        {
            LogoPathBox.Text = logoPath;
            SetGridPosition(LogoPosGrid, 3);
            LogoStartBox.Text = "1";
            LogoEndBox.Text = "5";
            LogoFadeInBox.Text = "0.5";
        }
        List<(int, string)> errors = [];
        // Read with errors collects validation messages; Changed then fills the summary and
        // command text included in the report.
        EncodeProfile profile = Read(errors);
        Changed();
        return "오류 " + errors.Count.ToString(CultureInfo.InvariantCulture)
            + (errors.Count > 0 ? " (" + errors[0].Item2 + ")" : string.Empty)
            + " · 새칸 색상=" + Num(profile.Hue)
            + " 스트림=" + profile.VideoStreams
            + " 스케일=" + (profile.SubtitleStyle.ScaledBorderAndShadow ? "예" : "아니오")
            + " 확장자=" + profile.OutputExtension
            + " 디코더=" + profile.Decoders.Default + "/" + profile.Decoders.Hevc
            + " · 인코더 " + CurrentEncoder()
            + " · 요약 " + SummaryText.Text.Replace("\n", " / ")
            + " · 명령 " + CommandPreview.Text;
    }

    /// <summary>
    /// Validates like Apply and sets Result, but does not close the window.
    /// </summary>
    public void ApplyForSelfTest()
    {
        List<(int, string)> errors = [];
        EncodeProfile profile = Read(errors);
        Result = errors.Count == 0 ? profile : null;
        if (errors.Count > 0)
        {
            FooterNote.Text = errors[0].Item2;
        }
    }

    /// <summary>접이 제목 글색이 테마의 글색과 같은지 재봅니다.</summary>
    public string SelfTestExpanderInk()
    {
        if (!IsLoaded)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -32000;
            Top = -32000;
            ShowInTaskbar = false;
            Show();
        }
        ShowPage(0);
        UpdateLayout();
        string header = "?";
        // Finds the Expander template's HeaderSite toggle and the first TextBlock inside it, to
        // compare its brush with the theme's Ink resource.
        if (CodecMoreBox.Template?.FindName("HeaderSite", CodecMoreBox) is ToggleButton site
            && FindTextBlock(site)?.Foreground is SolidColorBrush brush)
        {
            header = brush.Color.ToString();
        }
        string ink = TryFindResource("Ink") is SolidColorBrush inkBrush ? inkBrush.Color.ToString() : "?";
        return "접이제목=" + header + " 글=" + ink;
    }

    /// <summary>
    /// Depth-first search of the visual tree; the first TextBlock found in child order is returned.
    /// </summary>
    private static TextBlock? FindTextBlock(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBlock text)
            {
                return text;
            }
            TextBlock? inner = FindTextBlock(child);
            if (inner is not null)
            {
                return inner;
            }
        }
        return null;
    }

    /// <summary>컨테이너마다 코덱 목록이 알맞게 바뀌는지 재봅니다.</summary>
    public string SelfTestContainerRules()
    {
        List<string> lines = [];
        // Each container is selected with the guard down, so OnContainerChanged rebuilds the lists
        // before they are listed.
        foreach (MediaContainer container in new[] { MediaContainer.WebM, MediaContainer.Mp3, MediaContainer.Mp4 })
        {
            SelectValue(ContainerBox, container);
            lines.Add(container + "="
                + string.Join(",", VideoCodecBox.Items.OfType<SettingPick<VideoCodecKind>>().Select(x => x.Value))
                + "/"
                + string.Join(",", AudioCodecBox.Items.OfType<SettingPick<AudioCodecKind>>().Select(x => x.Value)));
        }
        return string.Join(" · ", lines);
    }

    /// <summary>「직접」 표식 — 길이 0 이라 어느 본과도 겹치지 않습니다.</summary>
    private static readonly int[] EqCustomMarker = [];

    /// <summary>
    /// The first entry, "off" (null), and the last, custom (the empty marker), are found by
    /// position in LoadEq and EqBox_TextChanged, so new curves belong between them.
    /// </summary>
    private static readonly List<SettingPick<int[]>> EqPresets =
    [
        new SettingPick<int[]>(null!, "안 씀"),
        new SettingPick<int[]>([6, 5, 3, 0, 0, 0, 0, 0, 0, 0], "저음 강조"),
        new SettingPick<int[]>([-3, -2, 0, 0, 2, 3, 4, 3, 0, 0], "목오디오 또렷하게"),
        new SettingPick<int[]>([0, 0, 0, 0, 0, 0, 2, 4, 5, 5], "고음 강조"),
        new SettingPick<int[]>([-8, -6, -3, 0, 0, 0, 0, 0, 0, 0], "저음 줄이기 (웅웅거림)"),
        new SettingPick<int[]>(EqCustomMarker, "직접 (아래 칸)"),
    ];

    /// <summary>
    /// The first entry, (0, 0), means original size; the last, (-1, -1), is custom and is found by
    /// position in SelectSizePreset.
    /// </summary>
    private static readonly List<SettingPick<(int, int)>> SizePresets =
    [
        new SettingPick<(int, int)>((0, 0), "원본 크기"),
        new SettingPick<(int, int)>((3840, 2160), "3840 × 2160 (4K)"),
        new SettingPick<(int, int)>((2560, 1440), "2560 × 1440 (QHD)"),
        new SettingPick<(int, int)>((1920, 1080), "1920 × 1080 (FHD)"),
        new SettingPick<(int, int)>((1280, 720), "1280 × 720 (HD)"),
        new SettingPick<(int, int)>((854, 480), "854 × 480"),
        new SettingPick<(int, int)>((640, 360), "640 × 360"),
        new SettingPick<(int, int)>((1080, 1920), "1080 × 1920 (세로 · 쇼츠)"),
        new SettingPick<(int, int)>((-1, -1), "직접 적기"),
    ];

    /// <summary>쪽(인코딩·영상·자막·오디오·그 밖)이 놓이는 칸 번호.</summary>
    private static readonly int[] TabOfPage = [0, 1, 1, 2, 3];
}
