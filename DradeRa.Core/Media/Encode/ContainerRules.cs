/*
 * Tables of which video and audio codecs each output container accepts, which sample rates and how
 * many channels each audio codec supports, plus a display label for each container. Lookups are
 * switch expressions that return shared static lists and throw ArgumentOutOfRangeException for any
 * enum value without a case. Copy and None are allowed for most video containers, GIF accepts only
 * the GIF codec, and audio-only containers map to a video list that holds just None. For these
 * containers the audio list is the only real choice.
 */
using System;
using System.Collections.Generic;

namespace DradeRa.Core.Media.Encode;

public static class ContainerRules
{
    /// <summary>
    /// Allowed video codecs per container; callers get these arrays as read-only lists, and the
    /// same instance is returned on every lookup.
    /// </summary>
    private static readonly IReadOnlyList<VideoCodecKind> Mp4Video = new[]
    {
        VideoCodecKind.H264, VideoCodecKind.H265, VideoCodecKind.Av1, VideoCodecKind.Vp9, VideoCodecKind.Mpeg4,
        VideoCodecKind.Copy, VideoCodecKind.None,
    };

    private static readonly IReadOnlyList<VideoCodecKind> MkvVideo = new[]
    {
        VideoCodecKind.H264, VideoCodecKind.H265, VideoCodecKind.Av1, VideoCodecKind.Vp9, VideoCodecKind.Vp8,
        VideoCodecKind.Mpeg4, VideoCodecKind.Theora, VideoCodecKind.Copy, VideoCodecKind.None,
    };

    private static readonly IReadOnlyList<VideoCodecKind> MovVideo = new[]
    {
        VideoCodecKind.H264, VideoCodecKind.H265, VideoCodecKind.Mpeg4, VideoCodecKind.Copy, VideoCodecKind.None,
    };

    private static readonly IReadOnlyList<VideoCodecKind> AviVideo = new[]
    {
        VideoCodecKind.H264, VideoCodecKind.Mpeg4, VideoCodecKind.Copy, VideoCodecKind.None,
    };

    private static readonly IReadOnlyList<VideoCodecKind> WebmVideo = new[]
    {
        VideoCodecKind.Vp9, VideoCodecKind.Vp8, VideoCodecKind.Av1, VideoCodecKind.Copy, VideoCodecKind.None,
    };

    private static readonly IReadOnlyList<VideoCodecKind> TsVideo = new[]
    {
        VideoCodecKind.H264, VideoCodecKind.H265, VideoCodecKind.Mpeg4, VideoCodecKind.Copy, VideoCodecKind.None,
    };

    /// <summary>
    /// GIF leaves no room for Copy or None, so a GIF output always re-encodes to the GIF codec.
    /// </summary>
    private static readonly IReadOnlyList<VideoCodecKind> GifVideo = new[]
    {
        VideoCodecKind.Gif,
    };

    /// <summary>
    /// Shared by all five audio-only containers, so None is the only video choice they offer.
    /// </summary>
    private static readonly IReadOnlyList<VideoCodecKind> NoVideo = new[] { VideoCodecKind.None };

    private static readonly IReadOnlyList<AudioCodecKind> Mp4Audio = new[]
    {
        AudioCodecKind.Aac, AudioCodecKind.Mp3, AudioCodecKind.Ac3, AudioCodecKind.Eac3, AudioCodecKind.Opus,
        AudioCodecKind.Copy, AudioCodecKind.None,
    };

    private static readonly IReadOnlyList<AudioCodecKind> MkvAudio = new[]
    {
        AudioCodecKind.Aac, AudioCodecKind.Mp3, AudioCodecKind.Opus, AudioCodecKind.Vorbis, AudioCodecKind.Flac,
        AudioCodecKind.Ac3, AudioCodecKind.Eac3, AudioCodecKind.Wav, AudioCodecKind.Copy, AudioCodecKind.None,
    };

    private static readonly IReadOnlyList<AudioCodecKind> MovAudio = new[]
    {
        AudioCodecKind.Aac, AudioCodecKind.Mp3, AudioCodecKind.Ac3, AudioCodecKind.Wav,
        AudioCodecKind.Copy, AudioCodecKind.None,
    };

