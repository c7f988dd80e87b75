/*
 * Shrinks a window to a given size, then walks its visual tree looking for single-line TextBlocks
 * whose text no longer fits. Each candidate's natural text width is measured with its own font and
 * DPI and compared with its laid-out width. Its right edge is also checked against the window's
 * width. The result is a one-line summary of the size, how many TextBlocks were checked, and which
 * texts were cut. A window that was not yet loaded is left shown off-screen.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DradeRa.App;

/// <summary>
/// 창을 일부러 작게 만들고 한 줄 글이 잘리거나 창 밖으로 비어져 나가는지 본다.
/// </summary>
internal static class LayoutProbe
{
    /// <summary>창을 (width, height) 크기로 맞춘 뒤 잘린 글을 모아 한 줄로 알린다.</summary>
    public static string Measure(Window window, int width, int height)
    {
        // 아직 띄우지 않은 창은 화면 밖에 띄워 배치가 되게 한다
        if (!window.IsLoaded)
        {
            // A window needs to be shown to get layout and a visual tree, so an unloaded one is
            // placed far off-screen and kept out of the taskbar.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -32000;
            window.Top = -32000;
            window.ShowInTaskbar = false;
            window.Show();
        }
        // The minimums are cleared because they would otherwise hold Width and Height above the
        // requested size.
        window.MinWidth = 0; window.MinHeight = 0;   // 강제로 줄인다
        window.Width = width; window.Height = height;
        // UpdateLayout makes ActualWidth reflect the new size before the walk.
        window.UpdateLayout();

        var cut = new List<string>();
        int seen = 0;
        WalkCut(window, cut, ref seen, window);
        // For example, a 320x200 probe with five texts checked and two cut yields "320x200 · 본것 5
        // · 잘림 2 · A, B".
        return width.ToString(CultureInfo.InvariantCulture) + "x" + height.ToString(CultureInfo.InvariantCulture)
            + " · 본것 " + seen.ToString(CultureInfo.InvariantCulture)
            + " · 잘림 " + cut.Count.ToString(CultureInfo.InvariantCulture)
            + (cut.Count == 0 ? "" : " · " + string.Join(", ", cut));
    }

    private static void WalkCut(DependencyObject node, List<string> cut, ref int seen, Window window)
    {
        int childCount = VisualTreeHelper.GetChildrenCount(node);
        for (int ci = 0; ci < childCount; ci++)
        {
            var child = VisualTreeHelper.GetChild(node, ci);
            // Only visible, non-wrapping, non-blank TextBlocks with a real width are counted. A
            // single TextBlock can be listed twice: once as cut and once as outside the window.
            if (child is TextBlock tb
                && tb.Visibility == Visibility.Visible
                && tb.TextWrapping == TextWrapping.NoWrap
                && !string.IsNullOrWhiteSpace(tb.Text)
                && tb.ActualWidth > 0)
            {
                seen++;
                var real = new FormattedText(
                    tb.Text,
                    CultureInfo.CurrentCulture,
                    tb.FlowDirection,
                    new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                    tb.FontSize,
                    Brushes.Black,
                    VisualTreeHelper.GetDpi(tb).PixelsPerDip).Width;

                // 글이 제 칸보다 넓으면 잘린 것이다
                if (real > tb.ActualWidth + 1) cut.Add(tb.Text);

                // 글의 오른 끝이 창 안에 있는지까지 본다.
                try
                {
                    // The block's bounds are converted to window coordinates, with 1 px of
                    // tolerance.
                    var rect = new Rect(0, 0, tb.ActualWidth, tb.ActualHeight);
                    var p = tb.TransformToAncestor(window).TransformBounds(rect);
                    if (p.Right > window.ActualWidth + 1) cut.Add(tb.Text + "(창밖)");
                }
                catch (System.InvalidOperationException) { }
            }
            // The walk recurses into every child, including the TextBlocks themselves.
            WalkCut(child, cut, ref seen, window);
        }
    }
}
