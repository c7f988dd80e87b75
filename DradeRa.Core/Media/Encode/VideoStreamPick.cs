/*
 * Adds ffmpeg -map arguments, and a filter input label, for the video streams an EncodeProfile
 * asks for.
 */
using System.Globalization;

namespace DradeRa.Core.Media.Encode;

public static class VideoStreamPick
{
    public const int MaxExtra = 7;

    public static void AddMaps(List<string> args, EncodeProfile p, bool hasFilterComplex)
    {
        // Nothing is mapped when there is no video codec or no video stream. With a filter graph,
        // a picked stream adds no map here. Otherwise all video maps as 0:V, or with a graph
        // indices 1 to 7 each carry "?", so missing streams are skipped.
        if (p.VideoCodec == VideoCodecKind.None || p.VideoStreams == VideoStreamKind.None) return;
        if (p.VideoStreams == VideoStreamKind.Pick)
        {
            if (!hasFilterComplex)
            {
                args.Add("-map");
                args.Add("0:V:" + Index(p).ToString(CultureInfo.InvariantCulture));
            }
            return;
        }
        if (!hasFilterComplex)
        {
            args.Add("-map");
            args.Add("0:V");
            return;
        }
        for (var i = 1; i <= MaxExtra; i++)
        {
            args.Add("-map");
            args.Add("0:V:" + i.ToString(CultureInfo.InvariantCulture) + "?");
        }
    }

    // 워터마크를 얹을 기본 비디오 라벨 — 고른 스트림이 있으면 그 인덱스, 아니면 첫 비디오.
    public static string LogoBasePad(EncodeProfile p)
    {
        return p.VideoStreams != VideoStreamKind.Pick ? "[0:v]" : "[0:V:" + Index(p).ToString(CultureInfo.InvariantCulture) + "]";
    }

    /// <summary>
    /// A negative track index falls back to the first video stream.
    /// </summary>
    private static int Index(EncodeProfile p) => p.VideoTrackIndex >= 0 ? p.VideoTrackIndex : 0;
}
