namespace DradeRa.Core.Media.Encode;

/// <summary>
/// -map 을 하나라도 적으면 ffmpeg 는 스스로 고르기를 멈춘다 — 그러면 적지 않은 영상·오디오가 빠진다.
/// 그럴 때 빠진 갈래(첫 영상·첫 오디오)를 채우고, 낸 파일의 갈래가 영상 → 오디오 → 나머지 차례가 되게 -map 을 늘어놓는다.
/// </summary>
public static class StreamMaps
{
    /// <param name="withoutAudio">오디오를 싣지 않는 차례(두 번 보기의 첫 번째).</param>
    public static void Complete(List<string> args, EncodeProfile p, bool withoutAudio)
    {
        int first = args.IndexOf("-map");
        if (first < 0) return;
        var maps = new List<string>();
        for (int i = args.Count - 2; i >= first; i--)
        {
            if (args[i] != "-map") continue;
            maps.Insert(0, args[i + 1]);
            args.RemoveRange(i, 2);
        }
        static int Rank(string m) =>
            m.StartsWith('[') || m.StartsWith("0:v", StringComparison.OrdinalIgnoreCase) ? 0 : m.StartsWith("0:a", StringComparison.Ordinal) ? 1 : 2;
        if (!maps.Any(m => Rank(m) == 0) && p.VideoCodec != VideoCodecKind.None) maps.Add("0:V:0?");
        if (!maps.Any(m => Rank(m) == 1) && !withoutAudio && p.AudioCodec != AudioCodecKind.None) maps.Add("0:a:0?");
        args.InsertRange(first, maps.OrderBy(Rank).SelectMany(m => new[] { "-map", m }));
    }
}
