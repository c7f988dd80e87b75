using System.Globalization;
using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>
/// 지문 구하기와 겹친 파일 찾기·휴지통 보내기의 결과를 한 줄로 적는 일.
/// 무엇을 읽지 못했고 무엇을 남겼는지를 숨기지 않고 적습니다.
/// </summary>
public static class HashSummary
{
    /// <summary>지문 목록 한 줄에 붙일, 그 파일을 읽지 못한 까닭. 읽었으면 빈 문자열.</summary>
    public static string ItemError(string? error) => error is null ? string.Empty : Labels.ErrorText(error);

    public static string DescribeHash(HashResult r)
    {
        if (r.Error is not null) return "지문을 구하지 못했습니다: " + Labels.ErrorText(r.Error);
        string kind = HashOperation.KindName(r.Kind);
        string text = r.Cancelled
            ? "그만두었습니다: " + Num(r.OkCount) + "개까지 지문(" + kind + ")을 구했습니다"
            : "지문(" + kind + ")을 구했습니다: " + Num(r.OkCount) + "개";
        if (r.FailCount > 0) text += " · 읽지 못한 것 " + Num(r.FailCount) + "개";
        return text;
    }

    public static string DescribeDuplicates(DuplicateResult r)
    {
        if (r.Error is not null) return "겹친 파일을 찾지 못했습니다: " + Labels.ErrorText(r.Error);
        string text = r.Cancelled ? "그만두었습니다 — 살핀 데까지: " : string.Empty;
        if (r.Groups.Count == 0) text += "겹친 파일이 없습니다 (살핀 것 " + Num(r.ScannedCount) + "개)";
        else
        {
            int copies = 0;
            foreach (var group in r.Groups) copies += group.Paths.Count - 1;
            text += "겹친 파일 " + Num(r.Groups.Count) + "무리 · 지워도 되는 사본 " + Num(copies) + "개 ("
                + StatusLine.Bytes(r.WastedBytes) + ") · 살핀 것 " + Num(r.ScannedCount) + "개";
        }
        if (r.Failed.Count > 0) text += " · 읽지 못한 것 " + Num(r.Failed.Count) + "개";
        return text;
    }

    /// <summary>찾은 때 놓여 있던 것과 지금 놓인 것이 같은지 — 차례는 보지 않습니다.</summary>
    public static bool SameSources(IReadOnlyList<string> roots, List<string> pending)
    {
        if (roots.Count != pending.Count) return false;
        var left = new HashSet<string>(roots, StringComparer.OrdinalIgnoreCase);
        return pending.TrueForAll(left.Contains);
    }

    public static string NothingToTrash(int changed) =>
        "휴지통으로 보낼 것이 없습니다" + ChangedNote(changed);

    public static string DescribeTrash(int moved, int missing, int changed)
    {
        string text = "휴지통으로 보냈습니다: " + Num(moved) + "개 (무리마다 하나씩은 남겼습니다)";
        if (missing > 0) text += " · 이미 없던 것 " + Num(missing) + "개";
        return text + ChangedNote(changed);
    }

    private static string ChangedNote(int changed) =>
        changed > 0 ? " · 찾은 뒤 바뀐 것 " + Num(changed) + "개는 보내지 않고 남겼습니다" : string.Empty;

    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}
