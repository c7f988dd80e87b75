/*
 * Self-test entry points for the main window: each public method drives a feature the way a click,
 * key, drop or startup request would, then reports the outcome as text (status line, measurements,
 * colors) or as a PNG. Dialogs are shown off-screen at (-4000,-4000) without activation, so their
 * controls are live but never take focus, and their values are read before Close. Save, open and
 * trim overrides are set just before the matching Do* call and cleared in finally, so they do not
 * carry into later runs. Background jobs are awaited by pumping the dispatcher while _busy stays
 * set, and the status text is returned afterwards. ApplyStartup and RunStartupBatch route a start
 * plan either to one action or to a batch over several archives.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DradeRa.Ui;
using DradeRa.Core.Io;
using DradeRa.Core.Media.Encode;

namespace DradeRa.App;

// 화면 확인 프로그램. 눌러서 시험하던 기능들을 흉내냅니다.
public partial class MainWindow
{
    /// <summary>
    /// Answers are typed into a live dialog, and the values it would hand back are read out as
    /// text; a null NewTitle or NewAuthor prints as "(그대로)", meaning that field is left unchanged.
    /// </summary>
    public string SelfTestEpubMetaDialog(string nowTitle, string nowAuthor, string typeTitle, string typeAuthor)
    {
        // 그림으로는 안 나타나므로 글로 돌려줍니다. 미리채우기가 뜨는 쪽과 비우는 쪽 둘 다 시험합니다.
        var dialog = new EpubMetaDialog("시험.epub", nowTitle, nowAuthor)
        {
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -4000, Top = -4000,
            ShowActivated = false
        };
        dialog.Show();
        var prefilled = dialog.SelfTestPrefilled();
        var accepted = dialog.SelfTestAnswer(typeTitle, typeAuthor);
        var why = dialog.SelfTestWhy();
        // 닫기 전에 값을 읽어 둡니다.
        var outcome = (dialog.NewTitle ?? "(그대로)") + "|" + (dialog.NewAuthor ?? "(그대로)");
        dialog.Close();
        // A rejected answer reports the dialog's reason instead of values; the prefill note is
        // appended in both cases, e.g. "받음 새제목|(그대로) · 미리채움 …".
        return (accepted ? "받음 " + outcome : "막음: " + why) + " · 미리채움 " + prefilled;
    }

    /// <summary>
    /// The shot name picks what to draw; any exception, including a malformed size suffix, becomes
    /// a "못 그렸습니다" line instead of propagating, so a test run can continue.
    /// </summary>
    public string SelfTestShot(string what, string png)
    {
        try
        {
            // 폭은 "이름@너비x높이" 로 정합니다. 너비가 제각각이면 잰 값을 다른 폭과 맞대어
            // 볼 수 없습니다.
            var sizeAt = what.IndexOf('@');
            // sizeAt > 0 means an '@' at position 0 is not read as a size. "veil@1280x720" sets
            // 1280 by 720 and leaves "veil". The size stays in the fields for later shots and for
            // SelfTestMeasure. Invariant parsing keeps "1280.5" independent of the machine locale.
            if (sizeAt > 0)
            {
                var parts = what[(sizeAt + 1)..].Split('x');
                _shotWidth = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                _shotHeight = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                what = what[..sizeAt];
            }
            switch (what)
            {
                case "rename":
                {
                    // 그림으로는 대화상자가 안 나타나므로 창을 직접 그립니다. 잰 값도 글로
                    // 함께 돌려보냅니다.
                    var rename = new RenameWindow(_pendingSources)
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual, Left = -4000, Top = -4000,
                        ShowActivated = false
                    };
                    rename.Show();
                    // Recomputed after Show, so the measurement and the picture both come from a
                    // window whose content is already computed.
                    rename.RecomputeNow();
                    var measure = rename.SelfTestMeasure();
                    RenderToPng(rename, png);
                    rename.Close();
                    return "그림 " + png + " · " + measure;
                }
                case "ask":
                {
                    // The text, buttons and danger style are fixed sample values; only the drawing
                    // is checked, and the dialog is closed without an answer.
                    var ask = new AskDialog(
                        "아래 3개를 압축파일에서 지웁니다." + Environment.NewLine + Environment.NewLine
                        + "  · 보고서.hwp" + Environment.NewLine
                        + "  · 사진.jpg" + Environment.NewLine
                        + "  · 표.xlsx" + Environment.NewLine + Environment.NewLine
                        + "되돌릴 수 없습니다.",
                        "지우기", "그만두기", "Trash2", danger: true)
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual, Left = -4000, Top = -4000,
                        ShowActivated = false
                    };
                    ask.Show();
                    RenderToPng(ask, png);
                    ask.Close();
                    return "그림 " + png;
                }
                case "veil":
                    // 실제 글자를 그대로 채운 뒤 그립니다.
                    SelfTestDragCaption(_pendingSources.ToArray());
                    DragVeil.Visibility = Visibility.Visible;
                    RenderToPng(LayOutForShot(), png);
                    DragVeil.Visibility = Visibility.Collapsed;
                    return "그림 " + png;
                // Any other name draws the whole window content at the current shot size.
                default:
                    RenderToPng(LayOutForShot(), png);
                    return "그림 " + png;
            }
        }
        catch (Exception ex) { return "못 그렸습니다 - " + ex.Message; }
    }

    /// <summary>
    /// The Fit* methods read widths produced by the first layout pass and may change sizes or
    /// visibility, so a second pass is needed for the picture to show their result.
    /// </summary>
    private FrameworkElement LayOutForShot()
    {
        var root = (FrameworkElement)Content;
        // 이 폭의 실제 배치를 먼저 맞춘 뒤에 굽습니다.
        var size = new Size(_shotWidth, _shotHeight);
        root.Measure(size);
        root.Arrange(new Rect(size));
        root.UpdateLayout();
        FitCommandBar();
        FitColumns();
        FitHome();
        root.Measure(size);
        root.Arrange(new Rect(size));
        root.UpdateLayout();
        return root;
    }

    // 자기부터 root 까지 올라가며 하나라도 보이지 않으면 숨은 것으로 칩니다.
    private static bool ShownInTree(FrameworkElement el, FrameworkElement root)
    {
        // Walks parents through VisualTreeHelper and returns true when root is reached with every
        // element on the way Visible. A visible element inside a collapsed panel gives false, and
        // so does an element whose chain ends without ever meeting root.
        for (DependencyObject? v = el; v is not null; v = VisualTreeHelper.GetParent(v))
        {
            if (v is UIElement u && u.Visibility != Visibility.Visible) return false;
            if (ReferenceEquals(v, root)) return true;
        }
        return false;
    }

    /// <summary>특정 칸이 실제로 몇 칸인지 글로 돌려줍니다. 칸 나누기의 요구에 맞춰졌는지
    /// 그림이 아니라 자로 확인하는 길입니다.</summary>
    /// <param name="names">쉼표로 여러 개를 한 번에 잴 수 있습니다.</param>
    public string SelfTestMeasure(string names)
    {
        // Layout happens first, so every number below belongs to _shotWidth by _shotHeight; the
        // notes are joined with " · ".
        var root = LayOutForShot();
        var notes = new List<string>
        {
            // 칸 합이 알맹이를 넘어서면 창이 벌어집니다.
            "알맹이=" + root.ActualWidth.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + "/" + _shotWidth.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + (root.ActualWidth > _shotWidth + 0.5 ? " 넘침" : " 맞음")
                + " · 찾기칸=" + SearchField.Width.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
        };
        // Blank names are skipped. A name FindName cannot resolve to a FrameworkElement is
        // reported as "없음".
        foreach (var raw in names.Split(','))
        {
            var name = raw.Trim();
            if (name.Length == 0) continue;
            if (FindName(name) is not FrameworkElement el) { notes.Add(name + "=없음"); continue; }
            // 보이지 않는 칸은 비어 0 으로 찍혀, 그림으로는 숨겨진 것인지 좁아진 것인지 구분되지 않습니다.
            if (!ShownInTree(el, root)) { notes.Add(name + "=숨김"); continue; }
            // ActualWidth = 실제로 받은 폭, DesiredSize = 내용이 바라는 폭.
            // TransformToAncestor 로 그림에서 실제로 놓인 칸을 함께 찍습니다.
            var bounds = ((Visual)el).TransformToAncestor(root).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            notes.Add(name + "(원함 " + el.DesiredSize.Width.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ")="
                + bounds.Width.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + "x" + bounds.Height.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + "@" + bounds.X.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + "," + bounds.Y.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        }
        // The command bar's needed width is compared with its room using the same 0.5 tolerance;
        // "(글자 접음)" marks that the compact mode is on.
        var need = BarNeed();
        var room = BarRoom();
        notes.Add("명령띠 필요=" + need.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            + " 자리=" + room.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            + (need > room + 0.5 ? " 넘침" : " 들어감")
            + (_barCompact ? " (글자 접음)" : string.Empty));
        return string.Join(" · ", notes);
    }

    /// <summary>
    /// Pixel size is rounded up and at least 1, so 300.2 by 0 gives a 301 by 1 bitmap, which is
    /// still valid. At 96 DPI one pixel equals one device-independent unit.
    /// </summary>
    private static void RenderToPng(FrameworkElement el, string png)
    {
        el.UpdateLayout();
        var w = Math.Max(1, (int)Math.Ceiling(el.ActualWidth));
        var h = Math.Max(1, (int)Math.Ceiling(el.ActualHeight));
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // White is painted first, so areas the element leaves transparent come out white in
            // the PNG.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
        }
        bmp.Render(dv);
        bmp.Render(el);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create replaces any existing file at that path.
        using var fs = File.Create(png);
        enc.Save(fs);
    }

    /// <summary>다크/라이트 전환이 단추와 글에 제대로 닿는지 돌려줍니다.</summary>
    public string SelfTestTheme()
    {
        // 정적이 아니라 이 창에서 그리는 것으로 재야 전환 직후의 바른 값이 나옵니다.
        var probe = new Button { Content = "시험", Style = (Style)FindResource("PrimaryButton") };
        var muted = new TextBlock { Style = (Style)FindResource("MutedText"), Text = "시험" };
        // The probe controls go into RootGrid so they resolve their styles from this window's
        // resources; the finally block removes them even if a theme switch throws.
        RootGrid.Children.Add(probe);
        RootGrid.Children.Add(muted);
        try
        {
            var before = ThemeManager.IsDark;
            var first = ThemeSnapshot(probe, muted);
            // Three snapshots are taken: the starting theme, the opposite one, and the restored
            // one, so the last should equal the first.
            ThemeManager.Apply(!before);
            var second = ThemeSnapshot(probe, muted);
            // 양쪽을 모두 시험한 뒤 원래로 복귀합니다.
            ThemeManager.Apply(before);
            var back = ThemeSnapshot(probe, muted);
            return first + " | " + second + " | " + back;
        }
        finally
        {
            RootGrid.Children.Remove(probe);
            RootGrid.Children.Remove(muted);
        }
    }

    private string ThemeSnapshot(Button probe, TextBlock muted)
    {
        // The probe's template is applied before its brushes are read. The label reflects
        // ThemeManager.IsDark at the moment of the snapshot.
        probe.ApplyTemplate();
        return (ThemeManager.IsDark ? "어둡게" : "밝게")
            + " · 창바탕=" + Hex(WindowFrame.Background)
            + " · 카드=" + Hex(ContentCard.Background)
            + " · 글=" + Hex(Foreground)
            + " · 흐림=" + Hex(muted.Foreground)
            + " · 단추=" + Hex(probe.Background) + "/" + Hex(probe.Foreground);
    }

    /// <summary>
    /// Only a SolidColorBrush gives a value, printed as #RRGGBB with alpha dropped, e.g.
    /// (255,32,32,32) becomes "#202020"; any other brush or null gives "없음".
    /// </summary>
    private static string Hex(Brush brush) =>
        brush is SolidColorBrush s
            ? "#" + s.Color.R.ToString("X2") + s.Color.G.ToString("X2") + s.Color.B.ToString("X2")
            : "없음";

    public bool SelfTestUndoLinkShown() => UndoLink.Visibility == Visibility.Visible;

    /// <summary>창에 곧장 놓으면 어떤 글자로 되는지 돌려줍니다.</summary>
    public string SelfTestDragCaption(string[] paths)
    {
        // Folder checks use the real disk. The icon key is "Icon" plus caption.Icon, and an
        // unknown key leaves Data null, reported as "아이콘 없음". The veil controls are filled as
        // well, which the "veil" shot relies on.
        var caption = DradeRa.Ui.UxText.ForDrag(paths, p => Directory.Exists(p));
        DragVeilIcon.Data = TryFindResource("Icon" + caption.Icon) as System.Windows.Media.Geometry;
        DragVeilTitle.Text = caption.Title;
        DragVeilDetail.Text = caption.Detail;
        return (DragVeilIcon.Data is null ? "아이콘 없음" : "아이콘 " + caption.Icon)
            + " · " + caption.Title + " · " + caption.Detail;
    }

    /// <summary>
    /// A null spec is treated as empty. "~26.5" splits into "" and "26.5", so from is whatever
    /// TryParse yields for an empty side; the parse results themselves are discarded.
    /// </summary>
    public string SelfTestMediaCut(string spec, string outPath)
    {
        // "시작~끝" 꼴입니다. 한쪽을 비울 수 있습니다("~26.5", "3.0~").
        var parts = (spec ?? string.Empty).Split('~');
        _ = TimeSpanText.TryParse(parts.Length > 0 ? parts[0] : "", out var from, out _);
        _ = TimeSpanText.TryParse(parts.Length > 1 ? parts[1] : "", out var to, out _);
        _trimOverride = (from, to);
        _selfTestSavePath = outPath;
        // The trim and save overrides are cleared in finally even if the cut or the wait throws.
        try
        {
            DoMediaCut();
            PumpUntilNotBusy(600_000);
        }
        finally
        {
            _trimOverride = null;
            _selfTestSavePath = string.Empty;
        }
        return StatusText.Text;
    }

    // 구간 대화상자를 세워 값을 넣어 보고, 받았는지와 고른 구간을 글로 돌려줍니다.
    public string SelfTestTrimDialog(string from, string to)
    {
        var dialog = new TrimDialog("시험.mp4")
        {
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -4000, Top = -4000,
            ShowActivated = false
        };
        dialog.Show();
        // The dialog reports acceptance and reason, and FromSeconds/ToSeconds are read before
        // Close in invariant form, e.g. "받음 3~26.5".
        var accepted = dialog.SelfTestAnswer(from, to);
        var why = dialog.SelfTestWhy();
        // 몇 초부터 몇 초까지 자를 건지 글로 남깁니다.
        var taken = dialog.FromSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "~" + dialog.ToSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        dialog.Close();
        return accepted ? "받음 " + taken : "막음: " + why;
    }

    /// <summary>
    /// Same pattern as the cut without a trim override: only the save path is forced while the join
    /// runs and is awaited.
    /// </summary>
    public string SelfTestMediaJoin(string outPath)
    {
        _selfTestSavePath = outPath;
        try
        {
            DoMediaJoin();
            PumpUntilNotBusy(600_000);
        }
        finally { _selfTestSavePath = string.Empty; }
        return StatusText.Text;
    }

    /// <summary>그림 모음과 열어 보기에 쓴 임시 자리를 치웁니다.</summary>
    public void SelfTestCleanup()
    {
        CleanComicTemp();
        CleanOpenTemp();
    }

    /// <summary>마지막으로 알린 글을 그대로 돌려줍니다.</summary>
    public string SelfTestLastEcho() => _lastEcho;

    /// <summary>폴더 하나를 그림 모음으로 만드는 길에 태워, 그때 알린 글을 돌려줍니다.</summary>
    public string SelfTestMakeComic(string folder)
    {
        // Pending sources are replaced by the single folder. The status is read right after
        // DoMakeComic returns, with no wait; SelfTestIsBusy and SelfTestWait can follow a longer
        // job.
        _pendingSources.Clear();
        _pendingSources.Add(folder);
        DoMakeComic();
        return StatusText.Text ?? string.Empty;
    }

    /// <summary>취소 명령을 보내고 알린 글을 돌려줍니다.</summary>
    public string SelfTestPressEscape()
    {
        // Escape is sent as the "app.cancel" command through the same RunCommand path that
        // shortcuts use.
        RunCommand("app.cancel");
        return StatusText.Text ?? string.Empty;
    }

    /// <summary>일이 진행 중인지.</summary>
    public bool SelfTestIsBusy() => _busy;

    /// <summary>그림 모음을 PDF로 바꾸는 길에 태워, 그때 알린 글을 돌려줍니다.</summary>
    public string SelfTestComicToPdf(string book)
    {
        _pendingSources.Clear();
        _pendingSources.Add(book);
        DoComicToPdf();
        return StatusText.Text ?? string.Empty;
    }

    /// <summary>목록에서 이름에 이 글을 가진 줄을 실제로 고른 모양으로 놓습니다.</summary>
    public string SelfTestSelect(string needle)
    {
        // _allRows is the whole listing and _rows the rows shown now. Matches that are not shown
        // are counted, and every match's parent folder is collected, shown ones included.
        EntryList.SelectedItems.Clear();
        var n = 0;
        // 맞는 줄이 지금 보이는 목록에 없으면, 들어 있는 폴더가 한 곳일 때 그리로 옮기고
        // 여러 곳이면 찾기로 걸러 보이게 합니다.
        var hiddenDirs = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var elsewhere = 0;
        // Example: while at the top level, "jpg" matches "a/1.jpg" and "b/2.jpg". Two folders
        // means filtering by search; if only "a/1.jpg" matched, the view would move into "a".
        for (var i = 0; i < _allRows.Count; i++)
        {
            if (!ArchiveBrowse.NameContains(_allRows[i].Name, needle)) continue;
            hiddenDirs.Add(ArchiveBrowse.Parent(ArchiveTree.Normalize(_allRows[i].Name).Trim('/')));
            var shown = false;
            for (var k = 0; k < _rows.Count; k++)
                if (string.Equals(_rows[k].Name, _allRows[i].Name, StringComparison.Ordinal))
                { shown = true; break; }
            if (!shown) elsewhere++;
        }
        // Navigation only happens when an archive is open; otherwise the selection uses the
        // current rows as they are.
        if (elsewhere > 0 && _currentArchive.Length > 0)
        {
            if (hiddenDirs.Count == 1)
            {
                foreach (var d in hiddenDirs) GoToArchiveFolder(d);
            }
            else
            {
                SearchBox.Text = needle;
                ApplyFilter();
            }
            EntryList.SelectedItems.Clear();
        }
        // Selection uses only the rows shown after any navigation or filter, so the returned count
        // can be lower than the total number of matches.
        var matched = new List<EntryRow>();
        for (var i = 0; i < _rows.Count; i++)
            if (ArchiveBrowse.NameContains(_rows[i].Name, needle)) matched.Add(_rows[i]);
        n = matched.Count;
        // When every shown row matches, SelectAll is used; with no match nothing is selected and
        // the count is 0.
        if (n > 0 && n == _rows.Count)
            EntryList.SelectAll();
        else
            for (var i = 0; i < matched.Count; i++) EntryList.SelectedItems.Add(matched[i]);
        return "고른 줄 " + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + "개";
    }

    /// <summary>찾기 칸에 글을 넣은 것과 같은 길로 줄을 걸러 봅니다.</summary>
    public string SelfTestSearch(string needle)
    {
        // The search row is made visible first, as when a user opens it. The report gives filtered
        // rows, total rows and the text of the count label.
        SearchRow.Visibility = Visibility.Visible;
        SearchBox.Text = needle;
        ApplyFilter();
        return "걸러진 줄 " + _rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " / 전체 " + _allRows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " · 세는 칸 «" + SearchCount.Text + "»";
    }

    /// <summary>화면에 쓰는 아이콘 이름이 실제 모양(Icons.xaml)과 어긋나지 않는지 확인합니다.</summary>
    public string SelfTestIcons()
    {
        // Only keys in the application's resources, including merged dictionaries at any depth,
        // are checked.
        var dict = Application.Current?.Resources;
        if (dict is null) return "리소스를 못 읽었습니다";
        var names = new System.Collections.Generic.List<string>();
        CollectIconKeys(dict, names);
        names.Sort(StringComparer.Ordinal);
        var found = new System.Collections.Generic.List<string>();
        foreach (var name in names)
        {
            // Names are sorted ordinally, so the output order is stable. A key that does not
            // resolve to a Geometry prints as "없음".
            if (Application.Current?.TryFindResource(name) is not Geometry g)
            {
                found.Add(name + "=없음");
                continue;
            }
            var b = g.Bounds;
            found.Add(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0}={1:0.##},{2:0.##},{3:0.##},{4:0.##}", name, b.Left, b.Top, b.Right, b.Bottom));
        }
        return string.Join(" ; ", found);
    }

    /// <summary>
    /// Depth-first over merged dictionaries, adding each "Icon…" string key once; a key repeated in
    /// several dictionaries is listed only once.
    /// </summary>
    private static void CollectIconKeys(ResourceDictionary dict, System.Collections.Generic.List<string> into)
    {
        foreach (var key in dict.Keys)
            if (key is string s && s.StartsWith("Icon", StringComparison.Ordinal) && !into.Contains(s))
                into.Add(s);
        foreach (ResourceDictionary merged in dict.MergedDictionaries)
            CollectIconKeys(merged, into);
    }

    /// <summary>창 제목 아래 한 줄에 어떤 글이 나가는지.</summary>
    public string SelfTestTop() => TopSubtitle.Text ?? string.Empty;

    public string SelfTestEpubCover(string[] paths, string picturePath, string outPath)
    {
        // The paths are accepted as a drop would accept them. Both overrides are cleared together
        // in finally, and the status is read as soon as DoEpubCover returns.
        AcceptPaths(paths);
        _selfTestOpenPath = picturePath;
        _selfTestSavePath = outPath;
        try { DoEpubCover(); }
        finally { _selfTestOpenPath = _selfTestSavePath = string.Empty; }
        return StatusText.Text;
    }

    /// <summary>그림에서 글자 읽기를 묻지 않고 돌립니다.</summary>
    public string SelfTestOcr(string[] paths, string outPath)
    {
        AcceptPaths(paths);
        _selfTestSavePath = outPath;
        try { DoImageOcr(); }
        finally { _selfTestSavePath = string.Empty; }
        return StatusText.Text;
    }

    /// <summary>"더보기"를 누른 뒤 보이는 단추의 수를 돌려줍니다.</summary>
    public string SelfTestMoreActions()
    {
        // Simulates the click with the window as sender, then reports how many actions are listed
        // and the More button's label.
        OnMoreActionsClick(this, new RoutedEventArgs());
        return "보이는 단추 " + _actions.Count + "가지 · 더보기[" + MoreActionsText.Text + "]";
    }

    /// <summary>그림 손질 하나를 "op|입력|결과폴더[|열쇠=값,...]" 꼴로 받아 돌리고 끝날 때까지 기다립니다.</summary>
    public string SelfTestImage(string spec)
    {
        // Example: "img-resize|in.png|out|w=800,fmt=webp" runs img-resize on in.png into out with
        // w → 800 and fmt → "\"webp\"".
        var parts = spec.Split('|');
        if (parts.Length < 3) return "꼴이 맞지 않습니다 (op|입력|결과폴더[|열쇠=값,...])";
        var paths = new List<string> { parts[1] };
        var ask = new Dictionary<string, string>();
        if (parts.Length >= 4 && parts[3].Length > 0)
            foreach (var kv in parts[3].Split(','))
            {
                var eq = kv.IndexOf('=');
                if (eq > 0)
                {
                    var key = kv[..eq];
                    var val = kv[(eq + 1)..];
                    // Integers pass through bare and anything else is wrapped in double quotes.
                    // Entries without '=' or starting with '=' are skipped, and a repeated key
                    // keeps its last value.
                    ask[key] = int.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _) ? val : "\"" + val + "\"";
                }
            }
        QueueImage(parts[0], paths, parts[2], ask, "그림 손질: " + System.IO.Path.GetFileName(parts[1]));
        return SelfTestWait();
    }
    /// <summary>단축키를 실제로 누른 것과 같은 길로 보내, 손에 떨어지는 명령을 돌려줍니다.</summary>
    public string SelfTestKey(string combo)
    {
        // "Ctrl+Shift+S" gives ctrl, shift and key "S". Modifier names match case-insensitively,
        // the last non-modifier token wins, and a combo made only of modifiers leaves key empty.
        var ctrl = false; var shift = false; var alt = false; var key = string.Empty;
        foreach (var raw in combo.Split('+'))
        {
            var t = raw.Trim();
            if (string.Equals(t, "Ctrl", StringComparison.OrdinalIgnoreCase)) ctrl = true;
            else if (string.Equals(t, "Shift", StringComparison.OrdinalIgnoreCase)) shift = true;
            else if (string.Equals(t, "Alt", StringComparison.OrdinalIgnoreCase)) alt = true;
            else key = t;
        }
        // An unmapped combo returns a message and runs nothing; otherwise the result reads "id →
        // status".
        var id = DradeRa.Ui.ShortcutMap.CommandFor(ctrl, shift, alt, key);
        if (id is null) return "그런 단축키가 없습니다: " + combo;
        RunCommand(id);
        return id + " → " + StatusText.Text;
    }
    /// <summary>일이 끝날 때까지 메시지를 돌리며 기다립니다. 2분을 넘기면 그만둡니다.</summary>
    public string SelfTestWait()
    {
        // TickCount64 counts milliseconds, so 120_000 gives the two-minute limit; if nothing is
        // busy at the start, the result comes back at once.
        var deadline = Environment.TickCount64 + 120_000;
        while (_busy)
        {
            if (Environment.TickCount64 > deadline)
                return "자기검사: 2분 안에 안 끝났습니다 (" + StatusText.Text + ")";
            // Each nested frame ends when a Background-priority callback runs, after the
            // higher-priority work queued before it. That lets job callbacks clear _busy while the
            // loop waits.
            var frame = new DispatcherFrame();
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
        return StatusText.Text + "  [진행알림 " + _progressTicks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "회]";
    }

    /// <summary>
    /// Nothing runs now: the spec is stored as a delegate that the next rename calls in place of
    /// showing the window. "P|Find=x;Replace=a=b" chooses preset P, sets Find to "x" and Replace to
    /// "a=b", because only the first '=' splits a pair.
    /// </summary>
    public string SelfTestRenameWith(string spec)
    {
        // "방법|필드=값;필드=값" — 다음 이름 바꾸기에서 창을 잠깐 세워 고른 방법에 값들을 넣고,
        // 잰 값을 남긴 뒤 확인을 누릅니다.
        var parts = (spec ?? string.Empty).Split('|');
        var preset = parts[0];
        var fields = parts.Length > 1 ? parts[1] : string.Empty;
        // The delegate builds its own window from the paths the rename passes in, and saves its
        // measurements in _renameMeasure for SelfTestRenameMeasure to return.
        _renamePlanOverride = (paths) =>
        {
            var window = new RenameWindow(paths)
            {
                WindowStartupLocation = WindowStartupLocation.Manual, Left = -4000, Top = -4000,
                ShowActivated = false
            };
            window.Show();
            window.SelectPreset(preset);
            foreach (var pair in fields.Split(';'))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0) window.SelfTestSet(pair[..eq], pair[(eq + 1)..]);
            }
            window.RecomputeNow();
            _renameMeasure = "방법 " + window.PresetId + " · " + window.SelfTestMeasure()
                + " · 바뀜 " + window.ChangeCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " · 문제 " + window.ProblemCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " · 찾을글<" + window.SelfTestGet("Find") + "> · 바꿀글<" + window.SelfTestGet("Replace") + ">";
            // OK is clicked before ChangeCount and Plan are read, so the plan returned is the one
            // the window produces after confirming.
            window.SelfTestClickOk();
            // 바뀐 것이 없으면 계획을 돌려주지 않습니다.
            var made = window.ChangeCount > 0 ? window.Plan : null;
            window.Close();
            return made;
        };
        return "다음 이름 바꾸기에서 창을 씁니다: " + preset;
    }

    public string SelfTestRenameMeasure() => _renameMeasure;

    /// <summary>제안 단추 하나를 누른 것과 같은 길로 보내고 일이 끝날 때까지 기다립니다.</summary>
    public string SelfTestAction(string actionId)
    {
        // A throwaway Button carries the action in its DataContext, standing in for a real
        // suggestion button, with Available set so it is not treated as disabled.
        var action = new DradeRa.Ui.SuggestedAction { Id = actionId, Label = actionId, Available = true };
        var button = new Button { DataContext = action };
        OnActionClick(button, new RoutedEventArgs());
        // Same two-minute dispatcher wait as SelfTestWait, repeated here after the click.
        var deadline = Environment.TickCount64 + 120_000;
        while (_busy)
        {
            if (Environment.TickCount64 > deadline)
                return "자기검사: 2분 안에 안 끝났습니다 (" + StatusText.Text + ")";
            var frame = new DispatcherFrame();
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
        return StatusText.Text + "  [진행알림 " + _progressTicks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "회]";
    }

    public string SelfTestPdfClean(string outPath)
    {
        _selfTestSavePath = outPath;
        try { DoPdfClean(); }
        finally { _selfTestSavePath = string.Empty; }
        return StatusText.Text;
    }

    public string SelfTestPdfUnlock(string password, string outPath)
    {
        // The finally block also clears _passwordOverride, so the given password does not carry
        // into later unlocks.
        SelfTestAnswerPassword(password);
        _selfTestSavePath = outPath;
        try { DoPdfUnlock(); }
        finally
        {
            _selfTestSavePath = string.Empty;
            _passwordOverride = null;
        }
        return StatusText.Text;
    }

    /// <summary>시작할 때 받은 경로와 할 일을 창에 태웁니다. 여러 압축파일이면 묶음으로 돌립니다.</summary>
    public void ApplyStartup(DradeRa.Ui.StartupPlan plan)
    {
        // A null plan or one with no paths does nothing. Folders are identified by
        // Directory.Exists on the real disk.
        if (plan is null || plan.Paths.Count == 0) return;
        Func<string, bool> isFolder = p => Directory.Exists(p);
        var batch = StartupBatch.Plan(plan, p => StartupBatch.OpensAsArchive(p, isFolder), isFolder);
        if (batch.IsBatch)
        {
            RunStartupBatch(plan.Action, batch);
            return;
        }
        var paths = plan.Paths.ToArray();
        var needsArchive = StartupBatch.NeedsOpenArchive(plan.Action);
        // An archive is expected only when the action needs one and there is exactly one path that
        // opens as an archive.
        var expectArchive = needsArchive && paths.Length == 1 && StartupBatch.OpensAsArchive(paths[0], isFolder);
        // The check after this stops on a mismatch in either direction: an expected archive that
        // failed to open, or an archive that opened when none was expected.
        AcceptPaths(paths);
        // 압축파일이 열려야 하는 일인데 기대와 다르게 열렸으면 그 사정을 알리고 멈춥니다.
        if (needsArchive && (expectArchive ? _currentArchive.Length == 0 : _currentArchive.Length > 0))
        {
            StatusText.Text = StartupBatch.NotOpenedLine(plan.Action, StatusText.Text);
            return;
        }
        switch (plan.Action)
        {
            case StartupAction.ExtractHere:
                DoExtract(false);
                return;
            case StartupAction.ExtractToFolder:
                DoExtract(true);
                return;
            case StartupAction.Compress:
                DoCompress();
                return;
            case StartupAction.Test:
                DoTest();
                return;
            case StartupAction.CompressAs:
                DoCompressAs(plan.Format);
                return;
            case StartupAction.ImageConvert:
                // Conversion needs a target format, so an empty one sets a status line and stops
                // instead of starting a job.
                if (string.IsNullOrEmpty(plan.Format))
                {
                    StatusText.Text = "어떤 그림 형식으로 바꿀지 못 읽었습니다";
                    return;
                }
                DoImage("img-convert", plan.Format, 0, 0);
                return;
            case StartupAction.ImageResize:
                DoImage("img-resize", null, 1920, 0);
                return;
            case StartupAction.ImagesToPdf:
                DoImagesToPdf();
                return;
            case StartupAction.MediaTools:
                ShowMediaStartHint();
                return;
            case StartupAction.MediaConvert:
                DoMediaConvert(true);
                return;
            case StartupAction.MediaSubtitle:
                DoMediaSubtitle();
                return;
            case StartupAction.PageEditor:
                DoPageEditor();
                return;
            case StartupAction.PdfMerge:
                DoPdfMerge();
                return;
            case StartupAction.PdfToImage:
                DoPdfToImage();
                return;
            case StartupAction.DocToText:
                DoDocToText();
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Extract results are summarised through StartupBatch.FactsOf and kept in _jobFacts under the
    /// job id, for TakeJobFacts to read back later.
    /// </summary>
    private void NoteJobFacts(string jobId, DradeRa.Core.Ops.ExtractResult result) =>
        _jobFacts.Note(jobId, StartupBatch.FactsOf(result));

    private StartupBatchFacts TakeJobFacts(string jobId) => _jobFacts.Take(jobId);

    /// <summary>
    /// Unsaved PDF work asks first; declining sets StartupBatch.PdfKeptLine as the status and
    /// starts nothing.
    /// </summary>
    private void RunStartupBatch(StartupAction action, StartupBatchPlan batch)
    {
        if (HasUnsavedPdfWork())
        {
            if (!ConfirmLeavePdf())
            {
                StatusText.Text = StartupBatch.PdfKeptLine(action);
                return;
            }
            HidePdfWorkspace();
        }
        // Others counts plan paths that are not archives; they are recorded only as a number.
        var run = new StartupBatchRun { Others = batch.Others.Count };
        // 같은 압축파일을 두 번 돌리지 않도록, 받은 경로와 실제로 열린 경로를 함께 기억합니다.
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A requested path whose key was already seen is skipped. A path that fails to open is
        // kept with its status text as the item's message.
        for (var i = 0; i < batch.Archives.Count; i++)
        {
            var archive = batch.Archives[i];
            var item = new StartupBatchItem { Path = archive };
            var key = StartupBatch.SetKey(archive);
            if (seen.Contains(key)) continue;
            AcceptPaths(new[] { archive });
            if (_currentArchive.Length == 0)
            {
                item.Said = StatusText.Text;
                run.Items.Add(item);
                continue;
            }
            // The opened archive's key is recorded along with the requested one, so two requested
            // paths that open the same archive run only once.
            var fresh = seen.Add(StartupBatch.SetKey(_currentArchive));
            seen.Add(key);
            if (!fresh) continue;
            item.Path = _currentArchive;
            // Comparing _jobSeq before and after the action tells whether a job was started. Only
            // the three actions below start one; any other action leaves every item with its
            // status text.
            var seqBefore = _jobSeq;
            switch (action)
            {
                case StartupAction.ExtractHere:
                    DoExtract(false);
                    break;
                case StartupAction.ExtractToFolder:
                    DoExtract(true);
                    break;
                case StartupAction.Test:
                    DoTest();
                    break;
            }
            // A started job is tied to its item through the newest _work entry's JobId, so its
            // result can be matched to the archive later.
            if (_jobSeq == seqBefore || _work.Count == 0)
            {
                // 일이 시작되지 않았으면 그때 알린 글을 남깁니다.
                item.Said = StatusText.Text;
                run.Items.Add(item);
            }
            else
            {
                run.ByJob[_work[_work.Count - 1].JobId] = item;
                run.Items.Add(item);
            }
        }
        // Watching starts before the run is added, and the run is checked once right after being
        // added.
        WatchStartupBatches();
        _startupBatches.Add(run);
        CheckStartupBatches();
    }
}
