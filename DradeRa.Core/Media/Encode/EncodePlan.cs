using System.Collections.Generic;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// The full, inspectable recipe for one job — the same answer every time, so a preset's output can be
/// checked by diffing two runs. One encode is usually one pass; two-pass presets write a second,
/// and each entry in <see cref="Passes"/> is one complete ffmpeg argument vector.
/// </summary>
public sealed class EncodePlan
{
    /// <summary>
    /// Passes run in list order. Each inner list is one whole ffmpeg argument vector for that pass.
    /// </summary>
    public List<List<string>> Passes { get; } = new();
    public string Error { get; set; } = "";
    /// <summary>
    /// Ok depends on Error alone. Any non-empty text marks the plan as failed, whatever Passes
    /// holds.
    /// </summary>
    public bool Ok => Error.Length == 0;
}
