/*
 * Runs the follow-up a media job asks for once it ends, driven by saved settings. BeginWork and
 * EndWork bracket the job with keep-awake flags from AfterDonePlan.ExecutionState. Finish turns
 * the saved after-done kind into an AfterDoneStep and plays the bell. It then either starts the
 * step's program behind a cancellable countdown window or closes the owner. DryRun skips power
 * state, sound, processes and closing, and LastPlan holds a text summary of Finish's last plan.
 */
using System;
using System.Windows;
using DradeRa.Core.Config;
using DradeRa.Core.Media.Encode;

namespace DradeRa.App;
internal static class MediaAfterDone
{
    /// <summary>
    /// Updated by each Finish call that loads settings, DryRun included.
    /// </summary>
    public static string LastPlan { get; private set; } = string.Empty;
    public static bool DryRun { get; set; }
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);
    /// <summary>
    /// Parsing is case-insensitive, and a null or unknown value becomes None, so nothing follows
    /// the job.
    /// </summary>
    public static AfterDoneKind KindFrom(string saved)
        => Enum.TryParse(saved, true, out AfterDoneKind k) ? k : AfterDoneKind.None;
    public static KeepAwakeKind AwakeFrom(string saved)
        => Enum.TryParse(saved, true, out KeepAwakeKind k) ? k : KeepAwakeKind.BusyOnly;
    public static void BeginWork()
    {
        if (DryRun) return;
        try
        {
            // Settings are reread on each call; any failure is swallowed and the job runs without
            // keep-awake.
            var kind = AwakeFrom(DradeRa.Core.Config.SettingsStore.Load().MediaKeepAwake);
            if (kind != KeepAwakeKind.Off)
                SetThreadExecutionState(AfterDonePlan.ExecutionState(kind));
        }
        catch { }
    }
    public static void EndWork()
    {
        if (DryRun) return;
        try { SetThreadExecutionState(AfterDonePlan.ExecutionState(KeepAwakeKind.Off)); }
        catch { }
    }
    public static bool Finish(Window owner, bool allOk, bool cancelled)
    {
        Core.Config.AppSettings s;
        // Unreadable settings mean no action and a false result.
        try { s = DradeRa.Core.Config.SettingsStore.Load(); }
        catch { return false; }
        var kind = KindFrom(s.MediaAfterDone);
        var step = AfterDonePlan.Build(kind, s.MediaBellPath, allOk, cancelled);
        bool programRan = (kind == AfterDoneKind.Program || kind == AfterDoneKind.ProgramThenBell)
                          && step.FileName.Length > 0;
        LastPlan = Describe(step) + (programRan ? " · 쓰고 나면=아무것도 안 함" : string.Empty);
        if (programRan)
        {
            try
            {
                // The program choice is one-shot: it is reset to None and saved before launching,
                // so the next job won't run it again. A failed save makes the result false.
                s.MediaAfterDone = AfterDoneKind.None.ToString();
                DradeRa.Core.Config.SettingsStore.Save(s);
            }
            catch { programRan = false; }
        }
        // DryRun still records the plan and saves the reset.
        if (DryRun) return programRan;
        if (step.PlayBell) Bell(step.BellPath);
        // A program step returns here, so CloseApp is ignored whenever a file name is present.
        if (step.FileName.Length > 0)
        {
            RunProgram(owner, step, offscreen: false, cancelAfterMs: 0);
            return programRan;
        }
        if (step.CloseApp) owner.Close();
        return programRan;
    }
    private static bool RunProgram(Window owner, AfterDoneStep step, bool offscreen, int cancelAfterMs)
    {
        // A cancelled or closed countdown returns false without starting anything.
        if (step.CountdownSeconds > 0 && !Countdown(owner, step, offscreen, cancelAfterMs)) return false;
        try
        {
            // ArgumentList passes each argument as it is, with no hand-built quoting.
            var psi = new System.Diagnostics.ProcessStartInfo { FileName = step.FileName, UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in step.Arguments) psi.ArgumentList.Add(a);
            using var p = System.Diagnostics.Process.Start(psi);
            return p != null;
        }
        catch { return false; }
    }
    /// <summary>
    /// Runs a harmless cmd /c exit step twice offscreen with a 2-second count. The first run
    /// reaches zero and starts the program. The second presses cancel at 400 ms, before the first
    /// 1-second tick, so it should not run.
    /// </summary>
    internal static string SelfTestCountdown(Window owner)
    {
        AfterDoneStep Harmless() => new()
        { FileName = "cmd.exe", CountdownSeconds = 2, Message = "시험", Arguments = { "/c", "exit" } };
        bool ran = RunProgram(owner, Harmless(), offscreen: true, cancelAfterMs: 0);
        bool cancelled = RunProgram(owner, Harmless(), offscreen: true, cancelAfterMs: 400);
        return "다 세면=" + (ran ? "돌림" : "안 돌림") + " · 취소하면=" + (cancelled ? "돌림" : "안 돌림");
    }
    public static string Describe(AfterDoneStep step)
        => "프로그램=" + (step.FileName.Length > 0 ? step.FileName + " " + string.Join(" ", step.Arguments) : "없음")
           + " · 닫기=" + (step.CloseApp ? "예" : "아니오")
           + " · 소리=" + (step.PlayBell ? "예" : "아니오")
           + " · 기다림=" + step.CountdownSeconds + "초"
           + " · 말=" + step.Message;
    /// <summary>
    /// Plays an existing .wav file (any case) asynchronously; any other path or a playback error
    /// falls back to the Asterisk sound.
    /// </summary>
    private static void Bell(string path)
    {
        try
        {
            if (path.Length > 0 && System.IO.File.Exists(path)
                && string.Equals(System.IO.Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                new System.Media.SoundPlayer(path).Play();
                return;
            }
        }
        catch { }
        System.Media.SystemSounds.Asterisk.Play();
    }
    private static bool Countdown(Window owner, AfterDoneStep step, bool offscreen, int cancelAfterMs)
    {
        // Returns true only when the count reaches zero; cancel, Esc, Enter or closing the window
        // leave it false.
        var text = new System.Windows.Controls.TextBlock
        { TextWrapping = TextWrapping.Wrap, MaxWidth = 380, Margin = new Thickness(0, 0, 0, 16), LineHeight = 21 };
        text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Ink");
        int left = step.CountdownSeconds;
        bool go = false;
        // Uses the power-off wording when the file name starts with shutdown, and the sleep
        // wording otherwise.
        string what = step.FileName.StartsWith("shutdown", StringComparison.OrdinalIgnoreCase) ? "PC 를 끕니다" : "PC 를 절전합니다";
        void Show() => text.Text = "영상 작업이 끝났습니다. " + left + "초 뒤 " + what + ".\n그대로 두시려면 「취소」를 누르세요.";
        var cancel = new System.Windows.Controls.Button
        { Content = "취소 — 켜 둡니다", IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 150 };
        if (Application.Current.TryFindResource("PrimaryButton") is Style s) cancel.Style = s;
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(text);
        panel.Children.Add(cancel);
        var win = new Window { Title = "럭스집", Content = panel, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = true, Topmost = true };
        win.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Bg");
        if (owner.IsVisible) win.Owner = owner;
        if (offscreen)
        {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            // Offscreen mode keeps the window outside the desktop for the self-test.
            win.Left = -32000;
            win.Top = -32000;
            win.ShowInTaskbar = false;
            win.Topmost = false;
        }
        Show();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            // With CountdownSeconds 3 the text shows 3, 2, 1; the third tick reaches 0, sets go
            // and closes the window.
            left--;
            if (left <= 0)
            {
                timer.Stop();
                go = true;
                win.Close();
                return;
            }
            Show();
        };
        cancel.Click += (_, _) => { timer.Stop(); win.Close(); };
        win.Closed += (_, _) => timer.Stop();
        timer.Start();
        // Self-test hook: a one-shot timer raises Click as if cancel were pressed.
        if (cancelAfterMs > 0)
        {
            var press = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(cancelAfterMs) };
            press.Tick += (_, _) => { press.Stop(); cancel.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent)); };
            press.Start();
        }
        if (!offscreen) System.Media.SystemSounds.Exclamation.Play();
        // Blocks until the window closes while the dispatcher keeps running both timers.
        win.ShowDialog();
        return go;
    }
}
