using System.Globalization;
using System.Text;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 자막 갈래 — 영상에 입히는 필터(subtitles)와 따로 담는 명령 줄.
/// 필터 안의 글은 두 번 벗긴다: 필터 값(\ ' :) 한 번, 필터 그래프(\ ' [ ] , ;) 한 번. 그래서 두 번 막아 둔다.
/// </summary>
public static class SubtitleArgs
{
    /// <summary>영상에 입히는 필터. 입히지 않으면 null. 원본 안 자막은 {SOURCE} 자리에 원본 경로가 들어간다.</summary>
    public static string? BuildBurnFilter(EncodeProfile p)
    {
        if (p.Subtitle != SubtitleMode.Burn || p.VideoCodec == VideoCodecKind.None || p.VideoCodec == VideoCodecKind.Copy) return null;
        string filter;
        if (!string.IsNullOrEmpty(p.SubtitlePath))
            filter = "subtitles=filename=" + EscapeFilterPath(p.SubtitlePath);
        else if (p.SubtitleTrackIndex >= 0)
            filter = "subtitles=filename={SOURCE}:si=" + p.SubtitleTrackIndex.ToString(CultureInfo.InvariantCulture);
        else
            return null;

        string ext = Path.GetExtension(p.SubtitlePath).ToLowerInvariant();
        bool ass = ext == ".ass" || ext == ".ssa";
        string style = ForceStyle(p.SubtitleStyle);
        if (style.Length > 0 && (!ass || p.SubtitleStyle.ForceAssStyle))
            filter += ":force_style=" + EscapeFilterPath(style);

        // subtitles 필터에는 늦추기가 없다 — 화면 시각을 밀었다가 되돌린다.
        double d = p.SubtitleStyle.DelaySeconds;
        if (d != 0)
        {
            string s = d.ToString("0.###", CultureInfo.InvariantCulture);
            filter = "setpts=PTS-" + s + "/TB," + filter + ",setpts=PTS+" + s + "/TB";
        }
        return filter;
    }

    /// <summary>따로 담는 자막의 코덱(또는 원본 자막 그대로 옮기기). 담을 것이 없으면 빈 목록.</summary>
    public static List<string> BuildMuxArgs(EncodeProfile p)
    {
        var a = new List<string>();
        bool original = p.Subtitle == SubtitleMode.CopyOriginal
            || (p.Subtitle == SubtitleMode.Mux && string.IsNullOrEmpty(p.SubtitlePath) && p.SubtitleTrackIndex >= 0);
        if (ContainerRules.IsAudioOnly(p.Container) || (p.Subtitle != SubtitleMode.Mux && !original)) return a;
        if (original)
        {
            a.Add("-map");
            a.Add(p.SubtitleTrackIndex >= 0 ? "0:s:" + p.SubtitleTrackIndex.ToString(CultureInfo.InvariantCulture) : "0:s?");
        }
        a.Add("-c:s");
        a.Add(p.Container switch
        {
            MediaContainer.Mp4 or MediaContainer.Mov => "mov_text",
            MediaContainer.Webm => "webvtt",
            _ => "copy",
        });
        return a;
    }

    /// <summary>필터 안에 넣는 경로(또는 값)를 두 겹으로 막는다.</summary>
    public static string EscapeFilterPath(string path) => Escape(Escape(path, @"\':"), @"\'[],;");

    private static string Escape(string text, string special)
    {
        var sb = new StringBuilder(text.Length + 8);
        foreach (char c in text)
        {
            if (special.IndexOf(c) >= 0) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>자막 모양을 libass 의 force_style 글로. 정한 것이 없으면 빈 글.</summary>
    private static string ForceStyle(SubtitleStyle s)
    {
        var parts = new List<string>();
        if (s.FontName.Length > 0) parts.Add("FontName=" + s.FontName);
        if (s.FontSize > 0) parts.Add("FontSize=" + s.FontSize.ToString(CultureInfo.InvariantCulture));
        if (s.FontColor.Length == 7 && s.FontColor[0] == '#')
            parts.Add("PrimaryColour=&H00" + s.FontColor.Substring(5, 2) + s.FontColor.Substring(3, 2) + s.FontColor.Substring(1, 2));
        if (s.OutlineWidth > 0) parts.Add("Outline=" + s.OutlineWidth.ToString("0.##", CultureInfo.InvariantCulture));
        if (s.ShadowDepth > 0) parts.Add("Shadow=" + s.ShadowDepth.ToString("0.##", CultureInfo.InvariantCulture));
        // 숫자 자판 자리(1~9)는 ASS 의 Alignment 와 같다.
        if (s.Alignment is >= 1 and <= 9) parts.Add("Alignment=" + s.Alignment.ToString(CultureInfo.InvariantCulture));
        if (s.MarginLeft > 0) parts.Add("MarginL=" + s.MarginLeft.ToString(CultureInfo.InvariantCulture));
        if (s.MarginRight > 0) parts.Add("MarginR=" + s.MarginRight.ToString(CultureInfo.InvariantCulture));
        if (s.MarginVertical > 0) parts.Add("MarginV=" + s.MarginVertical.ToString(CultureInfo.InvariantCulture));
        if (s.ScaledBorderAndShadow) parts.Add("ScaledBorderAndShadow=yes");
        return string.Join(",", parts);
    }
}
