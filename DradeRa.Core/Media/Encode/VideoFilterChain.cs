using System.Globalization;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 영상 필터 사슬(-vf). 차례: 인터레이스 풀기 → 톤 매핑 → 자르기 → 돌리기·뒤집기 → 크기 맞추기 → 화면 비율
/// → 초당 장 수 → 밝기·대비·채도·감마 → 색상 → 선명하게 → 빠르기 → 사용자 필터.
/// 영상을 다시 누르지 않으면(빼기·그대로 옮기기) 필터도 없다.
/// </summary>
public static class VideoFilterChain
{
    public static string Build(EncodeProfile p)
    {
        if (p.VideoCodec == VideoCodecKind.None || p.VideoCodec == VideoCodecKind.Copy) return string.Empty;
        var f = new List<string>();

        if (p.Deinterlace) f.Add("yadif");
        if (p.ToneMap != ToneMapKind.None)
        {
            // HDR(PQ·HLG) → 선형 빛 → BT.709 로 옮기고 톤 매핑한 뒤 보통 화면의 꼴로 되돌린다.
            f.Add("zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=tonemap="
                + p.ToneMap.ToString().ToLowerInvariant() + ":desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p");
        }
        EdgeBox c = p.Crop;
        if (!c.IsEmpty)
            f.Add("crop=iw-" + Num(c.Left + c.Right) + ":ih-" + Num(c.Top + c.Bottom) + ":" + Num(c.Left) + ":" + Num(c.Top));

        switch (p.Rotate)
        {
            case RotateKind.Right90: f.Add("transpose=1"); break;
            case RotateKind.Left90: f.Add("transpose=2"); break;
            case RotateKind.Half180: f.Add("hflip,vflip"); break;
            case RotateKind.FlipH: f.Add("hflip"); break;
            case RotateKind.FlipV: f.Add("vflip"); break;
        }
        if (p.FlipHorizontal && p.Rotate != RotateKind.FlipH) f.Add("hflip");
        if (p.FlipVertical && p.Rotate != RotateKind.FlipV) f.Add("vflip");

        AddSize(f, p);
        if (p.AspectRatio.Length > 0) f.Add("setdar=" + p.AspectRatio.Replace(':', '/'));
        if (p.Fps > 0) f.Add("fps=" + Num(p.Fps));

        var eq = new List<string>();
        if (p.Brightness != 0) eq.Add("brightness=" + Num(p.Brightness));
        if (p.Contrast != 1) eq.Add("contrast=" + Num(p.Contrast));
        if (p.Saturation != 1) eq.Add("saturation=" + Num(p.Saturation));
        if (p.Gamma != 1) eq.Add("gamma=" + Num(p.Gamma));
        if (eq.Count > 0) f.Add("eq=" + string.Join(":", eq));
        if (p.Hue != 0) f.Add("hue=h=" + Num(p.Hue));
        if (p.Sharpen > 0) f.Add("unsharp=5:5:" + Num(p.Sharpen));
        if (p.Speed > 0 && p.Speed != 1) f.Add("setpts=PTS/" + Num(p.Speed));

        string extra = p.ExtraVideoFilters.Trim().Trim(',').Trim();
        if (extra.Length > 0) f.Add(extra);
        return string.Join(",", f);
    }

    /// <summary>가로·세로를 맞추는 방식대로 scale(과 pad·crop)을 잇는다. 가로·세로가 다 비면 크기는 그대로다.</summary>
    private static void AddSize(List<string> f, EncodeProfile p)
    {
        int w = p.Width, h = p.Height;
        if (w <= 0 && h <= 0) return;
        string flags = p.ResizeFilter.Length > 0 ? ":flags=" + p.ResizeFilter : string.Empty;
        if (w <= 0 || h <= 0 || p.Fit == FitMode.FitWidth)
        {
            // 한 변만 정했으면 다른 변은 비율대로(짝수로) 따른다.
            f.Add(w > 0 ? "scale=" + Num(w) + ":-2" + flags : "scale=-2:" + Num(h) + flags);
            return;
        }
        string box = Num(w) + ":" + Num(h);
        switch (p.Fit)
        {
            case FitMode.Stretch:
                f.Add("scale=" + box + flags + ",setsar=1");
                break;
            case FitMode.Crop:
                f.Add("scale=" + box + ":force_original_aspect_ratio=increase" + flags + ",crop=" + box + ",setsar=1");
                break;
            case FitMode.Letterbox:
                f.Add("scale=" + box + ":force_original_aspect_ratio=decrease" + flags + ",pad=" + box + ":(ow-iw)/2:(oh-ih)/2,setsar=1");
                break;
            default:
                f.Add("scale=" + box + ":force_original_aspect_ratio=decrease:force_divisible_by=2" + flags);
                break;
        }
    }

    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
