/*
 * Runs an already installed ffmpeg to pull still frames out of a video or to copy one embedded
 * subtitle track into its own file, and reports the outcome as a ConvertResult instead of
 * throwing. Both public entry points check the request, the source file and the output target in
 * that order, then ask FfmpegLocator.Find for the executable, build their argument list, and hand
 * it to RunFfmpeg. A failed run is returned unchanged. After a successful run the output on disk
 * is checked again, because a zero exit code alone does not prove anything was written. Every
 * result sets Tool to "ffmpeg".
 */
using System.Diagnostics;
using System.Globalization;

namespace DradeRa.Core.Media;

/// <summary>
/// 그림 뽑기와 자막 빼내기.
///
/// 둘 다 이미 깔려 있는 ffmpeg 를 FfmpegLocator 로 찾아 돌린다. 찾지 못하면 찾기에서 만든
/// 안내문을 그대로 돌려준다. ffmpeg 를 새로 들이지는 않는다.
/// </summary>
public static class MediaExtras
{
    /// <summary>그림을 뽑는다.</summary>
    public static ConvertResult Frames(FramesRequest request, int timeoutSeconds)
    {
        // Each guard returns early, so every later line can assume a non-null request with the
        // fields checked so far.
        if (request == null)
        {
            return new ConvertResult
            {
                Ok = false,
                Error = "요청이 비었습니다",
                Tool = "ffmpeg",
            };
        }

        // The error echoes the path exactly as given, so a blank Source produces a message with
        // nothing after the colon.
        if (string.IsNullOrWhiteSpace(request.Source) || !File.Exists(request.Source))
        {
            return new ConvertResult
            {
                Ok = false,
                Error = "파일을 찾을 수 없습니다: " + request.Source,
                Tool = "ffmpeg",
            };
        }

        if (string.IsNullOrWhiteSpace(request.OutputFolder))
        {
            return new ConvertResult
            {
                Ok = false,
                Error = "낼 폴더를 정해 주세요",
                Tool = "ffmpeg",
            };
        }

        try
        {
            // CreateDirectory also succeeds when the folder already exists. Any exception, such as
            // an invalid path or denied access, becomes the one generic message below.
            Directory.CreateDirectory(request.OutputFolder);
        }
        catch
        {
            return new ConvertResult
            {
                Ok = false,
                Error = "폴더를 만들 수 없습니다",
                Tool = "ffmpeg",
            };
        }

        FfmpegFound found = FfmpegLocator.Find();
        if (!found.Ok)
        {
            // 없으면 Locator가 만들어 둔 안내문을 그대로 돌려준다.
            return new ConvertResult
            {
                Ok = false,
                Error = found.Guide,
                Tool = "ffmpeg",
            };
        }

        // The argument list and RunFfmpeg are shared with Subtitle, so only the arguments and the
        // post-run checks differ between the two operations.
        List<string> arguments = BuildFrameArguments(request);
        ConvertResult run = RunFfmpeg(found.Path, arguments, timeoutSeconds);
        if (!run.Ok)
        {
            return run;
        }

        // 실제로 나온 그림을 센다 — 명령이 끝나도 한 장도 안 나왔을 수 있다.
        string[] made = Directory.GetFiles(request.OutputFolder, "frame_*.png");
        // The glob must match the frame_%04d.png pattern built in BuildFrameArguments, or real
        // output would be reported as zero frames.
        if (made.Length == 0)
        {
            return new ConvertResult
            {
                Ok = false,
                Error = "그림이 한 장도 안 나왔습니다",
                Tool = "ffmpeg",
            };
        }

        // OutputBytes is the summed size of every file matching frame_*.png in the folder; for
        // example, three files of 10, 20 and 30 KB give 60 KB.
        long total = 0;
        foreach (string p in made)
        {
            try
            {
                total += new FileInfo(p).Length;
            }
            catch
            {
                // 세는 사이 사라질 수 있다. 건너뛴다.
            }
        }

        return new ConvertResult
        {
            Ok = true,
            OutputBytes = total,
            Tool = "ffmpeg",
        };
    }

    /// <summary>붙어 있는 자막을 따로 빼낸다.</summary>
    public static ConvertResult Subtitle(SubtitleRequest request, int timeoutSeconds)
    {
        if (request == null)
        {
            return new ConvertResult
            {
                Ok = false,
                Error = "요청이 비었습니다",
                Tool = "ffmpeg",
            };
        }

        if (string.IsNullOrWhiteSpace(request.Source) || !File.Exists(request.Source))
        {
            return new ConvertResult
            {
                Ok = false,
                Error = "파일을 찾을 수 없습니다: " + request.Source,
                Tool = "ffmpeg",
            };
        }

        if (string.IsNullOrWhiteSpace(request.Output))
        {
            return new ConvertResult
            {
                Ok = false,
                Error = "낼 파일 이름을 적어 주세요",
                Tool = "ffmpeg",
            };
        }

        FfmpegFound found = FfmpegLocator.Find();
        if (!found.Ok)
        {
            return new ConvertResult
            {
                Ok = false,
                Error = found.Guide,
                Tool = "ffmpeg",
            };
        }

        List<string> arguments = BuildSubtitleArguments(request);
        ConvertResult run = RunFfmpeg(found.Path, arguments, timeoutSeconds);
        if (!run.Ok)
        {
            return run;
        }

        // A missing file and a zero-length file are treated alike, since ffmpeg can exit with 0
        // without writing any subtitle text.
        if (!File.Exists(request.Output) || new FileInfo(request.Output).Length == 0)
        {
            // 명령이 끝나도 자막 파일이 없거나 비어 있을 수 있다.
            return new ConvertResult
            {
                Ok = false,
                Error = "자막이 비어 있습니다",
                Tool = "ffmpeg",
            };
        }

        return new ConvertResult
        {
            Ok = true,
            OutputBytes = new FileInfo(request.Output).Length,
            Tool = "ffmpeg",
        };
    }

