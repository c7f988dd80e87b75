namespace DradeRa.Core.Text;

/// <summary>견준 결과의 한 줄.</summary>
public sealed class DiffLine
{
    public DiffKind Kind { get; init; }
    public string Text { get; init; } = string.Empty;
}
