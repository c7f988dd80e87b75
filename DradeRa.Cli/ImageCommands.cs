/*
 * Turns the image, PDF and media commands into a job for a separate worker executable, runs it,
 * and prints what comes back. Run checks the arguments and rewrites img-shrink into img-convert
 * with preset settings. It then builds a JobRequest that carries only the options that were set,
 * picks the worker through WorkerFor, and prints a line whenever the reported item changes. The
 * finished JobResult goes to PrintItems, which prints a layout for each command using the Text,
 * Bytes, Duration and Tracks readers. Exit codes are 7 for usage problems, 2 when nothing was
 * produced, 1 for partial failure and 0 for full success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using DradeRa.Contracts;
using DradeRa.Core.Workers;
using DradeRa.Ui;

namespace DradeRa.Cli;

public static class ImageCommands
{
    public const string WorkerFileName = "dradera-worker-image.exe";

    public const string PdfWorkerFileName = "dradera-worker-pdf.exe";

    public const string MediaWorkerFileName = "dradera-worker-media.exe";

    /// <summary>
    /// Matches nine command names, including the PDF and media ones, so every command that Run
    /// handles passes this test.
    /// </summary>
    public static bool IsImageCommand(string command)
    {
        return command == "img-info" || command == "img-convert" || command == "img-resize" ||
               command == "img-rotate" || command == "img-topdf" || command == "pdf-info" ||
               command == "media-info" || command == "img-ocr" || command == "img-shrink";
    }

    /// <summary>
    /// media-info goes to the media worker, and img-topdf and pdf-info go to the PDF worker. Every
    /// other command goes to the image worker, which includes img-shrink because Run has already
    /// renamed it to img-convert.
    /// </summary>
    private static string WorkerFor(string command)
    {
        if (command == "media-info")
        {
            return MediaWorkerFileName;
        }

        return (command == "img-topdf" || command == "pdf-info") ? PdfWorkerFileName : WorkerFileName;
    }

    /// <summary>
    /// 작업 요청을 만들어 워커에 보내고, 결과를 화면에 적는다.
    /// 선택하지 않은 옵션은 보내지 않는다. 0이나 false 는 '지정하지 않음'이다.
    /// </summary>
    public static int Run(string command, List<string> inputs, string outputDir, string format,
        int quality, int maxWidth, int maxHeight, int degrees, bool flipH, bool flipV,
        string shrinkPreset = null)
    {
        if (command == "img-shrink")
        {
            // When the lookup yields null, the "shrink.mail" preset is used instead. Code 7 is
            // returned only if that preset is missing too.
            ShrinkPreset preset = ImageShrink.ById(shrinkPreset) ?? ImageShrink.ById("shrink.mail");
            if (preset == null)
            {
                Console.WriteLine("줄이는 프리셋을 찾지 못했습니다");
                return 7;
            }

            Console.WriteLine("프리셋: {0} — {1}", preset.Label, ImageShrink.Summary(preset));
            // The rename happens before the input checks and option building, so everything below
            // treats the job as img-convert. Quality is always replaced by the preset's. maxWidth
            // is replaced only when the preset's is positive, so a user's width stays otherwise.
            // format is replaced unless the preset says "keep".
            command = "img-convert";
            quality = preset.Quality;
            if (preset.MaxWidth > 0)
            {
                maxWidth = preset.MaxWidth;
            }

            if (preset.Format != "keep")
            {
                format = preset.Format;
            }
        }

        // This check runs after the preset block, so a shrink call with no inputs still prints the
        // preset line before failing.
        if (inputs.Count == 0)
        {
            Console.WriteLine("손질할 그림이나 폴더를 지정해 주세요");
            return 7;
        }

        // Commands that only inspect need no output location. For img-ocr an output path is
        // optional, and PrintItems uses it to decide between writing a file and printing the text.
        bool inspecting = command == "img-info" || command == "pdf-info" || command == "media-info" ||
                          command == "img-ocr";
        if (!inspecting && string.IsNullOrEmpty(outputDir))
        {
            Console.WriteLine("결과를 둘 곳을 -o: 로 정해 주세요");
            Console.WriteLine("  보기: dradera img-resize 사진폴더 -o:작은사진 -w:1920");
            Console.WriteLine("       dradera img-topdf 사진폴더 -o:묶음.pdf");
            return 7;
        }

        string workerPath = WorkerHost.ResolvePath(WorkerFor(command));

        JobRequest job = WorkerHost.MakeJob(command, inputs, outputDir);
        // For img-ocr the format argument carries the language. The same value is also sent under
        // "format" two lines below.
        if (command == "img-ocr")
        {
            AddOption(job, "lang", format);
        }

        AddOption(job, "format", format);
        AddOption(job, "quality", quality);
        AddOption(job, "maxWidth", maxWidth);
        AddOption(job, "maxHeight", maxHeight);
        AddOption(job, "degrees", degrees);
        if (flipH)
        {
            AddOption(job, "flipH", true);
        }

        if (flipV)
        {
            AddOption(job, "flipV", true);
        }

        // The delegate captures lastItem and prints only when the current item changes, so
        // repeated reports for one file give one line. Current is zero-based: Current 0 with Total
        // 5 prints "1/5", and a missing Total shows 0.
        string lastItem = string.Empty;
        WorkerRunResult run = WorkerHost.Run(workerPath, job,
            delegate(JobProgress p)
            {
                if (p.CurrentItem != null && p.CurrentItem != lastItem)
                {
                    lastItem = p.CurrentItem;
                    Console.WriteLine("  {0} {1}/{2} {3}", p.Phase, (p.Current ?? 0) + 1, p.Total ?? 0,
                        p.CurrentItem);
                }
            },
            CliCancel.Token);

        // A null Result means the worker gave back no result at all. The error label and any
        // standard error text are printed, and 2 is returned.
        if (run.Result == null)
        {
            Console.WriteLine("그림 손질이 되지 않았습니다: {0}", Labels.ErrorText(run.Error));
            if (run.StandardError.Length > 0)
            {
                Console.WriteLine("  {0}", run.StandardError);
            }

            return 2;
        }

        // outputDir is null for the inspecting commands. Passing an empty string makes the OCR
        // branch print the text instead of checking for a file.
        PrintItems(command, run.Result, outputDir ?? string.Empty);

        if (run.Result.Failed.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine(command == "img-ocr" ? "읽지 못한 것 {0}개:" : "손질하지 못한 것 {0}개:",
                run.Result.Failed.Count);
            for (int i = 0; i < run.Result.Failed.Count; i++)
            {
                Console.WriteLine("  - {0}: {1}", run.Result.Failed[i].Path, run.Result.Failed[i].Reason);
            }
        }

        // When the run is not Ok, 2 is returned if no item came back and 1 if some did. When the
        // run is Ok, 1 is still returned if any input failed.
        if (!run.Ok)
        {
            if (run.Result.Items.Count == 0)
            {
                Console.WriteLine(command == "img-ocr" ? "한 장도 읽지 못했습니다" : "한 장도 손질하지 못했습니다");
                return 2;
            }

            return 1;
        }

        return run.Result.Failed.Count > 0 ? 1 : 0;
    }

    /// <summary>
    /// Each command branch prints and returns. The final block covers img-convert, img-resize and
    /// img-rotate, which all report an output file with its size.
    /// </summary>
    private static void PrintItems(string command, JobResult result, string outputPath)
    {
        if (command == "media-info")
        {
            Console.WriteLine();
            Console.WriteLine("{0,-7} {1,10}  {2,-24}  {3}", "파일 형식", "길이", "스트림", "이름");
            Console.WriteLine(new string('-', 78));
            for (int i = 0; i < result.Items.Count; i++)
            {
                JsonElement item = result.Items[i];
                Console.WriteLine("{0,-7} {1,10}  {2,-24}  {3}",
                    Text(item, "container"), Duration(item), Tracks(item),
                    Path.GetFileName(Text(item, "path")));
                string note = Text(item, "note");
                if (note.Length > 0)
                {
                    Console.WriteLine("        ⚠ {0}", note);
                }
            }

            Console.WriteLine();
            Console.WriteLine("{0}개", result.Items.Count);
            Console.WriteLine("⚠ 재생·변환·자르기는 아직 못 합니다. 들여다보기만 됩니다.");
            return;
        }

        if (command == "pdf-info")
        {
            Console.WriteLine();
            Console.WriteLine("{0,6} {1,-6} {2,-6}  {3}", "쪽", "판", "암호", "이름");
            Console.WriteLine(new string('-', 70));
            for (int i = 0; i < result.Items.Count; i++)
            {
                JsonElement item = result.Items[i];
                string note = Text(item, "note");
                // "걸림" is printed only when "encrypted" is the JSON literal true. A missing or
                // false value prints "없음".
                Console.WriteLine("{0,6} {1,-6} {2,-6}  {3}{4}",
                    Text(item, "pages"), Text(item, "version"),
                    item.TryGetProperty("encrypted", out JsonElement locked) && locked.ValueKind == JsonValueKind.True ? "걸림" : "없음",
                    Path.GetFileName(Text(item, "path")),
                    note.Length > 0 ? "  (" + note + ")" : string.Empty);
            }

            // This second pass runs after the table so the warnings don't break it up. Items whose
            // "meta" is missing, not an array, or empty are skipped.
            for (int i = 0; i < result.Items.Count; i++)
            {
                JsonElement item = result.Items[i];
                JsonElement meta;
                if (!item.TryGetProperty("meta", out meta) || meta.ValueKind != JsonValueKind.Array ||
                    meta.GetArrayLength() == 0)
                {
                    continue;
                }

                Console.WriteLine();
                Console.WriteLine("⚠ {0} 안에 이런 것이 남아 있습니다:", Path.GetFileName(Text(item, "path")));
                foreach (JsonElement found in meta.EnumerateArray())
                {
                    Console.WriteLine("    " + (found.GetString() ?? string.Empty));
                }

                Console.WriteLine("  남에게 보내실 것이면 dradera pdf-clean 으로 지우실 수 있습니다.");
            }

            Console.WriteLine();
            Console.WriteLine("{0}개", result.Items.Count);
            return;
        }

        if (command == "img-topdf")
        {
            Console.WriteLine();
            for (int i = 0; i < result.Items.Count; i++)
            {
                JsonElement item = result.Items[i];
                Console.WriteLine("  {0}  ({1}쪽, {2}바이트)",
                    Path.GetFileName(Text(item, "output")), Text(item, "pages"), Bytes(item, "bytes"));
            }

            return;
        }

        if (command == "img-ocr")
        {
            if (outputPath.Length > 0)
            {
                // Adds up "lines" from each item and skips values that do not parse as integers.
                // Text turns a JSON number like 12 into "12", so numeric fields parse here.
                int linesTotal = 0;
                for (int i = 0; i < result.Items.Count; i++)
                {
                    int l;
                    if (int.TryParse(Text(result.Items[i], "lines"), NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                    {
                        linesTotal += l;
                    }
                }

                Console.WriteLine();
                // 글은 읽었는데 담지 못한 때를 '만들었습니다' 하고 말하지 않는다.
                if (!File.Exists(outputPath))
                {
                    Console.WriteLine("글은 읽었는데 파일로 담지 못했습니다: {0}", outputPath);
                    Console.WriteLine("{0}장 · {1}줄", result.Items.Count, linesTotal);
                    return;
                }

                // Reached only when the output path exists on disk once the worker finishes.
                Console.WriteLine("만들었습니다: {0}", outputPath);
                Console.WriteLine("{0}장 · {1}줄", result.Items.Count, linesTotal);
                return;
            }

            // 파일에 묶지 않을 때는 글을 그대로 보여 준다.
            Console.WriteLine();
            // Each item's block shows the file name, the line count and the language, then the
            // text itself, then any note.
            for (int i = 0; i < result.Items.Count; i++)
            {
                JsonElement item = result.Items[i];
                string note = Text(item, "note");

                Console.WriteLine("── {0} ({1}줄 · {2}) ──", Path.GetFileName(Text(item, "path")),
                    Text(item, "lines"), Text(item, "language"));
                string text = Text(item, "text");
                if (text.Length > 0)
                {
                    Console.WriteLine(text);
                }

                if (note.Length > 0)
                {
                    Console.WriteLine("  " + note);
                }

                Console.WriteLine();
            }

            Console.WriteLine("{0}개", result.Items.Count);
            return;
        }

        if (command == "img-info")
        {
            Console.WriteLine();
            Console.WriteLine("{0,10} {1,-8} {2,4}  {3}", "크기", "형식", "방향", "이름");
            Console.WriteLine(new string('-', 70));
            for (int i = 0; i < result.Items.Count; i++)
            {
                JsonElement item = result.Items[i];
                Console.WriteLine("{0,10} {1,-8} {2,4}  {3}", Text(item, "width") + "x" + Text(item, "height"),
                    Text(item, "format"), Text(item, "exifOrientation"), Path.GetFileName(Text(item, "path")));
            }

            Console.WriteLine();
            Console.WriteLine("{0}장", result.Items.Count);
            return;
        }

        // The item count is printed as "장" here, the same unit as img-info.
        Console.WriteLine();
        for (int i = 0; i < result.Items.Count; i++)
        {
            JsonElement item = result.Items[i];
            Console.WriteLine("  {0}  ({1}x{2}, {3}바이트)", Path.GetFileName(Text(item, "output")),
                Text(item, "width"), Text(item, "height"), Bytes(item, "bytes"));
        }

        Console.WriteLine();
        Console.WriteLine("{0}장 손질했습니다", result.Items.Count);
    }

    /// <summary>
    /// Returns "모름" when seconds is missing, not a number, or not positive. 125 seconds gives
    /// "2:05" and 3725 gives "1:02:05". Because hours come from TotalHours, 90000 seconds gives
    /// "25:00:00" rather than wrapping into days.
    /// </summary>
    private static string Duration(JsonElement e)
    {
        JsonElement s;
        double seconds;
        if (!e.TryGetProperty("seconds", out s) || !s.TryGetDouble(out seconds) || seconds <= 0)
        {
            return "모름";
        }

        var t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", t.Minutes, t.Seconds);
    }

    /// <summary>
    /// Each track becomes kind, then codec, then either WxH or a sample rate, with parts left out
    /// when missing. Dimensions win when both width and height are positive. For example, two
    /// tracks give "video h264 1920x1080 · audio aac 48000Hz". A missing or non-array "tracks"
    /// gives an empty string.
    /// </summary>
    private static string Tracks(JsonElement e)
    {
        JsonElement tracks;
        if (!e.TryGetProperty("tracks", out tracks) || tracks.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        foreach (JsonElement t in tracks.EnumerateArray())
        {
            string kind = t.TryGetProperty("kind", out JsonElement k) ? (k.GetString() ?? "") : "";
            string codec = t.TryGetProperty("codec", out JsonElement c) ? (c.GetString() ?? "") : "";
            int width = t.TryGetProperty("width", out JsonElement w) && w.TryGetInt32(out int wi) ? wi : 0;
            int height = t.TryGetProperty("height", out JsonElement h) && h.TryGetInt32(out int hi) ? hi : 0;
            int rate = t.TryGetProperty("sampleRate", out JsonElement r) && r.TryGetInt32(out int ri) ? ri : 0;

            string item = kind;
            if (codec.Length > 0)
            {
                item += " " + codec;
            }

            if (width > 0 && height > 0)
            {
                item += " " + width.ToString(CultureInfo.InvariantCulture) + "x" +
                        height.ToString(CultureInfo.InvariantCulture);
            }
            else if (rate > 0)
            {
                item += " " + rate.ToString(CultureInfo.InvariantCulture) + "Hz";
            }

            parts.Add(item);
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns an empty string for a missing property. Non-string values come back as their JSON
    /// text, so a number 1080 becomes "1080".
    /// </summary>
    private static string Text(JsonElement element, string name)
    {
        JsonElement v;
        if (!element.TryGetProperty(name, out v))
        {
            return string.Empty;
        }

        return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? string.Empty) : v.ToString();
    }

    /// <summary>
    /// Formats the value with invariant thousands separators, so 1234567 becomes "1,234,567". A
    /// missing value or one that isn't a 64-bit integer prints "?".
    /// </summary>
    private static string Bytes(JsonElement element, string name)
    {
        JsonElement v;
        long n;
        return element.TryGetProperty(name, out v) && v.TryGetInt64(out n)
            ? n.ToString("N0", CultureInfo.InvariantCulture)
            : "?";
    }

    /// <summary>
    /// Serializing and parsing again turns the string into a JSON string element. Clone keeps the
    /// element usable apart from the JsonDocument it came from. Null or empty values are not sent.
    /// </summary>
    private static void AddOption(JobRequest job, string key, string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            job.Options[key] = JsonDocument.Parse(JsonSerializer.Serialize(value)).RootElement.Clone();
        }
    }

    /// <summary>
    /// Zero counts as not set and is never sent, so degrees 0 or quality 0 leave the option out.
    /// Negative values are still sent.
    /// </summary>
    private static void AddOption(JobRequest job, string key, int value)
    {
        if (value != 0)
        {
            job.Options[key] = JsonDocument.Parse(value.ToString(CultureInfo.InvariantCulture)).RootElement.Clone();
        }
    }

    /// <summary>
    /// Only true is sent. false is left out, and the worker gets no flip key at all.
    /// </summary>
    private static void AddOption(JobRequest job, string key, bool value)
    {
        if (value)
        {
            job.Options[key] = JsonDocument.Parse("true").RootElement.Clone();
        }
    }
}
