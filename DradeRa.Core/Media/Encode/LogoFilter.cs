using System.Globalization;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 로고 그림을 영상 위에 얹는 필터 그래프. 영상 필터는 먼저 바탕에 걸고(크기를 바꾼 뒤에 얹으니 로고 크기는 그대로다),
/// 로고는 둘째 입력으로 받아 크기·진하기·나타나고 사라짐을 걸어 자판 자리(7 8 9 / 4 5 6 / 1 2 3)에 얹는다.
/// </summary>
public static class LogoFilter
{
    public static IEnumerable<string> Build(EncodeProfile p, string videoFilter)
    {
        LogoSpec logo = p.Logo!;
        var chain = new List<string>();
        if (logo.WidthPx > 0 || logo.HeightPx > 0)
            chain.Add("scale=" + (logo.WidthPx > 0 ? Num(logo.WidthPx) : "-1") + ":" + (logo.HeightPx > 0 ? Num(logo.HeightPx) : "-1"));
        chain.Add("format=rgba");
        if (logo.Opacity > 0 && logo.Opacity < 1) chain.Add("colorchannelmixer=aa=" + Num(logo.Opacity));
        if (logo.FadeInSeconds > 0)
            chain.Add("fade=t=in:st=" + Num(logo.StartSeconds) + ":d=" + Num(logo.FadeInSeconds) + ":alpha=1");
        if (logo.FadeOutSeconds > 0 && logo.EndSeconds > 0)
            chain.Add("fade=t=out:st=" + Num(Math.Max(0, logo.EndSeconds - logo.FadeOutSeconds)) + ":d=" + Num(logo.FadeOutSeconds) + ":alpha=1");

        int col = (logo.Position - 1) % 3, row = (logo.Position - 1) / 3;   // 1 = 왼쪽 아래, 9 = 오른쪽 위
        string mx = Num(logo.MarginX), my = Num(logo.MarginY);
        string x = col == 0 ? mx : col == 1 ? "(W-w)/2" : "W-w-" + mx;
        string y = row == 2 ? my : row == 1 ? "(H-h)/2" : "H-h-" + my;
        // 되풀이(-loop 1)로 받은 로고는 끝이 없다 — 영상이 끝나면 함께 끝낸다.
        string overlay = "overlay=x=" + x + ":y=" + y + ":shortest=1";
        if (logo.EndSeconds > 0) overlay += ":enable='between(t," + Num(logo.StartSeconds) + "," + Num(logo.EndSeconds) + ")'";
        else if (logo.StartSeconds > 0) overlay += ":enable='gte(t," + Num(logo.StartSeconds) + ")'";

        string basePad = VideoStreamPick.LogoBasePad(p);
        string graph = videoFilter.Length > 0
            ? basePad + videoFilter + "[base];[1:v]" + string.Join(",", chain) + "[logo];[base][logo]" + overlay + "[v]"
            : "[1:v]" + string.Join(",", chain) + "[logo];" + basePad + "[logo]" + overlay + "[v]";
        return new[] { "-loop", "1", "-i", logo.ImagePath, "-filter_complex", graph, "-map", "[v]" };
    }

    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
