namespace DradeRa.Core.Media.Encode;

/// <summary>Title and per-kind language written into the output, and whether the source's own tags are dropped first.</summary>
public sealed class MetadataSpec
{
    /// <summary>
    /// Starts false, so the source's tags are kept unless this is set.
    /// </summary>
    public bool StripSource { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Language and title fields start empty rather than null.
    /// </summary>
    public string VideoLanguage { get; set; } = "";
    public string AudioLanguage { get; set; } = "";
    public string SubtitleLanguage { get; set; } = "";
}
