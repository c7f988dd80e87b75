namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 「파일 크기 맞추기」의 셈. 낼 바이트를 나올 길이로 나누고, 오디오 몫과 담는 몫(2%)을 빼면 영상 비트레이트다.
/// </summary>
public static class TargetSizeMath
{
    /// <summary>담는 형식이 먹는 몫.</summary>
    private const double ContainerShare = 0.02;

    /// <summary>실제로 나올 길이(초) — 자른 구간과 빠르기를 셈한다. 모르면 0.</summary>
    public static double EffectiveSeconds(double durationSeconds, double trimStart, double trimEnd, double speed)
    {
        if (durationSeconds <= 0) return 0;
        double start = Math.Clamp(trimStart, 0, durationSeconds);
        double end = trimEnd > start ? Math.Min(trimEnd, durationSeconds) : durationSeconds;
        double secs = end - start;
        if (speed > 0) secs /= speed;
        return Math.Max(0, secs);
    }

    /// <summary>영상 비트레이트(kbps). 맞출 수 없으면(길이를 모르거나 오디오만으로 넘치면) 0.</summary>
    public static int VideoKbps(double targetMb, double seconds, int audioKbps)
    {
        if (targetMb <= 0 || seconds <= 0) return 0;
        double totalKbps = targetMb * 1024 * 1024 * 8 / 1000 / seconds;
        double video = totalKbps * (1 - ContainerShare) - Math.Max(0, audioKbps);
        return video < 1 ? 0 : (int)Math.Floor(video);
    }

    /// <summary>오디오가 먹을 비트레이트(kbps) — 정한 값이 없으면 코덱의 보통 값으로 어림한다.</summary>
    public static int AudioKbpsGuess(AudioCodecKind codec, int kbps) => codec switch
    {
        AudioCodecKind.None => 0,
        AudioCodecKind.Flac => 700,
        AudioCodecKind.Wav => 1536,
        _ when kbps > 0 => kbps,
        AudioCodecKind.Opus => 96,
        AudioCodecKind.Ac3 or AudioCodecKind.Eac3 or AudioCodecKind.Copy => 192,
        _ => 128,
    };
}