    private static readonly IReadOnlyList<AudioCodecKind> AviAudio = new[]
    {
        AudioCodecKind.Mp3, AudioCodecKind.Ac3, AudioCodecKind.Aac, AudioCodecKind.Wav, AudioCodecKind.Copy, AudioCodecKind.None,
    };

    private static readonly IReadOnlyList<AudioCodecKind> WebmAudio = new[]
    {
        AudioCodecKind.Opus, AudioCodecKind.Vorbis, AudioCodecKind.Copy, AudioCodecKind.None,
    };

    private static readonly IReadOnlyList<AudioCodecKind> TsAudio = new[]
    {
        AudioCodecKind.Aac, AudioCodecKind.Mp3, AudioCodecKind.Ac3, AudioCodecKind.Eac3, AudioCodecKind.Copy, AudioCodecKind.None,
    };

    /// <summary>
    /// GIF carries no audio, so None is the only audio entry.
    /// </summary>
    private static readonly IReadOnlyList<AudioCodecKind> GifAudio = new[] { AudioCodecKind.None };

    /// <summary>
    /// Unlike M4A, these single-format audio containers offer no Copy entry and always require the
    /// matching encoder.
    /// </summary>
    private static readonly IReadOnlyList<AudioCodecKind> Mp3Audio = new[] { AudioCodecKind.Mp3 };

    /// <summary>
    /// M4A accepts AAC or a copied stream.
    /// </summary>
    private static readonly IReadOnlyList<AudioCodecKind> M4aAudio = new[] { AudioCodecKind.Aac, AudioCodecKind.Copy };

    private static readonly IReadOnlyList<AudioCodecKind> FlacAudio = new[] { AudioCodecKind.Flac };

    private static readonly IReadOnlyList<AudioCodecKind> WavAudio = new[] { AudioCodecKind.Wav };

    /// <summary>
    /// OGG accepts three encoders but no Copy.
    /// </summary>
    private static readonly IReadOnlyList<AudioCodecKind> OggAudio = new[] { AudioCodecKind.Vorbis, AudioCodecKind.Opus, AudioCodecKind.Flac };

