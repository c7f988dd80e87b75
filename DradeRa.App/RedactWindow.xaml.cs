/*
 * Lets the user drag rectangles over rendered PDF pages and saves a copy with the text under them
 * erased. On load it renders the pages and reads each page's visible box, which is the frame for
 * converting between image pixels and PDF points. Drags on the overlay canvas become PDF-space
 * boxes through RedactMap, tagged with a 1-based page number, and the current page's boxes are
 * redrawn from that list whenever the page or the list changes. Saving reads the source file
 * again, passes every box to PdfRedact, and writes the result to a path from a save dialog, or
 * from the self-test hook when --selftest is given.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Ui;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace DradeRa.App;

/// <summary>
/// 가릴 자리 그리는 창. 쪽 그림 위에 마우스로 네모를 그리면 그 자리 글자가
/// 실제로 지워진다. 이 창은 그림과 끼움점만 다루고, 글자를 지우는 셈은
/// PdfRedact에 맡긴다.
/// </summary>
public partial class RedactWindow : Window
{
    private readonly string _sourcePath;
    private readonly List<RedactBox> _boxes = new();
    /// <summary>
    /// Starts empty so that the page-count checks in ShowPage, RedrawBoxes and OnDragStart do
    /// nothing before loading has finished.
    /// </summary>
    private RenderResult _render = new();
    private readonly List<double[]> _pageBoxes = new();   // 쪽 크롭 박스([left,bottom,right,top])
    /// <summary>
    /// Zero-based index of the page being shown; ShowPage clamps it into range.
    /// </summary>
    private int _at;

    private Point _dragFrom;
    private Rectangle? _dragShape;
    private bool _dragging;

    /// <summary>저장을 마친 경로. 창을 닫은 뒤 호출부가 안내에 쓴다.</summary>
    public string? SavedPath { get; private set; }

    public RedactWindow(string sourcePath)
    {
        InitializeComponent();
        // A null path becomes empty, so the file-name and path calls below never receive null.
        _sourcePath = sourcePath ?? string.Empty;
        SubtitleText.Text = Path.GetFileName(_sourcePath) + " — 가릴 자리를 마우스로 끌어 네모를 그리십시오. 글자를 정말 지웁니다.";
        StatusText.Text = "쪽 그림을 그리는 중입니다";

        PrevButton.Click += (_, _) => Move(-1);
        NextButton.Click += (_, _) => Move(+1);
        UndoButton.Click += (_, _) => UndoLast();
        ClearButton.Click += (_, _) => ClearAll();
        SaveButton.Click += (_, _) => Save();
        CancelButton.Click += (_, _) => Close();

        BoxLayer.MouseLeftButtonDown += OnDragStart;
        BoxLayer.MouseMove += OnDragMove;
        BoxLayer.MouseLeftButtonUp += OnDragEnd;

        // Loading runs after the window is shown, so status text set during loading is visible.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _render = await PdfRenderer.RenderAsync(_sourcePath, 1000);
        if (!_render.Ok)
        {
            StatusText.Text = "쪽을 못 그렸습니다 - " + (string.IsNullOrEmpty(_render.Error) ? "까닭을 모르겠습니다" : _render.Error);
            // With no rendered pages there is nothing to redact, so saving is turned off.
            SaveButton.IsEnabled = false;
            return;
        }

        // Must run after rendering, because missing entries are padded up to the rendered page
        // count.
        ReadPageBoxes();
        _at = 0;
        ShowPage();
        StatusText.Text = "가릴 자리를 끌어 그리십시오";
    }

    /// <summary>
    /// 쪽마다 보이는 칸을 받아 둔다. 끼움점 환산은 이 칸을 기준으로 한다.
    /// 못 읽은 쪽은 A4 크기 칸으로 채운다.
    /// </summary>
    private void ReadPageBoxes()
    {
        _pageBoxes.Clear();
        try
        {
            // Any failure while reading stops the loop, leaving only the boxes gathered so far;
            // the padding below covers the remaining pages.
            var pdf = PdfDocument.Open(File.ReadAllBytes(_sourcePath));
            var pages = pdf.GetPages();
            for (int i = 0; i < pages.Count; i++)
                _pageBoxes.Add(PdfCropBox.VisibleBox(pdf, pages[i]));
        }
        catch (Exception)
        {
            /* 못 읽은 쪽은 아래에서 기본 칸으로 채운다 */
        }
        // Keeps one box per rendered page, so _pageBoxes[_at] exists for every page that can be
        // shown.
        while (_pageBoxes.Count < _render.Pages.Count)
            _pageBoxes.Add(new double[] { 0, 0, 595, 842 });
    }

    private void ShowPage()
    {
        if (_render.Pages.Count == 0) return;
        if (_at < 0) _at = 0;
        // Move changes _at without checks, so this clamp keeps it in range; for example, Next on
        // the last of 3 pages gives 3, which is clamped back to 2.
        if (_at >= _render.Pages.Count) _at = _render.Pages.Count - 1;

        PageImage.Source = _render.Pages[_at];
        // The image is shown at its pixel size, and the canvas is given the same size, so canvas
        // points and image pixels match one to one.
        PageImage.Width = _render.Pages[_at].PixelWidth;
        PageImage.Height = _render.Pages[_at].PixelHeight;
        BoxLayer.Width = PageImage.Width;
        BoxLayer.Height = PageImage.Height;
        PageText.Text = $"{(_at + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)} / {_render.Pages.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}쪽";
        PrevButton.IsEnabled = _at > 0;
        NextButton.IsEnabled = _at < _render.Pages.Count - 1;

        RedrawBoxes();
    }

    /// <summary>이 쪽에 잡힌 네모를 그림 위에 다시 그린다.</summary>
    private void RedrawBoxes()
    {
        BoxLayer.Children.Clear();
        // Clearing first also removes any drag preview left on the canvas.
        if (_render.Pages.Count == 0 || _pageBoxes.Count <= _at) return;

        double[] box = _pageBoxes[_at];
        double w = box[2] - box[0];
        double h = box[3] - box[1];
        double imgW = PageImage.Width;
        double imgH = PageImage.Height;

        for (int i = 0; i < _boxes.Count; i++)
        {
            RedactBox b = _boxes[i];
            // Skips boxes from other pages, and skips every box when the page box has no area,
            // which would otherwise mean dividing by zero.
            if (b.PageNumber != _at + 1 || w <= 0 || h <= 0) continue;

            double sx = imgW / w;
            double sy = imgH / h;
            // PDF 좌표([left,bottom]~[right,top])를 그림 위 점으로.
            double left = (b.X0 - box[0]) * sx;
            double right = (b.X1 - box[0]) * sx;
            double top = imgH - (b.Y1 - box[1]) * sy;
            double bottom = imgH - (b.Y0 - box[1]) * sy;
            var shape = new Rectangle
            {
                Width = Math.Max(0, right - left),
                Height = Math.Max(0, bottom - top),
                Fill = new SolidColorBrush(Color.FromArgb(160, 20, 20, 20)),
                Stroke = Brushes.OrangeRed,
                StrokeThickness = 1.5,
            };
            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            BoxLayer.Children.Add(shape);
        }

        // Counts this page separately, because the drawing loop above may skip every box when the
        // page box has no area.
        int onThisPage = 0;
        for (int i = 0; i < _boxes.Count; i++)
            if (_boxes[i].PageNumber == _at + 1) onThisPage++;
        BoxCountText.Text = $"이 쪽 {onThisPage.ToString(System.Globalization.CultureInfo.InvariantCulture)}곳 · 모두 {_boxes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}곳";
    }

    // ── 끌어 그리기 ──────────────────────────────────────────────────

    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        // Ignores clicks before any page is rendered, so AddBox never runs against an empty
        // render.
        if (_render.Pages.Count == 0) return;
        _dragFrom = e.GetPosition(BoxLayer);
        _dragging = true;
        _dragShape = new Rectangle
        {
            Fill = new SolidColorBrush(Color.FromArgb(90, 20, 20, 20)),
            Stroke = Brushes.OrangeRed,
            StrokeThickness = 1.5,
        };
        Canvas.SetLeft(_dragShape, _dragFrom.X);
        Canvas.SetTop(_dragShape, _dragFrom.Y);
        BoxLayer.Children.Add(_dragShape);
        // Capturing the mouse lets the move and release events reach the canvas even when the
        // pointer leaves it mid-drag.
        BoxLayer.CaptureMouse();
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || _dragShape == null) return;
        Point p = e.GetPosition(BoxLayer);
        Canvas.SetLeft(_dragShape, Math.Min(_dragFrom.X, p.X));
        Canvas.SetTop(_dragShape, Math.Min(_dragFrom.Y, p.Y));
        _dragShape.Width = Math.Abs(p.X - _dragFrom.X);
        _dragShape.Height = Math.Abs(p.Y - _dragFrom.Y);
    }

    private void OnDragEnd(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        BoxLayer.ReleaseMouseCapture();
        Point p = e.GetPosition(BoxLayer);
        // The preview rectangle is not removed here; AddBox ends with RedrawBoxes, which clears
        // the canvas and draws only the stored boxes.
        AddBox(_dragFrom.X, _dragFrom.Y, p.X, p.Y);
    }

    private void AddBox(double left, double top, double right, double bottom)
    {
        var screen = new ScreenRect { Left = left, Top = top, Right = right, Bottom = bottom };
        // Passes raw drag corners in any order, together with the image size and this page's box,
        // so the pixel-to-PDF conversion is left to RedactMap.
        var pdfRect = RedactMap.ToPdf(screen, PageImage.Width, PageImage.Height,
            _pageBoxes.Count > _at ? _pageBoxes[_at] : null);
        // A null result is reported as a box too small to use; RedrawBoxes still runs to clear the
        // leftover preview.
        if (pdfRect == null)
        {
            StatusText.Text = "너무 작습니다 — 가릴 자리를 끌어서 그려 주십시오";
            RedrawBoxes();
            return;
        }
        // Page numbers are stored 1-based, matching the _at + 1 checks elsewhere.
        _boxes.Add(new RedactBox
        {
            PageNumber = _at + 1,
            X0 = pdfRect.X0, Y0 = pdfRect.Y0, X1 = pdfRect.X1, Y1 = pdfRect.Y1,
        });
        StatusText.Text = "가릴 자리를 담았습니다";
        RedrawBoxes();
    }

    // ── 쪽·지우기 ────────────────────────────────────────────────────

    private void Move(int step)
    {
        _at += step;
        ShowPage();
    }

    private void UndoLast()
    {
        // Scans from the end, so only the most recent box on the current page is removed; boxes on
        // other pages stay.
        for (int i = _boxes.Count - 1; i >= 0; i--)
        {
            if (_boxes[i].PageNumber == _at + 1)
            {
                _boxes.RemoveAt(i);
                StatusText.Text = "마지막 네모를 지웠습니다";
                RedrawBoxes();
                return;
            }
        }
        StatusText.Text = "이 쪽에는 지울 네모가 없습니다";
    }

    private void ClearAll()
    {
        // Empties the list for every page, not only the one shown.
        _boxes.Clear();
        StatusText.Text = "네모를 모두 지웠습니다";
        RedrawBoxes();
    }

    // ── 저장 ─────────────────────────────────────────────────────────

    private void Save()
    {
        if (_boxes.Count == 0)
        {
            StatusText.Text = "가릴 자리를 먼저 그려 주십시오";
            return;
        }
        // Suggests a file next to the source, with a suffix added to its name.
        string suggested = Path.Combine(Path.GetDirectoryName(_sourcePath) ?? ".",
            Path.GetFileNameWithoutExtension(_sourcePath) + "_가림.pdf");

        string? path;
        // In quiet mode an empty test path falls back to the suggested path, so nothing ever
        // prompts.
        if (IsQuiet())
        {
            // 자기 시험(--selftest): 대화상자 없이 시험이 준 길(없으면 권하는 길)에 저장한다
            path = _selfTestSavePath.Length > 0 ? _selfTestSavePath : suggested;
        }
        else
        {
            var dlg = new SaveFileDialog
            {
                Title = "가린 PDF 저장",
                Filter = "PDF|*.pdf",
                FileName = Path.GetFileName(suggested),
                InitialDirectory = Path.GetDirectoryName(suggested),
                OverwritePrompt = true,
            };
            // Closing or cancelling the dialog ends the save with no status change.
            if (dlg.ShowDialog(this) != true) return;
            path = dlg.FileName;
        }

        byte[] original;
        RedactReport report;
        try
        {
            // Reads the file again from disk instead of using rendered data, so the redaction
            // works on the current bytes of the source file.
            original = File.ReadAllBytes(_sourcePath);
            report = PdfRedact.Apply(original, _boxes);
        }
        catch (Exception ex)
        {
            StatusText.Text = "가리지 못했습니다 - " + Labels.ErrorLine(ex);
            return;
        }
        // A report that is not Ok leaves the file unwritten and SavedPath unset.
        if (!report.Ok)
        {
            StatusText.Text = "가리지 못했습니다 - " + (string.IsNullOrEmpty(report.Error) ? "까닭을 모르겠습니다" : report.Error);
            return;
        }
        // Both branches above either assign path or return, so it is set here.
        try
        { File.WriteAllBytes(path!, report.Data); }
        catch (Exception ex)
        {
            StatusText.Text = "담지 못했습니다 - " + Labels.ErrorLine(ex);
            return;
        }

        // Set only after a successful write, so callers can use it to tell that a save happened.
        SavedPath = path;
        StatusText.Text = $"가렸습니다: {Path.GetFileName(path)} · 자리 {_boxes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}곳 · 지운 글자덩이 {report.ErasedChunks.ToString(System.Globalization.CultureInfo.InvariantCulture)}개";
        // Adds a warning when some pages could not be read and were left unchanged.
        if (report.UnreadablePages > 0)
            StatusText.Text += $" · ⚠ 못 읽은 쪽 {report.UnreadablePages.ToString(System.Globalization.CultureInfo.InvariantCulture)}쪽은 그대로입니다";
        // In quiet mode the window stays open so the test can read StatusText afterward.
        if (!IsQuiet())
        {
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Reads the process arguments on every call; an exact, case-sensitive match on --selftest is
    /// required.
    /// </summary>
    private static bool IsQuiet()
    {
        foreach (string a in Environment.GetCommandLineArgs())
            if (string.Equals(a, "--selftest", StringComparison.Ordinal)) return true;
        return false;
    }

    // ── 시험 갈고리 ──────────────────────────────────────────────────

    private string _selfTestSavePath = string.Empty;

    /// <summary>
    /// Test hooks that drive the same loading, drawing and saving paths as the mouse and buttons.
    /// </summary>
    public async Task SelfTestLoadAsync() => await LoadAsync();

    public int SelfTestPageCount() => _render.Pages.Count;

    /// <summary>
    /// Coordinates are canvas pixels, as in a mouse drag; the return value joins the status line
    /// and the box counts.
    /// </summary>
    public string SelfTestDrag(double left, double top, double right, double bottom)
    {
        AddBox(left, top, right, bottom);
        return StatusText.Text + " [" + BoxCountText.Text + "]";
    }

    /// <summary>
    /// The path is stored before Save runs, because in quiet mode Save reads it in place of a
    /// dialog.
    /// </summary>
    public string SelfTestSave(string outPath)
    {
        _selfTestSavePath = outPath ?? string.Empty;
        Save();
        return StatusText.Text;
    }

    /// <summary>
    /// Reports the shown page size so a test can pick drag coordinates inside the image.
    /// </summary>
    public string SelfTestImageSize()
        => PageImage.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" +
           PageImage.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
