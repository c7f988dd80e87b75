namespace DradeRa.Ui;

/// <summary>
/// <see cref="JobQueue"/>에 놓이는 일 하나.
/// </summary>
public sealed class JobItem
{
    /// <summary>큐 안에서의 열쇠 — 같은 열쇠는 두 번 받지 않는다.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>하는 일의 이름</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>일이 쓰는 자원(CPU·디스크·GPU)</summary>
    public JobResource Resource { get; set; }

    /// <summary>일의 상태</summary>
    public JobState State { get; set; }

    /// <summary>진행 퍼센트(0..100)</summary>
    public int Percent { get; set; }

    /// <summary>큐에 놓인 차례</summary>
    public int Order { get; set; }

    /// <summary>일의 말</summary>
    public string Message { get; set; } = string.Empty;
}