    /// <summary>그림 뽑기의 명령 줄. 빠짐없이 proc.ArgumentList.Add 로 건다.</summary>
    public static List<string> BuildFrameArguments(FramesRequest request)
    {
        // Non-positive inputs fall back to one frame per second and at most 200 frames.
        double every = request.EverySeconds <= 0 ? 1.0 : request.EverySeconds;
        int max = request.MaxFrames <= 0 ? 200 : request.MaxFrames;

        // The invariant culture keeps the decimal point, so 2.5 becomes "fps=1/2.5" (one frame
        // every 2.5 seconds) rather than "2,5" under locales that use commas.
        string everyText = every.ToString(CultureInfo.InvariantCulture);
        // ffmpeg's image sequence output numbers files from 1 with four digits, so the files are
        // named frame_0001.png, frame_0002.png and so on.
        string pattern = Path.Combine(request.OutputFolder, "frame_%04d.png");

        List<string> a = new List<string>
        {
            "-y",
            "-i", request.Source,

            // fps=1/초 — 정해진 초마다 한 장. -frames:v 로 최대 수를 둔다.
            "-vf", "fps=1/" + everyText,
            "-frames:v", max.ToString(CultureInfo.InvariantCulture),

            pattern,
        };
        return a;
    }

    /// <summary>자막 빼내기의 명령 줄.</summary>
    public static List<string> BuildSubtitleArguments(SubtitleRequest request)
    {
        // A negative index is clamped to 0. "0:s:2" selects the third subtitle stream of the first
        // input, and ffmpeg picks the subtitle format from the extension of Output.
        int track = request.TrackIndex < 0 ? 0 : request.TrackIndex;

        List<string> a = new List<string>
        {
            "-y",
            "-i", request.Source,
            "-map", "0:s:" + track,
            request.Output,
        };
        return a;
    }

    /// <summary>ffmpeg를 돌린다.</summary>
    private static ConvertResult RunFfmpeg(string ffmpegPath, List<string> arguments, int timeoutSeconds)
    {
        // A timeout of zero or less means one hour. WaitForExit below takes milliseconds, hence
        // the multiplication by 1000.
        int limit = timeoutSeconds <= 0 ? 3600 : timeoutSeconds;

        ProcessStartInfo info = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };

        foreach (string arg in arguments)
        {
            // ArgumentList passes each item as a separate argument, so paths containing spaces
            // need no manual quoting.
            info.ArgumentList.Add(arg);
        }

        try
        {
            using (Process proc = Process.Start(info))
            {
                if (proc == null)
                {
                    return new ConvertResult
                    {
                        Ok = false,
                        Error = "프로세스를 시작할 수 없습니다",
                        Tool = "ffmpeg",
                    };
                }

                string err = string.Empty;
                Task<string>? errTask = null;

                // 두 줄기를 모두 읽어 막히지 않게 비운다.
                try
                {
                    // Both pipes start draining before the wait. If they did not, ffmpeg could
                    // block on a full stderr buffer and never exit.
                    errTask = proc.StandardError.ReadToEndAsync();
                    _ = proc.StandardOutput.ReadToEndAsync();
                }
                catch
                {
                    // 읽지 못해도 WaitForExit 로 넘어간다.
                }

                // A false result means the limit passed while the process was still running, so it
                // is killed and the limit is named in the message.
                if (!proc.WaitForExit(limit * 1000))
                {
                    try
                    {
                        proc.Kill();
                    }
                    catch
                    {
                        // 이미 끝났을 수 있다.
                    }

                    return new ConvertResult
                    {
                        Ok = false,
                        Error = "너무 오래 걸려 그만두었습니다(" + limit + "초)",
                        Tool = "ffmpeg",
                    };
                }

                if (proc.ExitCode != 0)
                {
                    try
                    {
                        // The stderr task is awaited only after exit, so GetResult returns the
                        // complete text.
                        err = errTask?.GetAwaiter().GetResult() ?? string.Empty;
                    }
                    catch
                    {
                        // 읽지 못하면 빈 채로 둔다.
                    }

                    string[] lines = err.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    string tail = string.Join("\n", lines.TakeLast(3));
                    return new ConvertResult
                    {
                        Ok = false,
                        Error = tail,
                        Tool = "ffmpeg",
                    };
                }

                // OutputBytes is left unset here, and each caller measures the files it expects to
                // have been written.
                return new ConvertResult
                {
                    Ok = true,
                    Tool = "ffmpeg",
                };
            }
        }
        catch
        {
            // Any exception from starting or controlling the process, such as an ffmpeg path that
            // cannot be run, ends up as this single generic message.
            return new ConvertResult
            {
                Ok = false,
                Error = "실행 중 오류가 발생했습니다",
                Tool = "ffmpeg",
            };
        }
    }
}
