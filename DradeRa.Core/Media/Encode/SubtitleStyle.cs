/*
 * Carries subtitle drawing and timing settings. The planner itself reads only DelaySeconds, and
 * only for a muxed subtitle that no logo overlay displaces.
 */
namespace DradeRa.Core.Media.Encode;

/// <summary>How a subtitle is drawn and when it starts.</summary>
public sealed class SubtitleStyle
{
    public int FontSize { get; set; }
    public double OutlineWidth { get; set; }
    public double ShadowDepth { get; set; }
    public int Alignment { get; set; }
    public int MarginVertical { get; set; }
    /// <summary>
    /// A nonzero value adds -itsoffset before the subtitle input, written invariantly with up to
    /// three decimals, so 2.5 stays "2.5" on any locale.
    /// </summary>
    public double DelaySeconds { get; set; }
    public int MarginLeft { get; set; }
    public int MarginRight { get; set; }
    public bool ForceAssStyle { get; set; }
    public bool ScaledBorderAndShadow { get; set; }
    public string FontName { get; set; } = "";
    public string FontColor { get; set; } = "";
    public string FallbackFont { get; set; } = "";
}
