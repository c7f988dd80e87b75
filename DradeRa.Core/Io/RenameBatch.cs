namespace DradeRa.Core.Io;

/// <summary>한 번에 바꾼 이름들의 묶음 — 되돌리기 기록(RenameJournal)에 이대로 남는다.</summary>
public sealed class RenameBatch
{
    public string Id { get; set; } = string.Empty;

    /// <summary>바꾼 때(UTC, yyyy-MM-ddTHH:mm:ssZ).</summary>
    public string DoneAtUtc { get; set; } = string.Empty;

    public List<RenameRecord> Items { get; set; } = new();
}
