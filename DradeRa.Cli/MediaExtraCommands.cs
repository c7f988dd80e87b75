/*
 * Handles the media-frames and media-sub commands. Run checks for exactly one input and an output
 * path, then sends frame grabbing to MediaExtras.Frames with an output folder, or subtitle
 * extraction to MediaExtras.Subtitle with an output file, and prints the outcome. Argument
 * problems and unknown commands return 7, a failed extraction returns 5, and success returns 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DradeRa.Core.Media;

namespace DradeRa.Cli;

/// <summary>
/// 그림으로 뽑기·자막을 따로 빼는 길이다.
/// </summary>
public static class MediaExtraCommands
{
    public static bool IsMediaExtraCommand(string command)
    {
        return command == "media-frames" || command == "media-sub";
    }

    public static int Run(string command, List<string> inputs, string output, double everySeconds,
        int maxFrames, int trackIndex)
    {
        if (inputs.Count != 1)
        {
            Console.WriteLine("영상을 하나만 적어 주세요.");
            return 7;
        }

        if (string.IsNullOrEmpty(output))
        {
            // The hint differs by command because frames go to a folder and a subtitle goes to a
            // file; any other command gets no hint but still returns 7.
            if (command == "media-frames")
            {
                Console.WriteLine("낼 폴더를 -o:폴더 처럼 적어 주세요.");
            }
            else if (command == "media-sub")
            {
                Console.WriteLine("낼 자막을 -o:자막.srt 처럼 적어 주세요.");
            }
            return 7;
        }

        ConvertResult r;
        if (command == "media-frames")
        {
            r = MediaExtras.Frames(new FramesRequest
            {
                Source = inputs[0],
                OutputFolder = output,
                EverySeconds = everySeconds,
                MaxFrames = maxFrames
            }, 3600);
        }
        else if (command == "media-sub")
        {
            r = MediaExtras.Subtitle(new SubtitleRequest
            {
                Source = inputs[0],
                Output = output,
                TrackIndex = trackIndex
            }, 600);
        }
        else
        {
            return 7;
        }

        if (r.Ok)
        {
            if (command == "media-frames")
            {
                Console.WriteLine("그림을 뽑았습니다: " + output);
            }
            else if (command == "media-sub")
            {
                // Only the subtitle message reports the written byte count.
                Console.WriteLine("자막을 뽑았습니다: " + output + " (" + r.OutputBytes.ToString(CultureInfo.InvariantCulture) + "바이트)");
            }
            return 0;
        }

        // 실패하면 까닭의 첫 줄만 적는다.
        string msg = FirstLine(r.Error);
        Console.WriteLine("못 했습니다 - " + msg);
        return 5;
    }

    /// <summary>
    /// Cuts at the first newline, so "no stream\nmore detail" gives "no stream"; text without a
    /// newline comes back whole, and null gives a fixed message.
    /// </summary>
    private static string FirstLine(string text)
    {
        if (text == null)
        {
            return "까닭을 모르겠습니다";
        }

        int i = text.IndexOf('\n');
        return i < 0 ? text : text.Substring(0, i);
    }
}
