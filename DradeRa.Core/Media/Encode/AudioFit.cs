namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 오디오를 담는 포장 형식에 맞추어 코덱을 고른다.
///
/// 원본이 PCM 이고 오디오를 copy 로 두었는데 MP4 계열로 내면 ffmpeg 가 그 PCM 을 실을 수 없다.
/// 이때만 AAC 로 바꾸고, 안내문으로 드러낸다. 다른 곳에서는 바꾸지 않는다.
/// </summary>
public static class AudioFit
{
    /// <summary>MP4 계열(.mp4/.m4v/.m4a)인가.</summary>
    public static bool IsMp4Family(string? output)
    {
        // The extension is lowercased, so ".MP4" counts. A null output yields "" and is not MP4.
        string ext = (Path.GetExtension(output ?? string.Empty) ?? string.Empty).ToLowerInvariant();
        return ext == ".mp4" || ext == ".m4v" || ext == ".m4a";
    }

    /// <summary>MP4 에 그대로 실을 수 없는 오디오인가.</summary>
    public static bool NeedsAac(string? output, string? sourceAudioCodec)
    {
        if (!IsMp4Family(output))
        {
            return false;
        }

        string src = (sourceAudioCodec ?? string.Empty);
        // Any codec name starting with "pcm_", such as pcm_s16le, counts. A null name does not.
        return src.StartsWith("pcm_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copy 이고 PCM 을 MP4 계열로 낼 때만 AAC 로 바꾸고 안내문을 돌려준다. 바꾸지 않았으면 빈 글.
    /// </summary>
    public static string Apply(EncodeProfile profile, string? output, string sourceAudioCodec)
    {
        // The profile is changed in place. Any codec other than Copy leaves it untouched.
        if (profile.AudioCodec != AudioCodecKind.Copy || !NeedsAac(output, sourceAudioCodec))
        {
            return string.Empty;
        }

        profile.AudioCodec = AudioCodecKind.Aac;

        // An existing positive bitrate is kept.
        if (profile.AudioBitrateKbps <= 0)
        {
            // Copy 에는 비트율이 없다. AAC 로 바꾸면 128k 로 채운다.
            profile.AudioBitrateKbps = 128;
        }

        return "오디오는 MP4 에서 재생되게 AAC 로 바꿨습니다(원본은 PCM)";
    }
}
