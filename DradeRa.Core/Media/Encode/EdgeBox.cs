namespace DradeRa.Core.Media.Encode;

/// <summary>Pixel amounts on each edge of the picture.</summary>
public sealed class EdgeBox
{
    public int Left { get; set; }
    public int Right { get; set; }
    public int Top { get; set; }
    public int Bottom { get; set; }

    /// <summary>
    /// True only when all four edges are exactly zero. Any nonzero value, negative included, makes
    /// the box non-empty.
    /// </summary>
    public bool IsEmpty => Left == 0 && Right == 0 && Top == 0 && Bottom == 0;
}
