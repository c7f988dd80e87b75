using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DradeRa.Core.Formats.Fonts;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Ui;
using Path = System.IO.Path;

namespace DradeRa.App;

/// <summary>
/// PDF 작업 칸 — 끌어다 놓은 PDF 한 벌을 손질한다. 쪽 정리(돌리기 · 복제 · 빈 쪽 · 끼우기 · 여백 자르기 · 지우기 ·
/// 끌어서 차례 바꾸기), 채우기(글 · 날짜 · 체크 · 도장을 쪽 위에 얹고 서식 칸은 바로 채움), 글 보기(쪽의 글을 골라
/// 옮기거나 찾기). 손질은 모두 메모리의 바이트에 하고, 되돌리기는 손질하기 전의 바이트를 쌓아 둔다.
/// 파일에는 「새 파일로 저장」을 누를 때만 쓴다. 쪽 셈은 Core 에 맡기고, 쪽 그림은 윈도의 PDF 엔진으로 그린다.
/// </summary>
public partial class PdfWorkspace : UserControl
{
    private readonly ObservableCollection<object> _tiles = new();
    private readonly AddTileMarker _addTile = new();
    private readonly List<OverlayItem> _marks = new();
    private readonly Dictionary<OverlayImage, BitmapSource> _stampPictures = new(ReferenceEqualityComparer.Instance);

    private string _path = string.Empty;
    private byte[] _working = Array.Empty<byte>();
    private byte[] _saved = Array.Empty<byte>();
    private ByteHistory _history = new();
    private PdfWorkMode _mode = PdfWorkMode.Pages;
    private PdfRenderSession? _session;
    private PdfDocument? _doc;
    private List<OverlayPageView> _views = new();
    private List<PdfFormFill.Widget> _fields = new();
    private PdfTextResult? _text;
    private byte[]? _textFor;
    private int _pageCount;
    private int _current;
    private int _busy;
    private int _rendering;
    private int _loadSeq;
    private bool _locked;
    private bool _modeLoading;
    private string _lastSaid = string.Empty;
    private byte[] _busyFrom = Array.Empty<byte>();

    private FillTool _tool = FillTool.Select;
    private OverlayImage? _stamp;
    private OverlayItem? _picked;
    private double _scale = 1;
    private TextBox? _typing;
    private string? _typingOld;
    private OverlayItem? _dragMark;
    private bool _dragResize;
    private Point _dragFrom;
    private Rect _dragStart;
    private Shape? _rubber;

    private Point _tileDown;
    private PageCard? _tilePressed;

    /// <summary>상태 줄에 보일 말.</summary>
    public event Action<string>? Said;

    /// <summary>새 파일로 저장한 뒤 — (앞의 경로, 새 경로).</summary>
    public event Action<string, string>? Saved;

    /// <summary>잠긴 PDF 에서 「암호 풀기」를 눌렀을 때.</summary>
    public event Action? UnlockRequested;

    /// <summary>열 파일을 묻는다 — (제목, 거르개) → 경로, 그만두면 null.</summary>
    public Func<string, string, string?>? AskOpenPath { get; set; }

    /// <summary>저장할 자리를 묻는다 — (제목, 거르개, 권하는 경로) → 경로, 그만두면 null.</summary>
    public Func<string, string, string, string?>? AskSavePath { get; set; }

    /// <summary>기본 한글 글꼴의 경로.</summary>
    public Func<string?>? KoreanFontPath { get; set; }

    /// <summary>글꼴 칸에 넣을 고름 — {보일 이름, 글꼴 경로(TTC 는 「경로#번호」)}.</summary>
    public Func<IReadOnlyList<KeyValuePair<string, string>>>? FillFontChoices { get; set; }

    /// <summary>저장하지 않은 손질(또는 아직 굽지 않은 얹은 것)이 있는가.</summary>
    public bool IsDirty => !ReferenceEquals(_working, _saved) || _marks.Count > 0;

    /// <summary>싣거나 손질하거나 쪽 그림을 그리는 중인가.</summary>
    public bool IsBusy => _busy > 0 || _rendering > 0;

    public int PageCount => _pageCount;

