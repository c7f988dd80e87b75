using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>
/// 창을 잡아 두지 않는 일의 한 칸.
///
/// <para>
/// 한 번에 하나의 일만 들어선다. 들고 있는 동안 다른 일이 들어오려 하면 <c>null</c>을 돌려준다.
/// 이 칸은 일이 어떻게 시작했는지는 모르고, <i>있다 · 있지 않다 · 이미 있다</i>만 다룬다.
/// </para>
/// </summary>
public sealed class JobLane
{
    /// <summary>
    /// One lock guards every counter here and the ticket's Left and BodyDone flags, so the "one job
    /// at a time" check and the slot update happen together.
    /// </summary>
    private readonly object _gate = new();
    private JobTicket? _current;
    private int _sequence;
    private int _entered;
    private int _refused;
    private int _bodies;
    private int _peakBodies;
    private int _yielding;
    private int _preempted;

    /// <summary>들어선 일이 있는지.</summary>
    public bool Busy
    {
        get { lock (_gate) { return _current is not null; } }
    }

    /// <summary>
    /// 들어선 일의 몸은 다 짓고 손잡이만 내려놓는 중인지. 이때도 <see cref="Busy"/>는 참이다.
    /// </summary>
    public bool WrappingUp
    {
        get { lock (_gate) { return _current is not null && _current.BodyDone; } }
    }

    /// <summary>들어선 일의 손잡이.</summary>
    public JobTicket? Current
    {
        get { lock (_gate) { return _current; } }
    }

    /// <summary>들어온 손잡이의 차례 수</summary>
    public int Entered
    {
        get { lock (_gate) { return _entered; } }
    }

    /// <summary>들여놓지 않은 손잡이의 수</summary>
    public int Refused
    {
        get { lock (_gate) { return _refused; } }
    }

    /// <summary>동시에 돈 몸의 최대 수. 1이면 한 번에 하나다.</summary>
    public int PeakBodies
    {
        get { lock (_gate) { return _peakBodies; } }
    }

    // ---------------------------------------------------------------
    // 드는 일
    // ---------------------------------------------------------------

    /// <summary>든다. 이미 있으면 <c>null</c>을 돌려주고 거절로 센다.</summary>
    public JobTicket? TryEnter() => Enter(yields: false);

    /// <summary>
    /// 비켜서게 하며 든다. 이미 있으면 <c>null</c>을 돌려주되 거절로 세지 않는다.
    /// 다른 일이 <see cref="Preempt"/>로 밀면 이 손잡이의 취소가 켜진다.
    /// </summary>
    public JobTicket? TryEnterYielding() => Enter(yields: true);

    private JobTicket? Enter(bool yields)
    {
        lock (_gate)
        {
            if (_current is not null)
            {
                // A yielding entry that finds the slot taken is not counted as a refusal, so
                // Refused counts only plain TryEnter calls that were turned away.
                if (!yields) _refused++;
                return null; // 이미 있다
            }
            _sequence++;
            _entered++;
            // Each ticket gets its own CancellationTokenSource. Leave disposes it, so never reuse
            // it after the ticket has left.
            _current = new JobTicket(_sequence, new System.Threading.CancellationTokenSource())
            {
                Yields = yields,
            };
            if (yields) _yielding++;
            return _current;
        }
    }

    /// <summary>든 손잡이가 비켜서는 손잡이인지</summary>
    public bool CurrentYields
    {
        get { lock (_gate) { return _current is { Yields: true }; } }
    }

    /// <summary>비켜서게 하며 든 차례 수(<see cref="Entered"/>에 포함된다)</summary>
    public int Yielding
    {
        get { lock (_gate) { return _yielding; } }
    }

    /// <summary>비켜서도록 밀린 차례 수</summary>
    public int Preempted
    {
        get { lock (_gate) { return _preempted; } }
    }

    /// <summary>
    /// 든 손잡이가 비켜서는 손잡이면 그 취소를 켜고 돌려준다. 아니면 <c>null</c>.
    /// </summary>
    public JobTicket? Preempt()
    {
        JobTicket? preempted;
        lock (_gate)
        {
            preempted = _current;
            // Only a yielding ticket that has not left can be preempted. A ticket that has left
            // already has its source disposed.
            if (preempted is null || !preempted.Yields || preempted.Left) return null;
            _preempted++;
        }
        // Cancel runs outside the lock, so a Leave on another thread can dispose the source in
        // between. That race is absorbed here, and the ticket is still returned.
        try { preempted.Source.Cancel(); } catch (ObjectDisposedException) { }
        return preempted;
    }

