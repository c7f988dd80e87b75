namespace DradeRa.Core.Media;

/// <summary>
/// 인코더를 재는 데는 몇 초 걸린다 — 한 번 잰 것을 프로그램이 도는 동안 쓴다.
/// ffmpeg 를 못 찾았을 때는 남기지 않아, 그 사이 깔면 다음에 다시 잰다.
/// </summary>
public static class FfmpegCapsCache
{
    private static readonly object Gate = new();
    private static FfmpegCapsReport? measured;

    public static FfmpegCapsReport GetOrMeasure()
    {
        lock (Gate)
        {
            if (measured is not null) return measured;
            FfmpegCapsReport report = FfmpegCaps.Read(true);
            if (report.FfmpegFound) measured = report;
            return report;
        }
    }
}
