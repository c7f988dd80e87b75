/*
 * Opens a named secondary window off-screen, draws its visual root over the window background into
 * a PNG, and returns a text line with the file, its pixel size and a layout probe result. Shoot is
 * the entry point. Make builds each window with sample data, and Render draws and encodes the
 * bitmap. The "menu" name goes another way: ShootMenu and Item build a context menu by hand and
 * draw it with a margin. Any exception comes back as a message string instead of being thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace DradeRa.App;

/// <summary>보조 창을 실제로 열어 '검은 창 말고 글자가 보이는가'를 PNG 로 남긴다(QC).</summary>
internal static class WindowShots
{
    /// <summary>
    /// These names appear in the unknown-name message; "menu" has no case in Make and is caught in
    /// Shoot.
    /// </summary>
    public static readonly string[] Names = { "compress", "settings", "password", "help", "update", "ask", "renamedlg", "trim", "epubmeta", "findreplace", "encode", "encodesettings", "menu" };

    public static string Shoot(string what, string png)
    {
        try
        {
            // Checked before Make, which returns null for "menu" and would report it as unknown.
            if (what == "menu") return ShootMenu(png);  // 컨텍스트 메뉴(팝업)는 창이 아니라 따로
            var w = Make(what);
            if (w is null) return "모르는 창: " + what + " (" + string.Join("·", Names) + ")";
            // The theme is attached before Show so the captured pixels carry it.
            ThemeManager.Attach(w);
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // At -4000 the window is laid out and rendered but stays off visible screens; with no
            // activation and no taskbar entry it does not take focus.
            w.Left = -4000; w.Top = -4000;
            w.ShowActivated = false;
            w.ShowInTaskbar = false;
            w.Show();
            w.UpdateLayout();
            // Takes the first visual child, the template root, when the tree exists, and otherwise
            // casts the window's Content.
            FrameworkElement root = VisualTreeHelper.GetChildrenCount(w) > 0
                    ? (FrameworkElement)System.Windows.Media.VisualTreeHelper.GetChild(w, 0)
                    : (FrameworkElement)((ContentControl)w).Content;
            // A null Background falls back to white, so empty areas are not transparent in the
            // PNG.
            Brush back = w.Background ?? Brushes.White;
            string size = Render(root, back, png);
            // Measured before Close, while the window and its layout still exist; the sizes are
            // truncated to int.
            var probe = LayoutProbe.Measure(w, (int)w.ActualWidth, (int)w.ActualHeight);
            w.Close();
            return "그림 " + png + " · " + size + " · " + probe;
        }
        catch (System.Exception ex) { return "못 그렸습니다 - " + what + " - " + ex.GetType().Name + ": " + ex.Message; }
    }

    /// <summary>컨텍스트 메뉴를 창 없이 직접 짜서 재고, 앱 배경 위에 여백을 두고 PNG 로 그린다.</summary>
    private static string ShootMenu(string png)
    {
        // 팝업에는 테마가 붙지 않으므로 색은 앱 자원에서 읽는다
        var root = new ContextMenu();
        root.Items.Add(Item("여기서 풀기", "FolderDown", "Enter", true));
        root.Items.Add(Item("폴더를 골라 풀기...", "FolderOpen", "Ctrl+E", true));
        root.Items.Add(Item("고른 것만 풀기", "Copy", string.Empty, true));
        root.Items.Add(new Separator());
        root.Items.Add(Item("여기에 풀기: D:\\자료\\받은 파일", "Folder", string.Empty, true));
        root.Items.Add(Item("자주 푸는 곳 더하기...", "Star", string.Empty, true));
        root.Items.Add(Item("암호 걸기 (지금은 못 씀)", "KeyRound", string.Empty, false));
        // The menu is never opened as a popup. Instead it builds its template, measures to its
        // natural size with unbounded space, and arranges at that size so ActualWidth and
        // ActualHeight get set.
        root.ApplyTemplate();                 // 머리·줄 모양을 짜고
        root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        root.Arrange(new System.Windows.Rect(root.DesiredSize));
        root.UpdateLayout();                  // 트리에 재고
        // This adds a 16-pixel margin on each side. For example, a width of 200.3 rounds up to
        // 201, and 201 + 32 = 233.
        int w = Math.Max(1, (int)Math.Ceiling(root.ActualWidth)) + 32;
        int h = Math.Max(1, (int)Math.Ceiling(root.ActualHeight)) + 32;
        var target = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        // 바깥은 앱 배경색(Bg)으로 덮고, 메뉴는 16 안쪽에 그린다.
        using (var c = dv.RenderOpen())
        {
            // FindResource throws if "Bg" is missing; Shoot's catch turns that into a message.
            c.DrawRectangle((Brush)System.Windows.Application.Current.FindResource("Bg"), null, new System.Windows.Rect(0, 0, w, h));
            c.PushTransform(new System.Windows.Media.TranslateTransform(16, 16));
            // The VisualBrush paints the menu at its actual size inside the translated origin, not
            // stretched to the bitmap.
            c.DrawRectangle(new VisualBrush(root), null, new System.Windows.Rect(0, 0, root.ActualWidth, root.ActualHeight));
            c.Pop();
        }
        target.Render(dv);
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(target));
        using (var fs = File.Create(png)) enc.Save(fs);
        // The separator counts as an item, so this is a row count.
        return "그림 " + png + " · " + w.ToString(CultureInfo.InvariantCulture) + "x" + h.ToString(CultureInfo.InvariantCulture) + " · 줄 " + root.Items.Count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>메뉴 한 줄. 아이콘은 자원의 기하를 InkSub 선(1.75)으로 그린다.</summary>
    private static MenuItem Item(string header, string icon, string gesture, bool enabled)
    {
        // TryFindResource gives a null Data for a missing icon, leaving the icon blank, while the
        // stroke brush uses FindResource and throws.
        var path = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Application.Current.TryFindResource("Icon" + icon) as Geometry,
            Stroke = (Brush)System.Windows.Application.Current.FindResource("InkSub"),
            StrokeThickness = 1.75,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 16,
            Height = 16,
            Stretch = System.Windows.Media.Stretch.Uniform,
        };
        // InputGestureText only shows text beside the header; it binds no key.
        return new MenuItem { Header = header, Icon = path, InputGestureText = gesture, IsEnabled = enabled };
    }

    /// <summary>
    /// Each window gets sample arguments so its text fields have content to show; any other name
    /// yields null.
    /// </summary>
    private static Window Make(string what) => what switch
    {
        "compress" => new CompressDialog(),
        "settings" => new SettingsWindow(),
        "password" => new PasswordDialog("보고서묶음.zip"),
        "help" => new HelpWindow(),
        "update" => new UpdateWindow(new DradeRa.Core.Update.UpdateManifest
        {
            Version = "0.2.0", Url = "https://updates.example/dradera/DradeRa-0.2.0.msi", Sha256 = "00", SizeBytes = 61_234_567,
            Notes = new[] { "화면을 새로 짰습니다 — 글꼴·목록·메뉴", "최근 파일을 첫 화면에서 다시 엽니다", "창 제목줄이 한 줄로 합쳐졌습니다" },
        }),
        "ask" => new AskDialog("아래 3개를 압축파일에서 지웁니다." + System.Environment.NewLine + System.Environment.NewLine +
            "  · 보고서.hwp" + System.Environment.NewLine + "  · 사진.jpg" + System.Environment.NewLine + "  · 표.xlsx" + System.Environment.NewLine + System.Environment.NewLine +
            "되돌릴 수 없습니다.", "지우기", "그만두기", "Trash2", danger: true),
        "renamedlg" => new RenameDialog("2026 1분기 매출 보고서.xlsx"),
        "trim" => new TrimDialog("제주 여행.mp4"),
        "epubmeta" => new EpubMetaDialog("우리 동네 이야기.epub", "우리 동네 이야기", "바람글방"),
        "findreplace" => new FindReplaceDialog(),
        "encode" => new EncodeWindow(),
        "encodesettings" => DradeRa.Core.Media.Encode.EncodePresets.All()[0] is var preset
            ? new EncodeSettingsWindow(preset, preset, preset.Name,
                DradeRa.Core.Media.FfmpegCapsCache.GetOrMeasure(), string.Empty)
            : null,
        _ => null,
    };

    /// <summary>요소를 배경 위에 그려 PNG 로 남기고 "가로x세로"를 돌려준다.</summary>
    private static string Render(FrameworkElement el, Brush back, string png)
    {
        // Refreshes layout so the Actual sizes are current before they are read.
        el.UpdateLayout();
        // Rounds up so fractional edges are not cut, for example 640.4 becomes 641.
        int w = Math.Max(1, (int)Math.Ceiling(el.ActualWidth));
        int h = Math.Max(1, (int)Math.Ceiling(el.ActualHeight));
        var bmp = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            dc.DrawRectangle(back, null, new System.Windows.Rect(0, 0, w, h));
            // Drawn after the background, so transparent parts show it; the element is scaled to
            // the rounded-up w×h, which is at most one pixel larger.
            dc.DrawRectangle(new VisualBrush(el), null, new System.Windows.Rect(0, 0, w, h));
        }
        bmp.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create replaces any existing file at that path.
        using (var fs = File.Create(png)) enc.Save(fs);
        // InvariantCulture keeps the "WxH" digits the same on every locale.
        return w.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" + h.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
