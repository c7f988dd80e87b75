using System.Text.Json;

namespace DradeRa.Contracts;

/// <summary>One unit of work sent to the Worker. Serialized as <c>{"type":"job",...}</c>.</summary>
public sealed class JobRequest
{
    public string Type { get; set; } = MessageType.Job;
    public string Id { get; set; } = string.Empty;
    public string Op { get; set; } = string.Empty;
    public List<string> Input { get; set; } = [];
    /// <summary>
    /// Option values stay raw JsonElement so each op reads its own keys and types. A key that was
    /// not sent is simply absent.
    /// </summary>
    public Dictionary<string, JsonElement> Options { get; set; } = [];
    /// <summary>Destination for single-output ops (<c>compress</c>, <c>combine</c>). Null lets the
    /// worker derive a name next to <see cref="Input"/>[0] — the same name Save As would offer.</summary>
    public string? Output { get; set; }
}
