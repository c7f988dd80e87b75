namespace DradeRa.Core.Config;

/// <summary>최근에 연 것 하나 — 경로와 연 때(UTC).</summary>
public sealed class RecentEntry
{
    public string Path { get; set; } = string.Empty;

    public DateTime OpenedUtc { get; set; }
}