    public PdfWorkspace()
    {
        InitializeComponent();
        TileList.ItemsSource = _tiles;
        foreach (FillTool tool in Enum.GetValues<FillTool>())
        {
            var button = new RadioButton
            {
                GroupName = "FillTool", Content = FillTools.Label(tool), Tag = tool, Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 2, 0), ToolTip = FillTools.Hint(tool), IsChecked = tool == FillTool.Select,
                Style = (Style)FindResource(typeof(ToggleButton)),
            };
            button.Checked += (_, _) => PickTool(tool);
            ToolPanel.Children.Add(button);
        }
        SizeBox.ItemsSource = new[] { "8", "9", "10", "11", "12", "14", "16", "18", "20", "24", "28", "36" };
        SizeBox.Text = "12";
        ColorBox.ItemsSource = new List<SettingPick<Color>>
        {
            new(Colors.Black, "검정"), new(Color.FromRgb(20, 60, 190), "파랑"), new(Color.FromRgb(200, 30, 30), "빨강"),
        };
        ColorBox.SelectedIndex = 0;
        Wire();
        ShowMode();
    }

    private void Wire()
    {
        PagesModeButton.Checked += (_, _) => { if (!_modeLoading) _ = SetModeAsync(PdfWorkMode.Pages); };
        FillModeButton.Checked += (_, _) => { if (!_modeLoading) _ = SetModeAsync(PdfWorkMode.Fill); };
        TextModeButton.Checked += (_, _) => { if (!_modeLoading) _ = SetModeAsync(PdfWorkMode.Text); };

        UndoButton.Click += async (_, _) => await UndoAsync();
        RedoButton.Click += async (_, _) => await RedoAsync();
        SaveButton.Click += async (_, _) => await SaveAsync(null);

        RotateLeftButton.Click += async (_, _) => await RotateAsync(Picked(), 270);
        RotateRightButton.Click += async (_, _) => await RotateAsync(Picked(), 90);
        DuplicateButton.Click += async (_, _) => await DuplicateAsync(Picked());
        BlankButton.Click += async (_, _) => await InsertBlankAsync();
        InsertButton.Click += async (_, _) => await AskInsertPdfAsync(Picked().DefaultIfEmpty(0).Max());
        DeleteButton.Click += async (_, _) => await DeletePagesAsync(Picked());
        CropButton.Click += (_, _) => CropPanel.Visibility = CropPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        ApplyCropButton.Click += async (_, _) => await CropAsync();
        ClearCropButton.Click += async (_, _) => await ClearCropAsync();
        CloseCropButton.Click += (_, _) => CropPanel.Visibility = Visibility.Collapsed;
        UnlockButton.Click += (_, _) => UnlockRequested?.Invoke();

        TileList.SelectionChanged += (_, _) => OnTilesPicked();
        TileList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnTileButton));
        TileList.MouseDoubleClick += OnTileDoubleClick;
        TileList.PreviewMouseLeftButtonDown += OnTilePress;
        TileList.PreviewMouseMove += OnTileDragMove;
        TileList.DragOver += OnTileDragOver;
        TileList.DragLeave += (_, _) => ClearDropEdges();
        TileList.Drop += OnTileDrop;

        PrevPageButton.Click += async (_, _) => await GoToPageAsync(_current - 1);
        NextPageButton.Click += async (_, _) => await GoToPageAsync(_current + 1);
        MarkLayer.MouseLeftButtonDown += OnMarkPress;
        MarkLayer.MouseMove += OnMarkMove;
        MarkLayer.MouseLeftButtonUp += OnMarkRelease;
        ClearMarksButton.Click += (_, _) => { ClearMarks(); RedrawMarks(); Say("얹은 것을 모두 거두었습니다"); };

        FindButton.Click += (_, _) => FindNext();
        FindBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { FindNext(); e.Handled = true; } };
        CopyButton.Click += (_, _) => CopyText();

        SizeChanged += async (_, e) =>
        {
            if (_mode == PdfWorkMode.Fill && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 40) await ShowPageAsync();
        };
    }

    // ── 싣기 · 내리기 ────────────────────────────────────────────────

    /// <summary>PDF 를 싣는다. keep 이 있으면 남겨 둔 손질(바이트 · 되돌리기 · 모드 · 쪽 그림)을 되살린다.</summary>
    public async Task LoadAsync(string path, PdfWorkSnapshot? keep)
    {
        int seq = ++_loadSeq;
        _busy++;
        try
        {
            ClearMarks();
            _path = path ?? string.Empty;
            LoadNote.Text = "PDF 를 싣는 중입니다";
            LoadNote.Visibility = Visibility.Visible;
            if (keep != null)
            {
                _working = keep.Working;
                _saved = keep.Saved;
                _history = keep.History ?? new ByteHistory();
            }
            else
            {
                byte[] bytes = Array.Empty<byte>();
                try { if (_path.Length > 0) bytes = await File.ReadAllBytesAsync(_path); }
                catch (Exception ex) { Say("PDF 를 읽지 못했습니다 - " + Labels.ErrorLine(ex)); }
                if (seq != _loadSeq) return;
                _working = _saved = bytes;
                _history = new ByteHistory();
            }
            _current = 0;
            _text = null;
            await ShowDocumentAsync(keep?.Thumbs);
            if (seq != _loadSeq) return;
            await SetModeAsync(keep?.Mode ?? _mode);
            if (_pageCount > 0 && !_locked)
                Say(Path.GetFileName(_path) + " · " + _pageCount.ToString(CultureInfo.InvariantCulture) + "쪽"
                    + (IsDirty ? " · 저장하지 않은 손질을 되살렸습니다" : string.Empty));
        }
        finally { _busy--; RefreshBars(); }
    }

    /// <summary>실린 PDF 를 내린다 — 남은 손질은 버린다.</summary>
    public void Unload()
    {
        _loadSeq++;
        _session?.Dispose();
        _session = null;
        _doc = null;
        _tiles.Clear();
        _views = new List<OverlayPageView>();
        _fields = new List<PdfFormFill.Widget>();
        _working = _saved = Array.Empty<byte>();
        _history = new ByteHistory();
        _text = null;
        _textFor = null;
        _pageCount = 0;
        _path = string.Empty;
        ClearMarks();
        PageImage.Source = null;
        MarkLayer.Children.Clear();
        FieldLayer.Children.Clear();
        PageTextBox.Text = string.Empty;
        CropPanel.Visibility = Visibility.Collapsed;
        LockBanner.Visibility = Visibility.Collapsed;
        RefreshBars();
    }

    /// <summary>지금 손질을 남겨 둘 그릇 — 얹은 것은 구워 넣는다. 굽지 못하면 null(옮기지 않는다).</summary>
    public async Task<PdfWorkSnapshot?> SnapshotAsync()
    {
        if (_busy > 0)
        {
            Say("손질하는 중입니다 — 끝난 뒤에 다른 파일로 옮겨 주세요");
            return null;
        }
        if (!await ApplyMarksAsync()) return null;
        List<BitmapSource?> thumbs = Thumbs();
        return new PdfWorkSnapshot
        {
            History = _history,
            Mode = _mode,
            Working = _working,
            Saved = _saved,
            Thumbs = thumbs.All(t => t != null) ? thumbs.Select(t => t!).ToArray() : Array.Empty<BitmapSource>(),
        };
    }

    /// <summary>바이트가 바뀐 뒤 쪽 보기 · 타일 · 잠금 표시를 새로 맞춘다. thumbs 는 새 차례대로 옮겨 쓸 쪽 그림.</summary>
    private async Task ShowDocumentAsync(IReadOnlyList<BitmapSource?>? thumbs)
    {
        // 기다리는 사이 다른 바이트가 실리면(다른 PDF · 다음 손질) 이 보기는 그만둔다.
        byte[] bytes = _working;
        // 한 번 열어 잠김 · 쪽 크기 · 쪽이 없는 까닭을 모두 이 문서에서 읽는다.
        (bool locked, PdfDocument? doc, List<OverlayPageView> views) = bytes.Length > 0
            ? await Task.Run(() =>
            {
                PdfDocument opened = PdfDocument.Open(bytes);
                return opened.IsEncrypted ? (true, (PdfDocument?)null, new List<OverlayPageView>()) : (false, opened, PdfOverlay.PageViews(opened));
            })
            : (false, null, new List<OverlayPageView>());
        PdfRenderSession? session = bytes.Length > 0 ? await PdfRenderSession.OpenAsync(bytes) : null;
        if (!ReferenceEquals(bytes, _working))
        {
            session?.Dispose();
            return;
        }
        (_locked, _doc, _views) = (locked, doc, views);
        _session?.Dispose();
        _session = session;
        _pageCount = _views.Count > 0 ? _views.Count : _session is { Ok: true } ? _session.PageCount : 0;
        if (_current >= _pageCount) _current = Math.Max(0, _pageCount - 1);

        _tiles.Clear();
        for (int i = 0; i < _pageCount; i++)
        {
            _tiles.Add(new PageCard
            {
                Position = i + 1,
                IsCurrent = i == _current,
                Thumbnail = thumbs != null && thumbs.Count == _pageCount ? thumbs[i] : null,
            });
        }
        if (_pageCount > 0 && !_locked) _tiles.Add(_addTile);
        MarkBadges();

        LockBanner.Visibility = _locked ? Visibility.Visible : Visibility.Collapsed;
        LockText.Text = "암호가 걸린 PDF 입니다 — 손질하려면 먼저 「암호 풀기」로 풀어 주세요";
        if (_pageCount == 0)
        {
            LoadNote.Text = _working.Length == 0 ? "PDF 를 끌어다 놓으세요"
                : _locked ? "잠긴 PDF 라 쪽을 보여 드리지 못합니다"
                : "쪽을 찾지 못했습니다 - " + (_doc!.WhyNoPages(_session?.Error ?? "까닭을 모르겠습니다"));
            LoadNote.Visibility = Visibility.Visible;
            if (_working.Length > 0) Say(LoadNote.Text);
        }
        else LoadNote.Visibility = Visibility.Collapsed;
        if (_session is { Ok: false } && _pageCount > 0) Say("쪽 그림을 그리지 못합니다 - " + _session.Error);
        if (_session != null) RenderThumbs(_session);
        if (_mode == PdfWorkMode.Fill) await ShowPageAsync();
        if (_mode == PdfWorkMode.Text) await ShowTextAsync();
        RefreshBars();
    }

    /// <summary>빈 타일의 쪽 그림을 차례로 그린다(앞의 <see cref="PdfRenderer.MaxPages"/>쪽까지). 그리는 사이에 문서가 바뀌면 멈춘다.</summary>
    private async void RenderThumbs(PdfRenderSession session)
    {
        _rendering++;
        try
        {
            foreach (PageCard card in _tiles.OfType<PageCard>().ToList())
            {
                if (!ReferenceEquals(session, _session) || !session.Ok || card.Position > PdfRenderer.MaxPages) return;
                if (card.Thumbnail == null) card.Thumbnail = await session.RenderAsync(card.Position - 1, PdfRenderer.ThumbnailWidth);
            }
        }
        catch (Exception ex) { Say("쪽 그림을 그리지 못했습니다 - " + Labels.ErrorLine(ex)); }
        finally { _rendering--; }
    }

    private List<BitmapSource?> Thumbs() => _tiles.OfType<PageCard>().Select(c => c.Thumbnail).ToList();

    // ── 모드 ─────────────────────────────────────────────────────────

    /// <summary>쪽 정리 · 채우기 · 글 보기로 바꾼다. 채우기를 떠날 때는 얹은 것을 구워 넣는다.</summary>
    public async Task SetModeAsync(PdfWorkMode mode)
    {
        if (_locked && mode != PdfWorkMode.Pages)
        {
            Say("잠긴 PDF 는 쪽만 볼 수 있습니다 — 먼저 암호를 풀어 주세요");
            mode = PdfWorkMode.Pages;
        }
        if (_mode == PdfWorkMode.Fill && mode != PdfWorkMode.Fill && !await ApplyMarksAsync()) mode = PdfWorkMode.Fill;
        _mode = mode;
        ShowMode();
        if (mode == PdfWorkMode.Fill) await ShowPageAsync();
        else if (mode == PdfWorkMode.Text) await ShowTextAsync();
    }

    private void ShowMode()
    {
        _modeLoading = true;
        try
        {
            PagesModeButton.IsChecked = _mode == PdfWorkMode.Pages;
            FillModeButton.IsChecked = _mode == PdfWorkMode.Fill;
            TextModeButton.IsChecked = _mode == PdfWorkMode.Text;
        }
        finally { _modeLoading = false; }
        PagesBar.Visibility = _mode == PdfWorkMode.Pages ? Visibility.Visible : Visibility.Collapsed;
        FillBar.Visibility = _mode == PdfWorkMode.Fill ? Visibility.Visible : Visibility.Collapsed;
        TextBar.Visibility = _mode == PdfWorkMode.Text ? Visibility.Visible : Visibility.Collapsed;
        TileList.Visibility = _mode == PdfWorkMode.Pages ? Visibility.Visible : Visibility.Collapsed;
        FillView.Visibility = _mode == PdfWorkMode.Fill ? Visibility.Visible : Visibility.Collapsed;
        PageTextBox.Visibility = _mode == PdfWorkMode.Text ? Visibility.Visible : Visibility.Collapsed;
        if (_mode != PdfWorkMode.Pages) CropPanel.Visibility = Visibility.Collapsed;
        if (_mode == PdfWorkMode.Fill) EnsureFonts();
        HintText.Text = _mode == PdfWorkMode.Fill ? FillTools.Hint(_tool) : PdfWorkModes.Guide(_mode);
    }

    /// <summary>단추를 지금 상태에 맞게 켜고 끈다.</summary>
    private void RefreshBars()
    {
        bool open = _pageCount > 0 && !_locked && _busy == 0;
        foreach (UIElement part in new UIElement[] { PagesBar, FillBar, TextBar, CropPanel, FillModeButton, TextModeButton })
            part.IsEnabled = open;
        UndoButton.IsEnabled = _busy == 0 && (_history.CanUndo || (_mode == PdfWorkMode.Fill && _marks.Count > 0));
        RedoButton.IsEnabled = _busy == 0 && _history.CanRedo;
        SaveButton.IsEnabled = open;
        TileList.AllowDrop = open;
    }

    // ── 손질 공통 ────────────────────────────────────────────────────

    private string Say(string text)
    {
        _lastSaid = text;
        Said?.Invoke(text);
        return text;
    }

    /// <summary>한 번에 손질 하나 — 도는 동안 단추를 잠그고, 깨지면 까닭을 알린다.</summary>
    private async Task<string> Busy(Func<Task<string>> work)
    {
        if (_busy > 0) return Say("앞의 손질을 하는 중입니다");
        if (_working.Length == 0 || _pageCount == 0) return Say("손질할 PDF 가 없습니다");
        if (_locked) return Say("잠긴 PDF 입니다 — 먼저 「암호 풀기」로 풀어 주세요");
        _busy++;
        _busyFrom = _working;
        RefreshBars();
        try { return await work(); }
        catch (Exception ex) { return Say("손질하지 못했습니다 - " + Labels.ErrorLine(ex)); }
        finally { _busy--; RefreshBars(); }
    }

    /// <summary>Core 가 지은 새 PDF 를 받는다 — 앞의 바이트를 되돌리기에 쌓고 보기를 새로 맞춘다.</summary>
    private async Task<string> CommitAsync(PdfBuildResult r, string done, IReadOnlyList<BitmapSource?>? carried)
    {
        if (!ReferenceEquals(_busyFrom, _working)) return Say("그사이 다른 PDF 를 실어 이 손질은 버렸습니다");
        if (r.Error != null || r.Data.Length == 0) return Say("손질하지 못했습니다 - " + (r.Error ?? "까닭을 모르겠습니다"));
        _history.Push(_working);
        _working = r.Data;
        await ShowDocumentAsync(carried);
        return Say(done);
    }

    /// <summary>고른 쪽(1부터) — 고른 것이 없으면 지금 쪽.</summary>
    private List<int> Picked()
    {
        var picked = _tiles.OfType<PageCard>().Where(c => c.Selected).Select(c => c.Position).OrderBy(p => p).ToList();
        if (picked.Count == 0 && _pageCount > 0) picked.Add(_current + 1);
        return picked;
    }

    private static string PagesText(IReadOnlyList<int> pages) =>
        pages.Count == 1 ? pages[0].ToString(CultureInfo.InvariantCulture) + "쪽" : "쪽 " + pages.Count.ToString(CultureInfo.InvariantCulture) + "개";

    // ── 쪽 정리 ──────────────────────────────────────────────────────

    private Task<string> RotateAsync(List<int> pages, int degrees) => Busy(async () =>
    {
        byte[] source = _working;
        PdfBuildResult r = await Task.Run(() => PdfPageOps.Rotate(source, pages, degrees));
        List<BitmapSource?> carried = Thumbs();
        foreach (int p in pages) carried[p - 1] = null;
        return await CommitAsync(r, PagesText(pages) + "을 " + (degrees == 90 ? "오른쪽" : "왼쪽") + "으로 돌렸습니다", carried);
    });

    private Task<string> DeletePagesAsync(List<int> pages) => Busy(async () =>
    {
        if (pages.Count >= _pageCount) return Say("모든 쪽을 지울 수는 없습니다");
        byte[] source = _working;
        PdfBuildResult r = await Task.Run(() => PdfPageOps.Remove(source, pages));
        List<BitmapSource?> carried = Thumbs().Where((_, i) => !pages.Contains(i + 1)).ToList();
        _current = Math.Min(_current, _pageCount - pages.Count - 1);
        return await CommitAsync(r, PagesText(pages) + "을 지웠습니다", carried);
    });

    private Task<string> DuplicateAsync(List<int> pages) => Busy(async () =>
    {
        byte[] source = _working;
        PdfBuildResult r = await Task.Run(() => PdfPageEdits.Duplicate(source, pages));
        List<BitmapSource?> old = Thumbs(), carried = new();
        for (int i = 0; i < old.Count; i++)
        {
            carried.Add(old[i]);
            if (pages.Contains(i + 1)) carried.Add(old[i]);
        }
        return await CommitAsync(r, PagesText(pages) + "을 복제했습니다", carried);
    });

    private Task<string> InsertBlankAsync() => Busy(async () =>
    {
        int after = Picked().DefaultIfEmpty(0).Max();
        byte[] source = _working;
        PdfBuildResult r = await Task.Run(() => PdfPageEdits.InsertBlank(source, after));
        List<BitmapSource?> carried = Thumbs();
        carried.Insert(after, null);
        _current = after;
        return await CommitAsync(r, after.ToString(CultureInfo.InvariantCulture) + "쪽 뒤에 빈 쪽을 넣었습니다", carried);
    });

    private async Task<string> AskInsertPdfAsync(int after)
    {
        string? other = AskOpenPath?.Invoke("끼워 넣을 PDF 고르기", "PDF|*.pdf");
        if (other == null) return Say("그만두었습니다");
        return await InsertPdfAsync(other, after);
    }

    /// <summary>다른 PDF 의 쪽을 after 쪽 뒤(0 이면 맨 앞)에 끼운다.</summary>
    private Task<string> InsertPdfAsync(string otherPath, int after) => Busy(async () =>
    {
        after = Math.Max(0, Math.Min(after, _pageCount));
        byte[] other;
        try { other = await File.ReadAllBytesAsync(otherPath); }
        catch (Exception ex) { return Say("끼울 PDF 를 읽지 못했습니다 - " + Labels.ErrorLine(ex)); }
        byte[] source = _working;
        (PdfBuildResult r, int added) = await Task.Run(() => (PdfPageEdits.InsertPdf(source, other, after), PdfDocument.Open(other).GetPages().Count));
        List<BitmapSource?> carried = Thumbs();
        carried.InsertRange(after, Enumerable.Repeat<BitmapSource?>(null, added));
        return await CommitAsync(r, Path.GetFileName(otherPath) + "의 " + added.ToString(CultureInfo.InvariantCulture) + "쪽을 "
            + (after == 0 ? "맨 앞에" : after.ToString(CultureInfo.InvariantCulture) + "쪽 뒤에") + " 끼웠습니다", carried);
    });

    /// <summary>고른 쪽들을 틈 gap(0 = 맨 앞, 쪽 수 = 맨 뒤) 으로 옮긴다.</summary>
    private Task<string> MovePagesAsync(List<int> pages, int gap) => Busy(async () =>
    {
        gap = Math.Max(0, Math.Min(gap, _pageCount));
        var moving = pages.Distinct().OrderBy(p => p).ToList();
        var rest = Enumerable.Range(1, _pageCount).Where(p => !moving.Contains(p)).ToList();
        int at = rest.Count(p => p <= gap);
        var order = rest.Take(at).Concat(moving).Concat(rest.Skip(at)).ToList();
        if (order.SequenceEqual(Enumerable.Range(1, _pageCount))) return Say("차례가 그대로입니다");
        byte[] source = _working;
        PdfBuildResult r = moving.Count == 1
            ? await Task.Run(() => PdfPageEdits.MovePage(source, moving[0], order.IndexOf(moving[0]) + 1))
            : await Task.Run(() => PdfPageOps.Reorder(source, order));
        List<BitmapSource?> old = Thumbs();
        _current = order.IndexOf(moving[0]);
        return await CommitAsync(r, PagesText(moving) + "을 " + (_current + 1).ToString(CultureInfo.InvariantCulture) + "쪽 자리로 옮겼습니다",
            order.Select(p => old[p - 1]).ToList());
    });

    /// <summary>여백 칸의 mm 를 점으로 읽어, 고른 쪽(없으면 모든 쪽)을 보이는 방향대로 자른다.</summary>
    private Task<string> CropAsync() => Busy(async () =>
    {
        double[] mm = new double[4];
        TextBox[] boxes = { CropTopBox, CropBottomBox, CropLeftBox, CropRightBox };
        for (int i = 0; i < 4; i++)
        {
            if (!double.TryParse(boxes[i].Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out mm[i]) || mm[i] < 0)
                return Say("여백은 0 이상의 mm 로 적어 주세요");
        }
        var pages = _tiles.OfType<PageCard>().Where(c => c.Selected).Select(c => c.Position).ToList();
        if (pages.Count == 0) pages = Enumerable.Range(1, _pageCount).ToList();
        byte[] bytes = _working;
        int cut = 0;
        string? why = null;
        // 쪽마다 돌린 방향이 다르면 보이는 위 · 아래가 PDF 의 다른 가장자리다 — 방향별로 나누어 자른다.
        foreach (var group in pages.GroupBy(p => p - 1 < _views.Count ? _views[p - 1].Rotate : 0))
        {
            CropMargins margins = MarginsFor(group.Key, mm[0] * 72 / 25.4, mm[1] * 72 / 25.4, mm[2] * 72 / 25.4, mm[3] * 72 / 25.4);
            byte[] from = bytes;
            var list = group.ToList();
            PdfBuildResult r = await Task.Run(() => PdfCropBox.Crop(from, list, margins));
            if (r.Error != null || r.Data.Length == 0) { why = r.Error; continue; }
            bytes = r.Data;
            cut += list.Count;
        }
        if (cut == 0) return Say("자르지 못했습니다 - " + (why ?? "까닭을 모르겠습니다"));
        List<BitmapSource?> carried = Thumbs();
        foreach (int p in pages) carried[p - 1] = null;
        return await CommitAsync(new PdfBuildResult { Data = bytes, PageCount = _pageCount }, PagesText(pages) + "의 여백을 잘랐습니다", carried);
    });

    /// <summary>보이는 쪽의 위 · 아래 · 왼쪽 · 오른쪽 여백을, /Rotate 를 거스른 PDF 가장자리(왼 · 아래 · 오른 · 위)로.</summary>
    private static CropMargins MarginsFor(int rotate, double top, double bottom, double left, double right) => rotate switch
    {
        90 => new CropMargins { Left = top, Bottom = left, Right = bottom, Top = right },
        180 => new CropMargins { Left = right, Bottom = top, Right = left, Top = bottom },
        270 => new CropMargins { Left = bottom, Bottom = right, Right = top, Top = left },
        _ => new CropMargins { Left = left, Bottom = bottom, Right = right, Top = top },
    };

    private Task<string> ClearCropAsync() => Busy(async () =>
    {
        var pages = _tiles.OfType<PageCard>().Where(c => c.Selected).Select(c => c.Position).ToList();
        byte[] source = _working;
        PdfBuildResult r = await Task.Run(() => PdfCropBox.ClearCrop(source, pages));
        return await CommitAsync(r, (pages.Count == 0 ? "모든 쪽" : PagesText(pages)) + "의 자른 여백을 되돌렸습니다", null);
    });

    private async Task<string> UndoAsync()
    {
        if (_mode == PdfWorkMode.Fill && _marks.Count > 0)
        {
            _marks.RemoveAt(_marks.Count - 1);
            _picked = null;
            RedrawMarks();
            MarkBadges();
            RefreshBars();
            return Say("마지막에 얹은 것을 거두었습니다");
        }
        if (!_history.CanUndo) return Say("되돌릴 손질이 없습니다");
        return await Busy(async () =>
        {
            _working = _history.Undo(_working)!;
            await ShowDocumentAsync(null);
            return Say("되돌렸습니다" + (IsDirty ? string.Empty : " — 처음과 같습니다"));
        });
    }

    private async Task<string> RedoAsync()
    {
        if (!_history.CanRedo) return Say("다시 할 손질이 없습니다");
        return await Busy(async () =>
        {
            _working = _history.Redo(_working)!;
            await ShowDocumentAsync(null);
            return Say("다시 했습니다");
        });
    }

    /// <summary>얹은 것을 굽고 새 파일로 쓴다. target 이 없으면 자리를 묻는다.</summary>
    private async Task<string> SaveAsync(string? target)
    {
        if (_busy > 0) return Say("앞의 손질을 하는 중입니다");
        if (_working.Length == 0 || _pageCount == 0) return Say("저장할 PDF 가 없습니다");
        if (_locked) return Say("잠긴 PDF 입니다 — 먼저 「암호 풀기」로 풀어 주세요");
        if (!await ApplyMarksAsync()) return _lastSaid;
        if (target == null)
        {
            string suggested = Path.Combine(Path.GetDirectoryName(_path) ?? ".", Path.GetFileNameWithoutExtension(_path) + "_손질.pdf");
            target = AskSavePath?.Invoke("손질한 PDF 저장", "PDF|*.pdf", suggested);
            if (target == null) return Say("그만두었습니다. 손질은 그대로 남아 있습니다");
        }
        _busy++;
        try { await File.WriteAllBytesAsync(target, _working); }
        catch (Exception ex) { return Say("담지 못했습니다 - " + Labels.ErrorLine(ex)); }
        finally { _busy--; RefreshBars(); }
        string from = _path;
        _saved = _working;
        _path = target;
        Saved?.Invoke(from, target);
        return Say("새 파일로 저장했습니다: " + Path.GetFileName(target) + " · " + _pageCount.ToString(CultureInfo.InvariantCulture) + "쪽");
    }

    // ── 타일 ─────────────────────────────────────────────────────────

    private void OnTilesPicked()
    {
        foreach (PageCard card in _tiles.OfType<PageCard>()) card.Selected = TileList.SelectedItems.Contains(card);
        if (TileList.SelectedItems.Count > 0 && TileList.SelectedItems[TileList.SelectedItems.Count - 1] is PageCard last) SetCurrent(last.Position - 1);
        if (TileList.SelectedItem is AddTileMarker) TileList.SelectedItems.Remove(_addTile);
    }

    private void SetCurrent(int index)
    {
        _current = Math.Max(0, Math.Min(index, _pageCount - 1));
        foreach (PageCard card in _tiles.OfType<PageCard>()) card.IsCurrent = card.Position == _current + 1;
    }

    private async void OnTileButton(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not Button { Tag: string what } button) return;
        e.Handled = true;
        if (button.DataContext is PageCard card) await TileActionAsync(card.Position, what);
        else if (button.DataContext is AddTileMarker) await AskInsertPdfAsync(_pageCount);
    }

    /// <summary>타일 위 단추 하나 — left · right · dup · fill · delete.</summary>
    private async Task<string> TileActionAsync(int page, string what)
    {
        if (page < 1 || page > _pageCount) return Say(page.ToString(CultureInfo.InvariantCulture) + "쪽은 없습니다");
        var one = new List<int> { page };
        switch (what)
        {
            case "left": return await RotateAsync(one, 270);
            case "right": return await RotateAsync(one, 90);
            case "dup": return await DuplicateAsync(one);
            case "delete": return await DeletePagesAsync(one);
            case "fill":
                SetCurrent(page - 1);
                await SetModeAsync(PdfWorkMode.Fill);
                return Say(page.ToString(CultureInfo.InvariantCulture) + "쪽을 채우기로 열었습니다");
            default: return Say("그런 단추가 없습니다: " + what);
        }
    }

    private async void OnTileDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (CardAt(e.OriginalSource) is not PageCard card) return;
        await TileActionAsync(card.Position, "fill");
    }

    private static PageCard? CardAt(object source)
    {
        for (var node = source as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is ButtonBase) return null;
            if (node is ListBoxItem item) return item.DataContext as PageCard;
        }
        return null;
    }

    private void OnTilePress(object sender, MouseButtonEventArgs e)
    {
        _tilePressed = CardAt(e.OriginalSource);
        _tileDown = e.GetPosition(TileList);
    }

    private void OnTileDragMove(object sender, MouseEventArgs e)
    {
        if (_tilePressed == null || e.LeftButton != MouseButtonState.Pressed || _busy > 0) return;
        Vector moved = e.GetPosition(TileList) - _tileDown;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        PageCard card = _tilePressed;
        _tilePressed = null;
        DragDrop.DoDragDrop(TileList, new DataObject(typeof(PageCard), card), DragDropEffects.Move);
        ClearDropEdges();
    }

    /// <summary>끌고 있는 자리에서 놓일 틈(0 = 맨 앞)을 잰다. 타일의 왼쪽 반이면 그 앞, 오른쪽 반이면 그 뒤.</summary>
    private int GapAt(DragEventArgs e, out PageCard? edgeCard)
    {
        edgeCard = null;
        for (var node = e.OriginalSource as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is not ListBoxItem item) continue;
            if (item.DataContext is PageCard card)
            {
                edgeCard = card;
                bool before = e.GetPosition(item).X < item.ActualWidth / 2;
                card.DropEdge = before ? -1 : 1;
                return before ? card.Position - 1 : card.Position;
            }
            break;
        }
        return _pageCount;
    }

    private void ClearDropEdges()
    {
        foreach (PageCard card in _tiles.OfType<PageCard>()) card.DropEdge = 0;
    }

    private void OnTileDragOver(object sender, DragEventArgs e)
    {
        bool pages = e.Data.GetDataPresent(typeof(PageCard));
        bool files = e.Data.GetDataPresent(DataFormats.FileDrop);
        if (!pages && !files) return;
        ClearDropEdges();
        GapAt(e, out _);
        e.Effects = pages ? DragDropEffects.Move : DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void OnTileDrop(object sender, DragEventArgs e)
    {
        int gap = GapAt(e, out _);
        ClearDropEdges();
        if (e.Data.GetData(typeof(PageCard)) is PageCard card)
        {
            e.Handled = true;
            List<int> moving = card.Selected ? Picked() : new List<int> { card.Position };
            await MovePagesAsync(moving, gap);
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            e.Handled = true;
            foreach (string file in files.Where(f => FileTypes.KindOf(f) == FileKind.Pdf).Reverse())
                await InsertPdfAsync(file, gap);
        }
    }

    /// <summary>타일마다 그 쪽에 얹어 둔 것의 수를 단다.</summary>
    private void MarkBadges()
    {
        foreach (PageCard card in _tiles.OfType<PageCard>())
        {
            int n = _marks.Count(m => m.PageNumber == card.Position);
            card.ItemBadge = n > 0 ? "얹은 것 " + n.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }
    }

    // ── 채우기 ───────────────────────────────────────────────────────

    private async Task GoToPageAsync(int index)
    {
        if (index < 0 || index >= _pageCount) return;
        CommitTyping();
        SetCurrent(index);
        await ShowPageAsync();
    }

    /// <summary>지금 쪽을 크게 그리고, 서식 칸과 얹은 것을 그 위에 놓는다.</summary>
    private async Task ShowPageAsync()
    {
        PageText.Text = _pageCount > 0 ? (_current + 1).ToString(CultureInfo.InvariantCulture) + " / " + _pageCount.ToString(CultureInfo.InvariantCulture) + "쪽" : string.Empty;
        PrevPageButton.IsEnabled = _current > 0;
        NextPageButton.IsEnabled = _current < _pageCount - 1;
        var session = _session;
        if (session == null || _pageCount == 0)
        {
            PageImage.Source = null;
            return;
        }
        OverlayPageView view = _current < _views.Count ? _views[_current] : new OverlayPageView { Width = 595, Height = 842 };
        double room = PageScroll.ActualWidth > 100 ? PageScroll.ActualWidth - 48 : 760;
        _scale = Math.Max(0.4, Math.Min(2.0, room / Math.Max(1, view.Width)));
        double w = view.Width * _scale, h = view.Height * _scale;
        foreach (FrameworkElement part in new FrameworkElement[] { PageImage, FieldLayer, MarkLayer })
        {
            part.Width = w;
            part.Height = h;
        }
        ReadFields();
        RedrawMarks();
        int at = _current;
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        BitmapSource? picture = await session.RenderAsync(at, (int)Math.Min(2400, Math.Ceiling(w * dpi)));
        if (!ReferenceEquals(session, _session) || at != _current) return;
        PageImage.Source = picture;
        if (picture == null && session.Error != null) Say("쪽을 그리지 못했습니다 - " + session.Error);
    }

    /// <summary>지금 쪽의 서식 칸(글 칸 · 체크 칸)을 읽어 옅게 그린다.</summary>
    private void ReadFields()
    {
        _fields = new List<PdfFormFill.Widget>();
        FieldLayer.Children.Clear();
        if (_doc == null) return;
        try
        {
            var pages = _doc.GetPages();
            if (_current >= pages.Count) return;
            PdfObject page = pages[_current];
            _fields = PdfFormFill.WidgetsOn(_doc, page, PdfCropBox.VisibleBox(_doc, page),
                OverlayMap.NormalizeRotate(_doc.Resolve(page.Get("Rotate"))?.AsInt(0) ?? 0));
        }
        catch (Exception ex) { Say("서식 칸을 읽지 못했습니다 - " + Labels.ErrorLine(ex)); }
        foreach (PdfFormFill.Widget field in _fields)
        {
            var box = new Rectangle
            {
                Width = Math.Max(1, field.Width * _scale), Height = Math.Max(1, field.Height * _scale),
                StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 }, Opacity = 0.7,
                ToolTip = field.Kind == "text" ? "글 칸" : "체크 칸",
            };
            box.SetResourceReference(Shape.StrokeProperty, "Violet");
            Canvas.SetLeft(box, field.X * _scale);
            Canvas.SetTop(box, field.Y * _scale);
            FieldLayer.Children.Add(box);
        }
    }

    private void PickTool(FillTool tool)
    {
        CommitTyping();
        _tool = tool;
        _picked = null;
        foreach (RadioButton button in ToolPanel.Children.OfType<RadioButton>())
            if (button.Tag is FillTool t && t == tool && button.IsChecked != true) button.IsChecked = true;
        MarkLayer.Cursor = tool == FillTool.Select ? Cursors.Arrow : tool == FillTool.Text || tool == FillTool.Date ? Cursors.IBeam : Cursors.Cross;
        if (_mode == PdfWorkMode.Fill) HintText.Text = FillTools.Hint(tool);
        RedrawMarks();
    }

    /// <summary>글꼴 칸을 처음 한 번 채운다 — 기본 한글 글꼴을 고른다.</summary>
    private void EnsureFonts()
    {
        if (FontBox.ItemsSource != null) return;
        IReadOnlyList<KeyValuePair<string, string>> choices = FillFontChoices?.Invoke() ?? Array.Empty<KeyValuePair<string, string>>();
        FontBox.ItemsSource = choices;
        string defaultFontPath = KoreanFontPath?.Invoke() ?? string.Empty;
        int at = choices.ToList().FindIndex(c => string.Equals(c.Value, defaultFontPath, StringComparison.OrdinalIgnoreCase));
        FontBox.SelectedIndex = choices.Count == 0 ? -1 : Math.Max(0, at);
    }

    /// <summary>고른 글꼴의 바이트(TTC 는 그 얼굴만). 고른 것이 없거나 못 읽으면 null — 영문 · 숫자만 넣을 수 있다.</summary>
    private byte[]? FontBytes()
    {
        EnsureFonts();
        if (FontBox.SelectedItem is not KeyValuePair<string, string> font) return null;
        try
        {
            (string file, int face) = TrueTypeCollection.SplitFaceRef(font.Value);
            return TrueTypeCollection.Unwrap(File.ReadAllBytes(file), face);
        }
        catch (Exception ex)
        {
            Say("글꼴을 읽지 못했습니다 - " + Labels.ErrorLine(ex));
            return null;
        }
    }

    private double TextSize() =>
        double.TryParse(SizeBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double size) && size >= 4 && size <= 144 ? size : 12;

    private Color InkColor() => ColorBox.SelectedItem is SettingPick<Color> c ? c.Value : Colors.Black;

    /// <summary>(x, y)(쪽 좌표, 점, 왼쪽 위 0,0) 에 지금 도구로 하나 얹는다. 글 도구는 text 가 있으면 그 글을 바로 얹는다.</summary>
    private string PlaceAt(Point p, string? text)
    {
        if (_pageCount == 0) return Say("얹을 쪽이 없습니다");
        Color ink = InkColor();
        var item = new OverlayItem
        {
            PageNumber = _current + 1, X = p.X, Y = p.Y,
            Red = ink.R / 255.0, Green = ink.G / 255.0, Blue = ink.B / 255.0,
            Width = FillTools.DefaultWidth(_tool), Height = FillTools.DefaultHeight(_tool),
        };
        switch (_tool)
        {
            case FillTool.Select:
                return Say(FillTools.Hint(_tool));
            case FillTool.Text:
            case FillTool.Date:
                string words = _tool == FillTool.Date ? FillTools.DateText(DateTime.Today) : text ?? string.Empty;
                if (words.Trim().Length == 0)
                {
                    StartTyping(p, null);
                    return Say("글을 적고 Enter 를 누르세요 (줄 바꿈은 Shift+Enter)");
                }
                item.Kind = OverlayKind.Text;
                item.Text = words;
                item.FontSize = TextSize();
                SnapToField(item, "text");
                break;
            case FillTool.Check:
            case FillTool.Cross:
            case FillTool.Dot:
                item.Kind = _tool == FillTool.Check ? OverlayKind.Check : _tool == FillTool.Cross ? OverlayKind.Cross : OverlayKind.Dot;
                item.X -= item.Width / 2;
                item.Y -= item.Height / 2;
                if (_tool == FillTool.Check) SnapToField(item, "check");
                break;
            case FillTool.Rect:
                item.Kind = OverlayKind.Rect;
                break;
            case FillTool.Line:
                item.Kind = OverlayKind.Line;
                break;
            case FillTool.Image:
                if (_stamp == null && !PickStamp()) return _lastSaid;
                item.Kind = OverlayKind.Image;
                item.Image = _stamp;
                item.Height = item.Width * _stamp!.Height / Math.Max(1, _stamp.Width);
                item.X -= item.Width / 2;
                item.Y -= item.Height / 2;
                break;
        }
        return AddMark(item);
    }

    /// <summary>그 자리가 서식 칸 안이면 칸에 채우도록 맞춘다 — 글은 칸의 왼쪽 · 가운데, 체크는 칸 한가운데.</summary>
    private void SnapToField(OverlayItem item, string kind)
    {
        double x = kind == "check" ? item.X + item.Width / 2 : item.X, y = kind == "check" ? item.Y + item.Height / 2 : item.Y;
        PdfFormFill.Widget? field = PdfFormFill.Find(_fields, kind, x, y);
        if (field == null) return;
        item.IntoField = true;
        if (kind == "text")
        {
            item.X = field.X + 2;
            item.Y = field.Y + Math.Max(0, (field.Height - item.FontSize) / 2);
        }
        else
        {
            item.X = field.X;
            item.Y = field.Y;
            item.Width = field.Width;
            item.Height = field.Height;
        }
    }

    private string AddMark(OverlayItem item)
    {
        _marks.Add(item);
        _picked = item;
        if (!FillTools.StaysActive(_tool)) PickTool(FillTool.Select);
        _picked = item;
        RedrawMarks();
        MarkBadges();
        RefreshBars();
        return Say(Describe(item) + " 을(를) 얹었습니다" + (item.IntoField ? " — 서식 칸에 채웁니다" : string.Empty) + " · 저장할 때 구워 넣습니다");
    }

    /// <summary>도장 · 서명 그림을 골라 RGB 와 비침 값으로 읽는다. 너무 크면 줄인다.</summary>
    private bool PickStamp()
    {
        string? file = AskOpenPath?.Invoke("도장 · 서명 그림 고르기", "그림|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff");
        if (file == null)
        {
            Say("그림을 고르지 않았습니다");
            return false;
        }
        try
        {
            BitmapSource picture = BitmapFrame.Create(new Uri(Path.GetFullPath(file)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            double shrink = Math.Min(1.0, 1200.0 / Math.Max(picture.PixelWidth, picture.PixelHeight));
            if (shrink < 1) picture = new TransformedBitmap(picture, new ScaleTransform(shrink, shrink));
            var bgra = new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var pixels = new byte[w * h * 4];
            bgra.CopyPixels(pixels, w * 4, 0);
            var stamp = new OverlayImage { Width = w, Height = h, Rgb = new byte[w * h * 3], Alpha = new byte[w * h] };
            for (int i = 0; i < w * h; i++)
            {
                stamp.Rgb[i * 3] = pixels[i * 4 + 2];
                stamp.Rgb[i * 3 + 1] = pixels[i * 4 + 1];
                stamp.Rgb[i * 3 + 2] = pixels[i * 4];
                stamp.Alpha[i] = pixels[i * 4 + 3];
            }
            bgra.Freeze();
            _stamp = stamp;
            _stampPictures[stamp] = bgra;
            Say("도장 그림: " + Path.GetFileName(file) + " · " + w.ToString(CultureInfo.InvariantCulture) + "x" + h.ToString(CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception ex)
        {
            Say("그림을 읽지 못했습니다 - " + Labels.ErrorLine(ex));
            return false;
        }
    }

    private static string Describe(OverlayItem item) => item.Kind switch
    {
        OverlayKind.Text => "글 「" + (item.Text.Length > 12 ? item.Text[..12] + "…" : item.Text).Replace("\n", " ") + "」",
        OverlayKind.Check => "체크",
        OverlayKind.Cross => "가위표",
        OverlayKind.Dot => "점",
        OverlayKind.Rect => "네모",
        OverlayKind.Line => "줄",
        _ => "도장 그림",
    };

    private void ClearMarks()
    {
        if (_typing != null) MarkLayer.Children.Remove(_typing);
        _typing = null;
        _marks.Clear();
        _picked = null;
        MarkBadges();
    }

    /// <summary>얹은 것을 PdfOverlay 로 PDF 에 구워 넣는다. 얹은 것이 없으면 그대로 참, 못 구우면 까닭을 알리고 거짓.</summary>
    private async Task<bool> ApplyMarksAsync()
    {
        CommitTyping();
        if (_marks.Count == 0) return true;
        if (_locked || _working.Length == 0) return false;
        byte[]? font = _marks.Any(m => m.Kind == OverlayKind.Text) ? FontBytes() : null;
        byte[] source = _working;
        var items = _marks.ToList();
        _busy++;
        RefreshBars();
        PdfBuildResult r;
        try { r = await Task.Run(() => PdfOverlay.Apply(source, items, font)); }
        catch (Exception ex) { r = new PdfBuildResult { Error = Labels.ErrorLine(ex) }; }
        finally { _busy--; }
        if (!ReferenceEquals(source, _working)) return false;
        if (r.Error != null || r.Data.Length == 0)
        {
            Say("얹은 것을 넣지 못했습니다 - " + (r.Error ?? "까닭을 모르겠습니다"));
            RefreshBars();
            return false;
        }
        int intoFields = items.Count(m => m.WentIntoField);
        List<BitmapSource?> carried = Thumbs();
        foreach (OverlayItem m in items) carried[m.PageNumber - 1] = null;
        ClearMarks();
        _history.Push(_working);
        _working = r.Data;
        await ShowDocumentAsync(carried);
        Say("얹은 것 " + items.Count.ToString(CultureInfo.InvariantCulture) + "개를 넣었습니다"
            + (intoFields > 0 ? " (서식 칸에 " + intoFields.ToString(CultureInfo.InvariantCulture) + "개)" : string.Empty));
        return true;
    }

    /// <summary>지금 쪽의 얹은 것을 캔버스에 다시 그린다. 고른 것에는 테두리와 크기 손잡이를 단다.</summary>
    private void RedrawMarks()
    {
        MarkLayer.Children.Clear();
        if (_typing != null) MarkLayer.Children.Add(_typing);
        double s = _scale;
        foreach (OverlayItem item in _marks.Where(m => m.PageNumber == _current + 1))
        {
            var ink = new SolidColorBrush(Color.FromRgb((byte)(item.Red * 255), (byte)(item.Green * 255), (byte)(item.Blue * 255)));
            Rect box = Bounds(item);
            FrameworkElement shown;
            switch (item.Kind)
            {
                case OverlayKind.Text:
                    shown = new TextBlock
                    {
                        Text = item.Text, FontSize = item.FontSize * s, Foreground = ink,
                        LineHeight = item.FontSize * 1.3 * s, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    };
                    break;
                case OverlayKind.Rect:
                    shown = new Rectangle { Width = box.Width * s, Height = box.Height * s, Stroke = ink, StrokeThickness = item.StrokeWidth * s };
                    break;
                case OverlayKind.Image:
                    shown = new Image
                    {
                        Source = item.Image != null && _stampPictures.TryGetValue(item.Image, out BitmapSource? pic) ? pic : null,
                        Width = box.Width * s, Height = box.Height * s, Stretch = Stretch.Fill,
                    };
                    break;
                case OverlayKind.Dot:
                    shown = new System.Windows.Shapes.Path { Data = FillShapes.Dot(box.Width * s, box.Height * s), Fill = ink, Width = box.Width * s, Height = box.Height * s };
                    break;
                case OverlayKind.Line:
                    shown = new System.Windows.Shapes.Path { Data = FillShapes.Line(item.Width * s, item.Height * s), Stroke = ink, StrokeThickness = item.StrokeWidth * s };
                    break;
                default:
                    shown = new System.Windows.Shapes.Path
                    {
                        Data = item.Kind == OverlayKind.Check ? FillShapes.Check(box.Width * s, box.Height * s) : FillShapes.Cross(box.Width * s, box.Height * s),
                        Stroke = ink, StrokeThickness = item.StrokeWidth * s, Width = box.Width * s, Height = box.Height * s,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    };
                    break;
            }
            shown.Tag = item;
            Canvas.SetLeft(shown, box.X * s);
            Canvas.SetTop(shown, box.Y * s);
            MarkLayer.Children.Add(shown);
            if (!ReferenceEquals(item, _picked)) continue;
            var frame = new Rectangle
            {
                Width = Math.Max(6, box.Width * s) + 6, Height = Math.Max(6, box.Height * s) + 6,
                StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 }, IsHitTestVisible = false,
            };
            frame.SetResourceReference(Shape.StrokeProperty, "Violet");
            Canvas.SetLeft(frame, box.X * s - 3);
            Canvas.SetTop(frame, box.Y * s - 3);
            MarkLayer.Children.Add(frame);
            if (item.Kind == OverlayKind.Text) continue;
            var grip = new Rectangle { Width = 8, Height = 8, Tag = "resize", Cursor = Cursors.SizeNWSE };
            grip.SetResourceReference(Shape.FillProperty, "Violet");
            Canvas.SetLeft(grip, (box.X + box.Width) * s - 1);
            Canvas.SetTop(grip, (box.Y + box.Height) * s - 1);
            MarkLayer.Children.Add(grip);
        }
    }

    /// <summary>얹은 것이 쪽 위에서 차지하는 네모(점). 글은 줄 수와 글자 수로 어림한다.</summary>
    private static Rect Bounds(OverlayItem item)
    {
        if (item.Kind == OverlayKind.Text)
        {
            string[] lines = item.Text.Split('\n');
            return new Rect(item.X, item.Y, Math.Max(8, lines.Max(l => l.Length) * item.FontSize * 0.9), lines.Length * item.FontSize * 1.3);
        }
        return new Rect(Math.Min(item.X, item.X + item.Width), Math.Min(item.Y, item.Y + item.Height), Math.Abs(item.Width), Math.Abs(item.Height));
    }

    private void OnMarkPress(object sender, MouseButtonEventArgs e)
    {
        if (_pageCount == 0 || _locked) return;
        Point at = e.GetPosition(MarkLayer);
        var p = new Point(at.X / _scale, at.Y / _scale);
        object? hit = null;
        for (var node = e.OriginalSource as DependencyObject; node != null && node != MarkLayer; node = VisualTreeHelper.GetParent(node))
        {
            if (node is TextBox) return;
            if (node is FrameworkElement { Tag: not null } el) { hit = el.Tag; break; }
        }
        CommitTyping();
        if (hit is OverlayItem mark && (_tool == FillTool.Select || (_tool == FillTool.Text && mark.Kind == OverlayKind.Text)))
        {
            _picked = mark;
            if (mark.Kind == OverlayKind.Text && (e.ClickCount == 2 || _tool == FillTool.Text))
            {
                _marks.Remove(mark);
                _picked = null;
                StartTyping(new Point(mark.X, mark.Y), mark);
                e.Handled = true;
                return;
            }
            BeginDrag(mark, p, false);
            e.Handled = true;
            return;
        }
        if (hit is "resize" && _picked != null)
        {
            BeginDrag(_picked, p, true);
            e.Handled = true;
            return;
        }
        if (_tool == FillTool.Rect || _tool == FillTool.Line)
        {
            _dragFrom = p;
            _rubber = _tool == FillTool.Rect ? new Rectangle { StrokeThickness = 1 } : new Line { StrokeThickness = 1.5 };
            _rubber.StrokeDashArray = new DoubleCollection { 3, 2 };
            _rubber.SetResourceReference(Shape.StrokeProperty, "Violet");
            MarkLayer.Children.Add(_rubber);
            MarkLayer.CaptureMouse();
            e.Handled = true;
            return;
        }
        if (_tool == FillTool.Select)
        {
            _picked = null;
            RedrawMarks();
            return;
        }
        PlaceAt(p, null);
        e.Handled = true;
    }

    private void BeginDrag(OverlayItem mark, Point p, bool resize)
    {
        _dragMark = mark;
        _dragResize = resize;
        _dragFrom = p;
        _dragStart = new Rect(mark.X, mark.Y, Math.Abs(mark.Width), Math.Abs(mark.Height));
        MarkLayer.CaptureMouse();
        RedrawMarks();
    }

    private void OnMarkMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        Point at = e.GetPosition(MarkLayer);
        var p = new Point(at.X / _scale, at.Y / _scale);
        if (_rubber != null)
        {
            if (_rubber is Line line)
            {
                line.X1 = _dragFrom.X * _scale; line.Y1 = _dragFrom.Y * _scale;
                line.X2 = at.X; line.Y2 = at.Y;
            }
            else
            {
                Canvas.SetLeft(_rubber, Math.Min(_dragFrom.X * _scale, at.X));
                Canvas.SetTop(_rubber, Math.Min(_dragFrom.Y * _scale, at.Y));
                _rubber.Width = Math.Abs(at.X - _dragFrom.X * _scale);
                _rubber.Height = Math.Abs(at.Y - _dragFrom.Y * _scale);
            }
            return;
        }
        if (_dragMark == null) return;
        Vector moved = p - _dragFrom;
        if (!_dragResize)
        {
            _dragMark.X = _dragStart.X + moved.X;
            _dragMark.Y = _dragStart.Y + moved.Y;
        }
        else
        {
            double w = Math.Max(4, _dragStart.Width + moved.X), h = Math.Max(4, _dragStart.Height + moved.Y);
            if (FillTools.KeepsRatio(ToolOf(_dragMark.Kind)) && _dragStart.Width > 0) h = w * _dragStart.Height / _dragStart.Width;
            _dragMark.Width = w;
            _dragMark.Height = h;
        }
        RedrawMarks();
    }

    private static FillTool ToolOf(OverlayKind kind) => kind switch
    {
        OverlayKind.Text => FillTool.Text,
        OverlayKind.Check => FillTool.Check,
        OverlayKind.Cross => FillTool.Cross,
        OverlayKind.Dot => FillTool.Dot,
        OverlayKind.Rect => FillTool.Rect,
        OverlayKind.Line => FillTool.Line,
        _ => FillTool.Image,
    };

    private void OnMarkRelease(object sender, MouseButtonEventArgs e)
    {
        MarkLayer.ReleaseMouseCapture();
        if (_rubber != null)
        {
            Point at = e.GetPosition(MarkLayer);
            var p = new Point(at.X / _scale, at.Y / _scale);
            MarkLayer.Children.Remove(_rubber);
            _rubber = null;
            Vector span = p - _dragFrom;
            bool clicked = Math.Abs(span.X) < 3 && Math.Abs(span.Y) < 3;
            Color ink = InkColor();
            var item = new OverlayItem
            {
                PageNumber = _current + 1, Kind = _tool == FillTool.Rect ? OverlayKind.Rect : OverlayKind.Line,
                X = _dragFrom.X, Y = _dragFrom.Y, Red = ink.R / 255.0, Green = ink.G / 255.0, Blue = ink.B / 255.0,
                Width = clicked ? FillTools.DefaultWidth(_tool) : span.X, Height = clicked ? FillTools.DefaultHeight(_tool) : span.Y,
            };
            if (item.Kind == OverlayKind.Rect)
            {
                Rect box = Bounds(item);
                (item.X, item.Y, item.Width, item.Height) = (box.X, box.Y, box.Width, box.Height);
            }
            AddMark(item);
            return;
        }
        if (_dragMark != null)
        {
            OverlayItem moved = _dragMark;
            _dragMark = null;
            if (Math.Abs(moved.X - _dragStart.X) + Math.Abs(moved.Y - _dragStart.Y) + Math.Abs(Math.Abs(moved.Width) - _dragStart.Width) > 0.5)
                Say(Describe(moved) + " 을(를) " + (_dragResize ? "늘였습니다" : "옮겼습니다"));
        }
    }

    /// <summary>글을 적을 칸을 쪽 위에 띄운다. 고치던 글이 있으면 그 글로 채운다(고치는 동안은 얹은 것에서 뺀다).</summary>
    private void StartTyping(Point p, OverlayItem? editing)
    {
        CommitTyping();
        Color ink = editing != null
            ? Color.FromRgb((byte)(editing.Red * 255), (byte)(editing.Green * 255), (byte)(editing.Blue * 255)) : InkColor();
        OverlayItem item = editing ?? new OverlayItem
        {
            PageNumber = _current + 1, Kind = OverlayKind.Text, X = p.X, Y = p.Y, FontSize = TextSize(),
            Red = ink.R / 255.0, Green = ink.G / 255.0, Blue = ink.B / 255.0,
        };
        var box = new TextBox
        {
            Text = item.Text, FontSize = item.FontSize * _scale, MinWidth = 80, AcceptsReturn = true, Tag = item,
            Padding = new Thickness(0), BorderThickness = new Thickness(1), Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(ink),
        };
        box.SetResourceReference(Control.BorderBrushProperty, "Violet");
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) { CommitTyping(); e.Handled = true; }
            else if (e.Key == Key.Escape) { CommitTyping(keep: false); e.Handled = true; }
        };
        box.LostKeyboardFocus += (_, _) => CommitTyping();
        Canvas.SetLeft(box, item.X * _scale);
        Canvas.SetTop(box, item.Y * _scale);
        _typing = box;
        _typingOld = editing?.Text;
        RedrawMarks();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            box.Focus();
            box.CaretIndex = box.Text.Length;
        });
    }

    /// <summary>적던 글을 얹은 것으로 받는다. keep 이 거짓이면(Esc) 새 글은 버리고 고치던 글은 앞의 글로 되살린다.</summary>
    private void CommitTyping(bool keep = true)
    {
        TextBox? box = _typing;
        if (box == null || box.Tag is not OverlayItem item) return;
        _typing = null;
        MarkLayer.Children.Remove(box);
        string text = keep ? box.Text.Replace("\r\n", "\n").TrimEnd('\n') : _typingOld ?? string.Empty;
        if (text.Trim().Length == 0)
        {
            if (_typingOld != null) Say("글을 비워 거두었습니다");
            RedrawMarks();
            MarkBadges();
            return;
        }
        item.Text = text;
        if (_typingOld == null) SnapToField(item, "text");
        AddMark(item);
    }

    // ── 글 보기 ──────────────────────────────────────────────────────

    /// <summary>PDF 의 글을 읽어 쪽마다 머리를 달아 보인다. 바이트가 그대로면 읽은 것을 다시 쓴다.</summary>
    private async Task ShowTextAsync()
    {
        if (_working.Length == 0 || _locked) { PageTextBox.Text = string.Empty; return; }
        if (_text == null || !ReferenceEquals(_textFor, _working))
        {
            byte[] source = _working;
            _busy++;
            try { _text = await Task.Run(() => PdfTextExtract.Read(source)); }
            finally { _busy--; }
            _textFor = source;
        }
        if (!_text.Ok)
        {
            PageTextBox.Text = "글을 읽지 못했습니다 - " + _text.Error;
            return;
        }
        var all = new StringBuilder();
        int caret = 0;
        for (int i = 0; i < _text.Pages.Count; i++)
        {
            if (i == _current) caret = all.Length;
            all.Append("── ").Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append("쪽 ──\n");
            all.Append(_text.Pages[i].Trim().Length > 0 ? _text.Pages[i].TrimEnd() : "(글이 없습니다 — 그림으로 된 쪽일 수 있습니다)").Append("\n\n");
        }
        PageTextBox.Text = all.ToString();
        PageTextBox.CaretIndex = caret;
        PageTextBox.ScrollToLine(PageTextBox.GetLineIndexFromCharacterIndex(caret));
        if (_text.UnreadablePages > 0) Say("글을 못 읽은 쪽이 " + _text.UnreadablePages.ToString(CultureInfo.InvariantCulture) + "쪽 있습니다");
    }

    private void FindNext()
    {
        string wanted = FindBox.Text;
        if (wanted.Length == 0) { FindBox.Focus(); return; }
        string all = PageTextBox.Text;
        int from = PageTextBox.SelectionStart + PageTextBox.SelectionLength;
        int at = all.IndexOf(wanted, Math.Min(from, all.Length), StringComparison.CurrentCultureIgnoreCase);
        if (at < 0) at = all.IndexOf(wanted, StringComparison.CurrentCultureIgnoreCase);
        if (at < 0) { Say("「" + wanted + "」을(를) 찾지 못했습니다"); return; }
        PageTextBox.Focus();
        PageTextBox.Select(at, wanted.Length);
        PageTextBox.ScrollToLine(PageTextBox.GetLineIndexFromCharacterIndex(at));
        int page = all.LastIndexOf("── ", at, StringComparison.Ordinal);
        Say("찾았습니다" + (page >= 0 ? ": " + all.Substring(page + 3, all.IndexOf(" ──", page + 3, StringComparison.Ordinal) - page - 3) : string.Empty));
    }

    private void CopyText()
    {
        string text = PageTextBox.SelectionLength > 0 ? PageTextBox.SelectedText : PageTextBox.Text;
        if (text.Length == 0) { Say("옮길 글이 없습니다"); return; }
        try
        {
            Clipboard.SetText(text);
            Say((PageTextBox.SelectionLength > 0 ? "고른 글" : "모든 글") + "을 클립보드에 옮겼습니다 · " + text.Length.ToString("N0", CultureInfo.InvariantCulture) + "자");
        }
        catch (Exception ex) { Say("클립보드에 옮기지 못했습니다 - " + Labels.ErrorLine(ex)); }
    }

    // ── 키 ───────────────────────────────────────────────────────────

    /// <summary>창이 넘겨준 키를 받는다. 받아 처리했으면 참.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        if (_working.Length == 0) return false;
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (ctrl && key == Key.S) { _ = SaveAsync(null); return true; }
        if (Keyboard.FocusedElement is TextBoxBase && !(_mode == PdfWorkMode.Text && (key == Key.F3 || (ctrl && key == Key.F)))) return false;
        if (ctrl && key == Key.Z && !shift) { _ = UndoAsync(); return true; }
        if (ctrl && (key == Key.Y || (key == Key.Z && shift))) { _ = RedoAsync(); return true; }
        switch (_mode)
        {
            case PdfWorkMode.Pages:
                if (key == Key.Delete) { _ = DeletePagesAsync(Picked()); return true; }
                if (ctrl && key == Key.A) { TileList.SelectAll(); TileList.SelectedItems.Remove(_addTile); return true; }
                if (ctrl && key == Key.D) { _ = DuplicateAsync(Picked()); return true; }
                if (ctrl && key == Key.R) { _ = RotateAsync(Picked(), shift ? 270 : 90); return true; }
                if (key == Key.Enter) { _ = TileActionAsync(_current + 1, "fill"); return true; }
                return false;
            case PdfWorkMode.Fill:
                if (key == Key.Delete && _picked != null)
                {
                    _marks.Remove(_picked);
                    Say(Describe(_picked) + " 을(를) 거두었습니다");
                    _picked = null;
                    RedrawMarks();
                    MarkBadges();
                    return true;
                }
                if (key == Key.Escape) { PickTool(FillTool.Select); return true; }
                if (key == Key.PageDown || key == Key.Right) { _ = GoToPageAsync(_current + 1); return true; }
                if (key == Key.PageUp || key == Key.Left) { _ = GoToPageAsync(_current - 1); return true; }
                return false;
            default:
                if (ctrl && key == Key.F) { FindBox.Focus(); FindBox.SelectAll(); return true; }
                if (key == Key.F3) { FindNext(); return true; }
                return false;
        }
    }

    // ── 자기검사 손잡이 ──────────────────────────────────────────────

    public int SelfTestPageCount() => _pageCount;

    /// <summary>지금 모드 · 쪽 · 고른 쪽 · 손질 · 얹은 것을 한 줄로.</summary>
    public string SelfTestState()
    {
        var picked = _tiles.OfType<PageCard>().Where(c => c.Selected).Select(c => c.Position.ToString(CultureInfo.InvariantCulture)).ToList();
        return "모드 " + (_mode == PdfWorkMode.Pages ? "쪽 정리" : _mode == PdfWorkMode.Fill ? "채우기" : "글 보기")
            + " · " + _pageCount.ToString(CultureInfo.InvariantCulture) + "쪽"
            + " · 지금 " + (_current + 1).ToString(CultureInfo.InvariantCulture) + "쪽"
            + " · 고른 쪽 " + (picked.Count > 0 ? string.Join(",", picked) : "없음")
            + " · 손질 " + (IsDirty ? "있음" : "없음")
            + " · 되돌리기 " + _history.UndoCount.ToString(CultureInfo.InvariantCulture)
            + " · 얹은 것 " + _marks.Count.ToString(CultureInfo.InvariantCulture)
            + " · 도구 " + FillTools.Label(_tool)
            + (_locked ? " · 잠김" : string.Empty);
    }

    /// <summary>그 쪽을 고른 쪽에 더하고 지금 쪽으로 삼는다.</summary>
    public void SelfTestPick(int page)
    {
        if (_tiles.OfType<PageCard>().FirstOrDefault(c => c.Position == page) is not PageCard card) return;
        if (!TileList.SelectedItems.Contains(card)) TileList.SelectedItems.Add(card);
        SetCurrent(page - 1);
    }

    /// <summary>단추 하나를 누른 것처럼 — pages · fill · text · left · right · dup · blank · delete · undo · redo · apply · uncrop ·
    /// crop:위,아래,왼쪽,오른쪽(mm).</summary>
    public async Task<string> SelfTestDo(string command)
    {
        string[] parts = (command ?? string.Empty).Split(':', 2);
        switch (parts[0])
        {
            case "pages": await SetModeAsync(PdfWorkMode.Pages); return SelfTestState();
            case "fill": await SetModeAsync(PdfWorkMode.Fill); return SelfTestState();
            case "text": await SetModeAsync(PdfWorkMode.Text); return SelfTestState();
            case "left": return await RotateAsync(Picked(), 270);
            case "right": return await RotateAsync(Picked(), 90);
            case "dup": return await DuplicateAsync(Picked());
            case "blank": return await InsertBlankAsync();
            case "delete": return await DeletePagesAsync(Picked());
            case "undo": return await UndoAsync();
            case "redo": return await RedoAsync();
            case "apply": return await ApplyMarksAsync() ? _lastSaid : "못 넣음: " + _lastSaid;
            case "uncrop": return await ClearCropAsync();
            case "crop":
                string[] mm = parts.Length > 1 ? parts[1].Split(',') : Array.Empty<string>();
                TextBox[] boxes = { CropTopBox, CropBottomBox, CropLeftBox, CropRightBox };
                for (int i = 0; i < boxes.Length && i < mm.Length; i++) boxes[i].Text = mm[i].Trim();
                return await CropAsync();
            default: return "그런 손질이 없습니다: " + command;
        }
    }

    public async Task<string> SelfTestSaveAsync(string path) => await SaveAsync(path);

    public Task<string> SelfTestTile(int page, string button) => TileActionAsync(page, button);

    public Task<string> SelfTestDragTile(int page, int gap) => MovePagesAsync(new List<int> { page }, gap);

    public Task<string> SelfTestInsertPdf(string path, int anchor) => InsertPdfAsync(path, anchor);

    /// <summary>"x,y" 또는 "x,y,글"(쪽 좌표, 점) 에 지금 도구로 얹는다.</summary>
    public async Task<string> SelfTestFill(string pair)
    {
        if (_mode != PdfWorkMode.Fill) await SetModeAsync(PdfWorkMode.Fill);
        string[] parts = (pair ?? string.Empty).Split(',', 3);
        if (parts.Length < 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            return "꼴이 맞지 않습니다 (x,y 또는 x,y,글)";
        return PlaceAt(new Point(x, y), parts.Length > 2 ? parts[2] : null);
    }

    public string SelfTestTool(string key)
    {
        PickTool(FillTools.Parse(key));
        return FillTools.Label(_tool) + " — " + FillTools.Hint(_tool);
    }

    /// <summary>보일 이름이나 경로의 한 토막으로 글꼴을 고른다.</summary>
    public string SelfTestFont(string name)
    {
        EnsureFonts();
        var choices = (FontBox.ItemsSource as IReadOnlyList<KeyValuePair<string, string>>) ?? Array.Empty<KeyValuePair<string, string>>();
        int at = choices.ToList().FindIndex(c => c.Key == name || c.Value.Contains(name, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return "그런 글꼴이 없습니다: " + name + " · 있는 것: " + string.Join(", ", choices.Select(c => c.Key));
        FontBox.SelectedIndex = at;
        byte[]? bytes = FontBytes();
        return choices[at].Key + " · " + choices[at].Value + " · " + (bytes == null ? "못 읽음" : TrueTypeFont.ReadInfo(bytes).Family);
    }

    public string SelfTestFillDump() => string.Join("\n", _marks.Select(m =>
        m.PageNumber.ToString(CultureInfo.InvariantCulture) + "쪽 " + Describe(m) + " "
        + Bounds(m).ToString(CultureInfo.InvariantCulture) + (m.IntoField ? " (서식 칸)" : string.Empty)));

    public string SelfTestFields() => _fields.Count == 0 ? "서식 칸 없음" : string.Join("\n", _fields.Select(f =>
        f.Kind + " " + f.X.ToString("0.#", CultureInfo.InvariantCulture) + "," + f.Y.ToString("0.#", CultureInfo.InvariantCulture)
        + " " + f.Width.ToString("0.#", CultureInfo.InvariantCulture) + "x" + f.Height.ToString("0.#", CultureInfo.InvariantCulture)));

    /// <summary>지금 쪽의 글 — 글 보기가 읽은 것.</summary>
    public string SelfTestText()
    {
        PdfTextResult read = _text != null && ReferenceEquals(_textFor, _working) ? _text : PdfTextExtract.Read(_working);
        if (!read.Ok) return "못 읽음: " + read.Error;
        return _current < read.Pages.Count ? read.Pages[_current] : read.Text;
    }

    /// <summary>채우기 캔버스가 창 안 어디에 얼마만 하게 놓였는지.</summary>
    public string SelfTestCanvasBox()
    {
        if (_mode != PdfWorkMode.Fill || !MarkLayer.IsVisible) return "채우기 캔버스가 보이지 않습니다 (모드 " + _mode + ")";
        Window? window = Window.GetWindow(this);
        Point at = window != null ? MarkLayer.TranslatePoint(new Point(0, 0), window) : new Point();
        return "캔버스 " + MarkLayer.ActualWidth.ToString("0", CultureInfo.InvariantCulture) + "x" + MarkLayer.ActualHeight.ToString("0", CultureInfo.InvariantCulture)
            + " @ " + at.X.ToString("0", CultureInfo.InvariantCulture) + "," + at.Y.ToString("0", CultureInfo.InvariantCulture)
            + " · 배율 " + _scale.ToString("0.###", CultureInfo.InvariantCulture)
            + " · 쪽 그림 " + (PageImage.Source is BitmapSource b ? b.PixelWidth.ToString(CultureInfo.InvariantCulture) + "x" + b.PixelHeight.ToString(CultureInfo.InvariantCulture) : "없음");
    }
}
