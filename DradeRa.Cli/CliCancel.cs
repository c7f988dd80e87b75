using DradeRa.Core.Ops;

namespace DradeRa.Cli;

/// <summary>
/// CLI 의 멈춤 — Ctrl+C 에 그 즉시 멈춘다.
/// 다음 파일로 넘어가기 전에만 멈추면 큰 파일 하나에서는 한도 없이 매달
/// 리므로, 루프 토막마다 닿는 토큰(Token)과 그 경계 보고(Progress)를 둔다.
/// </summary>
public static class CliCancel
{
    /// <summary>
    /// One source for the whole process; once cancelled it stays cancelled, so every later
    /// operation sees the stop as well.
    /// </summary>
    static readonly CancellationTokenSource Source = new();

    static int _installed;
    /// <summary>
    /// -1 means no --selfcancel was given, and Progress then stays null.
    /// </summary>
    static int _cancelAfter = -1;
    static int _seen;

    /// <summary>연산에 넘길 멈춤 토큰. 첫 호출이 Ctrl+C 등록까지 겸한다.</summary>
    public static CancellationToken Token
    {
        get
        {
            Install();
            return Source.Token;
        }
    }

    /// <summary>연산 경계 보고. 지정한 만큼 일어나면 멈춘다 — 결정적이다.</summary>
    public static OpProgress? Progress => _cancelAfter < 0 ? null : OnStep;

    /// <summary>
    /// 그 만큼 경계가 지나면 멈춘다 (--selfcancel:N).
    /// 0 이면 지금 이 순간부터 멈춘 상태다.
    /// </summary>
    public static void CancelAfter(int count)
    {
        // A negative count is treated as 0, which cancels at once.
        _cancelAfter = count < 0 ? 0 : count;
        if (_cancelAfter == 0)
        {
            Source.Cancel();
        }
    }

    /// <summary>
    /// 인자에서 --selfcancel:N 들을 떼어 내고 세트 값을 심는다.
    /// 인자를 지우지 않으면 파일로 받아들인다.
    /// </summary>
    public static string[] TakeSelfCancel(string[]? args)
    {
        string[] raw = args ?? [];
        var kept = new List<string>(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            string a = raw[i] ?? string.Empty;
            if (a.StartsWith("--selfcancel:", StringComparison.Ordinal))
            {
                // A value that does not parse is still dropped, so it is never taken for a file
                // name.
                if (int.TryParse(a["--selfcancel:".Length..], out int n))
                {
                    CancelAfter(n);
                }
                continue;
            }
            kept.Add(a);
        }
        return kept.ToArray();
    }

    static void OnStep(int done, int total, string? currentName)
    {
        // With N set, the Nth boundary cancels; later boundaries call Cancel again, which does
        // nothing more.
        if (Interlocked.Increment(ref _seen) >= _cancelAfter)
        {
            Source.Cancel();
        }
    }

    static void Install()
    {
        // Exchange lets only the first caller register, even when Token is read from several
        // threads.
        if (Interlocked.Exchange(ref _installed, 1) != 0)
        {
            return;
        }
        try
        {
            Console.CancelKeyPress += OnCancelKey;
        }
        catch (Exception)
        {
            // 이어받지 못한 터미널(입력 줄이 없는 작업 서버)에서는 그대로 둔다.
        }
    }

    static void OnCancelKey(object? sender, ConsoleCancelEventArgs e)
    {
        // On a second press e.Cancel stays false, so the process ends immediately.
        if (Source.IsCancellationRequested)
        {
            return;
        }
        e.Cancel = true;
        Console.WriteLine();
        Console.WriteLine("그만두는 중입니다… (한 번 더 누르면 곧바로 끝냅니다)");
        Source.Cancel();
    }
}