    /// <summary>
    /// Every container enum value listed here has a case; a value outside them throws with a Korean
    /// message.
    /// </summary>
    public static IReadOnlyList<VideoCodecKind> VideoCodecsFor(MediaContainer c) => c switch
    {
        MediaContainer.Mp4 => Mp4Video,
        MediaContainer.Mkv => MkvVideo,
        MediaContainer.Mov => MovVideo,
        MediaContainer.Avi => AviVideo,
        MediaContainer.Webm => WebmVideo,
        MediaContainer.Ts => TsVideo,
        MediaContainer.Gif => GifVideo,
        MediaContainer.Mp3 or MediaContainer.M4a or MediaContainer.Flac or MediaContainer.Wav or MediaContainer.Ogg => NoVideo,
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, "알 수 없는 파일 형식"),
    };

    public static IReadOnlyList<AudioCodecKind> AudioCodecsFor(MediaContainer c) => c switch
    {
        MediaContainer.Mp4 => Mp4Audio,
        MediaContainer.Mkv => MkvAudio,
        MediaContainer.Mov => MovAudio,
        MediaContainer.Avi => AviAudio,
        MediaContainer.Webm => WebmAudio,
        MediaContainer.Ts => TsAudio,
        MediaContainer.Gif => GifAudio,
        MediaContainer.Mp3 => Mp3Audio,
        MediaContainer.M4a => M4aAudio,
        MediaContainer.Flac => FlacAudio,
        MediaContainer.Wav => WavAudio,
        MediaContainer.Ogg => OggAudio,
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, "알 수 없는 파일 형식"),
    };

    /// <summary>
    /// These must stay the same five containers that VideoCodecsFor maps to NoVideo and that
    /// ContainerArgs.BuildContainer gives -vn.
    /// </summary>
    public static bool IsAudioOnly(MediaContainer c)
    {
        return c == MediaContainer.Mp3 || c == MediaContainer.M4a || c == MediaContainer.Flac
            || c == MediaContainer.Wav || c == MediaContainer.Ogg;
    }

    /// <summary>
    /// None and Copy return an empty list, because there is no encoder whose sample rate could be
    /// chosen.
    /// </summary>
    public static IReadOnlyList<int> SampleRatesFor(AudioCodecKind a) => a switch
    {
        AudioCodecKind.Aac => AacRates,
        AudioCodecKind.Mp3 => Mp3Rates,
        AudioCodecKind.Opus => OpusRates,
        AudioCodecKind.Vorbis => VorbisRates,
        AudioCodecKind.Flac => FlacRates,
        AudioCodecKind.Ac3 => Ac3Rates,
        AudioCodecKind.Eac3 => Eac3Rates,
        AudioCodecKind.Wav => WavRates,
        AudioCodecKind.None or AudioCodecKind.Copy => EmptyRates,
        _ => throw new ArgumentOutOfRangeException(nameof(a), a, "알 수 없는 오디오 코덱"),
    };

    /// <summary>
    /// Upper channel counts per encoder; MP3 stops at stereo and AC-3/E-AC-3 at six channels, and 0
    /// for None or Copy means there is no channel setting to offer.
    /// </summary>
    public static int MaxChannels(AudioCodecKind a) => a switch
    {
        AudioCodecKind.Aac => 8,
        AudioCodecKind.Mp3 => 2,
        AudioCodecKind.Opus => 8,
        AudioCodecKind.Vorbis => 8,
        AudioCodecKind.Flac => 8,
        AudioCodecKind.Ac3 => 6,
        AudioCodecKind.Eac3 => 6,
        AudioCodecKind.Wav => 8,
        AudioCodecKind.None or AudioCodecKind.Copy => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(a), a, "알 수 없는 오디오 코덱"),
    };

    /// <summary>
    /// Declared after the methods that return them; no other static initializer reads these fields,
    /// so the declaration order has no effect.
    /// </summary>
    private static readonly IReadOnlyList<int> AacRates = new[] { 8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000, 64000, 88200, 96000 };
    private static readonly IReadOnlyList<int> Mp3Rates = new[] { 8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000 };
    private static readonly IReadOnlyList<int> OpusRates = new[] { 8000, 12000, 16000, 24000, 48000 };
    private static readonly IReadOnlyList<int> VorbisRates = new[] { 8000, 11025, 16000, 22050, 32000, 44100, 48000, 88200, 96000 };
    private static readonly IReadOnlyList<int> FlacRates = new[] { 8000, 11025, 16000, 22050, 32000, 44100, 48000, 88200, 96000 };
    private static readonly IReadOnlyList<int> Ac3Rates = new[] { 32000, 44100, 48000 };
    private static readonly IReadOnlyList<int> Eac3Rates = new[] { 32000, 44100, 48000 };
    private static readonly IReadOnlyList<int> WavRates = new[] { 8000, 11025, 16000, 22050, 32000, 44100, 48000, 88200, 96000 };
    private static readonly IReadOnlyList<int> EmptyRates = Array.Empty<int>();

    /// <summary>
    /// Display text shown to the user for each container, in Korean; unknown values throw, just
    /// like the codec lookups.
    /// </summary>
    public static string Label(MediaContainer c) => c switch
    {
        MediaContainer.Mp4 => "MP4 — 어디서나 재생",
        MediaContainer.Mkv => "MKV — 무엇이든 담음",
        MediaContainer.Mov => "MOV — 애플·편집기",
        MediaContainer.Avi => "AVI — 옛 기기",
        MediaContainer.Webm => "WebM — 누리집용",
        MediaContainer.Ts => "TS — 방송·끊겨도 재생",
        MediaContainer.Gif => "GIF — 움짤",
        MediaContainer.Mp3 => "MP3 — 오디오만",
        MediaContainer.M4a => "M4A — 오디오만(AAC)",
        MediaContainer.Flac => "FLAC — 오디오만(무손실)",
        MediaContainer.Wav => "WAV — 오디오만(원음)",
        MediaContainer.Ogg => "OGG — 오디오만",
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, "알 수 없는 파일 형식"),
    };
}
