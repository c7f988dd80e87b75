/*
 * Holds the settings for an overlay drawn on the video. The planner draws it only when ImagePath
 * is non-empty and the video is re-encoded. A muxed subtitle is then left out.
 */
namespace DradeRa.Core.Media.Encode;

/// <summary>A still picture or text drawn on top of the video.</summary>
public sealed class LogoSpec
{
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double FadeInSeconds { get; set; }
    public double FadeOutSeconds { get; set; }
    /// <summary>
    /// While this stays empty the planner skips the overlay entirely, whatever Text holds.
    /// </summary>
    public string ImagePath { get; set; } = "";
    public string Text { get; set; } = "";
    public int Position { get; set; } = 9;
    public int MarginX { get; set; } = 16;
    public int MarginY { get; set; } = 16;
    public double Opacity { get; set; } = 1;
    public int FontSize { get; set; } = 24;
    public string FontColor { get; set; } = "";
}
