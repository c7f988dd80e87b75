/*
 * Hooks a WPF window's message loop so that a hand-drawn maximize button tells Windows it is the
 * frame's own maximize button, and handles pressing and releasing that button itself. Attach can
 * only work once the window has a handle: it adds WndProc to the window's HwndSource and asks DWM
 * for rounded corners, and Detach removes the same hook. WndProc tracks hover and press in two
 * fields and passes each change to the caller through the two callbacks. MaximizedInset works out
 * the border margin for a maximized window, and AskHit and HitName let a test send a hit-test and
 * read the answer.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DradeRa.App;

/// <summary>
/// 제목줄 다듬기: 직접 그린 최대화 단추에서 Windows 11 스냅 배치 상자를 되찾고,
/// 최대화 때 화면 밖으로 넘치는 창틀만큼의 여백을 셉니다.
/// <list type="bullet">
///   <item>WM_NCHITTEST → HTMAXBUTTON: 단추 위를 창틀의 최대화 단추로 알려 스냅 상자가
///   뜨게 하고, 누름·떼기는 WM_NCLBUTTON* 에서 직접 받아 최대화/되돌리기를 합니다.</item>
///   <item>DWMWA_WINDOW_CORNER_PREFERENCE = ROUND: 창 모서리를 둥글게 주문합니다.</item>
/// </list>
/// </summary>
internal sealed class CaptionHooks
{
    private const int WM_NCHITTEST = 0x0084;
    private const int WM_NCMOUSEMOVE = 0x00A0;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int WM_NCLBUTTONUP = 0x00A2;
    private const int WM_NCLBUTTONDBLCLK = 0x00A3;
    private const int WM_NCMOUSELEAVE = 0x02A2;
    private const int HTMAXBUTTON = 9;

    private const int SM_CXSIZEFRAME = 32;
    private const int SM_CYSIZEFRAME = 33;
    private const int SM_CXPADDEDBORDER = 92;

    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_ROUND = 2;

    private readonly Window _window;
    private readonly FrameworkElement _maxButton;
    private readonly Action<bool> _setMaxHover;
    private readonly Action<bool> _setMaxPressed;
    private readonly HwndSource _src;
    /// <summary>
    /// These fields hold the state last sent through the callbacks, so each callback fires only
    /// when hover or press actually changes.
    /// </summary>
    private bool _hover, _pressed;

    private CaptionHooks(Window window, FrameworkElement maxButton,
        Action<bool> setMaxHover, Action<bool> setMaxPressed, HwndSource src)
    {
        _window = window; _maxButton = maxButton;
        _setMaxHover = setMaxHover; _setMaxPressed = setMaxPressed; _src = src;
    }

    /// <summary>창 핸들을 잡아 후킹을 걸고 모서리를 둥글게 주문합니다. 핸들이 아직
    /// 없으면 null 을 돌려줍니다.</summary>
    public static CaptionHooks? Attach(Window window, FrameworkElement maxButton,
        Action<bool> setMaxHover, Action<bool> setMaxPressed)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        var src = HwndSource.FromHwnd(hwnd);
        // No hook is installed in this case, so the caller has to call Attach again once the
        // window has a handle.
        if (src is null) return null;          // 아직 띄우기 전
        var hooks = new CaptionHooks(window, maxButton, setMaxHover, setMaxPressed, src);
        src.AddHook(hooks.WndProc);
        // The size argument is 4 because that is the size of an int. The returned HRESULT is
        // ignored, so if DWM refuses the corner preference the hooks keep working.
        try { int round = DWMWCP_ROUND; NativeMethods.DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return hooks;
    }

    /// <summary>
    /// RemoveHook matches a delegate by instance and method, so the new delegate made here removes
    /// the one added in Attach.
    /// </summary>
    public void Detach() => _src.RemoveHook(WndProc);

    /// <summary>최대화 때 창틀이 화면 밖으로 넘치는 만큼의 여백 —
    /// SM_CXSIZEFRAME + SM_CXPADDEDBORDER 를 DPI 배율로 나눈 값이고, 쓸 만한 값을
    /// 얻지 못하면 8 입니다.</summary>
    public static Thickness MaximizedInset(Window window)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(window);
        // The DPI is rounded to a whole number for the metrics call; at 150% scaling this gives
        // 144.
        uint d = (uint)Math.Round(dpi.PixelsPerInchX);
        int bx, by, pad;
        try
        {
            bx = NativeMethods.GetSystemMetricsForDpi(SM_CXSIZEFRAME, d);
            by = NativeMethods.GetSystemMetricsForDpi(SM_CYSIZEFRAME, d);
            pad = NativeMethods.GetSystemMetricsForDpi(SM_CXPADDEDBORDER, d);
        }
        catch (EntryPointNotFoundException) { bx = NativeMethods.GetSystemMetrics(SM_CXSIZEFRAME); by = NativeMethods.GetSystemMetrics(SM_CYSIZEFRAME); pad = NativeMethods.GetSystemMetrics(SM_CXPADDEDBORDER); }
        // The padded border is added on both axes. Worked example: a 6 px frame plus 4 px padding
        // at DpiScaleX 1.5 gives 10 / 1.5 ≈ 6.67 DIPs.
        double px = (bx + pad) / dpi.DpiScaleX, py = (by + pad) / dpi.DpiScaleY;
        // The fallback of 8 covers metrics that come back as zero or negative, and a zero scale
        // that would produce infinity.
        return px > 0 && py > 0 && !double.IsInfinity(px) && !double.IsInfinity(py)
            ? new Thickness(px, py, px, py) : new Thickness(8.0);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_NCHITTEST:
                long lp = lParam.ToInt64();
                // Casting each 16-bit word to short keeps coordinates negative on monitors to the
                // left of or above the primary one.
                int cx = unchecked((short)(lp & 0xFFFF)), cy = unchecked((short)((lp >> 16) & 0xFFFF));
                if (IsOverMax(cx, cy)) { handled = true; return new IntPtr(HTMAXBUTTON); }
                // When the point is not over the button, handled stays false, so the normal
                // hit-test decides the answer.
                return System.IntPtr.Zero;

            case WM_NCMOUSEMOVE:
                // For non-client messages, wParam carries the hit-test code, so it equals
                // HTMAXBUTTON only where IsOverMax said yes. Moving off the button while it is
                // held cancels the press.
                bool over = wParam.ToInt64() == HTMAXBUTTON;
                if (over != _hover) { _hover = over; _setMaxHover(over); }
                if (!over && _pressed) { _pressed = false; _setMaxPressed(false); }
                return System.IntPtr.Zero;

            case WM_NCMOUSELEAVE:
                if (_hover) { _hover = false; _setMaxHover(false); }
                if (_pressed) { _pressed = false; _setMaxPressed(false); }
                return System.IntPtr.Zero;

            case WM_NCLBUTTONDOWN:
                // Marking the message handled stops the default processing from maximizing on
                // button-down. The toggle waits for the release.
                if (wParam.ToInt64() == HTMAXBUTTON) { _pressed = true; _setMaxPressed(true); handled = true; }
                return System.IntPtr.Zero;

            case WM_NCLBUTTONDBLCLK:
                // The double-click is swallowed so that it does not toggle the window a second
                // time on top of the down and up clicks.
                if (wParam.ToInt64() == HTMAXBUTTON) handled = true;
                return System.IntPtr.Zero;

            case WM_NCLBUTTONUP:
                if (wParam.ToInt64() == HTMAXBUTTON)
                {
                    handled = true;
                    // The window toggles only when the press also started on the button. A release
                    // anywhere else just clears the pressed state.
                    if (_pressed) { _pressed = false; _setMaxPressed(false);
                        _window.WindowState = _window.WindowState == WindowState.Maximized
                            ? WindowState.Normal : WindowState.Maximized; }
                }
                else if (_pressed) { _pressed = false; _setMaxPressed(false); }
                return System.IntPtr.Zero;
        }
        return System.IntPtr.Zero;
    }

    /// <summary>화면 한 점이 최대화 단추의 칸 안인지.
    /// 단추가 가려져 있거나 크기를 잡기 전이면 받지 않음.</summary>
    private bool IsOverMax(int x, int y)
    {
        if (!_maxButton.IsVisible || _maxButton.ActualWidth <= 0 || _maxButton.ActualHeight <= 0)
            return false;
        try
        {
            // PointFromScreen throws InvalidOperationException when the button is not connected to
            // a presentation source, and that case counts as not over the button.
            Point p = _maxButton.PointFromScreen(new Point(x, y));
            // The range is half-open, so a point exactly on the right or bottom edge is outside
            // the button.
            return p.X >= 0 && p.Y >= 0 && p.X < _maxButton.ActualWidth && p.Y < _maxButton.ActualHeight;
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>시험 전용: 화면 한 점에 이 창이 WM_NCHITTEST 로 내는 자리 값을
    /// 돌려줍니다.</summary>
    public static int AskHit(Window window, Point screen)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        int x = (int)Math.Round(screen.X), y = (int)Math.Round(screen.Y);
        // x is reduced to 16 bits and y is shifted into the high word. Worked example: x = -10, y
        // = 20 gives 0x0014FFF6, and WndProc reads it back as (-10, 20).
        long lp = ((short)y << 16) | (ushort)(short)x;          // 음좌표 두 화면까지 감안해 부호붙이기
        // SendMessage runs the window's whole procedure chain, so the answer includes this hook
        // whenever it is attached.
        return (int)NativeMethods.SendMessage(hwnd, WM_NCHITTEST, System.IntPtr.Zero, new System.IntPtr(lp)).ToInt64();
    }

    /// <summary>
    /// Codes without a name come back as their invariant-culture number.
    /// </summary>
    public static string HitName(int code) => code switch
    {
        0 => "NOWHERE", 1 => "CLIENT", 2 => "CAPTION", 8 => "MINBUTTON", 9 => "MAXBUTTON",
        10 => "LEFT", 11 => "RIGHT", 12 => "TOP", 13 => "TOPLEFT", 14 => "TOPRIGHT",
        15 => "BOTTOM", 16 => "BOTTOMLEFT", 17 => "BOTTOMRIGHT", 20 => "CLOSE",
        _ => code.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    private static class NativeMethods
    {
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [DllImport("user32.dll")] public static extern int GetSystemMetricsForDpi(int nIndex, uint dpi);
        [DllImport("user32.dll")] public static extern int GetSystemMetrics(int nIndex);
    }
}
