using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DradeRa.Core.Workers;

namespace DradeRa.Tests;

/// <summary>일꾼은 쓰는 쪽이 띄우듯 WorkerHost 로 프로세스를 띄우고 JSON 일감 한 줄을 준다.</summary>
public sealed class WorkerTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("dradera-worker-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private static WorkerRunResult Run(string worker, string op, string output, params string[] input) =>
        WorkerHost.Run(WorkerHost.ResolvePath(worker), WorkerHost.MakeJob(op, input, output), null, CancellationToken.None);

    private static string At(JsonElement item, string key) => item.GetProperty(key).ToString();

    private static void Unknown(string worker)
    {
        WorkerRunResult r = Run(worker, "no-such-op", "");
        Assert.Equal((false, 2, "모르는 할 일"), (r.Ok, r.ExitCode, r.Result!.Failed[0].Reason));
    }

    [Fact]
    public void MediaWorkerReadsAWavAndAnMp4()
    {
        string wav = Path.Combine(dir, "소리.wav"), mp4 = Path.Combine(dir, "clip.mp4");
        MediaTests.Tool("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=d=1", wav);
        MediaTests.Tool("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=s=160x120:r=10:d=2", "-pix_fmt", "yuv420p", mp4);
        WorkerRunResult r = Run("dradera-worker-media.exe", "media-info", "", wav, mp4);
        Assert.True(r.Ok, r.Error);
        JsonElement a = r.Result!.Items[0], v = r.Result.Items[1];
        Assert.Equal(("WAV", "1", "PCM", "1", "44100"), (At(a, "container"), At(a, "seconds"),
            At(a.GetProperty("tracks")[0], "codec"), At(a.GetProperty("tracks")[0], "channels"), At(a.GetProperty("tracks")[0], "sampleRate")));
        Assert.Equal(("MP4", "2", "avc1", "160", "120"), (At(v, "container"), At(v, "seconds"),
            At(v.GetProperty("tracks")[0], "codec"), At(v.GetProperty("tracks")[0], "width"), At(v.GetProperty("tracks")[0], "height")));
        Unknown("dradera-worker-media.exe");
    }

    [Fact]
    public void ArchiveWorkerListsAndExtractsAZip()
    {
        Directory.CreateDirectory(Path.Combine(dir, "src", "폴더"));
        File.WriteAllText(Path.Combine(dir, "src", "폴더", "글.txt"), "가나다");
        string zip = Path.Combine(dir, "묶음.zip"), target = Path.Combine(dir, "out");
        ZipFile.CreateFromDirectory(Path.Combine(dir, "src"), zip);

        WorkerRunResult list = Run("dradera-worker-archive.exe", "list", "", zip);
        Assert.True(list.Ok, list.Error);
        Assert.Equal(["폴더/글.txt 9", "ZIP"], list.Result!.Items.Select(i =>
            i.TryGetProperty("name", out JsonElement n) ? n + " " + At(i, "size") : At(i, "kind")));

        WorkerRunResult extract = Run("dradera-worker-archive.exe", "extract", target, zip);
        Assert.True(extract.Ok, extract.Error);
        Assert.Equal("1", At(extract.Result!.Items[^1], "extracted"));
        Assert.Equal("가나다", File.ReadAllText(Path.Combine(target, "폴더", "글.txt")));
        Unknown("dradera-worker-archive.exe");
    }

    [Fact]
    public void ArchiveWorkerTestsAndHashesAndFindsADamagedEntry()
    {
        string zip = Path.Combine(dir, "a.zip"), bad = Path.Combine(dir, "bad.zip");
        using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (StreamWriter w = new(z.CreateEntry("a.txt", CompressionLevel.NoCompression).Open()))
            w.Write("hello hello");
        byte[] bytes = File.ReadAllBytes(zip);
        bytes[bytes.AsSpan().IndexOf("hello"u8)] ^= 1;
        File.WriteAllBytes(bad, bytes);

        WorkerRunResult good = Run("dradera-worker-archive.exe", "test", "", zip);
        Assert.True(good.Ok, good.Error);
        Assert.Equal("sound", At(good.Result!.Items[^1], "verdict"));
        WorkerRunResult damaged = Run("dradera-worker-archive.exe", "test", "", bad);
        Assert.Equal((false, 2, "damaged", "a.txt"), (damaged.Ok, damaged.ExitCode,
            At(damaged.Result!.Items[^1], "verdict"), damaged.Result.Failed[0].Path));

        JsonElement hash = Run("dradera-worker-archive.exe", "hash", "", bad).Result!.Items[0];
        Assert.Equal(System.IO.Hashing.Crc32.HashToUInt32(bytes).ToString("x8"), At(hash, "crc32"));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), At(hash, "sha256"));
    }
}
