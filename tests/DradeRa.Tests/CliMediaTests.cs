using System.Text.RegularExpressions;
using DradeRa.Cli;

namespace DradeRa.Tests;

/// <summary>미디어 일을 사용자처럼 dradera 의 Main 으로 — ffmpeg 가 만든 2초짜리 영상에서 하고 ffprobe 로 본다.
/// PATH 를 바꾸므로 Main 을 부르는 다른 시험과 한 줄로 돈다.</summary>
[Collection("Cli")]
public sealed class CliMediaTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("dradera-climedia-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private static int Dradera(params string[] args) => Program.Main(args);

    private string Here(string name) => Path.Combine(dir, name);

    [Fact]
    public void MediaJobsMakeTheRightFilesAndSayWhenFfmpegIsMissing()
    {
        string clip = Here("clip.mp4"), mkv = Here("subs.mkv");
        MediaTests.Tool("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=s=320x240:r=25:d=2", "-f", "lavfi", "-i", "sine=f=440:d=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", clip);
        Assert.Equal(0, Dradera("media-convert", clip, "-o:" + Here("out.webm"), "-q:30", "-w:160"));
        Assert.Equal("codec_name=vp9|width=160|height=120", MediaTests.Probe(Here("out.webm"), "v:0", "codec_name,width,height"));
        Assert.Equal(0, Dradera("media-audio", clip, "-o:" + Here("out.m4a")));
        Assert.Equal("codec_name=aac|codec_type=audio", MediaTests.Probe(Here("out.m4a"), "", "codec_type,codec_name"));
        Assert.Equal(0, Dradera("media-frames", clip, "-o:" + Here("frames"), "-every:1"));
        Assert.Equal(2, Directory.GetFiles(Here("frames"), "frame_*.png").Length);

        File.WriteAllText(Here("in.srt"), "1\n00:00:00,000 --> 00:00:01,500\n안녕 자막\n");
        MediaTests.Tool("ffmpeg", "-v", "error", "-i", clip, "-i", Here("in.srt"), "-map", "0", "-map", "1", "-c", "copy", mkv);
        Assert.Equal(0, Dradera("media-sub", mkv, "-o:" + Here("got.srt")));
        Assert.Contains("안녕 자막", File.ReadAllText(Here("got.srt")));
        Assert.Equal(5, Dradera("media-sub", clip, "-o:" + Here("none.srt")));
        Assert.Contains("자리: " + MediaTests.Tool("which", "ffmpeg").Trim(), CliTests.Said("media-tool"));
        // caps 가 든 인코더는 이 PC 의 ffmpeg -encoders 에 다 있다
        string[] encoders = Regex.Match(CliTests.Said("caps"), @"인코더: (.+) \(모두").Groups[1].Value.Split(" · ");
        string listed = MediaTests.Tool("ffmpeg", "-v", "error", "-encoders");
        Assert.Contains("libx264", encoders);
        Assert.All(encoders, e => Assert.Contains(" " + e + " ", listed));

        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir);
        try
        {
            Assert.Equal(7, Dradera("media-convert", clip, "-o:" + Here("x.mkv")));
            Assert.Equal(5, Dradera("media-frames", clip, "-o:" + Here("x")));
            Assert.StartsWith("ffmpeg 가 없습니다", CliTests.Said("media-tool"));
            Assert.False(File.Exists(Here("x.mkv")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
