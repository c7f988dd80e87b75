/*
 * Handles command-line listing, testing and creation for formats that hold one compressed stream.
 * Listing and testing both decompress the whole input to learn its unpacked size, streaming when
 * PackedStream allows it and otherwise unpacking into memory. Creation checks the target packing
 * and that there is exactly one source file, then hands the work to CompressOperation. Results go
 * to the console: 0 means success, 2 means missing or unreadable input, and 7 means a refused
 * creation request. PrintNotes prints the lines from PackedTail.TakeLines for the run's mode, but
 * only after a zero exit code.
 */
using System.Globalization;
using DradeRa.Core.Formats;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;
using DradeRa.Ui;

namespace DradeRa.Cli;

/// <summary>
/// .tar.gz · .tar.bz2 · .gz · .bz2 — 파일 하나만 담는 형식.
/// </summary>
public static class PackedCommands
{
    public static bool LooksLikeSinglePacked(string path)
    {
        // A null or empty path counts as not packed, so PackedStream is never asked about it.
        if (string.IsNullOrEmpty(path)) return false;
        var k = PackedStream.PackingOf(path);
        return k != PackedStream.Packing.None;
    }

    public static string InnerName(string path)
    {
        var name = Path.GetFileName(ArchiveBytes.LogicalName(path));
        // Only the first matching suffix is stripped, so "data.tar.gz" becomes "data.tar". A name
        // with none of these suffixes is returned unchanged.
        string[] tails = [".bz2", ".lzma", ".xz", ".zst", ".gz"];
        var inner = name;
        foreach (var t in tails)
        {
            if (name.EndsWith(t, StringComparison.OrdinalIgnoreCase))
            {
                inner = name[..^t.Length];
                break;
            }
        }
        // A name that is only a suffix, such as ".gz", leaves an empty string, so a fixed label is
        // used instead.
        return string.IsNullOrEmpty(inner) ? "내용" : inner;
    }

    public static int RunList(string archivePath)
    {
        if (!File.Exists(archivePath))
        {
            Console.WriteLine("파일을 찾을 수 없습니다: {0}", archivePath);
            return 2;
        }
        try
        {
            // The whole stream is decompressed to get the original size. Streaming uses the count
            // returned by the copy, and the in-memory path uses the length of the unpacked buffer.
            var unpackedSize = PackedStream.CanStream(archivePath)
                ? PackedStream.CopyStreaming(archivePath, null, null, CliCancel.Token)
                : PackedStream.Unpack(archivePath).Length;
            var size = ArchiveBytes.TotalLength(archivePath);
            var inner = InnerName(archivePath);
            // Any packing not named here, Gzip included, falls to the GZIP label.
            var kind = PackedStream.PackingOf(archivePath) switch
            {
                PackedStream.Packing.Bzip2 => "BZIP2",
                PackedStream.Packing.Xz => "XZ",
                PackedStream.Packing.LzmaAlone => "LZMA", // .lzma — 7z 계열
                PackedStream.Packing.Zstd => "ZSTD",
                _ => "GZIP"
            };

            Console.WriteLine("압축파일: {0}", archivePath);
            Console.WriteLine("형식: {0} (파일 하나)", kind);
            Console.WriteLine("항목: 1개");
            Console.WriteLine();
            Console.WriteLine("             원래 크기      압축 크기  이름");
            Console.WriteLine("----------------------------------------------------------------------");
            // Sizes use invariant digit grouping, so 1234567 prints as "1,234,567", right-aligned
            // in 14-character columns under the header.
            Console.WriteLine("{0,14}{1,14}  {2}",
                unpackedSize.ToString("N0", CultureInfo.InvariantCulture),
                size.ToString("N0", CultureInfo.InvariantCulture),
                inner);
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure while reading or decompressing ends with code 2, and the message is
            // passed through Labels.ErrorText.
            Console.WriteLine("읽지 못했습니다: {0}", Labels.ErrorText(ex.Message));
            return 2;
        }
    }

    public static int RunTest(string archivePath)
    {
        if (!File.Exists(archivePath))
        {
            Console.WriteLine("파일을 찾을 수 없습니다: {0}", archivePath);
            return 2;
        }
        try
        {
            var size = PackedStream.CanStream(archivePath)
                ? PackedStream.CopyStreaming(archivePath, null, null, CliCancel.Token)
                : PackedStream.Unpack(archivePath).Length;
            // When PackedTail marks the archive as unverified, the message says only that the
            // structure checked out.
            Console.WriteLine(PackedTail.IsUnverified(archivePath)
                ? "구조는 이상 없습니다: {0}바이트"
                : "이상 없습니다: {0}바이트",
                size.ToString("N0", CultureInfo.InvariantCulture));
            return 0;
        }
        catch (NotSupportedException ex)
        {
            // NotSupportedException gives code 2 here. Every other exception goes to
            // Program.SayTestStopped, which supplies the exit code.
            Console.WriteLine("검사하지 못했습니다: {0}", Labels.ErrorText(ex.Message));
            return 2;
        }
        catch (Exception ex)
        {
            return Program.SayTestStopped(ex.Message, archivePath);
        }
    }

