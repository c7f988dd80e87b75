/*
 * Keeps a fixed list of built-in encode profiles and offers three ways into it: the raw list, a
 * name list that also carries the user's saved presets, and a lookup by name. Built-in names are
 * listed bare and user names carry a prefix mark, so one picker string is enough for the lookup to
 * tell which store to search. The lookup copies a built-in profile before returning it, while the
 * raw list hands out the shared instances. Reading the user's presets is allowed to fail without
 * affecting the built-in names.
 */
using System.Collections.Generic;
using System.Linq;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// The permanent presets — the ones that ship, which the user cannot remove from the picker. Every
/// <c>Purpose</c> states what the preset is for and what to try instead. The figures behind the choices
/// are <see cref="EncodeProfile"/>'s.
///
/// The user's own saved presets are listed after these in the picker (<see cref="UserPresetStore"/>,
/// <see cref="UserMark"/>).
/// </summary>
public static class EncodePresets
{
    /// <summary>Marker put on a user preset's name in the combined picker list, so built-in and user
    /// presets that share a name cannot collide in <see cref="ByName"/>.</summary>
    public const string UserMark = "★ ";

    /// <summary>
    /// Returns the shared static profile objects themselves, not clones as the name lookup does, so
    /// a property changed through this list is also changed in every later lookup's copy source.
    /// </summary>
    public static IReadOnlyList<EncodeProfile> All() => _all;

    /// <summary>Permanent preset names followed by the user's own (marked), for a combined picker list.</summary>
    public static IReadOnlyList<string> AllNamesWithUser()
    {
        // A new list is built on each call, so callers may add to or sort it without touching the
        // presets.
        var names = new List<string>();
        // Built-in names go in bare and in declaration order, which makes them the head of the
        // picker list.
        foreach (var p in _all) names.Add(p.Name);
        // Any exception from loading or walking the user presets is swallowed here. Names already
        // added before the throw stay in the list, so a partial read still yields every built-in
        // name plus whatever user names came first.
        try
        {
            // Each user name gets the mark prefix, and the lookup below relies on that prefix to
            // route the name to the user store.
            foreach (var p in UserPresetStore.LoadAll())
                names.Add(UserMark + p.Name);
        }
        catch
        {
            // Best-effort: the permanent presets are enough when the user's file cannot be read.
        }
        return names;
    }