    /// <summary>놓는다. 든 손잡이였으면 칸을 비우고 참을 돌려준다.</summary>
    public bool Leave(JobTicket? ticket)
    {
        if (ticket is null) return false;
        bool yours, firstLeave;
        lock (_gate)
        {
            // A stale ticket that is no longer current does not clear the slot. It is still marked
            // as left and its source is disposed.
            yours = ReferenceEquals(_current, ticket);
            if (yours) _current = null;
            // Left is set only once, so a second Leave of the same ticket does not dispose the
            // source again.
            firstLeave = !ticket.Left;
            ticket.Left = true;
        }
        if (firstLeave) ticket.Source.Dispose();
        return yours;
    }

    /// <summary>든 일의 취소를 켠다. 든 일이 없거나 이미 놓였으면 거짓.</summary>
    public bool Cancel()
    {
        JobTicket? held;
        lock (_gate)
        {
            held = _current;
            if (held is null || held.Left) return false;
        }
        // Same race as Preempt. If the source was disposed after the lock was released, report
        // false instead of throwing.
        try { held.Source.Cancel(); return true; }
        catch (ObjectDisposedException) { return false; }
    }

    // ---------------------------------------------------------------
    // 손잡이를 든 채 짓는 일
    // ---------------------------------------------------------------

    /// <summary>일의 몸이 시작했음을 알린다.</summary>
    public void BodyStarted()
    {
        lock (_gate)
        {
            _bodies++;
            // The peak is raised only here. A value above 1 means two bodies overlapped.
            if (_bodies > _peakBodies) _peakBodies = _bodies;
        }
    }

    /// <summary><see cref="BodyEnded(JobTicket?)"/>의 손잡이 없는 다중정의.</summary>
    public void BodyEnded() => BodyEnded(ticket: null);

    /// <summary>일의 몸이 끝났음을 알리고, 손잡이가 있으면 몸이 끝난 것으로 적는다.</summary>
    public void BodyEnded(JobTicket? ticket)
    {
        lock (_gate)
        {
            // An unmatched BodyEnded cannot push the count below zero.
            if (_bodies > 0) _bodies--;
            if (ticket is not null) ticket.BodyDone = true;
        }
        // The signal is raised outside the lock, after BodyDone is set, so WrappingUp already
        // reads true when it fires.
        ticket?.SignalBodyEnded();
    }

    // ---------------------------------------------------------------
    // 문구
    // ---------------------------------------------------------------

    /// <summary>끝내지 못한 일의 문구 머리.</summary>
    public const string CrashHead = "끝내지 못했습니다";

    /// <summary>취소된 일의 문구.</summary>
    public const string StoppedText = "멈췄습니다";

    /// <summary>비켜서는 손잡이가 비키기를 기다리는 길이(ms).</summary>
    public const int YieldWaitMs = 400;

    /// <summary>
    /// 끝내지 못했을 때의 문구 — 취소면 <see cref="StoppedText"/>, 아니면 <see cref="CrashHead"/>를 머리로 한다.
    /// </summary>
    public static string Crashed(System.Exception ex, string? reason)
    {
        // Cancellation always gives StoppedText, whatever the reason says.
        if (ex is OperationCanceledException) return StoppedText;
        var tail = (reason ?? string.Empty).Trim();
        // Keeps the head from doubling. Empty becomes "끝내지 못했습니다", "끝내지 못했습니다: x" stays as it is,
        // and "x" becomes "끝내지 못했습니다: x".
        if (tail.Length == 0 || tail.StartsWith(CrashHead, StringComparison.Ordinal))
            return tail.Length != 0 ? tail : CrashHead;
        if (tail.EndsWith(CrashHead, StringComparison.Ordinal)) return tail;
        return $"{CrashHead}: {tail}";
    }

    /// <summary><see cref="Crashed"/>에 사유를 대어 준다. 사유를 구하다 던지면 사유 없이 적는다.</summary>
    public static string CrashedSafely(System.Exception ex, System.Func<System.Exception, string>? reasonOf)
    {
        string? reason = null;
        if (reasonOf is not null && ex is not OperationCanceledException)
        {
            // A throwing reasonOf never escapes. On cancellation reasonOf is never called.
            try { reason = reasonOf(ex); } catch (Exception) { reason = null; }
        }
        return Crashed(ex, reason);
    }

    /// <summary>던진 것 없이 됐고 나쁜 말을 하지 않은 경우에만 잘 끝난 것.</summary>
    public static bool EndedWell(bool crashed, bool saidIsBad) => !crashed && !saidIsBad;

    /// <summary>이어서 맡기는 일의 문구 — 이름이 있으면 곁에 붙인다.</summary>
    public static string QueuedLine(string? title)
    {
        var t = (title ?? string.Empty).Trim();
        return t.Length != 0 ? "하던 일 다음에 이어서 합니다 — " + t : "하던 일 다음에 이어서 합니다";
    }
}
