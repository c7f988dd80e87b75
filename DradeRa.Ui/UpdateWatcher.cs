/*
 * Runs an injected async check on a thread-pool timer and reports each result to a callback. Start
 * arms the timer to fire after the first delay and then every period, or only once if the period
 * is not positive. Stop disarms it, and Dispose stops it and releases the timer, once only. Each
 * tick is skipped if the watcher is disposed, stopped, or a previous check is still running. The
 * int flags stand in for booleans so Interlocked and Volatile can share them across timer threads.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DradeRa.Ui;

public sealed class UpdateWatcher : System.IDisposable
{
    private readonly System.Func<CancellationToken, Task<bool>> _check;
    private readonly System.Action<bool> _onResult;
    private readonly System.TimeSpan _firstDelay;
    private readonly System.TimeSpan _period;
    private readonly Timer _timer;
    private int _running;
    private int _inFlight;
    private int _disposed;
    private int _checkCount;

    public int CheckCount => Volatile.Read(ref _checkCount);
    public bool IsRunning => Volatile.Read(ref _running) == 1;

    public UpdateWatcher(System.Func<CancellationToken, Task<bool>> check,
                         System.Action<bool> onResult,
                         System.TimeSpan firstDelay,
                         System.TimeSpan period)
    {
        _check = check ?? throw new System.ArgumentNullException(nameof(check));
        _onResult = onResult ?? throw new System.ArgumentNullException(nameof(onResult));
        _firstDelay = firstDelay;
        _period = period;
        // The timer is created disarmed, so no check runs until Start.
        _timer = new Timer(_OnTimer, null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        // A second Start while already running returns here and leaves the current schedule
        // untouched.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        // 첫 확인은 정한 지연만큼 기다렸다가 치고, 이후엔 정한 간격으로 반복.
        var first = _firstDelay < System.TimeSpan.Zero ? System.TimeSpan.Zero : _firstDelay;
        // For example, a 5 s first delay with a zero period runs a single check after 5 s and
        // never repeats.
        _timer.Change(first, _period > System.TimeSpan.Zero ? _period : System.Threading.Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        // Stop only touches the timer if the watcher was running, so repeated calls are harmless.
        if (Interlocked.CompareExchange(ref _running, 0, 1) == 0) return;
        _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    public void Dispose()
    {
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return;
        Stop();
        _timer.Dispose();
    }

    private async void _OnTimer(object? state)
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        if (Volatile.Read(ref _running) == 0) return;
        // Claims the in-flight slot; a tick that arrives while a slow check is still pending
        // simply returns.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return;
        // 한 확인이 늦어지는 사이에 다시 두드리지 않음.
        var cts = new CancellationTokenSource();
        var ok = false;
        // A thrown check counts as a false result, so the callback still runs with false.
        try { ok = await _check(cts.Token).ConfigureAwait(false); }
        catch { ok = false; }
        finally
        {
            cts.Dispose();
            // The counter rises for every finished check, including ones that threw.
            Interlocked.Increment(ref _checkCount);
            Volatile.Write(ref _inFlight, 0);
        }
        // 확인하는 중에 지켜보기를 거뒀으면 알림도 마침.
        if (Volatile.Read(ref _running) == 0) return;
        // Because of ConfigureAwait(false) the callback runs on whatever thread finished the
        // check, and anything it throws is discarded.
        try { _onResult(ok); } catch { }
    }
}
