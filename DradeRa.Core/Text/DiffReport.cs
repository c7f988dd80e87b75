namespace DradeRa.Core.Text;

/// <summary>두 글을 줄마다 견준 결과 — 왼쪽 차례대로, 빠진 줄과 새 줄이 제자리에 끼어 있다.</summary>
public sealed class DiffReport
{
    public List<DiffLine> Lines { get; } = new();
    public int AddedCount { get; set; }
    public int RemovedCount { get; set; }
    public bool Identical => AddedCount == 0 && RemovedCount == 0;
}
