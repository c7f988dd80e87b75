/*
 * Main is the program's entry point and has three paths. Shell-registration flags print one result
 * line and exit before any window exists. With the self-test flag, one MainWindow is built but
 * never shown, and the arguments are walked left to right; each flag drives a window or helper
 * probe and prints one console line. That path returns 0, 3 on an unknown flag, or 2 if anything
 * throws. Otherwise a single-instance relay lets a later launch with paths hand its plan to the
 * first copy, which queues its own and relayed plans in an inbox drained by a UI-thread timer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DradeRa.Core.Io;
using DradeRa.Core.Media;
using DradeRa.Core.Media.Encode;
using DradeRa.Core.Shell;
using DradeRa.Ui;

namespace DradeRa.App;

public partial class App : Application
{
    /// <summary>
    /// Called with -1 just before a hand-off, so that the copy receiving the plan may bring its
    /// window to the foreground. The call sits in an empty catch, so a failure here never blocks
    /// the hand-off.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Holds the redaction window opened by --redact, so that later --redact-drag and --redact-save
    /// arguments act on it. While this is null, those two flags fail their branch conditions and
    /// fall through to the final else, where they count as unknown flags and end the run with code
    /// 3.
    /// </summary>
    private static RedactWindow? _redactor;

    /// <summary>
    /// Keeps the dispatcher working for roughly ms milliseconds. The clock is checked before each
    /// pass, so the last pass can overshoot by one pass. An ms of 300 gives about six passes of at
    /// least 50 ms each. Zero or a negative value runs no pass at all.
    /// </summary>
    private static void PumpFor(Dispatcher d, int ms)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < ms)
        {
            var frame = new DispatcherFrame();
            // The frame is closed by a Background-priority callback, so every item already queued
            // at a higher priority runs inside this frame before it ends.
            d.BeginInvoke(DispatcherPriority.Background, () => frame.Continue = false);
            // PushFrame returns once the callback has cleared Continue. Until then, the current
            // thread keeps serving the dispatcher's queue.
            Dispatcher.PushFrame(frame);
            // The sleep lets thread-pool work progress between passes, so the loop does not spin
            // when the queue is empty.
            System.Threading.Thread.Sleep(50);
        }
    }

    // The measure checks start work on a thread pool and wait for it. Running that wait inside
    // `task.Wait()` would not work: the task then needs a dispatcher frame to continue, and the
    // wait is what holds that frame back. So we pump a nested frame instead until the task has finished.
    private static string RunText(Dispatcher d, System.Threading.Tasks.Task<string> task)
    {
        // The frame is pushed below, and the continuation releases it once the task is done.
        var frame = new DispatcherFrame();
        string said = string.Empty;
        task.ContinueWith(t =>
        {
            // A faulted task becomes its base exception's message with a fixed prefix, and a
            // cancelled task becomes a fixed word. Only a completed task has its Result read, so
            // reading Result never rethrows here.
            said = t.IsFaulted && t.Exception is not null ? "터짐: " + t.Exception.GetBaseException().Message : t.IsCanceled ? "그만둠" : t.Result;
            // The continuation ends the frame by posting back to the dispatcher rather than
            // setting Continue directly, so the frame is released from the dispatcher's own
            // thread.
            d.BeginInvoke(() => frame.Continue = false);
        });
        // Blocks at this point while still pumping messages, which lets any window work the task
        // is waiting for keep running. It returns after the posted callback above has run.
        Dispatcher.PushFrame(frame);
        // Because the frame ends only after said is assigned, this returns the finished text and
        // never the initial empty string.
        return said;
    }

    /// <summary>
    /// Calls the window's SelfTest method of that name. A given text goes to the overload that
    /// takes one, when there is such an overload.
    /// </summary>
    private static string SelfTestCall(MainWindow w, string name, string? value)
    {
        // An empty name returns a fixed message. This happens with --call: alone, or with
        // --call::text, where the colon comes right after the prefix.
        if (string.IsNullOrEmpty(name))
            return "이름이 없습니다";
        // Looks for an instance method, public or not, named SelfTest plus the name, taking
        // exactly one string.
        var oneArg = typeof(MainWindow).GetMethod("SelfTest" + name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
        // Looks for the same name with no parameters. Each lookup names exact parameter types, so
        // it finds at most one overload.
        var noArgs = typeof(MainWindow).GetMethod("SelfTest" + name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        // With no value, the no-argument overload is preferred; with a value, the string overload
        // is preferred. Each falls back to the other. For example, --call:Foo where only
        // SelfTestFoo(string) exists still runs, and that overload gets an empty string.
        var m = value is null ? (noArgs ?? oneArg) : (oneArg ?? noArgs);
        if (m is null)
            return $"그런 손잡이가 없습니다 (SelfTest{name})";
        try
        {
            // The parameter count chooses how to invoke. If a value was given but only the
            // no-argument overload exists, that value is silently dropped.
            object? result = m.GetParameters().Length == 0 ? m.Invoke(w, null) : m.Invoke(w, new object[] { value ?? string.Empty });
            // A void method or a null result turns into a fixed placeholder. Anything else is
            // reported through ToString.
            return result is null ? "(돌려준 것 없음)" : result.ToString() ?? string.Empty;
        }
        catch (System.Reflection.TargetInvocationException ex)
        {
            // Reflection wraps what the called method threw. This unwraps it so the reported type
            // and message belong to the real failure, and the run continues with the next
            // argument.
            var inner = ex.InnerException ?? ex;
            return $"터짐: {inner.GetType().Name} · {inner.Message}";
        }
    }

    /// <summary>
    /// Lets queued work drain to idle. The loop stops after 12 passes or after maxMs, whichever
    /// comes first.
    /// </summary>
    private static void PumpUntilIdle(Dispatcher d, int maxMs)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // With at least 25 ms of sleep per pass, twelve passes take about 300 ms or more. So a
        // large maxMs such as 60000 matters only when a pass itself runs long, for example while a
        // pushed frame is serving long-running work.
        for (int i = 0; sw.ElapsedMilliseconds < maxMs && i < 12; i++)
        {
            var frame = new DispatcherFrame();
            // SystemIdle is the lowest priority the dispatcher runs, so the frame closes only
            // after all queued input, render and background work has been served.
            d.BeginInvoke(DispatcherPriority.SystemIdle, () => frame.Continue = false);
            Dispatcher.PushFrame(frame);
            System.Threading.Thread.Sleep(25);
        }
    }

    /// <summary>
    /// Resolves the theme override, or null when there is none, which lets the saved setting
    /// decide.
    /// </summary>
    private static string? ThemeArg(string[]? args)
    {
        if (args != null)
            foreach (var a in args)
                if (a is not null && a.StartsWith("--theme:", StringComparison.Ordinal)) return a[8..];
        var env = Environment.GetEnvironmentVariable("DRADERA_THEME");
        // A variable that is unset, empty or whitespace yields null.
        return string.IsNullOrWhiteSpace(env) ? null : env;
    }

    /// <summary>
    /// Sets app-wide defaults for every Window: font family, 13-point size, foreground brush and
    /// layout rounding. Main calls it before it constructs any window.
    /// </summary>
    private static void ApplyWindowDefaults(System.Windows.Application app)
    {
        try
        {
            // FindResource throws when the key is missing. A resource of the wrong type throws at
            // the cast. Either way control goes to the catch below.
            var font = (System.Windows.Media.FontFamily)app.FindResource("UiFont");
            var ink = (System.Windows.Media.Brush)app.FindResource("Ink");
            // Inherits makes each value flow from the window to all its descendants unless an
            // element sets its own.
            var flags = FrameworkPropertyMetadataOptions.Inherits;
            // These overrides are applied one by one. If a later one throws, the earlier ones are
            // already in effect when the catch runs.
            Control.FontFamilyProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(font, flags));
            Control.FontSizeProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(13.0, flags));
            Control.ForegroundProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(ink, flags));
            FrameworkElement.UseLayoutRoundingProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(true, flags));
        }
        catch (Exception ex)
        {
            // The theme did not supply a font resource. The shell still opens.
            Console.Error.WriteLine("창 기본값을 못 정했습니다 - " + ex.Message);
        }
    }

    /// <summary>
    /// WPF requires its UI thread to be single-threaded-apartment, so the attribute belongs on the
    /// entry method.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Kept at the very entry of the process so a pipe redirect writes bytes and not the
        // Windows console code page. See ConsoleUtf8 for the full note.
        ConsoleUtf8.Apply();

        // The shell registration helpers run from the command line and exit before any window exists.
        if (args != null)
        {
            // Every argument is checked in order, and the first registration flag met decides.
            // Anything after it is ignored, and the process exits with 0 whatever the helper
            // printed.
            for (int i = 0; i < args.Length; i++)
            {
                // Registration writes this executable's own path, taken from ExePath.
                if (args[i] == "--register") { Console.WriteLine(ShellApply.Register(ExePath())); return 0; }
                if (args[i] == "--unregister") { Console.WriteLine(ShellApply.Unregister()); return 0; }
                // Both write flags have a 12-character prefix. The remaining text is the target
                // folder, or for --write-wxs: the fragment file path.
                if (args[i].StartsWith("--write-reg:", StringComparison.Ordinal)) { Console.WriteLine(WriteRegFiles(args[i][12..])); return 0; }
                if (args[i].StartsWith("--write-wxs:", StringComparison.Ordinal)) { Console.WriteLine(WriteWxs(args[i][12..])); return 0; }
            }
        }
        // The whole argument list is parsed once. The self-test flag and the paths for a normal
        // launch both come from this one plan.
        var startup = StartupArgs.Parse(args);
        bool selfTest = startup.SelfTest;

        // InitializeComponent must run before ApplyWindowDefaults, because that method's
        // FindResource calls search the application's resources.
        var app = new App();
        app.InitializeComponent();
        string? themeArg = ThemeArg(args);
        // The lambda puts the argument, or the environment variable, ahead of the stored setting.
        // The settings store is read only when neither gave a value.
        ThemeManager.Init(() => themeArg ?? DradeRa.Core.Config.SettingsStore.Load().Theme);
        ApplyWindowDefaults(app);

        // The encode window checks for a font it could burn a caption with. That check has to live
        // in the app, because the encoder core does not reference WPF.
        FontProbe.IsInstalled = InstalledFonts.IsInstalled;

        // In self-test mode, the step that runs after media work is put in dry-run mode.
        MediaAfterDone.DryRun = selfTest;

        // The self-test path returns from inside this block. Nothing below it (relay, inbox,
        // app.Run) runs in that mode.
        if (selfTest)
        {
            // No IPC listener in self-test mode. Several batch checks run in parallel and each of
            // them loads its own window; without this, everything would reach that one open window.
            try
            {
                // The window is built and laid out at 1280 by 800 but never shown here. Flags such
                // as --live and --pageedit-show show it later and hide it again.
                var w = new MainWindow();
                // Confirmation questions start out answered no until a --yes argument changes
                // that.
                w.SelfTestAnswerConfirm(false);
                w.SelfTestAnswerPassword(null); // a real answer comes from --pw, and for each file asked
                // Measure followed by Arrange gives every element a real size, so the probes that
                // follow read true layout values.
                w.Measure(new System.Windows.Size(1280, 800));
                w.Arrange(new System.Windows.Rect(0, 0, 1280, 800));
                Console.WriteLine("자기검사 통과: 창을 만들고 배치했습니다.");

                // Window work - loading the image, the preview, the back list, the media probes -
                // continues on the dispatcher thread. If this block never creates one, those
                // continuations would be queued after we return and silently never run, and a check
                // that asked for one would not say. In a real app the dispatcher already exists.
                System.Threading.SynchronizationContext.SetSynchronizationContext(
                    new System.Windows.Threading.DispatcherSynchronizationContext(w.Dispatcher));

                // Stays 0 unless an unknown flag, an unknown start handle or a missing isolated
                // settings folder sets it to 3.
                int code = 0;
                // The arguments act in order and build on each other. For example, --pw must come
                // before the file it answers, --redact before --redact-drag, and --folder before
                // --tree.
                for (int i = 0; args != null && i < args.Length; i++)
                {
                    // This flag has already done its work through startup.SelfTest.
                    if (args[i] == "--selftest") continue;
                    // The text after the 8-character prefix uses '|' between the parts of one
                    // command line. SplitStart turns it into separate arguments.
                    if (args[i].StartsWith("--start:", StringComparison.Ordinal))
                    {
                        // The exact startup handoff that the running shell receives from Explorer,
                        // a pasted command line, the single-instance relay, or the library intake.
                        var parts = StartupArgs.SplitStart(args[i][8..]);
                        // Used only for the printed label, with each '|' replaced by a space.
                        string rendered = args[i][8..].Replace('|', ' ');
                        var plan = StartupArgs.Parse(parts);
                        // Only the first unknown handle is named. The loop stops at once, and
                        // cleanup still runs before code 3 is returned.
                        if (plan.Unknown.Count > 0)
                        {
                            Console.WriteLine("자기검사 모르는 손잡이: " + plan.Unknown[0]);
                            code = 3;
                            break;
                        }
                        // After idling, the status is read again. If it changed, it is appended
                        // after an arrow, so one line shows both the immediate answer and where
                        // the work ended.
                        string result = w.SelfTestStartup(parts);
                        PumpUntilIdle(w.Dispatcher, 60000);
                        string after = w.SelfTestStatus();
                        if (!string.IsNullOrEmpty(after) && after != result) result += " → " + after;
                        Console.WriteLine($"자기검사 진입({rendered}): " + result);
                    }
                    else if (args[i].StartsWith("--echo-make:", StringComparison.Ordinal))
                    {
                        // What the shell offers to paste where an in-app command would have run.
                        string folders = args[i][12..];
                        // The return value is not used. The printed line is the command text the
                        // window stored instead of running the action.
                        w.SelfTestMakeComic(folders);
                        Console.WriteLine("자기검사 명령줄: " + w.SelfTestLastEcho());
                    }
                    else if (args[i].StartsWith("--comic-make:", StringComparison.Ordinal))
                    {
                        // The 13-character prefix is followed by the folder text, which is passed
                        // on unchanged.
                        string folders = args[i][13..];
                        Console.WriteLine("자기검사 만화책담기: " + w.SelfTestMakeComic(folders));
                    }
                    else if (args[i].StartsWith("--comic-cancel:", StringComparison.Ordinal))
                    {
                        // Starts the comic job and states whether Escape would be told to stop it.
                        // The measurement deliberately does not wait for the job to end.
                        string folders = args[i][15..];
                        // The job is started and Escape is pressed straight away. The printed busy
                        // flag then shows whether the job was still running after the idle pump.
                        w.SelfTestComicToPdf(folders);
                        string outcome = w.SelfTestPressEscape();
                        PumpUntilIdle(w.Dispatcher, 60000);
                        Console.WriteLine("자기검사 멈추기: " + outcome + " → " + w.SelfTestStatus() + " (바쁨=" + (w.SelfTestIsBusy() ? "예" : "아니오") + ")");
                    }
                    else if (args[i].StartsWith("--epubtocbz:", StringComparison.Ordinal))
                    {
                        // Needs exactly two '|'-separated parts. The first becomes a one-item
                        // source list, and the second is passed on unchanged.
                        var parts = args[i]["--epubtocbz:".Length..].Split('|');
                        // A wrong part count prints a line and moves on to the next argument. It
                        // does not change the exit code.
                        if (parts.Length != 2) { Console.WriteLine("자기검사 만화책꺼내기: 두 자리가 아닙니다"); continue; }
                        Console.WriteLine("자기검사 만화책꺼내기: " + w.SelfTestEpubToCbz(new[] { parts[0] }, parts[1]));
                    }
                    else if (args[i].StartsWith("--epubreplace:", StringComparison.Ordinal))
                    {
                        var parts = args[i]["--epubreplace:".Length..].Split('|');
                        // Needs exactly four parts. The first is the one-item source list, and the
                        // other three are passed on in order.
                        if (parts.Length != 4) { Console.WriteLine("자기검사 글자바꾸기: 네 자리가 아닙니다"); continue; }
                        Console.WriteLine("자기검사 글자바꾸기: " + w.SelfTestEpubReplace(new[] { parts[0] }, parts[1], parts[2], parts[3]));
                    }
                    else if (args[i].StartsWith("--epubcover:", StringComparison.Ordinal))
                    {
                        // The cover-swap queue job, with the new cover picked by page number rather than
                        // by a dialog.
                        var parts = args[i]["--epubcover:".Length..].Split('|');
                        // Needs exactly three parts. As above, the first is the one-item source
                        // list.
                        if (parts.Length != 3) { Console.WriteLine("자기검사 표지넣기: 세 자리가 아닙니다"); continue; }
                        Console.WriteLine("자기검사 표지넣기: " + w.SelfTestEpubCover(new[] { parts[0] }, parts[1], parts[2]));
                    }
                    else if (args[i].StartsWith("--ocr:", StringComparison.Ordinal))
                    {
                        // The files to read, with an optional second value after '|'.
                        var bits = args[i][6..].Split('|');
                        // The text before the first '|' is a ';'-separated file list. For example,
                        // a.png;b.png|out.txt gives two files and the second value out.txt.
                        var listed = bits[0].Split(';');
                        // Without a '|', the second value is empty.
                        string outPath = bits.Length > 1 ? bits[1] : string.Empty;
                        string given = w.SelfTestOcr(listed, outPath);
                        // The OCR status is read only after waiting for the background work to
                        // finish. Reading it straight after the call would show the starting
                        // status.
                        w.SelfTestWait();
                        string final = w.SelfTestStatus();
                        if (!string.IsNullOrEmpty(final) && final != given) given += " → " + final;
                        Console.WriteLine("자기검사 글자읽기: " + given);
                    }
                    else if (args[i].StartsWith("--fontsubset:", StringComparison.Ordinal))
                    {
                        var spec = args[i][13..];
                        int at = spec.IndexOf('|');
                        // Everything before the first '|' is the font path.
                        string fontPath = at < 0 ? spec : spec[..at];
                        // Without a '|', a default sample string is used. With one, everything
                        // after it is the sample, so the sample may itself contain '|'.
                        string exampleText = at < 0 ? "가나다" : spec[(at + 1)..];
                        Console.WriteLine("자기검사 글꼴자르기: " + FontSubsetCheck.Run(fontPath, exampleText));
                    }
                    else if (args[i].StartsWith("--comic-topdf:", StringComparison.Ordinal))
                    {
                        // Drives the same queue job the button makes, then waits for it to end.
                        string folders = args[i][14..];
                        // Uses the same start-and-wait sequence as --comic-cancel, but without
                        // Escape. It pumps to idle and then waits for the queue before reading the
                        // final status.
                        string asked = w.SelfTestComicToPdf(folders);
                        PumpUntilIdle(w.Dispatcher, 60000);
                        w.SelfTestWait();
                        string done = w.SelfTestStatus();
                        if (!string.IsNullOrEmpty(done) && done != asked) asked += " → " + done;
                        Console.WriteLine("자기검사 PDF엮기: " + asked);
                    }
                    else if (args[i].StartsWith("--encode-preflight:", StringComparison.Ordinal))
                    {
                        // The preflight step for the media burn-in, run for one source in a fresh encode window.
                        var path = args[i][19..];
                        // Each check gets its own encode window, which is closed afterwards, so
                        // nothing carries over between two preflight arguments.
                        var encodeWindow = new EncodeWindow();
                        Console.WriteLine("자기검사 미리재기: " + encodeWindow.SelfTestPreflight(path));
                        encodeWindow.Close();
                    }
                    else if (args[i].StartsWith("--stamp:", StringComparison.Ordinal))
                    {
                        // Runs the stamp half's use path with a real image.
                        var file = args[i][8..];
                        // The printed line repeats the file path. It is not a result from the
                        // call, which returns nothing used here.
                        w.SelfTestUseStamp(file);
                        Console.WriteLine("자기검사 도장그림: " + file);
                    }
                    else if (args[i].StartsWith("--pick:", StringComparison.Ordinal))
                    {
                        // Presses the create-button named for that kind without the rest of its setup.
                        var which = args[i][7..];
                        Console.WriteLine("자기검사 고르기(" + which + "): " + w.SelfTestSelect(which));
                        // A document page-edit selection opens its worker; give it a moment before
                        // the screenshot.
                        w.SelfTestWaitPdf();
                    }
                    else if (args[i] == "--yes" || args[i] == "--no")
                    {
                        // The answer the panel's question would get from a user.
                        w.SelfTestAnswerConfirm(args[i] == "--yes");
                        // This sets the answer given to every later confirmation question, until
                        // another --yes or --no replaces it.
                        Console.WriteLine("자기검사 확인답: " + (args[i] == "--yes" ? "예" : "아니오"));
                    }
                    else if (args[i].StartsWith("--pageedit:", StringComparison.Ordinal))
                    {
                        // Loads a PDF into the page editor, the same source path a dropped file uses.
                        var pdfPath = args[i][11..];
                        // The path is delivered like a one-item drop. Page count and state are
                        // read right after the call.
                        w.SelfTestDrop(new[] { pdfPath });
                        Console.WriteLine("자기검사 쪽손질: 쪽 " + w.SelfTestPdfStage().SelfTestPageCount() + "개 · " + w.SelfTestPdfState());
                    }
                    else if (args[i].StartsWith("--redact:", StringComparison.Ordinal))
                    {
                        // Opens the redaction editor and waits for its load. Used together with
                        // --redact-drag, which maps normalized (0-1) page coordinates to a drag.
                        var pdfPath = args[i]["--redact:".Length..];
                        // The redaction window is separate from the main window and is never shown
                        // in this path.
                        var redactWindow = new RedactWindow(pdfPath);
                        // Points the synchronization context at the redaction window's dispatcher,
                        // so the load's continuations are queued where the nested frame below can
                        // run them.
                        System.Threading.SynchronizationContext.SetSynchronizationContext(
                            new System.Windows.Threading.DispatcherSynchronizationContext(redactWindow.Dispatcher));
                        // Uses the same nested-frame wait as RunText. The frame ends only after
                        // the load task's continuation posts back.
                        var frame = new DispatcherFrame();
                        string? redactFail = null;
                        redactWindow.SelfTestLoadAsync().ContinueWith(t =>
                        {
                            if (t.IsFaulted && t.Exception is not null)
                                redactFail = t.Exception.GetBaseException().Message;
                            redactWindow.Dispatcher.BeginInvoke(new Action(() => { frame.Continue = false; }));
                        });
                        Dispatcher.PushFrame(frame);
                        if (redactFail is not null)
                            Console.WriteLine("자기검사 가리기 터짐: " + redactFail);
                        Console.WriteLine("자기검사 가리기: 쪽 " + redactWindow.SelfTestPageCount() + "개 · 그림 " + redactWindow.SelfTestImageSize());
                        // Replaces any earlier redaction window, so drag and save arguments act on
                        // the most recently opened one.
                        _redactor = redactWindow;
                    }
                    else if (args[i].StartsWith("--redact-drag:", StringComparison.Ordinal) && _redactor is not null)
                    {
                        // --redact-drag:x1,y1,x2,y2  (normalized 0-1 page coordinates)
                        var fields = args[i]["--redact-drag:".Length..].Split(',');
                        if (fields.Length != 4) { Console.WriteLine("자기검사 가리기끌기: 네 수가 아닙니다"); continue; }
                        var coords = new double[4];
                        bool parsed = true;
                        // The &= operator means all four fields are parsed even after one fails.
                        // Invariant culture means a decimal point is always '.', so
                        // 0.1,0.2,0.5,0.6 reads the same on any system locale.
                        for (int k = 0; k < 4; k++)
                            parsed &= double.TryParse(fields[k], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out coords[k]);
                        if (!parsed) { Console.WriteLine("자기검사 가리기끌기: 수를 못 읽었습니다"); continue; }
                        Console.WriteLine("자기검사 가리기끌기: "
                            + _redactor.SelfTestDrag(coords[0], coords[1], coords[2], coords[3]));
                    }
                    else if (args[i].StartsWith("--redact-save:", StringComparison.Ordinal) && _redactor is not null)
                    {
                        var outPath = args[i]["--redact-save:".Length..];
                        Console.WriteLine("자기검사 가리기저장: " + _redactor.SelfTestSave(outPath));
                    }
                    else if (args[i].StartsWith("--pageedit-pick:", StringComparison.Ordinal) || args[i].StartsWith("--pdfws-pick:", StringComparison.Ordinal))
                    {
                        // Both prefixes take the page number after the first colon. A value that
                        // is not a number is skipped silently, with no output line.
                        if (int.TryParse(args[i][(args[i].IndexOf(':') + 1)..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int page))
                        {
                            w.SelfTestPdfStage().SelfTestPick(page);
                            Console.WriteLine("자기검사 쪽고름: " + page + "쪽");
                        }
                    }
                    else if (args[i].StartsWith("--pageedit-do:", StringComparison.Ordinal) || args[i].StartsWith("--pdfws-do:", StringComparison.Ordinal))
                    {
                        // The command is everything after the first colon. The task it returns is
                        // waited for through RunText before the page count is read, so that count
                        // reflects the command.
                        string command = args[i][(args[i].IndexOf(':') + 1)..];
                        Console.WriteLine("자기검사 쪽손질(" + command + "): " + RunText(w.Dispatcher, w.SelfTestPdfStage().SelfTestDo(command)) + " · 쪽 " + w.SelfTestPdfStage().SelfTestPageCount() + "개");
                    }
                    else if (args[i].StartsWith("--pageedit-save:", StringComparison.Ordinal) || args[i].StartsWith("--pdfws-save:", StringComparison.Ordinal))
                    {
                        // The save path is everything after the first colon. The line reports the
                        // save task's finished text or its failure.
                        Console.WriteLine("자기검사 쪽담기: " + RunText(w.Dispatcher, w.SelfTestPdfStage().SelfTestSaveAsync(args[i][(args[i].IndexOf(':') + 1)..])));
                    }
                    else if (args[i] == "--pageedit-layout")
                    {
                        // Three fixed client sizes are probed, from small to full HD.
                        foreach (var (cw, ch) in new[] { (820, 540), (1120, 740), (1920, 1080) })
                            Console.WriteLine("자기검사 쪽손질배치: " + w.SelfTestLayoutAt(cw, ch));
                    }
                    else if (args[i].StartsWith("--pageedit-show:", StringComparison.Ordinal))
                    {
                        // A missing or unreadable number leaves hold at 8, so the window stays
                        // visible for about 8 seconds.
                        if (!int.TryParse(args[i]["--pageedit-show:".Length..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int hold)) hold = 8;
                        w.Show();
                        Console.WriteLine("자기검사 쪽손질창: 띄웠습니다");
                        // While the window is shown, PumpFor keeps it painting and responsive. A
                        // plain sleep would freeze it.
                        PumpFor(w.Dispatcher, hold * 1000);
                        Console.WriteLine("자기검사 쪽손질창: 닫습니다");
                        w.Hide();
                    }
                    else if (args[i].StartsWith("--live:", StringComparison.Ordinal))
                    {
                        // Needs exactly five integers: left, top, width, height and seconds. The
                        // loop stops at the first one that fails to parse.
                        var parts = args[i]["--live:".Length..].Split(',');
                        var values = new int[5];
                        bool parsed = parts.Length == 5;
                        for (int j = 0; parsed && j < 5; j++)
                            parsed = int.TryParse(parts[j], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out values[j]);
                        if (!parsed)
                        {
                            // A malformed value prints the expected form and moves on. The exit
                            // code is not changed.
                            Console.WriteLine("자기검사 실제창: 꼴이 맞지 않습니다 (--live:왼쪽,위,폭,높이,초)");
                            continue;
                        }
                        // Real visible window: placed by hand before Show, shown in the taskbar and
                        // activated, then held visible for the given seconds so a screenshot can capture it.
                        w.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                        w.Left = values[0]; w.Top = values[1];
                        w.Width = values[2]; w.Height = values[3];
                        w.ShowInTaskbar = true;
                        w.Show();
                        // Show() applies the manual placement only once the HWND exists; force the window
                        // back to the measured left/top, then Activate() (real foreground request) and a
                        // dispatcher pump so the placement-then-activate update lands before capture.
                        w.Left = values[0]; w.Top = values[1];
                        w.Activate();
                        w.UpdateLayout();
                        PumpFor(w.Dispatcher, 300);
                        Console.WriteLine("자기검사 캔버스: " + w.SelfTestPdfStage().SelfTestCanvasBox());
                        Console.WriteLine("자기검사 실제창: 띄웠습니다");
                        // Flushing lets a process reading this output see that the window is up
                        // before the hold begins.
                        Console.Out.Flush();
                        // The window stays up for the fifth value in seconds.
                        PumpFor(w.Dispatcher, values[4] * 1000);
                        Console.WriteLine("자기검사 실제창: 거둡니다");
                        w.Hide();
                    }
                    else if (args[i] == "--pdfws")
                    {
                        Console.WriteLine("자기검사 PDF칸: " + w.SelfTestPdfState());
                    }
                    else if (args[i].StartsWith("--pdfws-tile:", StringComparison.Ordinal))
                    {
                        var parts = args[i]["--pdfws-tile:".Length..].Split(',');
                        // The page must be an integer. The second part is passed on as text.
                        // Anything that does not split into exactly two parts prints the expected
                        // form.
                        if (parts.Length == 2 && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int page))
                            Console.WriteLine("자기검사 타일(" + parts[0] + "," + parts[1] + "): " + RunText(w.Dispatcher, w.SelfTestPdfStage().SelfTestTile(page, parts[1])) + " · 쪽 " + w.SelfTestPdfStage().SelfTestPageCount() + "개");
                        else
                            Console.WriteLine("자기검사 타일: 꼴이 맞지 않습니다 (--pdfws-tile:쪽,단추)");
                    }
                    else if (args[i].StartsWith("--pdfws-drag:", StringComparison.Ordinal))
                    {
                        var parts = args[i]["--pdfws-drag:".Length..].Split(',');
                        // Both page and target must parse as integers, or the expected form is
                        // printed.
                        if (parts.Length == 2 && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int page) && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int target))
                            Console.WriteLine("자기검사 타일끌기(" + parts[0] + "→틈" + parts[1] + "): " + RunText(w.Dispatcher, w.SelfTestPdfStage().SelfTestDragTile(page, target)));
                        else
                            Console.WriteLine("자기검사 타일끌기: 꼴이 맞지 않습니다 (--pdfws-drag:쪽,틈)");
                    }
                    else if (args[i].StartsWith("--pdfws-insert:", StringComparison.Ordinal))
                    {
                        var parts = args[i]["--pdfws-insert:".Length..].Split('|');
                        // With no '|' part, or one that does not parse, the anchor stays 0.
                        // TryParse sets it to 0 on failure.
                        int anchor = 0; if (parts.Length > 1) int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out anchor);
                        Console.WriteLine("자기검사 PDF끼우기: " + RunText(w.Dispatcher, w.SelfTestPdfStage().SelfTestInsertPdf(parts[0], anchor)) + " · 쪽 " + w.SelfTestPdfStage().SelfTestPageCount() + "개");
                    }
                    else if (args[i].StartsWith("--pdfws-fill:", StringComparison.Ordinal))
                    {
                        var pair = args[i]["--pdfws-fill:".Length..];
                        // The fill value is passed on unchanged and its task is waited for through
                        // RunText.
                        Console.WriteLine("자기검사 얹기(" + pair + "): " + RunText(w.Dispatcher, w.SelfTestPdfStage().SelfTestFill(pair)));
                    }
                    else if (args[i].StartsWith("--pdfws-tool:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 도구: " + w.SelfTestPdfStage().SelfTestTool(args[i]["--pdfws-tool:".Length..]));
                    }
                    else if (args[i] == "--pdfws-dump")
                    {
                        // Each non-empty line of the dump gets its own prefixed output line.
                        foreach (var line in w.SelfTestPdfStage().SelfTestFillDump().Split('\n'))
                            if (line.Length > 0) Console.WriteLine("자기검사 얹은것: " + line);
                    }
                    else if (args[i].StartsWith("--pdfws-font:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 글꼴: " + w.SelfTestPdfStage().SelfTestFont(args[i]["--pdfws-font:".Length..]));
                    }
                    else if (args[i] == "--pdfws-fields")
                    {
                        // Like the fill dump, each non-empty line is printed on its own.
                        foreach (var line in w.SelfTestPdfStage().SelfTestFields().Split('\n'))
                            if (line.Length > 0) Console.WriteLine("자기검사 양식칸: " + line);
                    }
                    else if (args[i] == "--pdfws-text")
                    {
                        // Carriage returns are removed before each newline becomes a visible mark.
                        // This way a CRLF pair shows as one mark and the text stays on a single
                        // output line.
                        Console.WriteLine("자기검사 PDF글: " + w.SelfTestPdfStage().SelfTestText().Replace("\r", string.Empty).Replace("\n", "⏎"));
                    }
                    else if (args[i] == "--more")
                    {
                        Console.WriteLine("자기검사 더보기: " + w.SelfTestMoreActions());
                    }
                    else if (args[i] == "--layout")
                    {
                        // Four client sizes are probed, the first well below a normal window size.
                        int[][] sizes = { new[] { 400, 200 }, new[] { 820, 520 }, new[] { 1100, 720 }, new[] { 1920, 1080 } };
                        foreach (var sz in sizes)
                            Console.WriteLine("자기검사 배치: " + w.SelfTestLayout(sz[0], sz[1]));
                    }
                    else if (args[i] == "--encode-layout")
                    {
                        // Measures the deck at several client sizes. See SelfTestLayout for what each
                        // line reports.
                        var ew = new EncodeWindow();
                        // The same layout probe runs against a fresh encode window at five sizes,
                        // and the window is closed afterwards.
                        int[][] sizes = { new[] { 400, 200 }, new[] { 720, 560 }, new[] { 880, 640 }, new[] { 1280, 900 }, new[] { 1920, 1080 } };
                        foreach (var sz in sizes)
                            Console.WriteLine("자기검사 영상창배치: " + ew.SelfTestLayout(sz[0], sz[1]));
                        ew.Close();
                    }
                    else if (args[i] == "--encode-settings-layout")
                    {
                        // The same checks against the full settings window rather than the embedded deck.
                        var before = DradeRa.Core.Media.Encode.EncodePresets.All()[0];
                        // The first preset is used as both the before and after value and gives
                        // the name. The capability set comes from GetOrMeasure, and the last
                        // argument is empty.
                        var sw = new EncodeSettingsWindow(before, before, before.Name, DradeRa.Core.Media.FfmpegCapsCache.GetOrMeasure(), string.Empty);
                        int[][] sizes = { new[] { 400, 200 }, new[] { 780, 580 }, new[] { 940, 740 }, new[] { 1280, 900 }, new[] { 1920, 1080 } };
                        foreach (var sz in sizes)
                            Console.WriteLine("자기검사 세부창배치: " + sw.SelfTestLayout(sz[0], sz[1]));
                        Console.WriteLine("자기검사 세부창칸: " + sw.SelfTestTabs());
                        Console.WriteLine("자기검사 세부창파일 형식: " + sw.SelfTestContainerRules());
                        Console.WriteLine("자기검사 세부창글색: " + sw.SelfTestExpanderInk());
                        sw.Close();
                    }
                    else if (args[i].StartsWith("--encode-settings-drive:", StringComparison.Ordinal))
                    {
                        var parts = args[i]["--encode-settings-drive:".Length..].Split('|');
                        var ew = new EncodeWindow();
                        ew.WindowStartupLocation = WindowStartupLocation.Manual;
                        // At -32000 the window exists, is shown and gets laid out, but sits
                        // outside any visible screen area.
                        ew.Left = -32000; ew.Top = -32000;
                        ew.ShowInTaskbar = false;
                        ew.Show();
                        // The text after the prefix is split on '|'. The first part is required
                        // and the second is empty when absent.
                        Console.WriteLine("자기검사 세부창적용: " + ew.SelfTestDetailRoundTrip(parts[0], parts.Length > 1 ? parts[1] : string.Empty));
                        ew.Close();
                    }
                    else if (args[i].StartsWith("--encode-preview:", StringComparison.Ordinal))
                    {
                        // The deck's preview area, strung out for one source and rebuilt as the answer
                        // changes. The window is shown off-screen so its text gets laid out.
                        var path = args[i]["--encode-preview:".Length..];
                        var ew = new EncodeWindow();
                        ew.WindowStartupLocation = WindowStartupLocation.Manual;
                        ew.Left = -32000; ew.Top = -32000;
                        ew.ShowInTaskbar = false;
                        ew.Show();
                        // The preview is read once, again after the preset change, and then after
                        // each mode change. Each read makes one output line.
                        Console.WriteLine("자기검사 영상창내용: " + ew.SelfTestPreview(path));
                        // Picked by name rather than clicked.
                        if (ew.SelfTestPickPreset("오디오만 뽑기 (MP3)"))
                            Console.WriteLine("자기검사 영상창프리셋바꿈: " + ew.SelfTestPreview(path));
                        else
                            Console.WriteLine("자기검사 영상창프리셋바꿈: 그 프리셋을 못 골랐습니다");
                        // The three modes are set in a fixed order, and the last one, "same", is
                        // still in effect for the logo and per-file checks.
                        Console.WriteLine("자기검사 영상창모드: " + ew.SelfTestSetMode("join"));
                        Console.WriteLine("자기검사 영상창모드: " + ew.SelfTestSetMode("each"));
                        Console.WriteLine("자기검사 영상창모드: " + ew.SelfTestSetMode("same"));
                        Console.WriteLine("자기검사 영상창로고: " + ew.SelfTestSetLogo(path));
                        // The second path is built by appending ".2" to the first.
                        Console.WriteLine("자기검사 영상창파일별: " + ew.SelfTestPerFile(path, path + ".2"));
                        ew.Close();
                    }
                    else if (args[i] == "--help-window")
                    {
                        Console.WriteLine("자기검사 안내창: " + w.SelfTestHelp());
                    }
                    else if (args[i] == "--update-window")
                    {
                        Console.WriteLine("자기검사 새판창: " + UpdateWindow.SelfTest());
                    }
                    else if (args[i] == "--settings")
                    {
                        Console.WriteLine("자기검사 설정: " + w.SelfTestSettings());
                    }
                    else if (args[i] == "--confirmlog")
                    {
                        Console.WriteLine("자기검사 확인기록: " + w.SelfTestConfirmLog());
                    }
                    else if (args[i].StartsWith("--pw:", StringComparison.Ordinal))
                    {
                        // The password the password box would contain, given here instead of typed.
                        // It is used the next time a file asks for one.
                        w.SelfTestAnswerPassword(args[i][5..]);
                        Console.WriteLine("자기검사 암호답: 미리 정해 둠");
                    }
                    else if (args[i] == "--nopw")
                    {
                        // Cancelling the dialog.
                        w.SelfTestAnswerPassword(null);
                        Console.WriteLine("자기검사 암호답: 그만두기");
                    }
                    else if (args[i] == "--pwlog")
                    {
                        Console.WriteLine("자기검사 암호기록: " + w.SelfTestPasswordLog());
                    }
                    else if (args[i].StartsWith("--add:", StringComparison.Ordinal))
                    {
                        // The ';'-separated paths are passed as one list.
                        var parts = args[i][6..].Split(';');
                        Console.WriteLine("자기검사 더하기: " + w.SelfTestArchiveAdd(parts));
                    }
                    else if (args[i].StartsWith("--mv:", StringComparison.Ordinal))
                    {
                        // The text after the prefix is passed on unchanged.
                        Console.WriteLine("자기검사 이름바꾸기: " + w.SelfTestArchiveRename(args[i][5..]));
                    }
                    else if (args[i] == "--rm")
                    {
                        Console.WriteLine("자기검사 지우기: " + w.SelfTestArchiveRemove());
                    }
                    else if (args[i] == "--kind")
                    {
                        Console.WriteLine("자기검사 형식줄: " + w.SelfTestKind());
                    }
                    else if (args[i] == "--jobs")
                    {
                        Console.WriteLine("자기검사 일감: " + w.SelfTestJobs());
                    }
                    else if (args[i] == "--wait")
                    {
                        // Blocks until the background work has finished, then reports the
                        // richest status line seen while waiting.
                        Console.WriteLine("자기검사 기다림: " + w.SelfTestWait());
                    }
                    else if (args[i] == "--smart")
                    {
                        Console.WriteLine("자기검사 똑똑풀기: " + w.SelfTestSmartExtract());
                    }
                    else if (args[i] == "--icons")
                    {
                        Console.WriteLine("자기검사 아이콘: " + w.SelfTestIcons());
                    }
                    else if (args[i] == "--bar")
                    {
                        Console.WriteLine(w.SelfTestBar());
                    }
                    else if (args[i] == "--stage")
                    {
                        Console.WriteLine("자기검사 무대: " + w.SelfTestStage());
                    }
                    else if (args[i] == "--kindbar")
                    {
                        Console.WriteLine("자기검사 종류띠: " + w.SelfTestKindBar());
                    }
                    else if (args[i] == "--tree")
                    {
                        // Only meaningful with a folder already open: without one the pane is collapsed
                        // and says so, and measuring its rows would be measuring nothing.
                        Console.WriteLine("자기검사 나무: " + w.SelfTestTree());
                    }
                    else if (args[i].StartsWith("--folder:", StringComparison.Ordinal))
                    {
                        // Opens an actual folder through the same entry the Folder button uses.
                        var folder = args[i]["--folder:".Length..];
                        Console.WriteLine("자기검사 폴더(" + folder + "): " + w.SelfTestFolder(folder));
                    }
                    else if (args[i] == "--toolbar")
                    {
                        Console.WriteLine("자기검사 도구띠: " + w.SelfTestToolbar());
                    }
                    else if (args[i] == "--rows")
                    {
                        Console.WriteLine("자기검사 목록: " + w.SelfTestRows());
                    }
                    else if (args[i] == "--caps")
                    {
                        Console.WriteLine("자기검사 되는것:");
                        Console.WriteLine(w.SelfTestCaps());
                    }
                    else if (args[i] == "--elevated")
                    {
                        Console.WriteLine("자기검사 관리자띠: [" + w.SelfTestElevatedBanner() + "]");
                    }
                    else if (args[i].StartsWith("--renamewith:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 이름창: " + w.SelfTestRenameWith(args[i][13..]));
                    }
                    else if (args[i].StartsWith("--winshot:", StringComparison.Ordinal))
                    {
                        var parts = args[i][10..].Split('|');
                        // Without a '|' part, the image goes to the default file name.
                        Console.WriteLine("자기검사 창그림: " + WindowShots.Shoot(parts[0], parts.Length > 1 ? parts[1] : "winshot.png"));
                    }
                    else if (args[i] == "--fontcheck")
                    {
                        Console.WriteLine("자기검사 글꼴: " + UiFontCheck.Run());
                    }
                    else if (args[i] == "--chrome")
                    {
                        Console.WriteLine("자기검사 제목줄: " + w.SelfTestChrome());
                    }
                    else if (args[i].StartsWith("--edge:", StringComparison.Ordinal))
                    {
                        var size = args[i][7..].Split('x');
                        // The text after the prefix must be width x height, for example 800x600. A
                        // missing or non-numeric part makes int.Parse throw, which ends the run
                        // through the outer catch with code 2.
                        Console.WriteLine("자기검사 가장자리: " + w.SelfTestEdge(int.Parse(size[0], System.Globalization.CultureInfo.InvariantCulture), int.Parse(size[1], System.Globalization.CultureInfo.InvariantCulture)));
                    }
                    else if (args[i] == "--recentclear")
                    {
                        Console.WriteLine("자기검사 최근비움: " + w.SelfTestRecentClear());
                    }
                    else if (args[i] == "--recentlog")
                    {
                        Console.WriteLine("자기검사 최근파일: " + w.SelfTestRecent());
                    }
                    else if (args[i].StartsWith("--theme:", StringComparison.Ordinal))
                    {
                        // Consumed at startup; the visual check runs in a fresh process per theme.
                        continue;
                    }
                    else if (args[i].StartsWith("--tree:", StringComparison.Ordinal))
                    {
                        // This is separate from the bare --tree flag, which is matched by equality
                        // further up, so each form reaches its own overload.
                        Console.WriteLine("자기검사 나무: " + w.SelfTestTree(args[i][7..]));
                    }
                    else if (args[i] == "--themecheck")
                    {
                        Console.WriteLine("자기검사 테마: " + w.SelfTestTheme());
                    }
                    else if (args[i].StartsWith("--measure:", StringComparison.Ordinal))
                    {
                        // The text after the prefix is passed on unchanged, and the window's
                        // measurement line is printed.
                        Console.WriteLine("자기검사 치수: " + w.SelfTestMeasure(args[i][10..]));
                    }
                    else if (args[i].StartsWith("--shot:", StringComparison.Ordinal))
                    {
                        var parts = args[i][7..].Split('|');
                        // Without a '|' part, the image is written to the default file name.
                        Console.WriteLine("자기검사 그림: " + w.SelfTestShot(parts[0], parts.Length > 1 ? parts[1] : "shot.png"));
                    }
                    else if (args[i].StartsWith("--editentry:", StringComparison.Ordinal))
                    {
                        // Loads one entry of the open archive in the text editor tab - the same
                        // route the preview's 글자 button takes.
                        Console.WriteLine("자기검사 고치기: " + w.SelfTestEditEntry(args[i][12..]));
                    }
                    else if (args[i].StartsWith("--editwrite:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 고쳐씀: " + w.SelfTestEditWrite(args[i][12..]));
                    }
                    else if (args[i] == "--editsave")
                    {
                        Console.WriteLine("자기검사 넣기: " + w.SelfTestEditSave());
                    }
                    else if (args[i] == "--editwatch")
                    {
                        Console.WriteLine("자기검사 지켜보기: " + w.SelfTestEditWatch());
                    }
                    else if (args[i] == "--editclose")
                    {
                        Console.WriteLine("자기검사 닫기: " + w.SelfTestEditClose());
                    }
                    else if (args[i].StartsWith("--repair:", StringComparison.Ordinal))
                    {
                        // The line that comes back is printed as it is.
                        string line = w.SelfTestRepair(args[i][9..]);
                        Console.WriteLine("자기검사 살리기: " + line);
                    }
                    else if (args[i].StartsWith("--remember:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 보관함: " + w.SelfTestRememberPassword(args[i][11..]));
                    }
                    else if (args[i] == "--savedpwlog")
                    {
                        Console.WriteLine("자기검사 보관함기록: " + w.SelfTestSavedPasswordLog());
                    }
                    else if (args[i].StartsWith("--favextract:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 즐겨찾기: " + w.SelfTestExtractToFavorite(args[i][13..]));
                    }
                    else if (args[i].StartsWith("--docpdf:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 글PDF: " + w.SelfTestDocToPdf(args[i][9..]));
                    }
                    else if (args[i].StartsWith("--epubmeta:", StringComparison.Ordinal))
                    {
                        // The harness names the output on purpose, because the check must never
                        // write into a real one.
                        var spec = args[i][11..];
                        // Splits at the last '|'. This way a title or author containing '|' stays
                        // whole: A|B|out.epub gives A|B and out.epub.
                        int cut = spec.LastIndexOf('|');
                        // With no '|', the expected form is printed and the loop moves on.
                        if (cut < 0) { Console.WriteLine("자기검사 책정보: --epubmeta:<제목>|<지은이>|<낼곳> 모양이어야 합니다"); continue; }
                        Console.WriteLine("자기검사 책정보: " + w.SelfTestEpubMeta(spec[..cut], spec[(cut + 1)..]));
                    }
                    else if (args[i].StartsWith("--metaask:", StringComparison.Ordinal))
                    {
                        // The form the answer button would show for a user to fill in.
                        var spec = (args[i][10..] + "|||").Split('|');
                        Console.WriteLine("자기검사 책정보창: " + w.SelfTestEpubMetaDialog(spec[0], spec[1], spec[2], spec[3]));
                    }
                    else if (args[i].StartsWith("--mediacut:", StringComparison.Ordinal))
                    {
                        var spec = args[i][11..];
                        // As with --epubmeta, the last '|' separates the span text from the output
                        // path.
                        int cut = spec.LastIndexOf('|');
                        if (cut < 0) { Console.WriteLine("자기검사 구간자르기: --mediacut:<부터>~<까지>|<낼곳> 모양이어야 합니다"); continue; }
                        Console.WriteLine("자기검사 구간자르기: " + w.SelfTestMediaCut(spec[..cut], spec[(cut + 1)..]));
                    }
                    else if (args[i].StartsWith("--trimask:", StringComparison.Ordinal))
                    {
                        // The form the trim button gathers its span in.
                        var raw = args[i][10..] + "~";
                        // The trailing '~' guarantees a second part. 10~20 gives 10 and 20, and 10
                        // alone gives 10 and an empty string.
                        var parts = raw.Split('~');
                        Console.WriteLine("자기검사 구간창: " + w.SelfTestTrimDialog(parts[0], parts[1]));
                    }
                    else if (args[i] == "--media-modes")
                    {
                        Console.WriteLine("자기검사 영상방식: " + w.SelfTestMediaModes());
                    }
                    else if (args[i].StartsWith("--media-run:", StringComparison.Ordinal))
                    {
                        // Drives the same entry the media deck's run button uses.
                        var parts = args[i][12..].Split('|');
                        // The second and third parts are empty when absent.
                        Console.WriteLine("자기검사 영상돌림: " + w.SelfTestMediaRun(parts[0], parts.Length > 1 ? parts[1] : string.Empty, parts.Length > 2 ? parts[2] : string.Empty));
                    }
                    else if (args[i].StartsWith("--media-mode:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 영상방식고름: " + w.SelfTestSetMediaMode(args[i][13..]));
                    }
                    else if (args[i].StartsWith("--media-cancel-after:", StringComparison.Ordinal))
                    {
                        // Fires that long after the next media batch starts.
                        int seconds = int.Parse(args[i][21..], System.Globalization.CultureInfo.InvariantCulture);
                        w.SelfTestCancelAfter(seconds);
                    }
                    else if (args[i].StartsWith("--autoupdate-sim:", StringComparison.Ordinal))
                    {
                        // Up to three '|'-separated parts, handed to the window's update check.
                        var parts = args[i][17..].Split('|');
                        Console.WriteLine("자기검사 자동판올림: " + w.SelfTestAutoUpdate(
                            parts[0],
                            parts.Length > 1 ? parts[1] : string.Empty,
                            parts.Length > 2 ? parts[2] : string.Empty));
                    }
                    else if (args[i].StartsWith("--activate:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 두번누름: " + w.SelfTestActivate(args[i][11..]));
                    }
                    else if (args[i] == "--browse-up")
                    {
                        Console.WriteLine("자기검사 위로: " + w.SelfTestBrowseUp());
                    }
                    else if (args[i] == "--jobtitle")
                    {
                        Console.WriteLine("자기검사 일제목: " + w.SelfTestJobTitle());
                    }
                    else if (args[i] == "--opened")
                    {
                        Console.WriteLine("자기검사 연것: " + w.SelfTestLastOpened());
                    }
                    else if (args[i] == "--media-progress")
                    {
                        Console.WriteLine("자기검사 진행소식: " + w.SelfTestMediaProgress());
                    }
                    else if (args[i].StartsWith("--media-shell:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 영상틀: " + w.SelfTestMediaShell(args[i][14..]));
                    }
                    else if (args[i] == "--media-probed")
                    {
                        // The harness pumps frames until the reading lands rather than blocking here.
                        string line = w.SelfTestMediaProbed();
                        // Polls up to 150 times, pumping about 200 ms between reads, so the wait
                        // is roughly 30 seconds at most. It stops as soon as the line no longer
                        // starts with the in-progress prefix.
                        for (int p = 0; p < 150 && line.StartsWith("읽는 중", StringComparison.Ordinal); p++)
                        {
                            PumpFor(w.Dispatcher, 200);
                            line = w.SelfTestMediaProbed();
                        }
                        Console.WriteLine("자기검사 영상살핌: " + line);
                    }
                    else if (args[i].StartsWith("--media-streams:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 영상스트림: " + w.SelfTestMediaStreams(args[i][16..]));
                    }
                    else if (args[i].StartsWith("--media-after:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 끝나면고름: " + w.SelfTestMediaAfter(args[i][14..]));
                    }
                    else if (args[i] == "--media-after-countdown")
                    {
                        Console.WriteLine("자기검사 끝나면기다림: " + MediaAfterDone.SelfTestCountdown(w));
                    }
                    else if (args[i] == "--media-after-plan")
                    {
                        // Gives queued work up to two seconds to reach idle before the last
                        // recorded plan is read.
                        PumpUntilIdle(w.Dispatcher, 2000);
                        Console.WriteLine("자기검사 끝나면계획: " + MediaAfterDone.LastPlan);
                    }
                    else if (args[i] == "--media-moveup")
                    {
                        Console.WriteLine("자기검사 영상차례: " + w.SelfTestMediaMoveUp());
                    }
                    else if (args[i].StartsWith("--mediajoin:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 영상잇기: " + w.SelfTestMediaJoin(args[i][12..]));
                    }
                    else if (args[i] == "--statusdot")
                    {
                        Console.WriteLine("자기검사 상태점: " + w.SelfTestStatusDot());
                    }
                    else if (args[i].StartsWith("--pdfclean:", StringComparison.Ordinal))
                    {
                        Console.WriteLine("자기검사 PDF 문서정보: " + w.SelfTestPdfClean(args[i][11..]));
                    }
                    else if (args[i].StartsWith("--pdfunlock:", StringComparison.Ordinal))
                    {
                        var spec = args[i][12..];
                        // The last '|' splits the value, so a password containing '|' stays whole.
                        int cut = spec.LastIndexOf('|');
                        if (cut < 0) { Console.WriteLine("자기검사 PDF 암호 풀기: --pdfunlock:<암호>|<낼곳> 모양이어야 합니다"); continue; }
                        Console.WriteLine("자기검사 PDF 암호 풀기: " + w.SelfTestPdfUnlock(spec[..cut], spec[(cut + 1)..]));
                    }
                    else if (args[i] == "--askprobe")
                    {
                        Console.WriteLine("자기검사 확인창: " + AskDialog.SelfTestProbe());
                    }
                    else if (args[i].StartsWith("--dragcap:", StringComparison.Ordinal))
                    {
                        // The ';'-separated paths are passed as one list.
                        Console.WriteLine("자기검사 끄는중: " + w.SelfTestDragCaption(args[i][10..].Split(';')));
                    }
                    else if (args[i].StartsWith("--drop:", StringComparison.Ordinal))
                    {
                        // Each ';'-separated item is a drag delivery: several paths when it starts
                        // with '+', otherwise one path that may carry ':<changed ticks>' appended.
                        var parts = args[i][7..].Split(';');
                        // Each ';'-separated item is one drop. The window's own code reads the '+'
                        // prefix and the optional tick suffix.
                        Console.WriteLine("자기검사 떨구기: " + w.SelfTestDrop(parts));
                    }
                    else if (args[i].StartsWith("--zip:", StringComparison.Ordinal))
                    {
                        var files = args[i][6..];
                        Console.WriteLine($"자기검사 압축({files}): " + w.SelfTestCompress(files));
                    }
                    else if (args[i].StartsWith("--pack:", StringComparison.Ordinal))
                    {
                        // --pack:zip|경로[|암호[|이음]] — the command-line equivalent of the
                        // button. The optional fourth field is passed through to the packer.
                        var parts = args[i][7..].Split('|');
                        // Needs at least a format and a path. The password is null when the third
                        // part is missing or empty, and the fourth part defaults to an empty
                        // string.
                        if (parts.Length < 2) { Console.WriteLine("자기검사 압축: 꼴이 맞지 않습니다 (--pack:형식|경로[|암호])"); continue; }
                        string? pw = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null;
                        string inside = parts.Length > 3 ? parts[3] : "";
                        Console.WriteLine($"자기검사 압축({parts[0]} · {parts[1]}): " + w.SelfTestCompress(parts[1], parts[0], pw, inside));
                    }
                    else if (args[i].StartsWith("--find:", StringComparison.Ordinal))
                    {
                        var name = args[i][7..];
                        Console.WriteLine($"자기검사 찾기({name}): " + w.SelfTestSearch(name));
                    }
                    else if (args[i].StartsWith("--see:", StringComparison.Ordinal))
                    {
                        int index = 0;
                        // A value that does not parse leaves the index at 0, so --see:x previews
                        // the first item.
                        int.TryParse(args[i][6..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out index);
                        Console.WriteLine($"자기검사 미리보기({index}): " + w.SelfTestPreview(index));
                    }
                    else if (args[i].StartsWith("--img:", StringComparison.Ordinal))
                    {
                        // The raster preview path against a real decoded image. Returns its own
                        // measurement line.
                        var path = args[i][6..];
                        // The path is passed on as given, and the window returns its own
                        // measurement line.
                        Console.WriteLine($"자기검사 그림({path}): " + w.SelfTestImage(path));
                    }
                    else if (args[i].StartsWith("--key:", StringComparison.Ordinal))
                    {
                        var key = args[i][6..];
                        Console.WriteLine($"자기검사 자판({key}): " + w.SelfTestKey(key));
                    }
                    else if (args[i].StartsWith("--call:", StringComparison.Ordinal))
                    {
                        // Calls a window operation by name. Handlers a screenshot cannot reach -
                        // most of them hide behind a dropdown - still have to run.
                        //
                        // An argument can follow the name after a colon:  --call:Name:text
                        var raw = args[i][7..];
                        // Only the first colon separates the name, so the argument may contain
                        // colons. --call:Open:C:\a.txt gives the name Open and the argument
                        // C:\a.txt.
                        int colon = raw.IndexOf(':');
                        string name = colon < 0 ? raw : raw[..colon];
                        // Without a colon the argument is null, which SelfTestCall uses to prefer
                        // the no-argument overload.
                        string? argument = colon < 0 ? null : raw[(colon + 1)..];
                        Console.WriteLine($"자기검사 부름({name}): " + SelfTestCall(w, name, argument));
                        // An operation may leave work running, so the window is given time to go idle.
                        PumpUntilIdle(w.Dispatcher, 60000);
                    }
                    else if (args[i].StartsWith("--do:", StringComparison.Ordinal))
                    {
                        var act = args[i][5..];
                        // The immediate reply is replaced by the status read after idling. Only
                        // the final status reaches the output.
                        string given = w.SelfTestAction(act);
                        PumpUntilIdle(w.Dispatcher, 60000);
                        // Waiting lets the queue finish, so the richest status line is read again.
                        given = w.SelfTestStatus();
                        // The rename action also reports its measurement and whether the undo link
                        // is visible, but only when a measurement was recorded.
                        if (act == "file.rename" && w.SelfTestRenameMeasure().Length > 0)
                            given = given + " [" + w.SelfTestRenameMeasure() + "]" + (w.SelfTestUndoLinkShown() ? " · 되돌리기 단추 보임" : " · 되돌리기 단추 없음");
                        Console.WriteLine($"자기검사 단추({act}): " + given);
                    }
                    else if (args[i].StartsWith("--relay-listen:", StringComparison.Ordinal) || args[i].StartsWith("--relay-send:", StringComparison.Ordinal))
                    {
                        // Both halves of the single-instance hand-off: the listening window must be
                        // the isolated settings' own instance, so the name is worked out from that folder.
                        string isolated = Environment.GetEnvironmentVariable("DRADERA_SETTINGS") ?? string.Empty;
                        if (isolated.Length == 0) { Console.WriteLine("자기검사 이어받기: 격리된 설정(DRADERA_SETTINGS) 없이는 하지 않습니다"); code = 3; break; }
                        bool listen = args[i].StartsWith("--relay-listen:", StringComparison.Ordinal);
                        // Both prefixes take their value after the first colon. The prefix that
                        // matched decides whether this side listens or sends.
                        string spec = args[i][(args[i].IndexOf(':') + 1)..];
                        Console.WriteLine(listen
                            ? SelfTestRelayListen(w, isolated, spec)
                            : SelfTestRelaySend(isolated, spec));
                    }
                    else if (args[i] == "--statustext")
                    {
                        Console.WriteLine("자기검사 상태줄: " + w.SelfTestStatus());
                    }
                    else
                    {
                        // Any other text starting with "--" is an unknown flag. This includes
                        // --redact-drag or --redact-save given before any --redact.
                        if (args[i].StartsWith("--", StringComparison.Ordinal))
                        {
                            Console.WriteLine("자기검사 모르는 손잡이: " + args[i]);
                            code = 3;
                            break;
                        }
                        // A plain argument is treated as a file to load. The window is measured
                        // and arranged again afterwards, so later probes see layout for the loaded
                        // content.
                        var finding = w.SelfTestLoad(args[i]);
                        Console.WriteLine("자기검사 적재: " + finding);
                        w.Measure(new System.Windows.Size(1280, 800));
                        w.Arrange(new System.Windows.Rect(0, 0, 1280, 800));
                    }
                }
                // Work started by a command can still be running after the command has returned.
                // Let it settle before the test state is disposed.
                try { w.SelfTestCleanup(); } catch { }
                return code;
            }
            catch (Exception ex)
            {
                // Any exception in the self-test block skips every remaining argument, including
                // cleanup, and returns 2.
                Console.WriteLine("자기검사 실패: " + ex.Message);
                return 2;
            }
        }

        // The relay name comes from the settings variable, which may be null. The relay self-tests
        // pass the same variable through NameFor, so they meet on the name a normal launch with
        // that variable uses.
        var relay = new SingleInstanceRelay(SingleInstanceRelay.NameFor(Environment.GetEnvironmentVariable("DRADERA_SETTINGS")));
        // A second launch without paths does not hand off. It opens its own window and keeps
        // going.
        if (!relay.IsFirst && startup.Paths.Count > 0)
        {
            // Only an ordinary 열기 whose paths would reach an existing copy hands off. Anything
            // else still opens its own normal window.
            try { AllowSetForegroundWindow(-1); } catch { }
            // Waits up to 1500 ms for the hand-off. If it succeeds, this process exits with 0. If
            // it fails, it falls through and opens its own window, even though it is not the first
            // instance.
            if (relay.TrySendPlan(startup, 1500)) { relay.Dispose(); return 0; }
        }

        // The launch's own plan goes into the same inbox as relayed plans. The timer below
        // therefore applies it, and the window does not read it directly.
        var launchInbox = new StartupInbox(400);
        launchInbox.Add(startup, Environment.TickCount64);
        // A one-element array gives the listener and the timer a shared slot that both read and
        // write through Interlocked.
        var handOverPending = new int[1];
        relay.StartListeningForPlans(arrived =>
        {
            // This runs on a thread pool thread and must never touch the window's tree. It only
            // enqueues the plan; the window's own timer below picks it up on the UI thread.
            launchInbox.Add(arrived, Environment.TickCount64);
            // A hand-off means the window should come to the front once the plan is applied.
            Interlocked.Exchange(ref handOverPending[0], 1);
        });

        var window = new MainWindow();
        // The timer is created only on Loaded, so no plan is applied before the window is loaded.
        window.Loaded += (_, __) =>
        {
            var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            tick.Tick += (_, __) =>
            {
                // TakeReady is given the current tick and returns the plans it considers ready. An
                // empty result makes the tick do nothing.
                var ready = launchInbox.TakeReady(Environment.TickCount64);
                if (ready.Count == 0) return;
                // The flag is read and cleared in a single Exchange. A hand-off that arrives after
                // this point sets it again, and the next tick that finds plans handles it.
                bool handedOver = Interlocked.Exchange(ref handOverPending[0], 0) == 1;
                for (int i = 0; i < ready.Count; i++)
                    window.ApplyStartup(ready[i]);
                if (handedOver)
                {
                    // A minimized window is restored first, because activating it alone would
                    // leave it minimized.
                    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                    window.Activate();
                }
            };
            tick.Start();
        };
        // Run blocks until the application shuts down. The relay is disposed only after that, so
        // it listens for as long as the window lives.
        int exitCode = app.Run(window);
        relay.Dispose();
        return exitCode;
    }

    /// <summary>
    /// Listens as the first copy for the isolated settings folder and applies each plan a later
    /// 열기 hands it, through the same startup path a real window takes. The optional expected
    /// count ends the wait early once that many plans have been handled.
    /// </summary>
    private static string SelfTestRelayListen(MainWindow w, string isolated, string value)
    {
        // The value is a timeout, optionally followed by '|' and an expected plan count. "20000|2"
        // waits up to 20 seconds and stops early once two plans are handled.
        var parts = value.Split('|');
        int timeoutMs; int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out timeoutMs);
        int expected = 0; if (parts.Length > 1) int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out expected);
        // A missing, non-numeric or non-positive timeout becomes 10000 ms.
        if (timeoutMs <= 0) timeoutMs = 10000;
        // This relay belongs to the isolated folder only. It is disposed when the method returns,
        // which ends the listening.
        using var relay = new SingleInstanceRelay(SingleInstanceRelay.NameFor(isolated));
        // If another process already holds this name, the check reports that and does not listen.
        if (!relay.IsFirst) return "자기검사 이어받기: 같은 설정으로 듣는 창이 이미 있습니다";
        var inbox = new StartupInbox(400);
        // Arrivals are added from the relay's callback. The loop below takes them out and applies
        // them on the dispatcher thread.
        relay.StartListeningForPlans(arrived => inbox.Add(arrived, Environment.TickCount64));
        Console.WriteLine("자기검사 이어받기: 듣는 중");
        // The listening line is flushed at once, so a harness waiting for it can start the sending
        // process.
        Console.Out.Flush();
        int handled = 0;
        long deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            // Each pass pumps the window for about 100 ms before asking the inbox for ready plans.
            // This lets earlier plans' window work progress.
            PumpFor(w.Dispatcher, 100);
            var ready = inbox.TakeReady(Environment.TickCount64);
            for (int g = 0; g < ready.Count; g++)
            {
                handled++;
                w.ApplyStartup(ready[g]);
                // Each plan is applied through the same ApplyStartup a real window uses, then
                // waited on. The printed line therefore shows the finished status.
                string line = w.SelfTestWait();
                Console.WriteLine($"자기검사 이어받음({ready[g].Action}" + (ready[g].Format.Length > 0 ? ":" + ready[g].Format : string.Empty) + $" · {ready[g].Paths.Count}개): " + line);
                Console.Out.Flush();
            }
            // With an expected count, the loop ends once that many plans are handled and the inbox
            // reports none waiting. Without one, it runs until the deadline.
            if (expected > 0 && handled >= expected && inbox.Waiting == 0) break;
        }
        return $"자기검사 이어받기: 받은 묶음 {handled}개";
    }

    /// <summary>
    /// Second half of <see cref="SelfTestRelayListen"/>: sends one 열기 plan through the exact
    /// relay a second launch with no window of its own would use, with the same isolated settings
    /// folder the listener opened.
    /// </summary>
    private static string SelfTestRelaySend(string isolated, string value)
    {
        // The value uses the same '|'-separated form as --start:.
        var plan = StartupArgs.Parse(StartupArgs.SplitStart(value));
        // An unknown handle is reported before any relay is opened, so nothing is sent.
        if (plan.Unknown.Count > 0) return "자기검사 넘기기: 모르는 손잡이 " + plan.Unknown[0];
        using var relay = new SingleInstanceRelay(SingleInstanceRelay.NameFor(isolated));
        // Being first means no listener holds the name, so there is nobody to send to.
        if (relay.IsFirst) return "자기검사 넘기기: 먼저 뜬 창이 없습니다";
        // Waits up to 5000 ms. The returned line states whether the plan was accepted.
        bool sent = relay.TrySendPlan(plan, 5000);
        return $"자기검사 넘기기({plan.Action} · {plan.Paths.Count}개): " + (sent ? "넘겼습니다" : "넘기지 못했습니다");
    }

    /// <summary>This executable's full path, which the registration scripts write out.</summary>
    private static string ExePath()
    {
        // A single-file app has no assembly path; ProcessPath is the real binary.
        var p = Environment.ProcessPath;
        // When the process path is missing or empty, a bare file name is used instead.
        return p is { Length: > 0 } ? p : "dradera-app.exe";
    }

    /// <summary>
    /// Writes the .reg scripts that register and unregister the shell entries of the current
    /// build, for use by hand (<c>regedit /s</c>).
    /// </summary>
    private static string WriteRegFiles(string outDir)
    {
        try
        {
            // An empty folder name is refused before anything is created.
            if (outDir.Length == 0) return "어디에 쓸지 정해 주세요";
            // CreateDirectory also creates any missing parent folders and does nothing if the
            // folder already exists.
            Directory.CreateDirectory(outDir);
            // One plan, built from this executable's path, feeds both files, so the unregister
            // script removes the same entries the register script adds.
            var plan = ShellRegistration.BuildPlan(ExePath());
            var register = Path.Combine(outDir, "dradera-등록.reg");
            var unregister = Path.Combine(outDir, "dradera-해제.reg");
            // Unicode with a byte-order mark, which is what `reg import` and regedit expect.
            var enc = new System.Text.UnicodeEncoding(bigEndian: false, byteOrderMark: true);
            // The boolean picks the rendering: false for the register script, true for the
            // unregister script.
            File.WriteAllText(register, ShellRegistration.RenderRegFile(plan, false), enc);
            File.WriteAllText(unregister, ShellRegistration.RenderRegFile(plan, true), enc);
            return $"적었습니다: {register} · {unregister}";
        }
        catch (Exception ex)
        {
            // Any failure, whether creating the folder, building the plan or writing a file, comes
            // back as a message instead of being thrown. The caller then prints it and exits with
            // 0.
            return "적지 못했습니다: " + Labels.ErrorText(ex.Message);
        }
    }

    /// <summary>Writes the WiX fragment. UTF-8, because that is what WiX reads by default.</summary>
    private static string WriteWxs(string wxsPath)
    {
        try
        {
            if (wxsPath.Length == 0) return "어디에 쓸지 정해 주세요";
            // A bare file name has no folder part, so no directory is created and the file goes to
            // the current folder.
            var dir = Path.GetDirectoryName(wxsPath);
            if (dir is { Length: > 0 }) Directory.CreateDirectory(dir);
            // The bare executable name prefixed with the install-folder property keeps the
            // fragment valid wherever the product is installed.
            var plan = ShellRegistration.BuildPlan("[INSTALLFOLDER]dradera-app.exe");
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(wxsPath, ShellRegistration.RenderWixFragment(plan), new System.Text.UTF8Encoding(false));
            // The reported count is the number of entries in the plan the fragment was rendered
            // from.
            return $"적었습니다: {wxsPath} · 항목 {plan.Entries.Count}개";
        }
        catch (Exception ex)
        {
            return "적지 못했습니다: " + Labels.ErrorText(ex.Message);
        }
    }

}
