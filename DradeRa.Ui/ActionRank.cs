namespace DradeRa.Ui;

/// <summary>
/// 명령띠의 자리 매김 — 놓인 것의 종류(영상이면 작업 모드)마다 띠에 먼저 놓을 일을 정해 두고, 나머지는
/// 받은 차례대로 「더 보기」로 보냅니다. 띠에는 많아야 <see cref="BarMax"/> 개가 놓입니다.
/// </summary>
public static class ActionRank
{
    /// <summary>띠에 바로 놓는 일의 가장 많은 수 — 나머지는 「더 보기」.</summary>
    public const int BarMax = 4;

    /// <summary>종류의 열쇠마다 띠에 먼저 놓을 일(차례대로).</summary>
    private static readonly Dictionary<string, string[]> Front = new(StringComparer.Ordinal)
    {
        ["archive"] = new[] { "extract.here", "archive.test", "archive.editentry", "archive.add", "archive.info" },
        ["image"] = new[] { "image.shrink", "image.resize", "image.jpg", "image.png", "image.topdf" },
        ["pdf"] = new[] { "pdf.merge", "pdf.split", "pdf.shrink", "pdf.toimage" },
        ["document"] = new[] { "doc.totxt", "doc.topdf", "epub.meta", "epub.tocbz" },
        ["media.same"] = new[] { "media.detail", "video.mp4", "video.audio", "audio.convert" },
        ["media.perfile"] = new[] { "media.detail" },
        ["media.join"] = new[] { "media.up", "media.down", "media.detail" },
        ["other"] = new[] { "archive.create", "file.hash", "file.rename" },
    };

    /// <summary>
    /// 받은 일을 띠와 「더 보기」로 나눕니다. 정해 둔 일은 정해 둔 차례로 띠에 놓고, 정해 둔 것이 없는
    /// 열쇠면 받은 차례의 앞 <see cref="BarMax"/> 개를 놓습니다. 받은 일을 빼거나 겹쳐 적지 않습니다.
    /// </summary>
    public static ActionSplit Split(string rankKey, List<string> ids)
    {
        var split = new ActionSplit();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var given = new List<string>();
        foreach (string id in ids)
            if (seen.Add(id)) given.Add(id);

        if (Front.TryGetValue(rankKey ?? string.Empty, out string[]? front))
        {
            foreach (string id in front)
                if (split.Primary.Count < BarMax && given.Contains(id)) split.Primary.Add(id);
        }
        else
        {
            for (int i = 0; i < given.Count && i < BarMax; i++) split.Primary.Add(given[i]);
        }
        foreach (string id in given)
            if (!split.Primary.Contains(id)) split.Overflow.Add(id);
        return split;
    }
}
