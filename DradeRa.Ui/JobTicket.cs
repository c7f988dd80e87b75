namespace DradeRa.Ui;

/// <summary>
/// <see cref="JobLane"/>에 들어선 일의 손잡이 — 차례 번호, 취소, 그리고 몸이 끝났다는 알림.
/// </summary>
public sealed class JobTicket
{
    private readonly ManualResetEventSlim _bodyEnded = new(false);

    public JobTicket(int sequence, CancellationTokenSource source)
    {
        Sequence = sequence;
        Source = source;
        Token = source.Token;
    }

    /// <summary>칸에 들어온 차례.</summary>
    public int Sequence { get; }

    /// <summary>이 일의 취소 — 칸을 놓을 때 치웁니다.</summary>
    public CancellationTokenSource Source { get; }

    /// <summary>일의 몸이 지켜볼 취소 표.</summary>
    public CancellationToken Token { get; }

    /// <summary>다른 일이 오면 비켜서는 손잡이인지.</summary>
    public bool Yields { get; init; }

    /// <summary>일의 몸이 끝났는지.</summary>
    public bool BodyDone { get; set; }

    /// <summary>칸을 이미 놓았는지.</summary>
    public bool Left { get; set; }

    /// <summary>몸이 끝났음을 기다리는 쪽에 알립니다.</summary>
    public void SignalBodyEnded() => _bodyEnded.Set();

    /// <summary>몸이 끝나기를 <paramref name="milliseconds"/> 동안 기다립니다. 끝났으면 참.</summary>
    public bool WaitBodyEnd(int milliseconds) => _bodyEnded.Wait(milliseconds);
}
