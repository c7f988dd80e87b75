namespace DradeRa.Core.Media.Encode;

/// <summary>
/// -map 을 하나라도 적으면 ffmpeg 는 스스로 고르기를 멈춘다 — 그러면 적지 않은 영상·오디오가 빠진다.
/// 그럴 때 빠진 갈래(첫 영상·첫 오디오)를 앞에 채워, 영상 → 오디오 → 나머지 차례가 되게 한다.
/// </summary>
public static class StreamMaps
{
    /// <param name="withoutAudio">오디오를 싣지 않는 차례(두 번 보기의 첫 번째).</param>
    public static void Complete(List<string> args, EncodeProfile p, bool withoutAudio)
    {
        int first = args.IndexOf("-map");
        if (first < 0) return;
        bool video = false, audio = false;
        for (int i = 0; i < args.Count - 1; i++)
        {
            if (args[i] != "-map") continue;
            string m = args[i + 1];
            if (m.StartsWith('[') || m.StartsWith("0:v", StringComparison.OrdinalIgnoreCase)) video = true;
            if (m.StartsWith("0:a", StringComparison.Ordinal)) audio = true;
        }
        var add = new List<string>();
        if (!video && p.VideoCodec != VideoCodecKind.None) { add.Add("-map"); add.Add("0:V:0?"); }
        if (!audio && !withoutAudio && p.AudioCodec != AudioCodecKind.None) { add.Add("-map"); add.Add("0:a:0?"); }
        args.InsertRange(first, add);
    }
}
