/*
 * Turns an encoding profile into ffmpeg audio arguments and an audio filter chain. Build chooses
 * the codec flags, then adds bitrate, channel, sample rate and track selection options.
 * BuildFilter adds each enabled effect in a fixed order and joins them with commas into one chain.
 * All numbers are formatted with the invariant culture, so decimals always use a dot; a comma
 * decimal would split a filter inside the comma-joined chain.
 */
using System.Globalization;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 오디오 갈래의 명령 줄과 음향 효과 사슬. 영상 갈래는 <see cref="CommandBuilder"/>가 맡는다.
/// </summary>
public static class AudioArgs
{
    /// <summary>이퀄라이저 띠 10개의 가운데 헤르츠.</summary>
    public static readonly int[] EqBandsHz = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

    /// <summary>
    /// 오디오 갈래의 명령 줄(코덱·비트율·채널·샘플링 빠르기·트랙).
    /// </summary>
    public static List<string> Build(EncodeProfile p)
    {
        List<string> a = new List<string>();

        switch (p.AudioCodec)
        {
            // No audio: "-an" alone, and none of the later options apply.
            case AudioCodecKind.None:
                a.Add("-an");
                return a;

            // Copy returns before the bitrate, channel and sample rate options, since a copied
            // stream is not re-encoded; only the track selection still matters.
            case AudioCodecKind.Copy:
                a.Add("-c:a");
                a.Add("copy");
                AddTrackMap(a, p);
                return a;

            case AudioCodecKind.Aac:
                // AAC 의 갈래는 프로필로 고른다.
                switch (p.AacProfile)
                {
                    // LC uses ffmpeg's built-in aac encoder; HE and HE v2 need libfdk_aac plus a
                    // profile flag.
                    case AacProfileKind.Lc:      a.Add("-c:a"); a.Add("aac");       break;
                    case AacProfileKind.He:      a.Add("-c:a"); a.Add("libfdk_aac"); a.Add("-profile:a"); a.Add("aac_he");    break;
                    case AacProfileKind.HeV2:    a.Add("-c:a"); a.Add("libfdk_aac"); a.Add("-profile:a"); a.Add("aac_he_v2"); break;
                }
                break;

            case AudioCodecKind.Mp3:
                a.Add("-c:a"); a.Add("libmp3lame");
                break;
            case AudioCodecKind.Opus:   a.Add("-c:a"); a.Add("libopus");   break;
            case AudioCodecKind.Vorbis: a.Add("-c:a"); a.Add("libvorbis"); break;
            case AudioCodecKind.Flac:   a.Add("-c:a"); a.Add("flac");      break;
            case AudioCodecKind.Ac3:    a.Add("-c:a"); a.Add("ac3");       break;
            case AudioCodecKind.Eac3:   a.Add("-c:a"); a.Add("eac3");      break;
            case AudioCodecKind.Wav:    a.Add("-c:a"); a.Add("pcm_s16le"); break;
        }

        // FLAC and WAV (16-bit PCM) get no bitrate, and a value of 0 or less leaves the encoder
        // default. For example, 192 becomes "-b:a 192k".
        if (p.AudioBitrateKbps > 0 && p.AudioCodec != AudioCodecKind.Flac && p.AudioCodec != AudioCodecKind.Wav)
        {
            a.Add("-b:a");
            a.Add(p.AudioBitrateKbps.ToString(CultureInfo.InvariantCulture) + "k");
        }

        // Any other channel value emits no "-ac".
        switch (p.AudioChannels)
        {
            case AudioChannelKind.Mono:      a.Add("-ac"); a.Add("1"); break;
            case AudioChannelKind.Stereo:    a.Add("-ac"); a.Add("2"); break;
            case AudioChannelKind.Surround51: a.Add("-ac"); a.Add("6"); break;
            case AudioChannelKind.Surround71: a.Add("-ac"); a.Add("8"); break;
        }

        if (p.SampleRate > 0)
        {
            a.Add("-ar");
            a.Add(p.SampleRate.ToString(CultureInfo.InvariantCulture));
        }

        AddTrackMap(a, p);
        return a;
    }

