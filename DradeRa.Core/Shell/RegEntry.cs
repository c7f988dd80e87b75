namespace DradeRa.Core.Shell;

/// <summary>레지스트리 값 하나 — 키 경로(HKCU 아래), 값 이름(비면 기본값), 값.</summary>
public sealed class RegEntry
{
    public string KeyPath { get; init; } = string.Empty;
    public string ValueName { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}
