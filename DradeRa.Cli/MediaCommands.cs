/*
 * Handles the media-convert, media-audio and media-tool commands by handing the work to
 * MediaConvert and FfmpegLocator instead of decoding anything itself. Run checks for exactly one
 * input and a non-empty output, then builds a ConvertRequest in which media-audio sets AudioOnly.
 * It returns 0 on success and 7 on bad arguments or a failed conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DradeRa.Core.Media;

namespace DradeRa.Cli;

/// <summary>
/// 소리·영상을 바꾸는 길이다. 직접 디코드하지 않고 ffmpeg 를 부른다.
/// ffmpeg 가 없으면 어디에 받는지만 적고, 몰래 받지 않는다.
/// </summary>
public static class MediaCommands
{
    public static bool IsMediaCommand(string command)
    {
        return command == "media-convert" || command == "media-audio" || command == "media-tool";
    }

    public static int Run(string command, List<string> inputs, string output, int quality, int width)
    {
        // media-tool is checked first, so it needs no inputs or output and ignores both.
        if (command == "media-tool")
        {
            return RunTool();
        }

        if (inputs.Count != 1)
        {
            Console.WriteLine("바꿀 파일을 하나만 적어 주세요.");
            return 7;
        }

        if (string.IsNullOrEmpty(output))
        {
            Console.WriteLine("낼 파일을 -o:이름.mp4 처럼 적어 주세요.");
            return 7;
        }

        ConvertResult r = MediaConvert.Run(new ConvertRequest
        {
            Source = inputs[0],
            Output = output,
            AudioOnly = command == "media-audio",
            Quality = quality,
            Width = width
        }, 3600);

        if (!r.Ok)
        {
            Console.WriteLine("바꾸지 못했습니다.");
            // A null Error prints a fixed fallback line instead of an empty one.
            Console.WriteLine(r.Error ?? "까닭을 알 수 없습니다");
            return 7;
        }

        Console.WriteLine("만들었습니다: {0}", output);
        Console.WriteLine("{0:N0}바이트 · 쓴 도구: {1}", r.OutputBytes, r.Tool);
        return 0;
    }

    private static int RunTool()
    {
        FfmpegFound found = FfmpegLocator.Find();
        if (found.Ok)
        {
            Console.WriteLine("ffmpeg 를 찾았습니다.");
            Console.WriteLine("  자리: {0}", found.Path);
            Console.WriteLine("  어디서: {0}", found.Where);
            return 0;
        }

        Console.WriteLine("ffmpeg 가 없습니다.");
        Console.WriteLine();
        // An empty Guide falls back to the general FfmpegLocator.Guidance() text.
        Console.WriteLine(found.Guide.Length > 0 ? found.Guide : FfmpegLocator.Guidance());
        // 없는 것은 실패가 아니라 적어 드린 것이다. 몰래 받지 않는다.
        return 0;
    }
}
