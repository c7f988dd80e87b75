/*
 * Runs an external ffmpeg process to convert one media file and turns every outcome into a
 * ConvertResult instead of throwing. Run checks the request, asks FfmpegLocator for the
 * executable, builds the arguments with BuildArguments, then waits up to a time limit. Success
 * needs exit code 0 and an output file of nonzero length; on failure only the last three lines of
 * ffmpeg's error stream become the message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DradeRa.Core.Media
{
    /// <summary>
    /// Quality reaches ffmpeg only inside 1..51 and Width only when positive, and both are ignored
    /// when AudioOnly is set.
    /// </summary>
    public sealed class ConvertRequest
    {
        public string Source { get; set; } = string.Empty;
        public string Output { get; set; } = string.Empty;
        public int Quality { get; set; }
        public int Width { get; set; }
        public bool AudioOnly { get; set; }
    }

    /// <summary>
    /// Tool holds the ffmpeg path once one was found and stays empty for failures before that.
    /// </summary>
    public sealed class ConvertResult
    {
        public bool Ok { get; set; }
        public long OutputBytes { get; set; }
        public string? Error { get; set; }
        public string Tool { get; set; } = string.Empty;
    }

    public static class MediaConvert
    {
        public static ConvertResult Run(ConvertRequest request, int timeoutSeconds)
        {
            if (request == null)
                return new ConvertResult { Ok = false, Error = "요청이 비었습니다" };

            if (string.IsNullOrEmpty(request.Source) || !File.Exists(request.Source))
                return new ConvertResult { Ok = false, Error = "파일을 찾을 수 없습니다: " + request.Source };

            if (string.IsNullOrEmpty(request.Output))
                return new ConvertResult { Ok = false, Error = "낼 파일 이름을 적어 주세요" };

            { // 넣는 파일과 내는 파일이 같으면 막는다
              // Full paths compared case-insensitively catch the same file written two ways, e.g.
              // "a.mp4" and "C:\work\A.MP4" with C:\work as the current folder; with "-y" ffmpeg
              // would otherwise be told to overwrite its own input.
              string srcFull = Path.GetFullPath(request.Source);
              string outFull = Path.GetFullPath(request.Output);
              if (string.Equals(srcFull, outFull, StringComparison.OrdinalIgnoreCase))
                  return new ConvertResult
                  {
                      Ok    = false,
                      Error = "넣는 파일과 내는 파일이 같습니다",
                  };
            }

            // Without ffmpeg, the locator's Guide text is returned as the error and no process
            // starts.
            FfmpegFound found = FfmpegLocator.Find();
            if (!found.Ok)
                return new ConvertResult { Ok = false, Error = found.Guide };

            // Zero or a negative timeout falls back to 3600 seconds.
            int seconds = timeoutSeconds > 0 ? timeoutSeconds : 3600;

            ProcessStartInfo psi;
            try
            {
                psi = new ProcessStartInfo(found.Path);
                // ArgumentList passes each item as one argument, so paths with spaces need no
                // manual quoting.
                foreach (string arg in BuildArguments(request))
                    psi.ArgumentList.Add(arg);
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
            }
            catch
            {
                return new ConvertResult { Ok = false, Error = "알 수 없는 오류가 발생했습니다", Tool = found.Path };
            }

            try
            {
                using Process? proc = Process.Start(psi);
                if (proc == null)
                    return new ConvertResult { Ok = false, Error = "프로세스를 시작할 수 없습니다", Tool = found.Path };

                string stderrText = string.Empty;
                // The error stream is read alongside the wait, so ffmpeg's progress output cannot
                // fill the pipe and stall the process during WaitForExit.
                var stderrTask = proc.StandardError.ReadToEndAsync();

                if (!proc.WaitForExit(seconds * 1000))
                {
                    // Kill can throw if the process ended meanwhile; that is swallowed so the
                    // timeout result still returns.
                    try { proc.Kill(); } catch { }
                    return new ConvertResult { Ok = false, Error = "너무 오래 걸려 그만두었습니다(" + seconds.ToString() + "초)", Tool = found.Path };
                }

                try
                {
                    // If the read fails, stderrText stays empty and a failing exit then reports an
                    // empty error.
                    stderrText = stderrTask.GetAwaiter().GetResult();
                }
                catch { }

                if (proc.ExitCode != 0)
                {
                    // Five stderr lines, for example, leave lines three to five.
                    string last3 = GetLastThreeLines(stderrText);
                    return new ConvertResult { Ok = false, Error = last3, Tool = found.Path };
                }

                // Exit code 0 alone is not taken as success.
                if (!File.Exists(request.Output))
                    return new ConvertResult { Ok = false, Error = "빈 파일이 나왔습니다", Tool = found.Path };

                long outLen = new FileInfo(request.Output).Length;

                if (outLen == 0)
                    return new ConvertResult { Ok = false, Error = "빈 파일이 나왔습니다", Tool = found.Path };

                return new ConvertResult { Ok = true, OutputBytes = outLen, Tool = found.Path };
            }
            catch
            {
                return new ConvertResult { Ok = false, Error = "알 수 없는 오류가 발생했습니다", Tool = found.Path };
            }
        }

        public static System.Collections.Generic.List<string> BuildArguments(ConvertRequest request)
        {
            var args = new System.Collections.Generic.List<string>();
            // "-y" lets ffmpeg overwrite an existing output file without asking.
            args.Add("-y");
            args.Add("-i");
            args.Add(request.Source);

            if (request.AudioOnly)
            {
                args.Add("-vn");
            }
            else
            {
                if (request.Width > 0)
                {
                    args.Add("-vf");
                    // "-2" lets ffmpeg derive an even height that keeps the aspect ratio, e.g.
                    // 1920x1080 with Width 1280 gives 1280x720.
                    args.Add("scale=" + request.Width.ToString() + ":-2");
                }
                if (request.Quality > 0 && request.Quality <= 51)
                {
                    args.Add("-crf");
                    args.Add(request.Quality.ToString());
                }
            }

            // ffmpeg takes the trailing file name as the output, so it must come last.
            args.Add(request.Output);
            return args;
        }

        private static string GetLastThreeLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Splitting on '\n' and trimming '\r' handles both line endings, e.g.
            // "a\r\nb\r\nc\r\nd\r\n" gives "b\nc\nd".
            string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int start = Math.Max(0, lines.Length - 3);
            var sb = new StringBuilder();
            for (int i = start; i < lines.Length; i++)
            {
                if (i > start) sb.Append('\n');
                sb.Append(lines[i].TrimEnd('\r'));
            }
            return sb.ToString();
        }
    }
}
