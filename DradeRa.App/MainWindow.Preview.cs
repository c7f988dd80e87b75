/*
 * Renders file previews into the stage area, extracts the entries picked in the list, and exposes
 * public self-test probes that drive the window and report its state as one-line text.
 * RenderPreview turns an already-read peek result into text, an image or a note, and
 * OpenStage/CloseStage size the grid rows around it. Most probes run the same handlers a user
 * would trigger. Some first set private override fields such as _selfTestSavePath,
 * _confirmOverride or _metaOverride, and the Do* handlers then read them; the overrides are
 * cleared in finally blocks so later runs start clean. The layout probes show the window at a
 * chosen size, then walk the visual tree recursively and collect the names of visible, named
 * elements that break a rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using DradeRa.Core.Config;
using DradeRa.Core.Safety;
using DradeRa.Core.Ops;
using DradeRa.Core.Text;
using DradeRa.Ui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DradeRa.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills the stage from a peek that has already been read. A read error wins over the plan.
    /// Text and images each return early, and any other kind only gets a note.
    /// </summary>
    private void RenderPreview(EntryRow row, PreviewPlan plan, PeekResult peek)
    {
        if (peek.Error != null)
        {
            // Only the note is set on a read error. Earlier stage content is not touched here.
            StageNote.Text = PreviewPlanner.ReadFailureText(peek.Error);
            return;
        }
        if (plan.Kind == PreviewKind.Text)
        {
            // Picks the UTF-8 code page (65001) when the bytes validate as UTF-8, and otherwise
            // falls back to code page 949. Truncated text is still decoded from the partial bytes
            // and shown, with a note saying only the start is visible.
            int codePage = Utf8Validator.IsValid(peek.Data) ? 65001 : 949;
            StageText.Text = CodePageDetector.Decode(peek.Data, codePage);
            StageTextScroll.Visibility = Visibility.Visible;
            StageNote.Text = row.Shown + " · " + ByteFormat.Human(peek.FullSize)
                + (peek.Truncated ? "  (앞부분만 보입니다)" : string.Empty);
            return;
        }
        if (plan.Kind == PreviewKind.Image)
        {
            // A truncated image is refused rather than decoded, since a cut-off byte buffer cannot
            // form a whole picture. The note reports the full size instead.
            if (peek.Truncated)
            {
                StageNote.Text = "그림이 너무 큽니다 (" + ByteFormat.Human(peek.FullSize) + ")";
                return;
            }
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad makes WPF decode the whole image during EndInit, so the bitmap does not
                // depend on the MemoryStream afterwards. Freeze then makes it immutable and usable
                // from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(peek.Data, false);
                image.EndInit();
                image.Freeze();
                StageImage.Source = image;
                StageImage.Visibility = Visibility.Visible;
                var inv = CultureInfo.InvariantCulture;
                // Pixel sizes use the invariant culture, so the note reads like "name · 800×600 ·
                // size" whatever the user's locale is.
                StageNote.Text = row.Shown + " · " + image.PixelWidth.ToString(inv) + "×" + image.PixelHeight.ToString(inv)
                    + " · " + ByteFormat.Human(peek.FullSize);
            }
            catch (Exception)
            {
                // Any decoding exception, such as an unsupported or corrupt format, ends up here.
                // The image control is then left unchanged.
                StageNote.Text = "그림을 그리지 못했습니다 (파일이 손상됐거나 윈도우가 모르는 그림 형식입니다)";
            }
            return;
        }
        StageNote.Text = "아직 미리 볼 수 없는 종류입니다";
    }

    /// <summary>
    /// Gives the stage a fixed 230-pixel row and lets the list row take the remaining height.
    /// </summary>
    private void OpenStage()
    {
        KindStage.Visibility = Visibility.Visible;
        StageRow.Height = new GridLength(230);
        ListRow.Height = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// Collapses the stage to zero height and clears its note, so a stale message does not reappear
    /// on the next open.
    /// </summary>
    private void CloseStage()
    {
        KindStage.Visibility = Visibility.Collapsed;
        StageRow.Height = new GridLength(0);
        ListRow.Height = new GridLength(1, GridUnitType.Star);
        StageNote.Text = string.Empty;
    }

    /// <summary>
    /// Extracts only the selected rows into a new folder beside the archive. The steps are: stop
    /// any preview, collect the picks, let PickedExtract.Choose reduce them, ask for a password,
    /// then start a disk job. Each early return leaves a status message and starts no job.
    /// </summary>
    private void DoExtractSelected()
    {
        // The preview job is stopped before anything else, even when the method then returns
        // early.
        StopPreviewJob();
        if (_currentArchive.Length == 0)
        {
            StatusText.Text = NoArchiveOpenText();
            return;
        }
        var picked = new List<PickedRow>();
        foreach (object item in EntryList.SelectedItems)
        {
            // Non-EntryRow items in the selection are skipped silently.
            if (item is EntryRow entry)
                picked.Add(new PickedRow(entry.Name, entry.IsDirectory));
        }
        if (picked.Count == 0)
        {
            StatusText.Text = "먼저 풀 항목을 고르세요";
            return;
        }
        PickedChoice choice = PickedExtract.Choose(picked);
        // Choose can reduce a non-empty pick list to nothing, which is reported separately from an
        // empty selection.
        if (choice.Count == 0)
        {
            StatusText.Text = "풀 것이 없습니다";
            return;
        }
        if (!EnsurePassword(false))
        {
            StatusText.Text = "암호를 받지 못해 풀지 않았습니다";
            return;
        }
        // GetDirectoryName gives null for a root path and an empty string for a bare file name.
        // Both fall back to ".". For example, "C:\a\b.zip" gives the folder "C:\a", and the target
        // becomes "C:\a" joined with MakeFolderName's result.
        string? folder = Path.GetDirectoryName(_currentArchive);
        if (string.IsNullOrEmpty(folder))
            folder = ".";
        string target = Path.Combine(folder, SmartExtract.MakeFolderName(_currentArchive));
        PickRequest req = PickedExtract.Request(_currentArchive, choice, target, _archivePassword);
        // A total of zero yields NaN rather than dividing by zero. That NaN is what
        // NoteJobFraction receives when the size is unknown.
        req.Bytes = new ByteMeter((done, total) =>
            NoteJobFraction(total > 0 ? (double)done / total : double.NaN));
        // The job label counts the rows the user picked, not the possibly smaller count that
        // Choose returned.
        string job = AddJob("고른 것 풀기: " + picked.Count.ToString(CultureInfo.InvariantCulture) + "개", JobResource.Disk);
        StartOne(job, "고른 것 푸는 중", (step, token) =>
            PickedExtract.Describe(PickOperation.Run(req, step, token)));
    }

    /// <summary>
    /// Runs a temporary pick extraction and returns its description. Only when exactly one name was
    /// requested does KeepPlacement receive the written files, to adjust where that single entry
    /// ends up.
    /// </summary>
    private static string PickAndWrite(string archive, List<string> names, string target, OpProgress step, CancellationToken token, string password)
    {
        ExtractResult result = PickOperation.Run(PickedExtract.TempRequest(archive, names, target, password), step, token);
        if (names.Count == 1)
            PickedExtract.KeepPlacement(target, names[0], PickOperation.WrittenFiles(result));
        return PickedExtract.Describe(result);
    }

    /// <summary>
    /// Selects a row by index, forces its preview, and waits with a limit of 120000 on
    /// PumpUntilNotBusy. It then reports what the stage shows: text, an image, or nothing.
    /// </summary>
    public string SelfTestPreview(int index)
    {
        if (index < 0 || index >= _rows.Count)
            return "그런 줄이 없습니다: " + index.ToString(CultureInfo.InvariantCulture);
        EntryList.SelectedIndex = index;
        ShowPreviewNow();
        PumpUntilNotBusy(120000);
        string shown = "없음";
        if (StageTextScroll.Visibility == Visibility.Visible)
        {
            string text = StageText.Text ?? string.Empty;
            // Text is cut to 40 characters, and CR/LF become spaces, so the report stays on one
            // line.
            if (text.Length > 40)
                text = text.Substring(0, 40);
            shown = "글 «" + text.Replace("\r", " ").Replace("\n", " ") + "»";
        }
        else if (StageImage.Visibility == Visibility.Visible)
        {
            shown = "그림";
        }
        return _rows[index].Name + " → " + shown + " · 안내 «" + StageNote.Text + "»";
    }

    public string SelfTestCaps()
    {
        // The gathered text is also stored in _capsText as a side effect.
        string caps = GatherCaps(false);
        _capsText = caps;
        return caps;
    }

    public string SelfTestElevatedBanner()
    {
        // Returns an empty string when the banner is hidden, whatever text it holds.
        if (ElevatedBanner.Visibility != Visibility.Visible)
            return string.Empty;
        return ElevatedBanner.Text;
    }

    public string SelfTestRows()
    {
        var sb = new StringBuilder();
        // Each row prints as "name | location", with " ;; " only between rows, so an empty list
        // gives "".
        foreach (EntryRow row in _rows)
        {
            if (sb.Length > 0)
                sb.Append(" ;; ");
            sb.Append(row.Name).Append(" | ").Append(row.Location);
        }
        return sb.ToString();
    }

    public void SelfTestUseStamp(string path)
    {
        // A null path is stored as an empty string.
        _selfTestStampImage = path ?? string.Empty;
    }

    public string SelfTestStatus()
    {
        return StatusText.Text;
    }

    public string SelfTestSettings()
    {
        // Calls the click handler directly with this window as sender, then reports whatever
        // status text it left.
        OnSettingsClick(this, new RoutedEventArgs());
        return StatusText.Text;
    }

    public string SelfTestHelp()
    {
        // The help window is built and closed without being shown. ShouldShow is read before
        // closing, and the result is written as 1 or 0.
        var help = new HelpWindow();
        int showFirst = HelpWindow.ShouldShow() ? 1 : 0;
        string title = help.Title ?? string.Empty;
        help.Close();
        return "지음 · 제목=" + title + " · 처음이면띄움=" + showFirst.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Resizes the window (showing it off-screen if it is not loaded yet) and runs three tree
    /// walks. It reports the overflowing, blank and horizontally clipped named elements, with
    /// counters for the elements seen and the ones that could not be measured.
    /// </summary>
    public string SelfTestLayout(int width, int height)
    {
        if (!IsLoaded)
        {
            // Coordinates of -32000 keep the window off the visible desktop while still letting
            // WPF lay it out. It is also kept out of the taskbar.
            WindowStartupLocation = WindowStartupLocation.Manual; Left = -32000; Top = -32000;
            ShowInTaskbar = false; Show();
        }
        // Clearing the minimums lets the requested size go below the window's normal limits.
        MinWidth = 0; MinHeight = 0;
        Width = width;
        Height = height;
        UpdateLayout();
        var over = new List<string>();
        var blank = new List<string>();
        // These counters are fields that WalkForOverflow increments, so they are reset before each
        // walk.
        _laySeen = 0;
        _layUnmeasured = 0;
        WalkForOverflow(this, over, false);
        WalkForBlanks(this, blank);
        var cut = new List<string>();
        WalkForClipped(this, cut);
        var inv = CultureInfo.InvariantCulture;
        return "창 " + ActualWidth.ToString("F0", inv) + "x" + ActualHeight.ToString("F0", inv)
            + " (바란것 " + width.ToString(inv) + "x" + height.ToString(inv) + ")"
            + " · 본것 " + _laySeen.ToString(inv)
            + " · 못잰것 " + _layUnmeasured.ToString(inv)
            + " · 넘친것 " + over.Count.ToString(inv) + (over.Count == 0 ? "" : " · " + string.Join(", ", over))
            + " · 빈껍데기 " + blank.Count.ToString(inv) + (blank.Count == 0 ? "" : " · " + string.Join(", ", blank))
            + " · 가로잘림 " + cut.Count.ToString(inv) + (cut.Count == 0 ? "" : " · " + string.Join(", ", cut));
    }

    /// <summary>
    /// Finds named, visible, single-line TextBlocks whose measured text is wider than the space
    /// laid out for them. Only children are tested, not the starting node.
    /// </summary>
    private static void WalkForClipped(DependencyObject node, List<string> cut)
    {
        for (int i = VisualTreeHelper.GetChildrenCount(node), k = 0; k < i; k++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(node, k);
            if (child is TextBlock tb && !string.IsNullOrEmpty(tb.Name)
                && tb.Visibility == Visibility.Visible
                && tb.TextWrapping == TextWrapping.NoWrap
                && !string.IsNullOrWhiteSpace(tb.Text)
                && tb.ActualWidth > 0)
            {
                // FormattedText measures the string with the TextBlock's own font, culture, flow
                // direction and DPI, giving the width the text would need on one line.
                var text = new FormattedText(tb.Text, CultureInfo.CurrentCulture, tb.FlowDirection,
                    new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                    tb.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(tb).PixelsPerDip);
                var inv = CultureInfo.InvariantCulture;
                // Setting DRADERA_LAYDUMP to "1" prints every measured block's text width and slot
                // width to the console.
                if (Environment.GetEnvironmentVariable("DRADERA_LAYDUMP") == "1")
                {
                    Console.WriteLine("  [자] " + tb.Name + " 글폭 " + text.Width.ToString("F0", inv)
                        + " 칸폭 " + tb.ActualWidth.ToString("F0", inv) + " [" + tb.Text + "]");
                }
                // Allows one pixel of slack. A text 130 wide in a 120-wide block is recorded as
                // "Name(+10px)", while 120.8 against 120 is not.
                if (text.Width > tb.ActualWidth + 1)
                    cut.Add(tb.Name + "(+" + (text.Width - tb.ActualWidth).ToString("F0", inv) + "px)");
            }
            WalkForClipped(child, cut);
        }
    }

    /// <summary>
    /// Collects named, visible TextBlocks whose text is empty or whitespace, skipping names listed
    /// in BlankOnPurpose. Unlike the other walks, it also tests the starting node.
    /// </summary>
    private static void WalkForBlanks(DependencyObject node, List<string> blank)
    {
        if (node is TextBlock tb && !string.IsNullOrEmpty(tb.Name) && tb.Visibility == Visibility.Visible
            && string.IsNullOrWhiteSpace(tb.Text) && Array.IndexOf(BlankOnPurpose, tb.Name) < 0)
            blank.Add(tb.Name!);
        for (int i = VisualTreeHelper.GetChildrenCount(node), k = 0; k < i; k++)
            WalkForBlanks(VisualTreeHelper.GetChild(node, k), blank);
    }

    /// <summary>
    /// Records named, visible elements whose bounds extend past the window's bottom or right edge
    /// by more than a pixel. Once a ScrollViewer is met, its descendants are no longer tested, but
    /// the ScrollViewer itself still is.
    /// </summary>
    private void WalkForOverflow(DependencyObject node, List<string> over, bool inScroll)
    {
        for (int i = VisualTreeHelper.GetChildrenCount(node), k = 0; k < i; k++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(node, k);
            // The ScrollViewer is checked against the incoming flag, and only what lies under it
            // inherits the scrolled state.
            bool scrolled = inScroll || child is ScrollViewer;
            if (!inScroll && child is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name)
                && fe.Visibility == Visibility.Visible
                && fe.ActualHeight > 0 && fe.ActualWidth > 0)
            {
                try
                {
                    // Counted before measuring, so elements that fail the transform are included
                    // both here and in _layUnmeasured.
                    _laySeen++;
                    var bounds = fe.TransformToAncestor(this).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                    if (bounds.Bottom > ActualHeight + 1 || bounds.Right > ActualWidth + 1)
                    {
                        over.Add(fe.Name);
                    }
                }
                catch (InvalidOperationException)
                {
                    // TransformToAncestor throws when the element is not in this window's visual
                    // tree, for example content hosted in a separate popup.
                    _layUnmeasured++;
                }
            }
            WalkForOverflow(child, over, scrolled);
        }
    }

    /// <summary>
    /// Same off-screen sizing as SelfTestLayout, but it also runs the three Fit passes and a second
    /// layout pass so their changes are measured.
    /// </summary>
    private void ShowOffscreenForTest(int width, int height)
    {
        if (!IsLoaded)
        {
            WindowStartupLocation = WindowStartupLocation.Manual; Left = -32000; Top = -32000;
            ShowInTaskbar = false; Show();
        }
        MinWidth = 0; MinHeight = 0;
        Width = width;
        Height = height;
        UpdateLayout();
        FitCommandBar();
        FitColumns();
        FitHome();
        UpdateLayout();
    }

    private Rect BoundsInWindow(FrameworkElement el)
    {
        // Returns the element's render rectangle in window coordinates.
        return el.TransformToAncestor(this).TransformBounds(new Rect(el.RenderSize));
    }

    /// <summary>
    /// Shows the window at 1120×740 and asks CaptionHooks what hit result the window reports at the
    /// caption, at each title button's centre, 2–3 pixels inside the edges, and over the content
    /// card. It also reports the left inset used when maximized.
    /// </summary>
    public string SelfTestChrome()
    {
        ShowOffscreenForTest(1120, 740);
        double w = ActualWidth;
        double h = ActualHeight;
        Func<FrameworkElement, string> hitOf = el =>
            CaptionHooks.HitName(CaptionHooks.AskHit(this, el.PointToScreen(new Point(el.ActualWidth / 2, el.ActualHeight / 2))));
        Func<double, double, string> hitAt = (x, y) =>
            CaptionHooks.HitName(CaptionHooks.AskHit(this, PointToScreen(new Point(x, y))));
        var parts = new List<string>
        {
            "caption=" + hitAt(w * 0.45, 20),
            "help=" + hitOf(HelpButton),
            "settings=" + hitOf(SettingsButton),
            "min=" + hitOf(MinButton),
            "max=" + hitOf(MaxButton),
            "close=" + hitOf(CloseButton),
            "left=" + hitAt(2, h / 2),
            "right=" + hitAt(w - 3, h / 2),
            "top=" + hitAt(w / 3, 2),
            "bottomright=" + hitAt(w - 3, h - 3),
            "content=" + hitOf(ContentCard),
            "최대화여백=" + CaptionHooks.MaximizedInset(this).Left.ToString("0.#", CultureInfo.InvariantCulture),
        };
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Checks at a given size whether the close button lies inside the window, and whether the more
    /// button stays within the command bar's scroll area, each with half a pixel of tolerance.
    /// </summary>
    public string SelfTestEdge(int width, int height)
    {
        ShowOffscreenForTest(width, height);
        double w = ActualWidth;
        var content = (FrameworkElement)Content;
        Rect close = BoundsInWindow(CloseButton);
        bool closeShown = close.Left >= -0.5 && close.Right <= w + 0.5;
        // The more button is only tested when both it and the command bar are visible. Otherwise
        // it counts as shown.
        bool hasMore = MoreButton.Visibility == Visibility.Visible && CommandBar.Visibility == Visibility.Visible;
        bool moreShown = true;
        if (hasMore)
        {
            Rect more = BoundsInWindow(MoreButton);
            Rect bar = BoundsInWindow(BarScroll);
            moreShown = more.Right <= bar.Right + 0.5;
        }
        // Overflow is reported when the content is wider than the window or either button is cut
        // off.
        bool overflow = content.ActualWidth > w + 0.5 || !closeShown || !moreShown;
        var inv = CultureInfo.InvariantCulture;
        return "창=" + w.ToString("0", inv) + "x" + ActualHeight.ToString("0", inv)
            + " · 알맹이=" + content.ActualWidth.ToString("0", inv)
            + " · 닫기끝=" + close.Right.ToString("0", inv)
            + " · 닫기보임=" + (closeShown ? "예" : "아니오")
            + " · 더보기보임=" + (!hasMore ? "없음" : moreShown ? "예" : "아니오")
            + " · 글자접음=" + (_barCompact ? "예" : "아니오")
            + " · 넘침=" + (overflow ? "있음" : "없음");
    }

    public string SelfTestRecentClear()
    {
        // Refuses to clear the recent list unless DRADERA_SETTINGS is set, so a test run cannot
        // wipe the regular settings.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRADERA_SETTINGS")))
            return "안 비움 — 격리된 설정(DRADERA_SETTINGS)이 아닙니다";
        OnRecentClearClick(this, new RoutedEventArgs());
        return StatusText.Text;
    }

    public string SelfTestRecent()
    {
        var items = new List<string>();
        foreach (RecentRow row in _recentRows)
            items.Add(row.Name + " (" + row.When + ")");
        // Reports whether the drop art and the recent panel are visible, followed by each recent
        // row as "name (when)".
        return (DropArtHost.Visibility == Visibility.Visible ? "그림 보임 · " : "그림 접음 · ")
            + (RecentPanel.Visibility == Visibility.Visible ? "보임 " : "숨김 ")
            + items.Count.ToString(CultureInfo.InvariantCulture) + "개"
            + (items.Count > 0 ? " : " + string.Join(" ; ", items) : string.Empty);
    }

    public string SelfTestTree(string op)
    {
        var inv = CultureInfo.InvariantCulture;
        int at = op.IndexOf('@');
        // The index must be above zero, so a leading '@' is not read as a size. A suffix without
        // an 'x' has no second part for size[1].
        if (at > 0)
        {
            string[] size = op.Substring(at + 1).Split('x');
            _shotWidth = double.Parse(size[0], inv);
            _shotHeight = double.Parse(size[1], inv);
            op = op.Substring(0, at);
        }
        if (op.StartsWith("width=", StringComparison.Ordinal))
        {
            // "width=" sets the preferred width without calling RememberTreeWidth, while "drag="
            // and "reset" do call it. An unknown op only re-lays out.
            _treePreferred = ClampTree(double.Parse(op.Substring(6), inv));
        }
        else if (op.StartsWith("drag=", StringComparison.Ordinal))
        {
            _treePreferred = ClampTree(TreeColumn.Width.Value + double.Parse(op.Substring(5), inv));
            RememberTreeWidth();
        }
        else if (op == "reset")
        {
            _treePreferred = 220;
            RememberTreeWidth();
        }
        FrameworkElement content = LayOutForShot();
        // The report pairs the actual column width with the preferred one and the stored setting,
        // then says whether the content fits the shot width within half a pixel.
        return "나무폭=" + TreeColumn.ActualWidth.ToString("0", inv)
            + " · 고른폭=" + _treePreferred.ToString("0", inv)
            + " · 담긴폭=" + SettingsStore.Current.FolderTreeWidth.ToString(inv)
            + " · 알맹이=" + content.ActualWidth.ToString("0", inv) + "/" + _shotWidth.ToString("0", inv)
            + (content.ActualWidth > _shotWidth + 0.5 ? " 넘침" : " 맞음");
    }

    /// <summary>
    /// Lists the tags of the primary bar's buttons and of the more menu's items. Untagged or
    /// non-string tags are skipped.
    /// </summary>
    public string SelfTestBar()
    {
        var primary = new List<string>();
        foreach (object child in PrimaryBar.Children)
        {
            if (child is Button button && button.Tag is string tag)
                primary.Add(tag);
        }
        var more = new List<string>();
        foreach (object item in MoreMenu.Items)
        {
            if (item is MenuItem menuItem && menuItem.Tag is string tag)
                more.Add(tag);
        }
        return "자기검사 명령띠 으뜸: " + string.Join("|", primary)
            + "\n자기검사 명령띠 넘침: " + string.Join("|", more)
            + "\n자기검사 오른쪽패널: 없음";
    }

    public string SelfTestStage()
    {
        // When an archive is open, the folder tree listing is reported instead of stage content.
        if (_currentArchive.Length > 0)
            return "압축 — 무대 대신 폴더 나무를 씁니다 (" + SelfTestTree() + ")";
        if (PdfStage.Visibility == Visibility.Visible)
        {
            return "PDF " + Path.GetFileName(_pdfShown) + " · " + PdfStage.PageCount.ToString(CultureInfo.InvariantCulture)
                + "쪽 :: 작업 칸 — " + PdfStage.SelfTestState();
        }
        if (KindStage.Visibility != Visibility.Visible)
            return "무대 없음";
        // Text content comes from the text view or, failing that, from the two media labels.
        // Otherwise only _stageSummary is returned.
        string text = StageTextScroll.Visibility == Visibility.Visible ? StageText.Text
            : MediaStage.Visibility == Visibility.Visible ? MediaInText.Text + " " + MediaOutText.Text
            : string.Empty;
        return _stageSummary + (text.Length > 0 ? " :: " + text.Replace("\r", " ").Replace("\n", " ") : string.Empty);
    }

    public string SelfTestKindBar()
    {
        var tags = new List<string>();
        foreach (object child in PrimaryBar.Children)
        {
            if (child is Button button && button.Tag is string tag)
                tags.Add(tag);
        }
        foreach (object item in MoreMenu.Items)
        {
            if (item is MenuItem menuItem && menuItem.Tag is string tag)
                tags.Add(tag);
        }
        return string.Join(" ; ", tags);
    }

    /// <summary>
    /// Lists the tree's node paths depth-first, parent before children. The root nodes themselves
    /// are left out and only their descendants appear.
    /// </summary>
    public string SelfTestTree()
    {
        var sb = new StringBuilder();
        if (FolderTree.ItemsSource is List<TreeNode> roots)
        {
            foreach (TreeNode root in roots)
            {
                foreach (TreeNode node in root.Children)
                    WalkTree(node, sb);
            }
        }
        return sb.ToString();
    }

    private static void WalkTree(TreeNode node, StringBuilder sb)
    {
        if (sb.Length > 0)
            sb.Append(" ; ");
        sb.Append(node.Path);
        foreach (TreeNode child in node.Children)
            WalkTree(child, sb);
    }

    public string SelfTestFolder(string folder)
    {
        // Normalizes the folder, applies the filter, and lists the rows that remain, without
        // trailing slashes.
        _folderFilter = ArchiveTree.Normalize(folder);
        ApplyFilter();
        var shown = new List<string>();
        foreach (EntryRow row in _rows)
            shown.Add(row.Shown.TrimEnd('/'));
        return string.Join(" ; ", shown);
    }

    /// <summary>
    /// Like SelfTestKindBar, but it also adds each button's context-menu tags, except one equal to
    /// the button's own tag. The suffix reflects whether the bar has any children, not its
    /// Visibility.
    /// </summary>
    public string SelfTestToolbar()
    {
        var tags = new List<string>();
        foreach (object child in PrimaryBar.Children)
        {
            if (child is Button button && button.Tag is string tag)
            {
                tags.Add(tag);
                if (button.ContextMenu != null)
                {
                    foreach (object item in button.ContextMenu.Items)
                    {
                        if (item is MenuItem menuItem && menuItem.Tag is string sub && sub != tag)
                            tags.Add(sub);
                    }
                }
            }
        }
        foreach (object item in MoreMenu.Items)
        {
            if (item is MenuItem menuItem && menuItem.Tag is string tag)
                tags.Add(tag);
        }
        return string.Join(" ; ", tags) + (PrimaryBar.Children.Count > 0 ? " (보임)" : " (숨김)");
    }

    public void SelfTestAnswerConfirm(bool yes)
    {
        // Replaces the confirmation prompt with a lambda that counts each question, remembers the
        // last one, and always gives the same answer. The override stays in place until something
        // replaces it.
        _confirmOverride = q =>
        {
            _confirmAsked++;
            _lastConfirmQuestion = q;
            return yes;
        };
    }

    public string SelfTestConfirmLog()
    {
        // The confirmation question is reported as "없음" while no question has been asked.
        return "여쭌 횟수 " + _confirmAsked.ToString(CultureInfo.InvariantCulture)
            + " · 마지막 물음: " + (_lastConfirmQuestion.Length == 0 ? "없음" : _lastConfirmQuestion);
    }

    public string SelfTestDocToPdf(string outPath)
    {
        // DoDocToPdf reads the save path from this field instead of asking. It is cleared in
        // finally so a thrown error does not leave it set for later runs.
        _selfTestSavePath = outPath;
        try
        {
            DoDocToPdf();
            // Only this conversion waits for the window to become idle, with a limit of 600000.
            PumpUntilNotBusy(600000);
        }
        finally
        {
            _selfTestSavePath = string.Empty;
        }
        return StatusText.Text;
    }

    public string SelfTestEpubToCbz(string[] paths, string outPath)
    {
        // The paths are accepted before the save path is set, so AcceptPaths runs without the
        // override.
        AcceptPaths(paths);
        _selfTestSavePath = outPath;
        try
        {
            DoEpubToCbz();
        }
        finally
        {
            _selfTestSavePath = string.Empty;
        }
        return StatusText.Text;
    }

    public string SelfTestEpubReplace(string[] paths, string find, string replace, string outPath)
    {
        AcceptPaths(paths);
        // Find, replace and save path are all cleared together afterwards, even when DoEpubReplace
        // throws.
        _selfTestFind = find;
        _selfTestReplace = replace;
        _selfTestSavePath = outPath;
        try
        {
            DoEpubReplace();
        }
        finally
        {
            _selfTestFind = string.Empty;
            _selfTestReplace = string.Empty;
            _selfTestSavePath = string.Empty;
        }
        return StatusText.Text;
    }

    public string SelfTestEpubMeta(string spec, string outPath)
    {
        // The spec is "title|author", and an empty part becomes null. For example, "|B" leaves the
        // title null and sets the author to "B", while a null spec leaves both null.
        string[] parts = (spec ?? string.Empty).Split('|');
        string? title = parts.Length != 0 && parts[0].Length > 0 ? parts[0] : null;
        string? author = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
        _metaOverride = (title, author);
        _selfTestSavePath = outPath;
        try
        {
            DoEpubMeta();
        }
        finally
        {
            _metaOverride = null;
            _selfTestSavePath = string.Empty;
        }
        return StatusText.Text;
    }
}
