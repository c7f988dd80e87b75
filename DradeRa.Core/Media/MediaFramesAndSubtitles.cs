/*
 * Two plain settings holders, one for pulling still frames from a media source and one for taking
 * out a subtitle track; they carry no logic.
 */
namespace DradeRa.Core.Media
{
    public sealed class FramesRequest
    {
        public string Source { get; set; } = string.Empty;
        public string OutputFolder { get; set; } = string.Empty;
        public double EverySeconds { get; set; } = 1.0;
        public int MaxFrames { get; set; } = 0;
    }

    public sealed class SubtitleRequest
    {
        public string Source { get; set; } = string.Empty;
        public int TrackIndex { get; set; } = 0;
        public string Output { get; set; } = string.Empty;
    }
}
