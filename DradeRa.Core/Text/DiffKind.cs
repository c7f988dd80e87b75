namespace DradeRa.Core.Text;

/// <summary>줄 견주기에서 한 줄의 처지 — 둘 다 있음, 오른쪽에만(새 줄), 왼쪽에만(빠진 줄).</summary>
public enum DiffKind
{
    Same,
    Added,
    Removed,
}
