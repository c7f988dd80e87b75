namespace DradeRa.Ui;

/// <summary>
/// The compressed size of one entry, as far as it is known.
/// </summary>
public sealed class PackedSizeGuess
{
    public long Bytes { get; set; }

    public bool Known { get; set; }

    /// <summary>
    /// Nothing here ties this flag to Known or Bytes.
    /// </summary>
    public bool Approximate { get; set; }
}