    public static void PrintNotes(string[] args, int code)
    {
        // Test mode applies when the first argument is "t" in any case. A null or empty args array
        // means it is not test mode.
        var testMode = args is { Length: > 0 } && string.Equals(args[0], "t", StringComparison.OrdinalIgnoreCase);
        var notes = PackedTail.TakeLines(testMode);
        // Because the loop condition checks for code 0, a failed run prints nothing, although
        // TakeLines has already been called.
        for (var i = 0; code == 0 && i < notes.Count; i++)
        {
            Console.WriteLine(notes[i]);
        }
    }

    /// <summary>
    /// Passing Packing.None lets the archive name decide the packing.
    /// </summary>
    public static int RunCreate(string archivePath, List<string> sources)
        => RunCreate(archivePath, sources, PackedStream.Packing.None);

    public static int RunCreate(string archivePath, List<string> sources,
        PackedStream.Packing forced, int level = 5)
        => RunCreate(archivePath, sources, forced, level, CliCancel.Progress, CliCancel.Token);

    public static int RunCreate(string archivePath, List<string> sources,
        PackedStream.Packing forced, int level, OpProgress progress, CancellationToken token)
    {
        // A forced packing overrides the one implied by the name. For example, "a.gz" forced to Xz
        // is written as xz data under the .gz name, with the warning below.
        var packing = forced != PackedStream.Packing.None
            ? forced
            : PackedStream.PackingOf(archivePath);
        if (forced != PackedStream.Packing.None && PackedStream.PackingOf(archivePath) != forced)
        {
            Console.WriteLine("⚠ 이름은 「{0}」인데 -fmt: 로 {1} 을 말씀하셔서 {1} 로 만듭니다",
                Path.GetFileName(archivePath), forced.ToString().ToLowerInvariant());
        }
        // Only gzip, bzip2, xz and zstd can be written, so LzmaAlone and None stop here with code
        // 7.
        if (packing is not PackedStream.Packing.Gzip and not PackedStream.Packing.Bzip2 and not PackedStream.Packing.Xz and not PackedStream.Packing.Zstd)
        {
            Console.WriteLine("이 형식으로는 아직 만들지 못합니다: {0}",
                Path.GetExtension(archivePath));
            Console.WriteLine("만들 수 있는 것: .zip · .7z · .tar · .tar.gz · .tar.bz2 · .tar.xz · .tar.zst · .gz · .bz2 · .xz · .zst");
            return 7;
        }
        if (sources.Count == 0)
        {
            Console.WriteLine("넣을 파일을 지정해 주세요");
            return 7;
        }

        // 자기 자신을 담지 않도록 — 「입력 파일이 출력과 같음」.
        var refusal = CreateTargetGuard.RefusalIfGiven(sources, archivePath, false);
        if (refusal is not null)
        {
            Console.WriteLine("만들지 못했습니다: " + refusal);
            return 7;
        }

        // 한 단계 형식은 파일 하나뿐.
        if (sources.Count > 1)
        {
            Console.WriteLine("{0} 에는 파일을 하나만 담을 수 있습니다({1}개를 주셨습니다).",
                Path.GetExtension(archivePath), sources.Count);
            Console.WriteLine("여럿을 담으려면 .tar.bz2 나 .zip 으로 만들어 주세요.");
            return 7;
        }
        var input = sources[0];
        // Folders are checked before existence, because File.Exists is false for a directory and
        // would report it as not found.
        if (Directory.Exists(input))
        {
            Console.WriteLine("폴더는 담을 수 없습니다: {0}", input);
            Console.WriteLine("폴더는 .tar.bz2 나 .zip 으로 만들어 주세요.");
            return 7;
        }
        if (!File.Exists(input))
        {
            Console.WriteLine("찾을 수 없습니다: {0}", input);
            return 2;
        }

        // The earlier check limits packing to four kinds, and each maps to its own format string,
        // with "gz" last in the chain.
        var result = CompressOperation.Run(new CompressRequest
        {
            ArchivePath = archivePath,
            Sources = sources,
            Format = packing == PackedStream.Packing.Xz
                ? "xz" : packing == PackedStream.Packing.Zstd
                ? "zst" : packing == PackedStream.Packing.Bzip2 ? "bz2" : "gz",
            Level = level,
        }, progress, token);

        var refused = CreateSay.NotMade(result);
        // A value from CreateSay.NotMade becomes the exit code, and the success lines are skipped.
        if (refused is not null) return refused.Value;

        Console.WriteLine("만들었습니다: {0}", archivePath);
        Console.WriteLine("{0}바이트 → {1}바이트",
            result.TotalUncompressed.ToString("N0", CultureInfo.InvariantCulture),
            result.TotalCompressed.ToString("N0", CultureInfo.InvariantCulture));
        return CreateSay.Tail(result, false);
    }
}
