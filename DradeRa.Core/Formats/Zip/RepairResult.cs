/*
 * Holds the outcome of a ZIP repair: per-entry RepairItem records, each with a name, a saved flag
 * and a reason, plus archive-wide counters and an optional error message.
 */
using System.Collections.Generic;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// Per-entry repair outcome.
/// </summary>
public sealed class RepairItem
{
    public string Name { get; set; } = string.Empty;
    public bool Saved { get; set; }
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Repair result.
/// </summary>
public sealed class RepairResult
{
    public int Saved { get; set; }
    public int Lost { get; set; }
    public string? Error { get; set; }
    public int Listed { get; set; }
    public int ListedSaved { get; set; }
    /// <summary>
    /// This list is get-only and created with each result, so callers add items to it instead of
    /// replacing it.
    /// </summary>
    public List<RepairItem> Items { get; } = new();
}
