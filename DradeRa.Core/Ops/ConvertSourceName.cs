namespace DradeRa.Core.Ops;

/// <summary>원본에 적힌 이름 하나 — 적힌 그대로(Original)와 읽어 낸 이름(Name).</summary>
public sealed class ConvertSourceName
{
    public string Original { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
