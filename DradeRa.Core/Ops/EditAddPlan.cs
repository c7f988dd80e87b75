/*
 * Wraps a zip edit plan, exposing its add lists and emptiness beside separately set file and
 * folder counts.
 */
using System.Collections.Generic;

namespace DradeRa.Core.Ops;

public sealed class EditAddPlan
{
    public int Files { get; set; }
    public int Folders { get; set; }
    public List<string> NotFound => Plan.AddNotFound;
    public List<string> Adjusted => Plan.AddAdjusted;
    /// <summary>
    /// Empty checks only the plan's Add list, not Files or Folders.
    /// </summary>
    public bool Empty => Plan.Add.Count == 0;

    public DradeRa.Core.Formats.Zip.ZipEditPlan Plan { get; } = new();
}
