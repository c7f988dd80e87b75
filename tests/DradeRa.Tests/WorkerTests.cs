using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DradeRa.Core.Workers;

namespace DradeRa.Tests;

/// <summary>일꾼은 쓰는 쪽이 띄우듯 WorkerHost 로 프로세스를 띄우고 JSON 일감 한 줄을 준다.
/// media-info 는 지어진 dradera 를 띄워 그 옆의 미디어 일꾼까지 간다(Main 은 콘솔을 제 것으로 바꿔 잡을 수 없다).</summary>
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
    public void MediaInfoFromTheCliReadsAWavAndAnMp4()
    {
        string wav = Path.Combine(dir, "소리.wav"), mp4 = Path.Combine(dir, "clip.mp4"), mkv = Path.Combine(dir, "clip.mkv"), ogg = Path.Combine(dir, "소리.ogg");
        MediaTests.Tool("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=d=1", wav);
        MediaTests.Tool("ffmpeg", "-v", "error", "-i", wav, ogg);
        MediaTests.Tool("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=s=160x120:r=10:d=2", "-pix_fmt", "yuv420p", mp4);
        MediaTests.Tool("ffmpeg", "-v", "error", "-i", mp4, "-c", "copy", mkv);
        string said = CliTests.Said("media-info", wav, mp4, mkv, ogg);
        Assert.Matches(@"WAV +0:01 +오디오 PCM 44100Hz +소리\.wav", said);
        Assert.Matches(@"MP4 +0:02 +영상 avc1 160x120 +clip\.mp4", said);
        Assert.Contains("⚠ MKV 는 파일 형식 이름만 봅니다", said);   // 일꾼이 건넨 probe 의 메모
        Assert.Matches(@"OGG +모름 +소리\.ogg", said);                   // 고른 .ogg 를 모르는 형식이라 하지 않는다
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
    public void ArchiveWorkerPassesItsSelfTest()
    {
        using Process p = Process.Start(new ProcessStartInfo(WorkerHost.ResolvePath("dradera-worker-archive.exe"), "--selftest")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        _ = p.StandardOutput.ReadToEndAsync();
        string said = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal((0, "자기검사 통과: 목록·검사·지문·풀기 넷 다 됩니다"), (p.ExitCode, said.Trim()));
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
