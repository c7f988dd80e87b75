namespace DradeRa.Core.Ops;

/// <summary>
/// 바이트로 세는 진행률. 여러 갈래가 한꺼번에 더해도 되고, 더할 때마다 (지금까지, 전체)를 알립니다.
/// 전체가 0 이면 아직 모르는 것입니다.
/// </summary>
public sealed class ByteMeter
{
    private readonly Action<long, long> _report;
    private long _done;
    private long _total;

    public ByteMeter(Action<long, long> report)
    {
        _report = report;
    }

    /// <summary>전체 크기를 정합니다.</summary>
    public void SetTotal(long total)
    {
        Interlocked.Exchange(ref _total, total);
        _report(Interlocked.Read(ref _done), total);
    }

    /// <summary>처리한 바이트를 더합니다.</summary>
    public void Add(long bytes)
    {
        _report(Interlocked.Add(ref _done, bytes), Interlocked.Read(ref _total));
    }
}
