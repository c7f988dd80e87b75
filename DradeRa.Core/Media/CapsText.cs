using System.Text;
using DradeRa.Core.Media.Encode;

namespace DradeRa.Core.Media;

/// <summary>「이 PC 가 되는 것」의 글 — 그림 코덱, 스토어 코덱 확장, 그래픽카드, ffmpeg 의 인코더.</summary>
public static class CapsText
{
    /// <summary>알려 줄 소프트웨어 인코더 — DradeRa 의 코덱 고르기에 나오는 것들.</summary>
    private static readonly string[] Known =
    [
        "libx264", "libx265", "libvpx-vp9", "libvpx", "mpeg4", "libtheora", "gif", "libwebp",
        "aac", "libfdk_aac", "libmp3lame", "libopus", "libvorbis", "flac", "ac3", "eac3",
    ];

    /// <param name="compact">참이면 안 되는 까닭·사양표·목록에 없는 인코더는 빼고 짧게.</param>
    public static string Render(List<CodecProbe> probes, List<string> storePackages, List<GpuInfo> gpus, FfmpegCapsReport ffmpeg, bool compact)
    {
        var sb = new StringBuilder();
        sb.AppendLine("그림 코덱 (정말로 디코드해 봄)");
        if (probes.Count == 0) sb.AppendLine("  재 보지 못했습니다 (그림 일꾼은 윈도에서만 돕니다)");
        foreach (CodecProbe c in probes)
        {
            sb.Append("  ").Append(ImageCodecProbe.DisplayName(c.Format)).Append(": ")
              .Append(c.CanRead == true ? "읽힘" : c.CanRead == false ? "못 읽음" : "확인 불가");
            if (c.CanRead != true && !compact && c.StoreHint.Length > 0) sb.Append(" — ").Append(c.StoreHint);
            sb.AppendLine();
        }
        sb.AppendLine("스토어 코덱 확장: " + (storePackages.Count == 0 ? "없음" : string.Join(", ", storePackages)));
        sb.AppendLine("그래픽카드" + (gpus.Count == 0 ? ": 찾지 못했습니다" : string.Empty));
        foreach (GpuInfo g in gpus)
        {
            sb.Append("  ").Append(g.Name);
            if (!compact)
                sb.Append(" — AV1 풀기 ").Append(Mark(g.Av1Decode)).Append(" 누르기 ").Append(Mark(g.Av1Encode))
                  .Append(" · HEVC 풀기 ").Append(Mark(g.HevcDecode)).Append(" 누르기 ").Append(Mark(g.HevcEncode))
                  .Append(" (").Append(g.Basis).Append(')');
            sb.AppendLine();
        }

        if (!ffmpeg.FfmpegFound)
        {
            sb.Append("ffmpeg: 없습니다 — ").Append(FfmpegLocator.Guidance().Split('\n')[0]);
            return sb.ToString();
        }
        sb.AppendLine("ffmpeg: " + ffmpeg.FfmpegPath);
        sb.AppendLine("  인코더: " + string.Join(" · ", Known.Where(ffmpeg.AllEncoders.Contains))
            + " (모두 " + ffmpeg.AllEncoders.Count + "개 · 필터 " + ffmpeg.Filters.Count + "개)");
        foreach (EncoderCheck e in ffmpeg.Encoders)
        {
            if (compact && !e.Listed) continue;
            string state = !e.Listed ? "없음"
                : e.Works == true ? "됨"
                : e.Works is null ? "목록에 있음 (안 재 봄)"
                : "목록에 있으나 안 됨" + (compact || e.Detail.Length == 0 ? string.Empty : " — " + e.Detail);
            sb.AppendLine("  " + e.Name + ": " + state);
        }
        return sb.ToString().TrimEnd();
    }

    private static string Mark(bool? can) => can == true ? "○" : can == false ? "×" : "?";
}