    /// <returns>the preset by name — permanent first, then user (marked) — or null when unknown.</returns>
    public static EncodeProfile? ByName(string? name)
    {
        // A null name has no match in either store.
        if (name == null) return null;
        // The built-ins are searched first, ignoring case, so "tv 에서 볼 것" still finds "TV 에서 볼 것".
        // No built-in name starts with the mark, so a marked user name never matches here.
        var hit = _all.FirstOrDefault(p => string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase));
        // A clone is returned so that a caller editing the profile it received, for instance to
        // change Quality, does not alter the shared built-in that later lookups copy.
        if (hit != null) return hit.Clone();
        // The prefix test is ordinal and case-sensitive. The slice drops the two-character mark,
        // so "★ 폰에서 볼 것" looks up the user preset named "폰에서 볼 것" even though a built-in has that
        // same bare name.
        if (name.StartsWith(UserMark, System.StringComparison.Ordinal))
            return UserPresetStore.Find(name[UserMark.Length..]);
        // An unmarked name that matches no built-in ends here, so user presets can only be reached
        // through their marked form.
        return null;
    }

    /// <summary>
    /// Built once when the type is first used, and its order is the picker order. Any property a
    /// profile leaves out keeps EncodeProfile's default. The archive, AV1 and burn-in profiles set
    /// no Width or Height and use Fit Keep, and the stream-copy profile sets only the container and
    /// the two copy codecs.
    /// </summary>
    private static readonly IReadOnlyList<EncodeProfile> _all = new List<EncodeProfile>
    {
        new()
        {
            // Name is the lookup key, matched without regard to case, so two built-ins whose names
            // differ only in case would leave the later one unreachable by name. Purpose is
            // descriptive text and takes no part in building arguments.
            Name = "유튜브에 올릴 것 (1080p)",
            Purpose = "유튜브·인스타에 올릴 영상. 샤나 팁의 CRF 추천 18~26 중 가운데를 잡고, 압축용 preset(slow)을 쓴다. 되돌리기 = 원본을 지우지 않으므로 다시 인코딩하면 된다.",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.H264, Rate = RateMode.Quality, Quality = 20,
            Width = 1920, Height = 1080, Fit = FitMode.Letterbox, SpeedPreset = "slow", CodecProfile = "high",
            PixelFormat = "yuv420p", AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 192
        },
        new()
        {
            Name = "유튜브에 올릴 것 (4K)",
            Purpose = "4K 원본을 올릴 때. HEVC 는 같은 화질에서 H.264 보다 파일이 작다(샤나 「HEVC vs AV1 압축률 비교」). 올리는 시간이 준다.",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.H265, Rate = RateMode.Quality, Quality = 22,
            Width = 3840, Height = 2160, Fit = FitMode.Letterbox, SpeedPreset = "medium", CodecProfile = "main",
            PixelFormat = "yuv420p", AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 192
        },
        new()
        {
            Name = "메신저로 보낼 것 (작게)",
            Purpose = "카톡·문자로 보낼 때. 용량이 먼저다. 샤나 팁의 720p 권장 비트레이트 1,000~2,500kbps 아래쪽을 노린다.",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.H264, Rate = RateMode.Quality, Quality = 28,
            Width = 1280, Height = 720, Fit = FitMode.Letterbox, SpeedPreset = "veryfast", CodecProfile = "main",
            PixelFormat = "yuv420p", AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 96
        },
        new()
        {
            Name = "폰에서 볼 것",
            Purpose = "휴대폰에 넣어 볼 영상. 화면이 작아 720p 면 넉넉하다.",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.H264, Rate = RateMode.Quality, Quality = 24,
            Width = 1280, Height = 720, Fit = FitMode.Letterbox, SpeedPreset = "fast", CodecProfile = "main",
            PixelFormat = "yuv420p", AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 128
        },
        new()
        {
            Name = "TV 에서 볼 것",
            Purpose = "USB 에 넣어 TV 로 볼 영상. 재생기가 지원하는 범위를 넘지 않게 프로파일·레벨을 묶는다(샤나 레벨표: 4.1 = 1920x1080).",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.H264, Rate = RateMode.Quality, Quality = 22,
            Width = 1920, Height = 1080, Fit = FitMode.Letterbox, SpeedPreset = "medium", CodecProfile = "high",
            CodecLevel = "4.1", PixelFormat = "yuv420p", AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 192
        },
        new()
        {
            Name = "옛 기기에서 볼 것",
            Purpose = "오래된 차 내비·구형 TV 처럼 까다로운 재생기용. 샤나 기본 프로파일이 baseline 인 까닭과 같다 — 못 트는 것보다 낫다.",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.H264, Rate = RateMode.Quality, Quality = 24,
            Width = 1280, Height = 720, Fit = FitMode.Letterbox, SpeedPreset = "medium", CodecProfile = "baseline",
            CodecLevel = "3.1", PixelFormat = "yuv420p", AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 128
        },
        new()
        {
            Name = "오래 둘 것 (고화질 저용량)",
            Purpose = "보관용. 시간이 걸려도 작게 만든다. 되돌릴 수 없으니 원본을 지우기 전에 한 번 열어 보십시오.",
            Container = MediaContainer.Mkv, VideoCodec = VideoCodecKind.H265, Rate = RateMode.Quality, Quality = 24,
            Fit = FitMode.Keep, SpeedPreset = "slow", CodecProfile = "main",
            AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 192
        },
        new()
        {
            Name = "오래 둘 것 (AV1 · 더 작게)",
            Purpose = "보관용. AV1 은 같은 화질에 HEVC 보다 20~30% 작습니다. 하드웨어 인코더(RTX 40·RX 7000·Arc)가 되면 그것으로, 아니면 프로세서로 인코딩해 오래 걸립니다. 옛 기기·옛 TV 는 AV1 을 못 틉니다.",
            Container = MediaContainer.Mkv, VideoCodec = VideoCodecKind.Av1, Rate = RateMode.Quality, Quality = 30,
            Fit = FitMode.Keep, AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 160
        },
        new()
        {
            Name = "유튜브에 올릴 것 (4K · AV1)",
            Purpose = "유튜브는 AV1 을 받아 줍니다. 4K 는 H.264 보다 훨씬 작게 올라갑니다. 하드웨어 인코더가 되면 빠르고, 아니면 프로세서라 오래 걸립니다.",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.Av1, Rate = RateMode.Quality, Quality = 32,
            Fit = FitMode.Keep, AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 192
        },
        new()
        {
            Name = "스트림 복사 (다시 인코딩 안 함)",
            Purpose = "확장자만 바꿀 때. 다시 인코딩하지 않아 화질이 그대로고 빠르다(샤나 「오로지 확장자만 변경하기 위해서 만든 프리셋」과 같은 뜻).",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.Copy, AudioCodec = AudioCodecKind.Copy
        },
        new()
        {
            Name = "오디오만 뽑기 (MP3)",
            Purpose = "강의·음악을 오디오만 남길 때. 샤나 팁 「MP3 320 설정」에 맞춰 가장 좋은 값으로 둔다.",
            Container = MediaContainer.Mp3, VideoCodec = VideoCodecKind.None,
            AudioCodec = AudioCodecKind.Mp3, AudioBitrateKbps = 320
        },
        new()
        {
            Name = "오디오만 뽑기 (원본 그대로)",
            Purpose = "오디오를 다시 인코딩하지 않고 그대로 꺼낸다. 화질·음질 손해가 0 이다. 다만 파일 형식은 MKV 라야 어떤 오디오 코덱이든 담긴다.",
            Container = MediaContainer.Mkv, VideoCodec = VideoCodecKind.None, AudioCodec = AudioCodecKind.Copy
        },
        new()
        {
            Name = "움짤 만들기",
            Purpose = "짧은 장면을 GIF 로. 오디오는 담기지 않는다. 길면 파일이 크게 부푸니 구간을 잘라 쓰십시오.",
            Container = MediaContainer.Gif, VideoCodec = VideoCodecKind.Gif,
            Width = 480, Fit = FitMode.Keep, AudioCodec = AudioCodecKind.None, Fps = 12
        },
        new()
        {
            Name = "웹에 올릴 것 (WebM)",
            Purpose = "누리집에 바로 심을 영상. 샤나 「VP9, Opus 로 인코딩하는 WebM 프리셋」과 같은 짝이다.",
            Container = MediaContainer.Webm, VideoCodec = VideoCodecKind.Vp9, Rate = RateMode.Quality, Quality = 31,
            Width = 1920, Height = 1080, Fit = FitMode.Letterbox, AudioCodec = AudioCodecKind.Opus, AudioBitrateKbps = 128
        },
        new()
        {
            Name = "자막을 영상에 입히기",
            Purpose = "어디서 틀어도 자막이 나오게 한다(샤나 Hardburn). 한 번 입히면 끌 수 없다 — 원본은 남겨 두십시오.",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.H264, Rate = RateMode.Quality, Quality = 22,
            Fit = FitMode.Keep, SpeedPreset = "medium", CodecProfile = "high", PixelFormat = "yuv420p",
            AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 192, Subtitle = SubtitleMode.Burn
        },
        new()
        {
            Name = "HDR 을 보통 화면으로",
            Purpose = "HDR 원본이 허옇게 뜨거나 어둡게 나올 때. 샤나의 톤매핑과 같은 일을 표준 필터로 한다.",
            Container = MediaContainer.Mp4, VideoCodec = VideoCodecKind.H264, Rate = RateMode.Quality, Quality = 20,
            Width = 1920, Height = 1080, Fit = FitMode.Letterbox, SpeedPreset = "medium", CodecProfile = "high",
            PixelFormat = "yuv420p", AudioCodec = AudioCodecKind.Aac, AudioBitrateKbps = 192, ToneMap = ToneMapKind.Hable
        },
        new()
        {
            Name = "무손실로 두기 (편집 원본)",
            Purpose = "다시 편집할 원본. 화질을 하나도 안 버린다. 대신 파일이 원본보다 커질 수 있다(샤나 「무손실 인코딩 시 CRF 0, preset ultrafast」).",
            Container = MediaContainer.Mkv, VideoCodec = VideoCodecKind.H264, Rate = RateMode.Quality, Quality = 0,
            Fit = FitMode.Keep, SpeedPreset = "ultrafast", AudioCodec = AudioCodecKind.Flac
        }
    };
}
