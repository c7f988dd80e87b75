using DradeRa.Core.Media;
using DradeRa.Core.Workers;

namespace DradeRa.Cli;

/// <summary>
/// dradera caps — 이 PC 가 되는 것. 그림 코덱은 정말로 디코드해 본다.
/// </summary>
public static class CapsCommand
{
    public static int Run()
    {
        var probes = MachineCaps.ReadImageProbes(WorkerHost.ResolvePath(ImageCommands.WorkerFileName));
        var store = MachineCaps.ReadStorePackages();
        var gpus = MachineCaps.ReadGpus();
        FfmpegCapsReport ffmpeg = FfmpegCaps.Read(true);
        Console.WriteLine("이 PC 가 되는 것");
        Console.WriteLine(CapsText.Render(probes, store, gpus, ffmpeg, false));
        return 0;
    }
}
