/*
 * Turns the container, trim, metadata and frame-rate settings of an EncodeProfile into ffmpeg
 * command-line arguments and file extensions. Each Build method returns its own fresh argument
 * list for the caller to combine, and it adds nothing for settings left at their defaults.
 * Extension, Muxer and CleanExtension decide the output file's extension and the format name
 * passed to ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DradeRa.Core.Media.Encode;

public static class ContainerArgs
{
    /// <summary>
    /// Any enum value without a case throws, and Muxer falls through to this method, so both fail
    /// the same way on an unknown container.
    /// </summary>
    public static string Extension(MediaContainer c) => c switch
    {
        MediaContainer.Mp4 => "mp4",
        MediaContainer.Mkv => "mkv",
        MediaContainer.Avi => "avi",
        MediaContainer.Webm => "webm",
        MediaContainer.Mov => "mov",
        MediaContainer.Ts => "ts",
        MediaContainer.Gif => "gif",
        MediaContainer.Mp3 => "mp3",
        MediaContainer.M4a => "m4a",
        MediaContainer.Flac => "flac",
        MediaContainer.Wav => "wav",
        MediaContainer.Ogg => "ogg",
        _ => throw new ArgumentOutOfRangeException(nameof(c)),
    };

    /// <summary>
    /// Only MKV, TS and M4A use ffmpeg format names that differ from their extension; every other
    /// container reuses Extension.
    /// </summary>
    public static string Muxer(MediaContainer c) => c switch
    {
        MediaContainer.Mkv => "matroska",
        MediaContainer.Ts => "mpegts",
        MediaContainer.M4a => "ipod",
        _ => Extension(c),
    };

    /// <summary>
    /// Strips whitespace and leading dots, then keeps ASCII letters and digits in lower case and
    /// caps the result at 10 characters: " .MP4 " gives "mp4", and ".tar.GZ" gives "targz" because
    /// the inner dot is dropped. Null or blank input gives an empty string.
    /// </summary>
    public static string CleanExtension(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder();
        var raw = typed.Trim().TrimStart('.');
        foreach (var ch in raw)
        {
            if (char.IsLetterOrDigit(ch) && ch < 128)
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        return sb.Length > 10 ? sb.ToString(0, 10) : sb.ToString();
    }

    public static string OutputExtension(EncodeProfile p)
    {
        var custom = CleanExtension(p.OutputExtension);
        return custom.Length > 0 ? custom : Extension(p.Container);
    }

    public static List<string> BuildTrim(EncodeProfile p)
    {
        var a = new List<string>();
        // Zero or a negative start means no seek is added.
        if (p.TrimStartSeconds > 0)
        {
            a.Add("-ss");
            a.Add(FormatTime(p.TrimStartSeconds));
        }
        // An end time is used only if it lies after the start; start 90.5 with end 60 emits just
        // "-ss 00:01:30.500".
        if (p.TrimEndSeconds > 0 && p.TrimEndSeconds > p.TrimStartSeconds)
        {
            a.Add("-to");
            a.Add(FormatTime(p.TrimEndSeconds));
        }
        return a;
    }

    public static List<string> BuildMetadata(EncodeProfile p)
    {
        var a = new List<string>();
        var m = p.Metadata;

        // "-1" for both options keeps the inputs' global metadata and chapters out of the output.
        if (m.StripSource)
        {
            a.Add("-map_metadata");
            a.Add("-1");
            a.Add("-map_chapters");
            a.Add("-1");
        }
        if (!string.IsNullOrEmpty(m.Title))
        {
            a.Add("-metadata");
            a.Add("title=" + m.Title);
        }
        // Language tags apply only to the first video, audio and subtitle stream of the output.
        if (!string.IsNullOrEmpty(m.VideoLanguage))
        {
            a.Add("-metadata:s:v:0");
            a.Add("language=" + m.VideoLanguage);
        }
        if (!string.IsNullOrEmpty(m.AudioLanguage))
        {
            a.Add("-metadata:s:a:0");
            a.Add("language=" + m.AudioLanguage);
        }
        if (!string.IsNullOrEmpty(m.SubtitleLanguage))
        {
            a.Add("-metadata:s:s:0");
            a.Add("language=" + m.SubtitleLanguage);
        }

        return a;
    }

    public static List<string> BuildContainer(EncodeProfile p)
    {
        var a = new List<string>();

        if (p.Container == MediaContainer.Mp4 || p.Container == MediaContainer.Mov)
        {
            // +faststart moves the MP4/MOV index to the front of the file, so playback can begin
            // before the whole file is read.
            a.Add("-movflags");
            a.Add("+faststart");
        }

        // These five are the containers that ContainerRules.IsAudioOnly reports, and -vn keeps any
        // video stream out of them.
        if (p.Container == MediaContainer.Mp3
            || p.Container == MediaContainer.M4a
            || p.Container == MediaContainer.Flac
            || p.Container == MediaContainer.Wav
            || p.Container == MediaContainer.Ogg)
        {
            a.Add("-vn");
        }

        // Any FpsHandling value other than Constant or Variable adds no option and leaves ffmpeg's
        // default behaviour.
        switch (p.FpsHandling)
        {
            case FpsMode.Constant:
                a.Add("-fps_mode");
                a.Add("cfr");
                break;
            case FpsMode.Variable:
                a.Add("-fps_mode");
                a.Add("vfr");
                break;
        }

        // Subtitle streams are dropped only when they are not being carried into the output: with
        // mode None, or with Burn, where they are drawn into the picture.
        if (p.DropSubtitles && (p.Subtitle == SubtitleMode.None || p.Subtitle == SubtitleMode.Burn))
        {
            a.Add("-sn");
        }

        return a;
    }

    private static string FormatTime(double seconds)
    {
        // Rounds to whole milliseconds before splitting, so 3725.5 seconds gives 3725500 ms and
        // prints "01:02:05.500"; hours are not wrapped, so 100 hours prints "100:00:00.000".
        var ms = (long)Math.Round(seconds * 1000.0);
        var h = ms / 3600000L;
        var m = (ms / 60000L) % 60L;
        var s = (ms / 1000L) % 60L;
        var msOnly = ms % 1000L;
        return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}.{3:000}", h, m, s, msOnly);
    }
}
