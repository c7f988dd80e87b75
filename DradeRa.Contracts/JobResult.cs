using System.Text.Json;

namespace DradeRa.Contracts;

/// <summary>Final message for a job. Serialized as <c>{"type":"result",...}</c>.</summary>
public sealed class JobResult
{
    public string Type { get; set; } = MessageType.Result;
    public string Id { get; set; } = string.Empty;
    public bool Ok { get; set; }
    /// <summary>
    /// Items stay raw JsonElement because each op reports its own item shape. With no items the
    /// list is empty, not null, and is still written as [].
    /// </summary>
    public List<JsonElement> Items { get; set; } = [];
    public List<JobFailure> Failed { get; set; } = [];
    public long ElapsedMs { get; set; }

    /// <summary>Null means the count is unknown. Do not collapse this to 0: JavaScript must
    /// distinguish "none" from "unknown".</summary>
    public int? FailCount { get; set; }
    /// <summary>
    /// A null list is omitted on the wire, while an empty list is still written as [].
    /// </summary>
    public List<string>? Notes { get; set; }
    /// <summary>Extract with "keep both" policy only.</summary>
    public List<JobRename>? Renamed { get; set; }
    /// <summary>Extract with "skip" policy only: archive-relative paths left untouched.</summary>
    public List<string>? Skipped { get; set; }
    /// <summary>Extract with "overwrite-all-older" only: paths replaced (dest mtime was older).</summary>
    public List<string>? Replaced { get; set; }
    /// <summary>Set only when the host stopped the job on a cancel signal.</summary>
    public bool? Cancelled { get; set; }
}

/// <summary>One rename the worker resolved with the (1),(2) convention.</summary>
public sealed class JobRename
{
    /// <summary>Archive-relative source path.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Path the copy was written under, e.g. "a (1).txt" when "a.txt" already existed.
    /// </summary>
    public string SavedAs { get; set; } = string.Empty;
    /// <summary>True when the source was left in place beside the renamed copy. Null or false otherwise.</summary>
    public bool? KeptBeside { get; set; }
    /// <summary>When SavedAs deviates from the plain "name (N).ext" convention, the worker sets this
    /// to the reason. Null otherwise.</summary>
    public string? Why { get; set; }
}

/// <summary>One failed item. <c>path</c> is "" when the whole-archive open failed.</summary>
public sealed class JobFailure
{
    public string Path { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Optional extra text for the failure. It is omitted from the JSON when null.
    /// </summary>
    public string? Detail { get; set; }
    /// <summary>Per-item failure messages are phrased "이 항목은…". When the whole archive fails to
    /// open the same text must say "이 압축 파일은…". Null/false keeps the per-item wording.</summary>
    public bool? AboutArchive { get; set; }
}
