/*
 * Turns one still image into a single-frame WebP or AVIF file by running an external ffmpeg
 * process. Convert normalizes the format, checks that the input exists, finds ffmpeg through
 * FfmpegLocator, and picks an AV1 encoder for AVIF. It then builds the argument list with
 * BuildArgs and waits up to 120 seconds for the process to finish. Quality 1..100 goes to libwebp
 * unchanged, or through CrfForQuality to an AV1 CRF. Most failures come back as a
 * StillEncodeResult with Ok false and a one-line Error, often the last line ffmpeg wrote to
 * stderr.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace DradeRa.Core.Media
{
    /// <summary>
    /// Result of Convert: on success Ok, Output and Encoder are set; on failure only Error is
    /// filled. The strings start empty, not null.
    /// </summary>
    public sealed class StillEncodeResult
    {
        public bool   Ok;
        public string Output  = "";   // 낸 파일 경로
        public string Error   = "";   // 문제 자리 (Ok 가 false 일 때)
        public string Encoder = "";   // 쓴 인코더 (libaom-av1 | libsvtav1 | libwebp)
    }

    /// <summary>
    /// 그림을 WebP/AVIF 로 낼 때 ffmpeg 로 바로 만드는 길.
    /// </summary>
    public static class ImageViaFfmpeg
    {
        /// <summary>ffmpeg 로 만드는 형식이면 true.</summary>
        public static bool IsFfmpegFormat(string format)
        {
            if (string.IsNullOrEmpty(format)) return false;
            string e = format.Trim().ToLowerInvariant();
            // Only one leading dot is removed, so ".WEBP" matches but "..webp" does not.
            if (e.StartsWith(".")) e = e.Substring(1);
            return e == "webp" || e == "avif";
        }

        /// <summary>
        /// quality(1..100) → CRF(10..60). 높을수록 좋게.
        /// 범위 밖이면 80 으로 본다 → CRF 20.
        /// </summary>
        public static int CrfForQuality(int quality)
        {
            // Zero, negative and over-100 values all fall back to 80.
            if (quality <= 0 || quality > 100) quality = 80;
            // Integer division rounds down, so quality 81 gives 19/2 = 9, plus 10, which is CRF
            // 19. After the fallback above, quality is 1..100, so c already lies in 10..59 and the
            // clamps below only guard the range.
            int c = (100 - quality) / 2 + 10;   // 80 → 20, 100 → 10, 1 → 59
            if (c < 10) c = 10;
            if (c > 60) c = 60;
            return c;
        }

        /// <summary>
        /// WebP = libwebp 품질. 1..100 안이면 그대로, 범위 밖 = 80.
        /// </summary>
        public static int WebpQualityFor(int quality)
        {
            // The boundaries match CrfForQuality, so both formats treat the same inputs as out of
            // range.
            if (quality < 1 || quality > 100) return 80;
            return quality;
        }

        /// <summary>
        /// ffmpeg 인자 목록.
        /// = AVIF → libaom-av1 (-still-picture 1 -crf N) / libsvtav1 (-crf N)
        /// = WebP → libwebp (-quality N -compression_level 6)
        /// 
        /// 예: ffmpeg -y -hide_banner -loglevel error -i in.jpg -frames:v 1 -pix_fmt yuv420p
        ///   -c:v libaom-av1 -still-picture 1 -crf 20 -cpu-used 6 -row-mt 1 out.avif
        /// </summary>
        public static List<string> BuildArgs(string input, string output, string format, int quality, string av1Encoder)
        {
            var a = new List<string>();
            // A null or empty format gives an empty list, and so does any format other than webp
            // or avif, which falls through to the return.
            if (string.IsNullOrEmpty(format)) return a;

            string f = format.Trim().ToLowerInvariant();
            if (f.StartsWith(".")) f = f.Substring(1);

            if (f == "webp")
            {
                // -y overwrites an existing output without asking. Because of "-loglevel error",
                // stderr holds only errors, which Convert uses for its message.
                a.Add("-y");
                a.Add("-hide_banner");
                a.Add("-loglevel");
                a.Add("error");
                a.Add("-i");
                a.Add(input);
                a.Add("-frames:v");
                a.Add("1");                       // 한 장만
                a.Add("-c:v");
                a.Add("libwebp");
                a.Add("-quality");
                a.Add(WebpQualityFor(quality).ToString(CultureInfo.InvariantCulture));
                a.Add("-compression_level");
                a.Add("6");
                a.Add(output);
            }
            else if (f == "avif")
            {
                int crf = CrfForQuality(quality);
                string crfS = crf.ToString(CultureInfo.InvariantCulture);

                a.Add("-y");
                a.Add("-hide_banner");
                a.Add("-loglevel");
                a.Add("error");
                a.Add("-i");
                a.Add(input);
                a.Add("-frames:v");
                a.Add("1");                       // 한 장만
                // The output is forced to 4:2:0 8-bit before either AV1 encoder runs.
                a.Add("-pix_fmt");
                a.Add("yuv420p");

                // Only the exact string "libsvtav1" selects SVT-AV1; any other value, including an
                // empty one, falls to libaom-av1.
                if (av1Encoder == "libsvtav1")
                {
                    a.Add("-c:v");
                    a.Add("libsvtav1");
                    a.Add("-crf");
                    a.Add(crfS);
                    a.Add("-preset");
                    a.Add("6");
                }
                else
                {
                    a.Add("-c:v");
                    a.Add("libaom-av1");
                    a.Add("-still-picture");
                    a.Add("1");                   // 정지 그림으로 인코딩
                    a.Add("-crf");
                    a.Add(crfS);
                    a.Add("-cpu-used");
                    a.Add("6");
                    a.Add("-row-mt");
                    a.Add("1");
                }

                a.Add(output);
            }

            return a;
        }

        /// <summary>
        /// 인코더 목록에서 AV1 인코더를 고른다. libsvtav1 우선.
        /// 목록이 null 이면 libaom-av1, 둘 다 없으면 빈 문자열 = AVIF 를 못 만든다.
        /// </summary>
        public static string PickAv1Encoder(IEnumerable<string> listedEncoders)
        {
            // A null list means the encoders are unknown, so libaom-av1 is assumed to be present.
            if (listedEncoders == null) return "libaom-av1";
            bool svt = false, aom = false;
            foreach (var raw in listedEncoders)
            {
                // The match is exact and case-sensitive with no trimming, so " libsvtav1" or a
                // null entry counts as absent.
                string n = raw;
                if (n == "libsvtav1") svt = true;
                if (n == "libaom-av1") aom = true;
            }
            // When both encoders are listed, SVT-AV1 wins.
            if (svt) return "libsvtav1";
            if (aom) return "libaom-av1";
            return "";
        }

        /// <summary>
        /// ffmpeg 로 WebP/AVIF 한 장을 만든다.</summary>
        /// <param name="listedEncoders">
        /// ffmpeg 가 가진 인코더 이름 목록. null 이면 libaom-av1 로 본다.</param>
        public static StillEncodeResult Convert(
            string input,
            string output,
            string format,
            int quality,
            IEnumerable<string>? listedEncoders = null)
        {
            var r = new StillEncodeResult();

            // Uses the same normalization as IsFfmpegFormat, so ".AVIF" is accepted here too.
            string f = string.IsNullOrEmpty(format) ? "" : format.Trim().ToLowerInvariant();
            if (f.StartsWith(".")) f = f.Substring(1);

            if (f != "webp" && f != "avif")
            {
                r.Ok    = false;
                r.Error = "ffmpeg 로 만드는 형식이 아닙니다: " + format;
                return r;
            }

            // The input is checked before ffmpeg is searched for, so a missing file is reported
            // even on a machine without ffmpeg.
            if (string.IsNullOrEmpty(input) || !File.Exists(input))
            {
                r.Ok    = false;
                r.Error = "찾지 못했습니다: " + input;
                return r;
            }

            // ffmpeg 찾기
            FfmpegFound found = FfmpegLocator.Find();
            if (!found.Ok)
            {
                string fmtLabel = f == "webp" ? "WebP" : "AVIF";
                string guide = found.Guide;
                string firstLine = "";
                // Only the first line of the locator's guide is kept, so Error stays on one line.
                if (!string.IsNullOrEmpty(guide))
                {
                    int nl = guide.IndexOf('\n');
                    if (nl >= 0) firstLine = guide.Substring(0, nl).Trim();
                    else firstLine = guide.Trim();
                }
                r.Ok    = false;
                r.Error = "ffmpeg 가 없어 " + fmtLabel + " 를 만들지 못합니다. " + firstLine;
                return r;
            }

            string encoder = "";
            if (f == "avif")
            {
                // A null list gives libaom-av1, as PickAv1Encoder treats it. An empty list gives
                // "" and stops here.
                encoder = PickAv1Encoder(listedEncoders!);
                if (encoder == "")
                {
                    r.Ok    = false;
                    r.Error = "이 ffmpeg 에는 AV1 인코더(libsvtav1·libaom-av1)가 없습니다";
                    return r;
                }
            }

            // 내는 폴더 만들기
            string? dir = Path.GetDirectoryName(output);
            // A bare file name has no directory part, so nothing is created and ffmpeg writes
            // relative to the current directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var args = BuildArgs(input, output, f, quality, encoder);

            var psi = new ProcessStartInfo
            {
                FileName               = found.Path,
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true,
            };
            // ArgumentList passes each item as its own argument, so paths with spaces need no
            // manual quoting.
            foreach (var a in args) psi.ArgumentList.Add(a);

            var proc = new Process { StartInfo = psi };
            try
            {
                proc.Start();
            }
            catch (Exception e)
            {
                r.Ok    = false;
                r.Error = "ffmpeg 를 열지 못했습니다: " + e.Message;
                return r;
            }

            // stderr 를 미리 읽어 둔다.
            var errTask = proc.StandardError.ReadToEndAsync();

            // Reading stderr starts before the wait, so ffmpeg cannot stall on a full stderr pipe
            // while this waits. The limit is 120,000 ms; on timeout the whole process tree is
            // killed and any kill error is ignored.
            if (!proc.WaitForExit(1 * 1000 * 120))
            {
                try { proc.Kill(true); } catch { }
                r.Ok    = false;
                r.Error = "120초 안에 안 끝났습니다";
                return r;
            }

            // The process has exited here, so this read finishes without blocking for long.
            string err = errTask.GetAwaiter().GetResult();
            int code = proc.ExitCode;

            // Exit code 0 alone is not enough; the output file must also exist and be non-empty.
            if (code == 0 && File.Exists(output) && new FileInfo(output).Length > 0)
            {
                r.Ok      = true;
                r.Output  = output;
                r.Encoder = f == "webp" ? "libwebp" : encoder;
                return r;
            }

            // stderr 의 마지막 비지 않은 줄을 오류로 쓴다
            string msg = "";
            if (!string.IsNullOrEmpty(err))
            {
                // Splitting on '\n' and trimming each line also removes a trailing '\r' from
                // Windows line ends.
                string[] lines = err.Split('\n');
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    string ln = lines[i].Trim();
                    if (ln.Length > 0) { msg = ln; break; }
                }
            }
            // With no stderr text, the message is the exit code, e.g. "종료코드 1". Otherwise the last
            // line is cut to 160 characters.
            if (msg.Length == 0) msg = "종료코드 " + code.ToString(CultureInfo.InvariantCulture);
            else if (msg.Length > 160) msg = msg.Substring(0, 160);

            r.Ok    = false;
            r.Error = msg;
            return r;
        }
    }
}
