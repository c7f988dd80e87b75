/*
 * Shows a live preview of how a fixed list of file paths would be renamed under the chosen preset
 * and input fields, and hands the chosen plan back to the caller. Each input change restarts a
 * short timer. When the timer fires, Recompute builds a recipe on the UI thread, runs
 * RenamePlanner.Plan on a worker task, and returns the result to the UI thread, where Show counts
 * the items and publishes Plan. A generation counter drops results that arrive after newer input
 * or after the window has closed. Photo dates and song tags are cached under a lock, so later
 * previews in the same window reuse them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DradeRa.Core.Config;
using DradeRa.Core.Formats.Audio;
using DradeRa.Core.Io;
using DradeRa.Ui;

namespace DradeRa.App;

/// <summary>이름 한꺼번에 바꾸기 창 + 바꾼 결과.</summary>
public partial class RenameWindow : Window
{
    private readonly List<string> _paths;
    /// <summary>
    /// Debounce timer: Schedule restarts it on every edit, so a preview is built only once typing
    /// has paused for 180 ms.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// The caches match paths case-insensitively. A null date is stored as well, so a file with no
    /// date is not read again.
    /// </summary>
    private readonly Dictionary<string, DateTime?> _dates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Id3Tags> _songs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards both caches, because the TakenAt and SongTags delegates run on the worker thread
    /// while the UI thread may start a new preview.
    /// </summary>
    private readonly object _cacheLock = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Recompute, RecomputeNow and Closed each bump this number; a continuation whose captured
    /// number no longer matches throws its result away.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Stays false while the constructor fills the find and replace boxes, so the TextChanged and
    /// SelectionChanged events that fires neither schedule nor build a preview.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set only by the ShowDialog below, because DialogResult can only be set on a window shown
    /// modally; otherwise OK simply closes the window.
    /// </summary>
    private bool _shownAsDialog;
    /// <summary>
    /// Separates closing through OK from any other close, which Closed turns into Plan = null.
    /// </summary>
    private bool _applied;

    /// <summary>이 창이 '적용'으로 정한 바꾸기 약속. null이면 바꾸지 않기로 했다.</summary>
    public RenamePlan? Plan { get; private set; }
    /// <summary>고른 묶음 이름.</summary>
    public string PresetId { get; private set; } = "number";
    /// <summary>바뀌는 파일 수.</summary>
    public int ChangeCount { get; private set; }
    /// <summary>그대로인 파일 수.</summary>
    public int SameCount { get; private set; }
    /// <summary>못 바꾸는 파일 수.</summary>
    public int ProblemCount { get; private set; }

    public RenameWindow(IReadOnlyList<string> paths)
    {
        InitializeComponent();
        // A null list becomes an empty one, and the copy keeps later changes to the caller's list
        // out of the preview.
        _paths = new List<string>(paths ?? Array.Empty<string>());

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // Stopping inside Tick makes the timer fire once per burst of edits instead of repeating
        // every 180 ms.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Recompute(); };

        // 입력이 바뀌면 잠시 기다렸다가 미리보기를 만든다 — 글자를 치는 동안 계산하지 않게
        foreach (var box in new[] { NewNameBox, StartNumberBox, FindBox, ReplaceBox, SeparatorBox,
            RemoveFirstBox, RemoveLastBox, PrefixBox, SuffixBox })
            box.TextChanged += (_, _) => Schedule();

        foreach (var box in new[] { UseRegexBox, ExtensionLowerBox, TidySpacesBox })
        {
            box.Checked += (_, _) => Schedule();
            box.Unchecked += (_, _) => Schedule();
        }
        DigitsBox.SelectionChanged += (_, _) => Schedule();
        ChoiceBox.SelectionChanged += (_, _) => Schedule();

        PresetList.ItemsSource = RenamePresets.All;
        PresetList.SelectionChanged += (_, _) => OnPresetChanged();

        OkButton.Click += (_, _) =>
        {
            // The button is disabled without changes, but this guard still matters when Click is
            // raised directly, as SelfTestClickOk does.
            if (Plan is not null && ChangeCount > 0)
            {
                // 다음에 같은 찾기·바꾸기 말이 그대로 나오게 한다
                try { SettingsStore.RememberRenameWords(FindBox.Text, ReplaceBox.Text); }
                catch { /* 기억 못 해도 바꾸기는 그대로 되어야 한다 */ }
                _applied = true;
                if (_shownAsDialog) DialogResult = true; else Close();
            }
        };

        SizeChanged += (_, _) => FitColumns();
        Closed += (_, _) =>
        {
            // Cancelling, stopping the timer and bumping the generation stops a pending or running
            // preview from calling Show after the window has closed.
            _cts?.Cancel();
            _debounce.Stop();
            _generation++;
            if (!_applied) Plan = null;
        };

        Title = "이름 한꺼번에 바꾸기 — 파일 " + _paths.Count.ToString(CultureInfo.InvariantCulture) + "개";

        try
        {
            // The boxes are filled before _ready is set, so restoring the saved words does not
            // start a preview by itself.
            var settings = SettingsStore.Current;
            FindBox.Text = settings.RenameFind ?? string.Empty;
            ReplaceBox.Text = settings.RenameReplace ?? string.Empty;
        }
        catch { /* 기억을 못 읽어도 창은 빈칸으로 연다 */ }

        // Setting _ready first lets SelectPreset reach OnPresetChanged, which builds the first
        // preview.
        _ready = true;
        SelectPreset(RenamePresets.DefaultFor(_paths));
    }

    /// <summary>고른 묶음을 화면에서 고른다 — 시험에서도 쓰므로 공개.</summary>
    public void SelectPreset(string id)
    {
        // Ids match case-sensitively. An unknown id falls back to the first preset instead of
        // leaving nothing selected.
        var items = RenamePresets.All;
        for (var i = 0; i < items.Count; i++)
        {
            if (string.Equals(items[i].Id, id, StringComparison.Ordinal)) { PresetList.SelectedIndex = i; return; }
        }
        PresetList.SelectedIndex = 0;
    }

    private void OnPresetChanged()
    {
        if (!_ready || PresetList.SelectedItem is not RenamePreset preset) return;

        PresetId = preset.Id;
        HintText.Text = preset.Hint;

        // This only decides which fields are visible. ReadInputs still reads the hidden fields,
        // and RenamePresets.Build decides which of them count.
        var fields = new HashSet<string>(RenamePresets.FieldsFor(preset.Id), StringComparer.Ordinal);
        SetShown(NewNameField, fields.Contains("NewName"));
        SetShown(StartNumberField, fields.Contains("StartNumber"));
        SetShown(DigitsField, fields.Contains("Digits"));
        SetShown(ChoiceField, fields.Contains("Choice"));
        SetShown(FindField, fields.Contains("Find"));
        SetShown(ReplaceField, fields.Contains("Replace"));
        SetShown(UseRegexBox, fields.Contains("UseRegex"));
        SetShown(ExtensionLowerBox, fields.Contains("ExtensionLower"));
        SetShown(TidySpacesBox, fields.Contains("TidySpaces"));
        SetShown(SeparatorField, fields.Contains("Separator"));
        SetShown(RemoveFirstField, fields.Contains("RemoveFirst"));
        SetShown(RemoveLastField, fields.Contains("RemoveLast"));
        SetShown(PrefixField, fields.Contains("Prefix"));
        SetShown(SuffixField, fields.Contains("Suffix"));

        // 이름 고르기 칸은 묶음이 바뀔 때 처음 값으로 돌아간다
        var choices = RenamePresets.ChoicesFor(preset.Id);
        ChoiceBox.ItemsSource = choices;
        ChoiceBox.SelectedIndex = choices.Count > 0 ? 0 : -1;

        // Called directly instead of through Schedule, so switching presets updates the preview
        // without the delay.
        Recompute();
    }

    private static void SetShown(UIElement element, bool shown)
    {
        element.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Schedule()
    {
        if (!_ready) return;
        // Stop followed by Start restarts the full interval, even if the timer was already
        // running.
        _debounce.Stop();
        _debounce.Start();
    }

    private RenameInputs ReadInputs()
    {
        // Digits is the selected index plus one, so index 2 gives 3 digits, and no selection also
        // gives 3. Numbers that fail to parse fall back to 1 for StartNumber and 0 for RemoveFirst
        // and RemoveLast.
        return new RenameInputs
        {
            NewName = NewNameBox.Text ?? string.Empty,
            StartNumber = ParseInt(StartNumberBox.Text, 1),
            Digits = DigitsBox.SelectedIndex >= 0 ? DigitsBox.SelectedIndex + 1 : 3,
            Choice = ChoiceBox.SelectedItem is RenameChoice choice ? choice.Value : string.Empty,
            Find = FindBox.Text ?? string.Empty,
            Replace = ReplaceBox.Text ?? string.Empty,
            UseRegex = UseRegexBox.IsChecked == true,
            ExtensionLower = ExtensionLowerBox.IsChecked == true,
            TidySpaces = TidySpacesBox.IsChecked == true,
            Separator = SeparatorBox.Text ?? string.Empty,
            RemoveFirst = ParseInt(RemoveFirstBox.Text, 0),
            RemoveLast = ParseInt(RemoveLastBox.Text, 0),
            Prefix = PrefixBox.Text ?? string.Empty,
            Suffix = SuffixBox.Text ?? string.Empty
        };
    }

    private static int ParseInt(string text, int fallback)
    {
        // Surrounding spaces are trimmed first, so " 12 " gives 12. Text that is not a number, or
        // that overflows int, gives the fallback.
        return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }

    /// <summary>약속 만들 때 쓰는 사진·음악 읽기 — 읽은 값은 창이 살아 있는 동안 그대로 쓴다.</summary>
    private RenameSources MakeSources()
    {
        return new RenameSources
        {
            TakenAt = path =>
            {
                // The metadata is read outside the lock, so slow file reads do not block other
                // lookups. Two threads may read the same path, and the last write wins with an
                // equal value.
                lock (_cacheLock) { if (_dates.TryGetValue(path, out var cached)) return cached; }
                var value = RenameMetadata.TakenAt(path);
                lock (_cacheLock) _dates[path] = value;
                return value;
            },
            SongTags = path =>
            {
                lock (_cacheLock) { if (_songs.TryGetValue(path, out var cached)) return cached; }
                var value = RenameMetadata.SongTags(path);
                lock (_cacheLock) _songs[path] = value;
                return value;
            },
            Exists = File.Exists
        };
    }

    /// <summary>묶음과 입력칸대로 미리보기를 다시 만든다 — 끝났을 때 그사이 입력이 바뀌었으면 버린다.</summary>
    private void Recompute()
    {
        // The recipe is built here on the UI thread because ReadInputs reads the controls. The
        // worker only gets the finished recipe, the path list and the sources.
        var recipe = RenamePresets.Build(PresetId, ReadInputs());
        var generation = ++_generation;
        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        // OK stays disabled until a fresh result arrives, so a plan from older inputs can't be
        // applied while the new one is being built.
        OkButton.IsEnabled = false;
        CountText.Text = "살펴보는 중...";
        var paths = _paths;
        var sources = MakeSources();

        Task.Run(() => RenamePlanner.Plan(paths, recipe, sources))
            .ContinueWith(t =>
            {
                if (generation != _generation) return; // 그사이 입력이 바뀜
                // IsFaulted is tested first, so t.Result is never read on a faulted task, where it
                // would throw. On failure the previous Plan is kept, but OK stays disabled.
                if (t.IsFaulted || t.Result is null)
                {
                    CountText.Text = "미리보기를 세지 못했습니다 - " + Labels.ErrorLine(t.Exception);
                    return;
                }
                Show(t.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>시험에서 기다리지 않아도 되게 — 곧바로 다시 만든다.</summary>
    public void RecomputeNow()
    {
        // Runs the planner right away on the calling thread. The bumped generation makes any async
        // preview still running drop its result, so it can't overwrite this one.
        _debounce.Stop();
        _generation++;
        var recipe = RenamePresets.Build(PresetId, ReadInputs());
        Show(RenamePlanner.Plan(_paths, recipe, MakeSources()));
    }

    private void Show(RenamePlan plan)
    {
        var rows = new List<PreviewRow>(plan.Items.Count);
        var changes = 0;
        var same = 0;
        var problems = 0;
        foreach (var item in plan.Items)
        {
            var oldName = Path.GetFileName(item.From);
            // A problem outranks everything else. The name check that follows is ordinal, so a
            // rename that only changes case, such as a.JPG to a.jpg, counts as a change.
            if (item.Problem is not null)
            {
                rows.Add(new PreviewRow { Old = oldName, New = "그대로 둡니다 · " + item.Problem, State = "problem" });
                problems++;
                continue;
            }
            if (string.Equals(item.From, item.To, StringComparison.Ordinal))
            {
                rows.Add(new PreviewRow { Old = oldName, New = "(바뀌지 않음)", State = "same" });
                same++;
                continue;
            }
            rows.Add(new PreviewRow { Old = oldName, New = Path.GetFileName(item.To), State = "change" });
            changes++;
        }

        PreviewList.ItemsSource = rows;
        // Plan and the three counts are published together and always describe the rows just
        // shown.
        Plan = plan;
        ChangeCount = changes;
        SameCount = same;
        ProblemCount = problems;

        CountText.Text = "바뀌는 것 " + changes.ToString(CultureInfo.InvariantCulture)
            + " · 그대로 " + same.ToString(CultureInfo.InvariantCulture)
            + " · 못 바꾸는 것 " + problems.ToString(CultureInfo.InvariantCulture);
        OkButton.Content = changes > 0
            ? "바꾸기 (" + changes.ToString(CultureInfo.InvariantCulture) + "개)"
            : "바꾸기";
        // The label and the enabled state both follow the change count, so "바꾸기 (3개)" appears only
        // when three files would change.
        OkButton.IsEnabled = changes > 0;

        FitColumns();
    }

    private void FitColumns()
    {
        // 스크롤바가 있을 수 있으니 약간 여유를 둔다 — 그래야 가로 스크롤이 생기지 않는다
        var usable = PreviewList.ActualWidth - 30;
        // Example: with a width of 530 the usable width is 500, so the old column gets 220 and the
        // new column 280. Below 200 usable, the widths are left as they are.
        if (usable < 200) return;
        ColOld.Width = Math.Floor(usable * 0.44);
        ColNew.Width = Math.Floor(usable - ColOld.Width);
    }

    /// <summary>
    /// This hides Window.ShowDialog, not overrides it. A call made through a Window-typed reference
    /// skips it, so _shownAsDialog stays false and OK then uses Close.
    /// </summary>
    public new bool? ShowDialog()
    {
        _shownAsDialog = true;
        return base.ShowDialog();
    }

    /// <summary>'바꾸기' 단추를 누른 것과 같은 동작 — 시험에서 쓴다.</summary>
    public void SelfTestClickOk()
    {
        // The Click handler runs even if the button is disabled, which is why the handler checks
        // the change count itself.
        OkButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>입력칸을 읽는다 — 시험에서 쓴다.</summary>
    public string SelfTestGet(string field) =>
        field switch
        {
            "Find" => FindBox.Text ?? string.Empty,
            "Replace" => ReplaceBox.Text ?? string.Empty,
            "NewName" => NewNameBox.Text ?? string.Empty,
            _ => string.Empty
        };

    /// <summary>입력칸에 값을 넣고 다시 계산한다 — 시험에서 쓴다.</summary>
    public void SelfTestSet(string field, string value)
    {
        // Values go through the controls' normal handlers, so they only schedule a delayed
        // preview; call RecomputeNow for a result right away. Checkboxes are checked only by "1",
        // and unknown field names are ignored.
        switch (field)
        {
            case "NewName": NewNameBox.Text = value; break;
            case "StartNumber": StartNumberBox.Text = value; break;
            case "Find": FindBox.Text = value; break;
            case "Replace": ReplaceBox.Text = value; break;
            case "UseRegex": UseRegexBox.IsChecked = value == "1"; break;
            case "ExtensionLower": ExtensionLowerBox.IsChecked = value == "1"; break;
            case "TidySpaces": TidySpacesBox.IsChecked = value == "1"; break;
            case "Separator": SeparatorBox.Text = value; break;
            case "RemoveFirst": RemoveFirstBox.Text = value; break;
            case "RemoveLast": RemoveLastBox.Text = value; break;
            case "Prefix": PrefixBox.Text = value; break;
            case "Suffix": SuffixBox.Text = value; break;
            case "Choice":
                // If several choices share the value, the last one is selected. If none matches,
                // the current selection stays.
                if (ChoiceBox.ItemsSource is IReadOnlyList<RenameChoice> set)
                    for (var i = 0; i < set.Count; i++)
                        if (set[i].Value == value) ChoiceBox.SelectedIndex = i;
                break;
        }
    }

    /// <summary>타일 글이 자리보다 길지 않은지 잰다 — 시험과 UI 확인에서 쓴다.</summary>
    public string SelfTestMeasure()
    {
        // UpdateLayout makes the tiles measure before their sizes are read. Tiles whose container
        // has not been created yet are skipped and not counted.
        UpdateLayout();
        var tiles = 0;
        var overflow = 0;
        var maxHeight = 0d;
        for (var i = 0; i < PresetList.Items.Count; i++)
        {
            if (PresetList.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem tile) continue;
            tiles++;
            var text = FindText(tile);
            if (text is null) continue;
            maxHeight = Math.Max(maxHeight, text.ActualHeight);
            // A tile counts as crowded when its text is taller than 36 or wider than the tile,
            // with half a pixel allowed for rounding.
            if (text.ActualHeight > 36 || text.ActualWidth > tile.ActualWidth + 0.5) overflow++;
        }
        return "타일 " + tiles.ToString(CultureInfo.InvariantCulture)
            + " · 붐빈 타일 " + overflow.ToString(CultureInfo.InvariantCulture)
            + " · 가장 높은 글 " + Math.Round(maxHeight).ToString(CultureInfo.InvariantCulture) + "px"
            + " · 미리보기 줄 " + PreviewList.Items.Count.ToString(CultureInfo.InvariantCulture);
    }

    private static TextBlock? FindText(DependencyObject root)
    {
        // Searches depth-first and returns the first TextBlock found in the tile's visual tree, or
        // null if there is none.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBlock text) return text;
            if (FindText(child) is { } inner) return inner;
        }
        return null;
    }

    /// <summary>미리보기에 쓰는 한 줄.</summary>
    public sealed class PreviewRow
    {
        public string Old { get; set; } = string.Empty;
        public string New { get; set; } = string.Empty;
        /// <summary>
        /// Holds "problem", "same" or "change", as set by Show.
        /// </summary>
        public string State { get; set; } = string.Empty;
    }
}
