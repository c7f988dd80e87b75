using DradeRa.Core.Formats.Zip;

namespace DradeRa.Core.Io;

/// <summary>
/// `.001`·`.002`… 로 잘라 둔 ZIP에서 실제로 쓰이는 앞 조각의 수.
/// 더 적게 다시 나눠 만든 뒤 예전 조각이 남아 있으면, 마감자리로 온전히 끝나는 곳까지만 잇는다.
/// </summary>
public static class NumberedZipTail
{
    public static int PartsNeeded(List<string> found)
    {
        if (found.Count < 2 || !StartsLikeZip(found[0])) return found.Count;
        var starts = ArchiveBytes.StartsOf(found);
        using var all = new SegmentedStream(found);
        for (var n = 1; n < found.Count; n++)
        {
            // 앞 n 조각만 이은 것 — 다음 조각이 시작하는 자리까지
            if (ZipSpanFix.ReadLastDisk(new SubStream(all, 0, starts[n], leaveOpen: true)) is { ThisDisk: 0, WholeAlone: true }) return n;
        }
        return found.Count;
    }

    private static bool StartsLikeZip(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var h = new byte[4];
        return fs.Read(h, 0, 4) == 4 && h[0] == 'P' && h[1] == 'K' && h[2] == 3 && h[3] == 4;
    }
}
