using System.Diagnostics;
using DradeRa.Core.Config;
using DradeRa.Core.Media;
using DradeRa.Core.Media.Encode;

namespace DradeRa.Tests;

/// <summary>ffmpeg 로 만든 2초짜리 영상(testsrc·sine)에서 미디어 일을 해 보고 ffprobe 로 본다.
/// PATH 를 바꾸는 시험이 있어 다른 시험과 함께 돌지 않는다.</summary>
[CollectionDefinition(nameof(MediaTests), DisableParallelization = true)]
public sealed class MediaSerial;

[Collection(nameof(MediaTests))]
public sealed class MediaTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("dradera-media-").FullName;
    private readonly string clip;

    public MediaTests()
    {
        clip = Path.Combine(dir, "clip.mp4");
        Tool("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=s=320x240:r=25:d=2", "-f", "lavfi", "-i", "sine=f=440:d=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", clip);
    }

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void FfmpegIsFoundAndReportedAndItsAbsenceIsExplained()
    {
        FfmpegFound found = FfmpegLocator.Find();
        Assert.True(found.Ok && File.Exists(found.Path), found.Guide);
        string caps = CapsText.Render([], [], [], FfmpegCaps.Read(true), false);
        Assert.Contains("ffmpeg: " + found.Path, caps);
        Assert.Contains("libx264", caps);

        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir);
        try
        {
            FfmpegFound none = FfmpegLocator.Find();
            Assert.False(none.Ok);
            Assert.StartsWith("ffmpeg 가 없어 영상·소리를 다루지 못합니다.", none.Guide);
            ConvertResult r = MediaConvert.Run(new ConvertRequest { Source = clip, Output = Path.Combine(dir, "x.mkv") }, 60);
            Assert.Equal(none.Guide, r.Error);
            Assert.Contains("ffmpeg: 없습니다", CapsText.Render([], [], [], FfmpegCaps.Read(false), true));

            // 설정 창의 「ffmpeg 자리」가 PATH 보다 먼저다
            Environment.SetEnvironmentVariable("DRADERA_SETTINGS", dir);
            SettingsStore.Save(new AppSettings { FfmpegPath = found.Path });
            FfmpegFound chosen = FfmpegLocator.Find();
            SettingsStore.Save(new AppSettings());
            Assert.Equal((found.Path, "설정"), (chosen.Path, chosen.Where));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRADERA_SETTINGS", null);
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void TwoPassAndTargetSizePlansAndRuns()
    {
        string output = Path.Combine(dir, "two.mp4");
        var p = new EncodeProfile { HardwareAuto = false, Rate = RateMode.TwoPass, VideoBitrateKbps = 300, AudioBitrateKbps = 64 };
        EncodePlan plan = EncodePlanner.Build(p, clip, output);
        Assert.Equal(2, plan.Passes.Count);
        List<string> one = plan.Passes[0], two = plan.Passes[1];
        Assert.Equal(["1", "-an", OperatingSystem.IsWindows() ? "NUL" : "/dev/null"], [one[one.IndexOf("-pass") + 1], one.Find(a => a == "-an")!, one[^1]]);
        Assert.Equal("2", two[two.IndexOf("-pass") + 1]);
        Assert.DoesNotContain("-an", two);
        Assert.Equal(output, two[^1]);

        Assert.Equal(2612, TargetSizeMath.VideoKbps(10, TargetSizeMath.EffectiveSeconds(120, 30, 90, 2), 128));
        Assert.Equal(0, TargetSizeMath.VideoKbps(0.01, 2, 128));   // 오디오만으로 넘친다

        var size = new EncodeProfile { HardwareAuto = false, Rate = RateMode.TargetSize, TargetSizeMb = 0.15, AudioBitrateKbps = 64 };
        EncodeRunResult run = EncodeRunner.Run(size, clip, output, 120);
        Assert.True(run.Ok, run.Error);
        Assert.Equal(2, run.PassCount);
        Assert.InRange(new FileInfo(output).Length, 1, (long)(0.15 * 1024 * 1024 * 1.1));
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "dradera-2pass-" + Environment.ProcessId + "-*"));   // 두 번 보기 기록은 지워졌다
        size.TargetSizeMb = 0.01;
        Assert.StartsWith("파일 크기를 맞출 수 없습니다", EncodeRunner.Run(size, clip, output, 120).Error);
    }

    [Fact]
    public void PreflightTriesATargetSizeProfileInOnePass()
    {
        var size = new EncodeProfile { HardwareAuto = false, Rate = RateMode.TargetSize, TargetSizeMb = 0.15, AudioBitrateKbps = 64 };
        TrialResult trial = EncodeTrial.Run(FfmpegLocator.Find().Path, size, clip, 60);
        Assert.True(trial.Ok, trial.Message);
    }

    [Fact]
    public void FitCropBurnAndHardwareRulesHoldInTheCommand()
    {
        var box = new EncodeProfile { HardwareAuto = false, Width = 200, Height = 100, Fit = FitMode.FitBox };
        Assert.Contains("force_original_aspect_ratio=decrease,pad=200:100:", VideoFilterChain.Build(box));
        box.Fit = FitMode.Crop;
        box.Crop = new EdgeBox { Left = 20, Right = 20 };
        Assert.StartsWith("crop=iw-40:ih-0:20:0,scale=200:100:force_original_aspect_ratio=increase,crop=200:100", VideoFilterChain.Build(box));

        // 자막 경로의 ' , [ ] ; : 는 필터 값과 필터 그래프 두 겹으로 막아야 ffmpeg 가 그 파일을 연다.
        Assert.Equal(@"C\\:\\\\a\\\'b\,c.srt", SubtitleArgs.EscapeFilterPath(@"C:\a'b,c.srt"));
        string odd = Directory.CreateDirectory(Path.Combine(dir, "a'b, [c]; d:e")).FullName;
        box.Subtitle = SubtitleMode.Burn;
        box.SubtitlePath = Path.Combine(odd, "자막.srt");
        File.WriteAllText(box.SubtitlePath, "1\n00:00:00,000 --> 00:00:01,000\nhello\n");
        string output = Path.Combine(dir, "burn.mkv");
        EncodeRunResult run = EncodeRunner.Run(box, clip, output, 120);
        Assert.True(run.Ok, run.Error);
        Assert.Equal("width=200|height=100", Probe(output, "v:0", "width,height"));

        // 「자동」 장치는 실제로 된 하드웨어 인코더만 쓰고, 없으면 프로세서로 간다. 하드웨어 인코더가 없는 코덱도 프로세서로.
        FfmpegCapsReport caps = FfmpegCapsCache.GetOrMeasure();
        string auto = VideoArgs.EncoderNameOf(new EncodeProfile())!;
        Assert.True(auto == "libx264" || caps.Encoders.Any(e => e.Name == auto && e.Works == true), auto);
        Assert.Equal("libvpx-vp9", VideoArgs.EncoderNameOf(new EncodeProfile { HardwareAuto = false, Hardware = HardwareKind.Nvidia, VideoCodec = VideoCodecKind.Vp9 }));
        var decode = new EncodeProfile { HardwareAuto = false, HardwareDecode = true };
        List<string> args = EncodePlanner.Build(decode, clip, output).Passes[0];
        Assert.Equal(["-hwaccel", "auto", "-i"], args.GetRange(args.IndexOf("-hwaccel"), 3));
        decode.VideoCodec = VideoCodecKind.Copy;
        Assert.DoesNotContain("-hwaccel", EncodePlanner.Build(decode, clip, output).Passes[0]);
    }

    [Fact]
    public void JoinFallsBackToReencodingWithoutChangingTheCopyPreset()
    {
        string small = Path.Combine(dir, "small.mp4"), joined = Path.Combine(dir, "joined.mp4");
        Tool("ffmpeg", "-v", "error", "-i", clip, "-vf", "scale=160:120", "-c:a", "copy", small);
        ConcatRunResult r = ConcatRunner.Run([clip, small], joined, null, 120);
        Assert.True(r.Ok, r.Error);
        Assert.Contains("화면 크기가 다릅니다", r.Note);
        Assert.InRange(double.Parse(Tool("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", joined),
            System.Globalization.CultureInfo.InvariantCulture), 3.8, 4.3);
        Assert.Equal(VideoCodecKind.Copy, EncodePresets.ByName(ConcatRunner.CopyPresetName)!.VideoCodec);
    }

    /// <summary>ffprobe 가 본 한 갈래의 값들을 「이름=값|…」 꼴로.</summary>
    internal static string Probe(string file, string stream, string entries) =>
        Tool("ffprobe", "-v", "error", "-select_streams", stream, "-show_entries", "stream=" + entries, "-of", "compact=p=0", file).Trim();

    internal static string Tool(string name, params string[] args)
    {
        var psi = new ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        using Process p = Process.Start(psi)!;
        Task<string> err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err.Result);
        return output;
    }
}
