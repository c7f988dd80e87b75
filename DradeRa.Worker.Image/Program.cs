using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
using DradeRa.Contracts;
using DradeRa.Core.Media;
using DradeRa.Core.Ops;
using DradeRa.Media;

namespace DradeRa.Worker.Image;

/// <summary>
/// 그림 고장꾼. 일감을 줄로 받아 그림을 손질하고, 보고·건진 것을 줄로 돌려준다.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);

        if (args.Length >= 1 && args[0] == "--selftest")
        {
            return SelfTest();
        }

        var line = Console.In.ReadLine();
        if (string.IsNullOrWhiteSpace(line))
        {
            Console.Error.WriteLine("일감을 받지 못했습니다");
            Emit(new JobResult { Id = string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }

        JobRequest job;
        try { job = WorkerJson.Read<JobRequest>(line); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("일감을 알아볼 수 없습니다: " + ex.Message);
            Emit(new JobResult { Id = string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }
        if (job == null || string.IsNullOrEmpty(job.Op))
        {
            Console.Error.WriteLine("일감에 할 일(op)이 없습니다");
            Emit(new JobResult { Id = job?.Id ?? string.Empty, Ok = false });
            return WorkerExitCode.Fatal;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new JobResult { Id = job.Id };
        try
        {
            switch (job.Op)
            {
                case "img-info": RunInfo(job, result); break;
                case "img-caps": RunCaps(result); break;
                case "img-convert":
                case "img-resize":
                case "img-rotate": RunTransform(job, result); break;
                case "img-ocr": RunOcr(job, result); break;
                default:
                    Console.Error.WriteLine("모르는 할 일입니다: " + job.Op);
                    result.Ok = false;
                    result.Failed.Add(new JobFailure { Path = job.Op, Reason = "모르는 할 일" });
                    result.ElapsedMs = sw.ElapsedMilliseconds;
                    Emit(result);
                    return WorkerExitCode.Fatal;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = ex.Message });
            result.ElapsedMs = sw.ElapsedMilliseconds;
            Emit(result);
            return WorkerExitCode.Fatal;
        }

        result.ElapsedMs = sw.ElapsedMilliseconds;
        Emit(result);
        if (!result.Ok) return WorkerExitCode.Fatal;
        return result.Failed.Count > 0 ? WorkerExitCode.PartialFailure : WorkerExitCode.Ok;
    }

    /// <summary>손에 쥔 그림에 말을 씌운다. 못 읽은 그림은 묶음을 통째로 멈추지 않고 빈자리로 적는다.</summary>
    private static void RunOcr(JobRequest job, JobResult result)
    {
        var files = ImageOps.CollectImages(job.Input);
        if (files.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "읽을 그림이 없습니다" });
            return;
        }

        var lang = OptionString(job, "lang") ?? string.Empty;
        var pages = new List<OcrPage>();
        for (var i = 0; i < files.Count; i++)
        {
            var path = files[i];
            Report(job.Id, "읽기", i, files.Count, Path.GetFileName(path));
            var ocr = WindowsOcr.Read(path, string.IsNullOrEmpty(lang) ? null : lang);
            if (!ocr.Ok)
            {
                result.Failed.Add(new JobFailure { Path = path, Reason = ocr.Error });
                continue;
            }
            pages.Add(new OcrPage
            {
                Name = Path.GetFileName(path),
                Lines = ocr.LineCount,
                Language = ocr.Language,
                Text = ocr.Text,
                Note = ocr.Error
            });
            result.Items.Add(ToJson(new Dictionary<string, object?>
            {
                ["path"] = path,
                ["text"] = ocr.Text,
                ["lines"] = ocr.LineCount,
                ["language"] = ocr.Language,
                ["note"] = ocr.Error
            }));
        }

        var output = job.Output ?? string.Empty;
        if (output.Length > 0)
        {
            // UTF-8 BOM — 윈도 메모장이 글을 ANSI 로 알아보는 것을 막는다.
            var joined = OptionBool(job, "joined") ? OcrTranscript.Join(pages) : OcrTranscript.Render(pages);
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(output));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(output, joined, new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                result.Failed.Add(new JobFailure { Path = output, Reason = ex.Message });
            }
        }

        result.Ok = result.Items.Count > 0 || result.Failed.Count == 0;
    }

    private static void RunInfo(JobRequest job, JobResult result)
    {
        var files = ImageOps.CollectImages(job.Input);
        if (files.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "볼 그림이 없습니다" });
            return;
        }

        // 건진 그림 하나가 묶음 전체를 멈추게 해서는 안 된다 — 못 건진 것은 failed 로, 건진 것은 items 로.
        // 그림마다 다른 칸에 결과를 놓으니 꾼 수만큼 동시에 돌려도 자리 다툼이 없다.
        var slots = new JsonElement?[files.Count];
        var fails = new JobFailure?[files.Count];
        var done = 0;
        ParallelRunner.ForEach(files, 0, System.Threading.CancellationToken.None, (i, path) =>
        {
            try
            {
                var loaded = ImageOps.Load(path);
                slots[i] = ToJson(new Dictionary<string, object?>
                {
                    ["path"] = path,
                    ["width"] = loaded.Bitmap.PixelWidth,
                    ["height"] = loaded.Bitmap.PixelHeight,
                    // 저장된 가로·세로 — width/height 는 돌림 뒤라 EXIF 로 눕은 JPEG 에서 저장본과 다르다
                    ["storedWidth"] = loaded.OriginalWidth,
                    ["storedHeight"] = loaded.OriginalHeight,
                    ["format"] = loaded.Format,
                    ["frames"] = loaded.FrameCount,
                    ["exifOrientation"] = loaded.ExifOrientation,
                    ["dpiX"] = loaded.DpiX,
                    ["dpiY"] = loaded.DpiY,
                    ["bytes"] = new FileInfo(path).Length
                });
            }
            catch (Exception ex)
            {
                fails[i] = new JobFailure { Path = path, Reason = ex.Message };
            }
            finally
            {
                var current = Interlocked.Increment(ref done);
                Report(job.Id, "살펴보기", current - 1, files.Count, Path.GetFileName(path));
            }
        });
        for (var i = 0; i < files.Count; i++)
        {
            if (slots[i].HasValue) result.Items.Add(slots[i]!.Value);
            if (fails[i] is not null) result.Failed.Add(fails[i]!);
        }
        result.Ok = result.Items.Count > 0;
    }

    private static void RunTransform(JobRequest job, JobResult result)
    {
        var files = ImageOps.CollectImages(job.Input);
        if (files.Count == 0)
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "손질할 그림이 없습니다" });
            return;
        }
        if (string.IsNullOrEmpty(job.Output))
        {
            result.Ok = false;
            result.Failed.Add(new JobFailure { Path = string.Empty, Reason = "결과를 둘 곳이 없습니다" });
            return;
        }

        var outDir = job.Output!;
        var toExt = OptionString(job, "format");
        var quality = OptionInt(job, "quality", 90);
        var maxWidth = OptionInt(job, "maxWidth", 0);
        var maxHeight = OptionInt(job, "maxHeight", 0);
        var degrees = OptionInt(job, "degrees", 0);
        var brightness = OptionInt(job, "brightness", 0);
        var contrast = OptionInt(job, "contrast", 0);
        var saturation = OptionInt(job, "saturation", 0);
        var cropX = OptionInt(job, "cropX", 0);
        var cropY = OptionInt(job, "cropY", 0);
        var cropW = OptionInt(job, "cropW", 0);
        var cropH = OptionInt(job, "cropH", 0);
        var flipH = OptionBool(job, "flipH");
        var flipV = OptionBool(job, "flipV");

        Directory.CreateDirectory(outDir);

        // 결과 자리마다 먼저 맡은 그림을 적어 둔다 — 이름이 겹치면 뒤의 것이 앞의 것을 덮지 않게 한다
        var targets = new string[files.Count];
        var owners = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var k = 0; k < files.Count; k++)
        {
            var ext = string.IsNullOrEmpty(toExt) ? Path.GetExtension(files[k]) : (toExt.StartsWith('.') ? toExt : "." + toExt);
            targets[k] = Path.Combine(outDir, Path.GetFileNameWithoutExtension(files[k]) + ext);
            owners.TryAdd(Path.GetFullPath(targets[k]), k);
        }

        // 손질은 한 그림 = 한 칸이다. 결과는 그림마다 다른 칸에 놓이니 동시에 돌려도 자리 다툼이 없다.
        var madeItems = new JsonElement?[files.Count];
        var madeFails = new JobFailure?[files.Count];
        var reported = 0;
        ParallelRunner.ForEach(files, 0, System.Threading.CancellationToken.None, (i, src) =>
        {
        try
        {
            var loaded = ImageOps.Load(src);
            var bmp = loaded.Bitmap;
            if (cropW > 0 && cropH > 0)
            {
                bmp = ImageOps.CropTo(bmp, cropX, cropY, cropW, cropH);
            }
            if (brightness != 0 || contrast != 0 || saturation != 0)
            {
                bmp = ImageOps.Adjust(bmp, brightness, contrast, saturation);
            }
            if (maxWidth > 0 || maxHeight > 0)
            {
                bmp = ImageOps.Resize(bmp, maxWidth, maxHeight);
            }
            if (degrees != 0 || flipH || flipV)
            {
                bmp = ImageOps.Rotate(bmp, degrees, flipH, flipV);
            }

            var target = targets[i];
            var ext = Path.GetExtension(target);
            if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
            {
                // 손질한 결과를 원본 자리에 둔다 — 원본이 조용히 덮인다. 여기서 막아 원본 묶음을 지킨다
                madeFails[i] = new JobFailure { Path = src, Reason = "결과가 원본과 같은 자리입니다. 다른 폴더를 정해 주세요" };
                return;
            }
            if (owners[Path.GetFullPath(target)] != i)
            {
                madeFails[i] = new JobFailure { Path = src, Reason = "다른 그림과 결과 이름이 겹칩니다: " + target };
                return;
            }
            if (ImageViaFfmpeg.IsFfmpegFormat(ext))
            {
                // WIC 가 못 쓰는 형식은 손질한 것을 임시 PNG 로 풀어 두고 ffmpeg 으로 옮긴다.
                var stage = Path.Combine(Path.GetTempPath(), "dradera-still-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    ImageOps.Save(bmp, stage, 100);              // PNG 는 무손실 — 질(quality)은 옮기기에 맡긴다
                    var converted = ImageViaFfmpeg.Convert(stage, target, ext.TrimStart('.'), quality);
                    if (!converted.Ok) { madeFails[i] = new JobFailure { Path = src, Reason = converted.Error }; return; }
                }
                finally
                {
                    try { File.Delete(stage); } catch { /* 임시 그림을 못 지웠어도 끝낸다 */ }
                }
            }
            else
            {
                ImageOps.Save(bmp, target, quality);
            }

            madeItems[i] = ToJson(new Dictionary<string, object?>
            {
                ["source"] = src,
                ["output"] = target,
                ["width"] = bmp.PixelWidth,
                ["height"] = bmp.PixelHeight,
                ["sourceWidth"] = loaded.Bitmap.PixelWidth,
                ["sourceHeight"] = loaded.Bitmap.PixelHeight,
                ["bytes"] = new FileInfo(target).Length
            });
        }
        catch (Exception ex)
        {
            madeFails[i] = new JobFailure { Path = src, Reason = ex.Message };
        }
        finally
        {
            var current = Interlocked.Increment(ref reported);
            Report(job.Id, "손질", current - 1, files.Count, Path.GetFileName(src));
        }
        });
        for (var i = 0; i < files.Count; i++)
        {
            if (madeItems[i].HasValue) result.Items.Add(madeItems[i]!.Value);
            if (madeFails[i] is not null) result.Failed.Add(madeFails[i]!);
        }
        result.Ok = result.Items.Count > 0;
    }

    // ----- 잔챙이 -----

    private static string? OptionString(JobRequest job, string key)
    {
        if (!job.Options.TryGetValue(key, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static int OptionInt(JobRequest job, string key, int fallback)
    {
        if (!job.Options.TryGetValue(key, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        return fallback;
    }

    private static bool OptionBool(JobRequest job, string key)
    {
        if (!job.Options.TryGetValue(key, out var v)) return false;
        return v.ValueKind == JsonValueKind.True;
    }

    private static void Report(string id, string phase, long current, long total, string item)
    {
        Console.Out.WriteLine(WorkerJson.Write(new Contracts.JobProgress
        {
            Id = id, Phase = phase, Current = current, Total = total, CurrentItem = item
        }));
        Console.Out.Flush();
    }

    private static void Emit(JobResult result)
    {
        Console.Out.WriteLine(WorkerJson.Write(result));
        Console.Out.Flush();
    }

    /// <summary>보기·고치기가 어떤 꼴의 그림을 붙잡을 수 있는지 검표시킨다.</summary>
    private static void RunCaps(JobResult result)
    {
        foreach (var (fmt, bytes, _) in ImageCodecProbe.ImageMagics)
        {
            bool? readOk;
            string detail;
            try
            {
                using var ms = new MemoryStream(ImageCodecProbe.ProbeBytes(bytes));
                BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                readOk = true;
                detail = "읽었습니다";
            }
            catch (Exception ex)
            {
                // null = 검표를 끝내지 못함 — no 로 단정하지 않는다
                readOk = ImageCodecProbe.ClassifyProbeFailure(ex);
                var inner = (ex.InnerException ?? ex).Message;
                detail = inner.Length > 80 ? inner[..80] : inner;
            }
            result.Items.Add(ToJson(new Dictionary<string, object?>
            {
                ["format"] = fmt,
                ["canRead"] = readOk,       // true / false / null
                ["detail"] = detail
            }));
        }
        result.Ok = true;
    }

    private static JsonElement ToJson(Dictionary<string, object?> map)
    {
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(map, WorkerJson.Options));
        return doc.RootElement.Clone();
    }

    // ----- 자기검사 -----

    private static int SelfTest()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dradera-image-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // 이름에 한글을 넣어 본다 — 한글 경로에서도 읽고 쓰는지 본다
            var png = Path.Combine(dir, "한글이름.png");
            MakeTestPng(png, 40, 20);

            var loaded = ImageOps.Load(png);
            if (loaded.Bitmap.PixelWidth != 40 || loaded.Bitmap.PixelHeight != 20)
            {
                Console.Error.WriteLine("자기검사 실패: 크기를 잘못 읽었습니다");
                return 2;
            }

            // 줄이기 — 가로폭으로 줄이면 세로는 비례해서 내려온다
            var resized = ImageOps.Resize(loaded.Bitmap, 20, 0);
            if (resized.PixelWidth != 20 || resized.PixelHeight != 10)
            {
                Console.Error.WriteLine($"자기검사 실패: 줄인 크기가 {resized.PixelWidth}x{resized.PixelHeight} 입니다");
                return 2;
            }

            // 90도 돌림 — 가로와 세로가 뒤집힌다
            var rotated = ImageOps.Rotate(loaded.Bitmap, 90, false, false);
            if (rotated.PixelWidth != 20 || rotated.PixelHeight != 40)
            {
                Console.Error.WriteLine($"자기검사 실패: 돌린 크기가 {rotated.PixelWidth}x{rotated.PixelHeight} 입니다");
                return 2;
            }

            // 다른 꼴로 묻기 — JPEG 으로 저장해 보고, 그 파일을 다시 읽는다
            var jpg = Path.Combine(dir, "결과.jpg");
            ImageOps.Save(loaded.Bitmap, jpg, 90);
            if (!File.Exists(jpg) || new FileInfo(jpg).Length == 0)
            {
                Console.Error.WriteLine("자기검사 실패: JPEG 이 안 나왔습니다");
                return 2;
            }
            var again = ImageOps.Load(jpg);
            if (again.Bitmap.PixelWidth != 40 || again.Bitmap.PixelHeight != 20)
            {
                Console.Error.WriteLine("자기검사 실패: 다시 읽은 크기가 다릅니다");
                return 2;
            }

            Console.Error.WriteLine("자기검사 통과: 읽기·줄이기·돌리기·저장 넷 다 됩니다");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("자기검사 실패: " + ex.Message);
            return 2;
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch { /* 남겨도 된다 */ }
        }
    }

    private static void MakeTestPng(string path, int width, int height)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                pixels[i + 0] = (byte)(x * 6);
                pixels[i + 1] = (byte)(y * 12);
                pixels[i + 2] = 200;
                pixels[i + 3] = 255;
            }
        var bmp = BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        encoder.Save(fs);
    }
}