    private static void AddTrackMap(List<string> args, EncodeProfile p)
    {
        // A negative index means no "-map". An index of 1 gives "0:a:1", the second audio stream
        // of the first input.
        if (p.AudioTrackIndex >= 0)
        {
            args.Add("-map");
            args.Add("0:a:" + p.AudioTrackIndex.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// 음향 효과 사슬. 쉼표로 이어 하나의 사슬로 낸다.
    /// 차례: 목소리 지우기 → extrastereo → earwax → 이퀄라이저 → 볼륨 → 정규화 → 속도·음높이
    /// → 사용자 필터
    /// </summary>
    public static string BuildFilter(EncodeProfile p)
    {
        List<string> chain = new List<string>();

        if (p.VocalRemove)
        {
            // Each output channel is half one input minus half the other, so anything equal in
            // both channels (usually centred vocals) cancels to zero.
            chain.Add("pan=stereo|c0=0.5*c0-0.5*c1|c1=0.5*c1-0.5*c0");
        }

        if (p.ExtraStereo)
        {
            chain.Add("extrastereo");
        }

        if (p.Earwax)
        {
            // earwax 는 44.1kHz 스테레오만 받으므로 먼저 규격을 맞춘다.
            chain.Add("aformat=sample_rates=44100:channel_layouts=stereo,earwax");
        }

        // EqGains 는 띠마다의 이득(dB). 0 이면 그 띠는 건너뛴다.
        if (p.EqGains != null)
        {
            // Bounded by both 10 and the array length, so a short array covers only the lowest
            // bands. For example, a gain of 3 at index 5 gives "equalizer=f=1000:t=o:w=1:g=3", a
            // one-octave band.
            for (int k = 0; k < 10 && k < p.EqGains.Length; k++)
            {
                if (p.EqGains[k] != 0)
                {
                    chain.Add("equalizer=f=" + EqBandsHz[k].ToString() + ":t=o:w=1:g="
                        + p.EqGains[k].ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        if (p.VolumeDb != 0)
        {
            chain.Add("volume=" + FormatDb(p.VolumeDb) + "dB");
        }

        switch (p.Normalize)
        {
            case AudioNormalizeKind.Dynamic:
                chain.Add("dynaudnorm=f=200:g=11:p=0.95:m=10.0:r=0.0:n=1:c=0:b=1:s=0.0");
                break;
            case AudioNormalizeKind.Loudness:
                // loudnorm 은 샘플링 빠르기를 올리므로 뒤에서 48kHz 로 맞춘다.
                chain.Add("loudnorm=I=-16:TP=-1.5:LRA=11,aresample=48000");
                break;
        }

        double tempo = p.Speed;
        // A value of 0 or less, or exactly 1.0, counts as no change.
        bool tempoChange = tempo > 0 && tempo != 1.0;
        double pitch0 = p.Pitch;
        bool pitchChange = pitch0 > 0 && pitch0 != 1.0;

        // Example: tempo 1.25 with pitch 0.9 gives pitch 1.125 (1.25 × 0.9).
        if (p.SpeedChangesPitch && tempoChange)
        {
            // 속도를 따라 음높이도 바뀐다. 따로 준 음높이가 있으면 그 위에 곱한다.
            double pitchWithSpeed = pitchChange ? tempo * pitch0 : tempo;
            chain.Add("rubberband=tempo=" + FormatTempo(tempo)
                + ":pitch=" + FormatTempo(pitchWithSpeed));
        }
        else if (pitchChange)
        {
            // Here speed must not move pitch, so rubberband gets the tempo and only the separately
            // set pitch.
            if (tempoChange)
            {
                chain.Add("rubberband=tempo=" + FormatTempo(tempo)
                    + ":pitch=" + FormatTempo(pitch0));
            }
            else
            {
                chain.Add("rubberband=pitch=" + FormatTempo(pitch0));
            }
        }
        else if (tempoChange)
        {
            // Only tempo changes and pitch must stay, so the atempo steps from BuildAtempo are
            // enough.
            chain.AddRange(BuildAtempo(tempo));
        }

        // 사용자가 적은 필터는 맨 끝에 붙인다.
        if (!string.IsNullOrEmpty(p.ExtraAudioFilters))
        {
            // Surrounding spaces and commas are stripped, so "  ,highpass=f=200, " becomes
            // "highpass=f=200" and the join adds no empty filter.
            string extra = p.ExtraAudioFilters.Trim().Trim(',').Trim();
            if (!string.IsNullOrEmpty(extra))
            {
                chain.Add(extra);
            }
        }

        return string.Join(",", chain);
    }

    /// <summary>volume 식에 쓰는 dB 값. 정수면 소수점 없이, 아니면 소수 한 자리.</summary>
    private static string FormatDb(double value)
    {
        // For example, -3 gives "-3" and 1.5 gives "1.5".
        return value == Math.Floor(value)
            ? ((long)value).ToString(CultureInfo.InvariantCulture)
            : value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>atempo 는 한 단계에 0.5..2.0 만 받는다. 그 밖은 여러 단계로 잇는다.</summary>
    private static List<string> BuildAtempo(double speed)
    {
        List<string> list = new List<string>();
        double current = speed;

        // Speed 5 gives atempo=2, atempo=2 and atempo=1.25, whose product is 5. Speed 0.2 gives
        // atempo=0.5, atempo=0.5 and atempo=0.8.
        while (current > 2.0)
        {
            list.Add("atempo=2");
            current /= 2.0;
        }

        while (current < 0.5)
        {
            list.Add("atempo=0.5");
            current /= 0.5;
        }

        if (current != 1.0)
        {
            list.Add("atempo=" + FormatTempo(current));
        }

        return list;
    }

    private static string FormatTempo(double value)
    {
        // Prints six decimals, then trims trailing zeros and the dot: 1.5 gives "1.5" and 2.0
        // gives "2".
        return value.ToString("0.000000", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }
}
