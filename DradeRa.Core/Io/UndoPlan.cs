namespace DradeRa.Core.Io;

/// <summary>
/// 되돌리기 계획 — 한 걸음마다 지금 이름(From)에서 옛 이름(To)으로. Problem 이 있는 걸음은 건너뛴다.
/// </summary>
public sealed class UndoPlan
{
    public List<RenamePlanItem> Steps { get; } = new();
    public int OkCount { get; set; }
    public int ProblemCount { get; set; }
}
