/*
 * Builds the input for joining several media files with ffmpeg's concat demuxer: the text of the
 * list file, the argument list that reads it, and a precheck on the sources. Validate returns an
 * empty string when the list is usable, and a message otherwise. BuildArguments takes the list
 * file's path, appends profile-driven filters, codec, mapping, container and custom arguments with
 * the output last, then strips repeated -vn/-an flags and every faststart pair.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DradeRa.Core.Media.Encode;

public static class ConcatPlanner
{
    public static string BuildListFileText(IReadOnlyList<string>? sources)
    {
        if (sources == null || sources.Count == 0)
        {
            return string.Empty;
        }
        var sb = new StringBuilder();
        foreach (var raw in sources)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            // Closes the quote, adds an escaped quote and reopens it, so O'Neil.mp4 becomes file
            // 'O'\''Neil.mp4'.
            var esc = raw.Replace("'", "'\\''");
            sb.Append("file '").Append(esc).Append("'\n");
        }
        return sb.ToString();
    }

    public static List<string> BuildArguments(EncodeProfile p, string listPath, string output)
    {
        // -safe 0 lets the list hold absolute paths.
        var a = new List<string>
        {
            "-y", "-f", "concat", "-safe", "0", "-i", listPath
        };

        var vf = VideoFilterChain.Build(p);
        if (!string.IsNullOrEmpty(vf))
        {
            a.Add("-vf");
            a.Add(vf);
        }
        var af = AudioArgs.BuildFilter(p);
        if (!string.IsNullOrEmpty(af))
        {
            a.Add("-af");
            a.Add(af);
        }

        a.AddRange(VideoArgs.Build(p));
        a.AddRange(AudioArgs.Build(p));

        VideoStreamPick.AddMaps(a, p, false);
        StreamMaps.Complete(a, p, false);

        a.AddRange(ContainerArgs.BuildContainer(p));
        a.AddRange(ContainerArgs.BuildMetadata(p));
        a.AddRange(p.CustomArguments);
        a.Add(output);
        DeduplicateStreamFlags(a);
        DropFastStart(a);
        return a;
    }

    public static string Validate(IReadOnlyList<string>? sources)
    {
        if (sources == null || sources.Count < 2)
        {
            return "이어 붙이려면 파일이 둘 이상 있어야 합니다";
        }
        // Paths differing only in case count as duplicates; blank entries are skipped, as in
        // BuildListFileText.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in sources)
        {
            if (!string.IsNullOrWhiteSpace(raw) && !seen.Add(raw))
            {
                return "같은 파일이 두 번 들어 있습니다";
            }
        }
        return string.Empty;
    }

    private static void DropFastStart(List<string> args)
    {
        // Starting at Count-2 keeps i+1 in range, and walking backwards means RemoveRange never
        // shifts an index still to be visited.
        for (var i = args.Count - 2; i >= 0; i--)
        {
            if (args[i] == "-movflags" && args[i + 1] == "+faststart")
            {
                args.RemoveRange(i, 2);
            }
        }
    }

    private static void DeduplicateStreamFlags(List<string> args)
    {
        var seenVn = false;
        var seenAn = false;
        // Scanning from the end keeps the last -vn and the last -an and removes each earlier copy.
        for (var i = args.Count - 1; i >= 0; i--)
        {
            var a = args[i];
            if (a == "-vn")
            {
                if (seenVn) { args.RemoveAt(i); } else { seenVn = true; }
            }
            else if (a == "-an")
            {
                if (seenAn) { args.RemoveAt(i); } else { seenAn = true; }
            }
        }
    }
}
