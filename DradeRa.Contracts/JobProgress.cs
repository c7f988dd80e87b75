/*
 * Progress message shape for a running job; nullable fields left unset are omitted by the shared
 * protocol serializer settings.
 */
namespace DradeRa.Contracts;

/// <summary>Streamed periodically during a job. Serialized as <c>{"type":"progress",...}</c>.</summary>
public sealed class JobProgress
{
    /// <summary>
    /// Preset so each serialized progress line carries its type discriminator.
    /// </summary>
    public string Type { get; set; } = MessageType.Progress;
    public string Id { get; set; } = string.Empty;
    public string Phase { get; set; } = string.Empty;
    public long? Current { get; set; }
    public long? Total { get; set; }
    public long? BytesDone { get; set; }
    public string? CurrentItem { get; set; }
    public double? EtaSeconds { get; set; }
}
