namespace DradeRa.Core.Io;

/// <summary>실제로 바꾼 이름 하나 — 옛 경로(From)와 새 경로(To).</summary>
public sealed class RenameRecord
{
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
}
