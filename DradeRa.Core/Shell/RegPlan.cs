namespace DradeRa.Core.Shell;

/// <summary>셸 메뉴의 레지스트리 계획 — 적을 값들과, 지울 때 통째로 지울 키들.</summary>
public sealed class RegPlan
{
    public List<RegEntry> Entries { get; init; } = new();
    public List<string> KeysToRemove { get; init; } = new();
}
