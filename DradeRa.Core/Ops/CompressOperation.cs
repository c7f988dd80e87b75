using System.IO.Compression;
using DradeRa.Core.Formats.Bzip2;
using DradeRa.Core.Formats.Lzma;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Formats.Tar;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Io;
using ZstdSharp;

namespace DradeRa.Core.Ops;

/// <summary>
/// 압축 파일을 만든다. 만드는 파일은 늘 옆의 작업 파일에 먼저 쓰고, 다 쓴 뒤에 제 이름으로 바꿔 놓는다.
/// </summary>
public static class CompressOperation
{
    private static readonly string[] Formats = { "zip", "7z", "tar", "tgz", "tbz2", "txz", "tzst", "gz", "bz2", "xz", "zst", "sfx" };

    /// <summary>암호를 걸 수 있는 형식인지 — zip(AES-256)과 7z(7zAES).</summary>
    public static bool PasswordSupported(string format) => Shape(format) is "zip" or "7z";

    /// <summary>조각(.001 …)으로 나눠 만들 수 있는 형식인지 — 스스로 풀리는 파일만 못 나눕니다.</summary>
    public static bool VolumeSupported(string format) => Array.IndexOf(Formats, Shape(format)) >= 0 && Shape(format) != "sfx";

    private static string Shape(string? format) => (format ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// <paramref name="path"/> 옆의 작업 파일에 <paramref name="write"/>로 쓴 뒤 제자리로 옮긴다.
    /// 쓰다가 멈추면 작업 파일만 지우고, 이미 있던 파일은 그대로 둔다.
    /// </summary>
    public static void WriteViaTemp(string path, Action<FileStream> write)
    {
        string work = ArchiveConvert.FreshWorkFile(path);
        try
        {
            using (var fs = new FileStream(work, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                write(fs);
            File.Move(work, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(work); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// 주신 파일과 폴더를 펼쳐 한 압축파일로 만듭니다. 만든 파일 자신은 담지 않고, 만드는 동안은 옆의 작업 파일에 쓰므로
    /// 멈추거나 실패하면 이미 있던 파일(조각)은 그대로입니다.
    /// </summary>
    public static CompressResult Run(CompressRequest req, OpProgress? progress, CancellationToken cancellation)
    {
        var result = new CompressResult { ArchivePath = req.ArchivePath };
        string format = Shape(req.Format);
        bool splitting = req.VolumeSize > 0;
        if (Array.IndexOf(Formats, format) < 0) { result.Error = "이 형식으로는 만들지 못합니다: " + req.Format; return result; }
        if (!string.IsNullOrEmpty(req.Password) && !PasswordSupported(format)) { result.Error = "이 형식에는 암호를 걸 수 없습니다: " + format; return result; }
        if (splitting && !VolumeSupported(format)) { result.Error = "이 형식은 조각으로 나누지 못합니다: " + format; return result; }
        result.Error = CreateTargetGuard.RefusalIfGiven(req.Sources, req.ArchivePath, splitting);
        if (result.Error != null) return result;
        var old = splitting && !req.ReplaceOldVolumes ? SplittingStream.ExistingVolumes(req.ArchivePath, 0) : Array.Empty<string>();
        if (old.Count > 0)
        {
            result.Error = "같은 이름의 조각이 이미 있습니다 (" + SplittingStream.SpanText(old) + ") — 덮어쓰지 않았습니다";
            return result;
        }

        int seen = 0;
        var set = CreateSources.Expand(req.Sources, () => cancellation.IsCancellationRequested,
            (count, given) => progress?.Invoke(++seen, req.Sources.Count, given));
        result.NotFound.AddRange(set.NotFound);
        result.Adjusted.AddRange(set.Adjusted);
        if (set.Cancelled) { result.Cancelled = true; return result; }
        result.Error = CreateTargetGuard.Apply(set, req.Sources, req.ArchivePath, splitting, out int excluded);
        if (result.Error != null) return result;
        if (excluded > 0) result.Notices.Add(CreateTargetGuard.ExcludedNote(excluded));
        if (set.Entries.Count == 0)
        {
            result.NothingToPack = true;
            result.Error = "담을 것이 없습니다";
            return result;
        }
        if (format is "gz" or "bz2" or "xz" or "zst" && (set.Entries.Count > 1 || set.Entries[0].IsDirectory))
        {
            result.Error = "." + format + " 에는 파일을 하나만 담을 수 있습니다 — 여럿은 .tar." + format + " 이나 .zip 으로 만들어 주세요";
            return result;
        }

        try
        {
            if (splitting) WriteVolumes(format, set, req, result, cancellation);
            else if (format == "sfx") WriteSfx(set, req, result, cancellation);
            else WriteViaTemp(req.ArchivePath, fs => result.TotalCompressed = Write(format, fs, set, req, result, cancellation));
        }
        catch (OperationCanceledException)
        {
            result.Cancelled = true;
        }
        catch (Exception e)
        {
            result.Error = e.Message;
        }
        return result;
    }

    /// <summary>조각을 작업 이름으로 다 쓴 뒤에야 제 이름(.001 …)으로 옮기고, 남은 예전 조각을 치웁니다.</summary>
    private static void WriteVolumes(string format, CreateSourceSet set, CompressRequest req, CompressResult result, CancellationToken cancellation)
    {
        string work = ArchiveConvert.FreshWorkFile(req.ArchivePath);
        var pieces = new SplittingStream(work, req.VolumeSize);
        try
        {
            using (pieces) result.TotalCompressed = Write(format, pieces, set, req, result, cancellation);
            for (int i = 0; i < pieces.Volumes.Count; i++)
            {
                string final = SplittingStream.VolumePath(req.ArchivePath, i + 1);
                File.Move(pieces.Volumes[i], final, overwrite: true);
                result.Volumes.Add(final);
            }
        }
        finally
        {
            foreach (string piece in pieces.Volumes)
                if (File.Exists(piece)) File.Delete(piece);
        }
        foreach (string stale in SplittingStream.ExistingVolumes(req.ArchivePath, result.Volumes.Count))
            File.Delete(stale);
    }

    /// <summary>스스로 풀리는 파일 — zip 을 작업 파일로 만든 뒤 앞머리 exe 와 이어 붙입니다.</summary>
    private static void WriteSfx(CreateSourceSet set, CompressRequest req, CompressResult result, CancellationToken cancellation)
    {
        byte[] stub = SfxBuilder.StubBytes();
        string zip = req.ArchivePath + ".dradera-" + Guid.NewGuid().ToString("N")[..8] + ".zip";
        try
        {
            using (var fs = new FileStream(zip, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                Write("zip", fs, set, req, result, cancellation);
            SfxBuilder.Build(stub, zip, req.ArchivePath);
            result.TotalCompressed = new FileInfo(req.ArchivePath).Length;
        }
        finally
        {
            if (File.Exists(zip)) File.Delete(zip);
        }
    }

    /// <summary>형식대로 <paramref name="output"/>에 씁니다. 쓴 바이트 수를 돌려줍니다.</summary>
    private static long Write(string format, Stream output, CreateSourceSet set, CompressRequest req, CompressResult result, CancellationToken cancellation)
    {
        var failedNames = new List<string>();
        var failedReasons = new List<string>();
        long total = 0;
        foreach (var e in set.Entries)
            if (!e.IsDirectory) total += new FileInfo(e.SourcePath).Length;
        if (format is not ("zip" or "sfx")) req.Bytes?.SetTotal(total);

        switch (format)
        {
            case "zip":
            case "sfx":
            {
                var items = set.Entries.ConvertAll(e => new ZipSourceItem
                {
                    SourcePath = e.SourcePath, EntryName = e.EntryName, IsDirectory = e.IsDirectory,
                    LastModified = e.LastModified, Attributes = e.Attributes,
                });
                var report = ZipArchiveWriter.Create(output, items, new ZipWriterOptions
                {
                    Level = req.Level, FastArchiving = req.FastArchiving, Threads = req.Threads, Cancel = cancellation,
                    Password = req.Password ?? string.Empty, Bytes = req.Bytes!,
                });
                (failedNames, failedReasons) = (report.FailedPaths, report.FailedReasons);
                result.Written = report.Written;
                total = report.TotalUncompressed;
                break;
            }
            case "7z":
            {
                var items = set.Entries.ConvertAll(e => new SevenZipSourceItem
                {
                    SourcePath = e.SourcePath, EntryName = e.EntryName, IsDirectory = e.IsDirectory,
                    LastModified = e.LastModified, WinAttributes = (uint)e.Attributes,
                });
                cancellation.ThrowIfCancellationRequested();
                result.Written = SevenZipWriter.Create(output, items, failedNames, failedReasons, req.Password);
                cancellation.ThrowIfCancellationRequested();
                req.Bytes?.Add(total);
                break;
            }
            case "gz":
            case "zst":
            {
                using (var source = new FileStream(set.Entries[0].SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var packed = Packing(format, output, req.Level))
                    Copy(source, packed, req.Bytes, cancellation);
                result.Written = 1;
                break;
            }
            case "bz2":
            case "xz":
            {
                byte[] data = File.ReadAllBytes(set.Entries[0].SourcePath);
                cancellation.ThrowIfCancellationRequested();
                WriteAll(output, Squeeze(format, data, req.Level));
                req.Bytes?.Add(data.Length);
                result.Written = 1;
                break;
            }
            default:
            {
                var items = set.Entries.ConvertAll(e => new TarSourceItem
                {
                    SourcePath = e.SourcePath, EntryName = e.EntryName, IsDirectory = e.IsDirectory,
                    ModifiedUnix = Math.Max(0, new DateTimeOffset(e.LastModified).ToUnixTimeSeconds()),
                    Mode = e.IsDirectory ? 493 : 420,   // 0755 · 0644
                });
                // bzip2·xz 인코더는 통째로 누르므로 tar 를 먼저 메모리에 모읍니다.
                bool whole = format is "tbz2" or "txz";
                Stream tar = whole ? new MemoryStream() : format == "tar" ? output : Packing(format, output, req.Level);
                try
                {
                    result.Written = TarArchive.Create(tar, items, failedNames, failedReasons,
                        n => req.Bytes?.Add(n), () => cancellation.IsCancellationRequested);
                }
                finally
                {
                    if (tar != output) tar.Dispose();
                }
                if (whole) WriteAll(output, Squeeze(format, ((MemoryStream)tar).ToArray(), req.Level));
                break;
            }
        }

        var failed = new HashSet<string>(failedNames, StringComparer.Ordinal);
        for (int i = 0; i < failedNames.Count; i++)
            result.Failures.Add(new ExtractFailure { Name = failedNames[i], Reason = i < failedReasons.Count ? failedReasons[i] : string.Empty });
        if (format is not ("zip" or "sfx"))
        {
            foreach (var e in set.Entries)
                if (!e.IsDirectory && failed.Contains(e.EntryName) && File.Exists(e.SourcePath)) total -= new FileInfo(e.SourcePath).Length;
        }
        result.TotalUncompressed = total;
        output.Flush();
        return output.Position;
    }

    /// <summary>흘려 누르는 층 — gzip(tgz·gz)과 zstd(tzst·zst). 닫아도 <paramref name="output"/>은 열린 채입니다.</summary>
    private static Stream Packing(string format, Stream output, int level) => format is "tgz" or "gz"
        ? new GZipStream(output, ZipDeflate.LevelFromNumber(level), leaveOpen: true)
        : new CompressionStream(output, Math.Clamp(level, 1, 19), leaveOpen: true);

    /// <summary>통째로 누르는 bzip2(세기는 블록 크기 1~9)와 xz.</summary>
    private static byte[] Squeeze(string format, byte[] data, int level) => format is "tbz2" or "bz2"
        ? Bzip2Encoder.Encode(data, Math.Clamp(level, 1, 9))
        : XzEncoder.Encode(data);

    private static void WriteAll(Stream output, byte[] data) => output.Write(data, 0, data.Length);

    private static void Copy(Stream source, Stream target, ByteMeter? bytes, CancellationToken cancellation)
    {
        var buffer = new byte[1 << 20];
        int n;
        while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            target.Write(buffer, 0, n);
            bytes?.Add(n);
        }
    }
}
