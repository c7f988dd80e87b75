namespace DradeRa.Core.Formats.Pdf;

/// <summary>쪽 다루기 — 지우기, 차례 바꾸기, 뒤집기, 돌리기, 문서 정보 지우기. 모두 새 PDF 를 짓고 원본은 그대로 둔다.</summary>
public static class PdfPageOps
{
    /// <summary>고른 쪽(1부터)을 지운다. 모든 쪽을 지울 수는 없다.</summary>
    public static PdfBuildResult Remove(byte[] source, IReadOnlyList<int> pageNumbers)
    {
        if (!Open(source, out var doc, out var pages, out var fail)) return fail;
        var drop = new HashSet<int>();
        foreach (var n in pageNumbers)
        {
            if (n < 1 || n > pages.Count) return OutOfRange(n, pages.Count);
            drop.Add(n);
        }
        if (drop.Count == 0) return new PdfBuildResult { Error = "지울 쪽을 골라 주세요" };
        if (drop.Count >= pages.Count) return new PdfBuildResult { Error = "모든 쪽을 지울 수는 없습니다" };
        return PdfWriter.FromPages(doc, pages.Where((_, i) => !drop.Contains(i + 1)).ToList());
    }

    /// <summary>적은 차례대로 쪽을 놓는다. 적지 않은 쪽은 원래 차례대로 그 뒤에 남는다.</summary>
    public static PdfBuildResult Reorder(byte[] source, IReadOnlyList<int> order)
    {
        if (!Open(source, out var doc, out var pages, out var fail)) return fail;
        var first = new List<int>();
        foreach (var n in order)
        {
            if (n < 1 || n > pages.Count) return OutOfRange(n, pages.Count);
            if (!first.Contains(n)) first.Add(n);
        }
        if (first.Count == 0) return new PdfBuildResult { Error = "새 차례를 적어 주세요" };
        var all = first.Concat(Enumerable.Range(1, pages.Count).Where(n => !first.Contains(n)));
        return PdfWriter.FromPages(doc, all.Select(n => pages[n - 1]).ToList());
    }

    public static PdfBuildResult Reverse(byte[] source)
    {
        if (!Open(source, out var doc, out var pages, out var fail)) return fail;
        pages.Reverse();
        return PdfWriter.FromPages(doc, pages);
    }

    /// <summary>고른 쪽(비우면 모든 쪽)을 시계 방향으로 deg 만큼 돌린다 — 90도 단위.</summary>
    public static PdfBuildResult Rotate(byte[] source, IReadOnlyList<int> pageNumbers, int deg)
    {
        if (deg % 90 != 0) return new PdfBuildResult { Error = "90도 단위로만 돌립니다 (90 · 180 · 270)" };
        if (!Open(source, out var doc, out var pages, out var fail)) return fail;
        foreach (var n in pageNumbers)
            if (n < 1 || n > pages.Count) return OutOfRange(n, pages.Count);
        var targets = pageNumbers.Count == 0 ? Enumerable.Range(1, pages.Count) : pageNumbers.Distinct();
        foreach (var n in targets)
        {
            var page = pages[n - 1];
            int now = doc.Resolve(page.Get("Rotate"))?.AsInt(0) ?? 0;
            page.Map!["Rotate"] = PdfObject.MakeNumber(OverlayMap.NormalizeRotate(now + deg));
        }
        return PdfWriter.FromPages(doc, pages);
    }

    /// <summary>문서 정보(/Info — 작성자·프로그램·만든 때)와 쪽에 달린 메타데이터를 빼고 짓는다. 쪽 안의 글과 그림은 그대로.</summary>
    public static PdfBuildResult Clean(byte[] source)
    {
        if (!Open(source, out var doc, out var pages, out var fail)) return fail;
        doc.Trailer.Remove("Info");
        foreach (var page in pages)
        {
            page.Map!.Remove("Metadata");
            page.Map.Remove("PieceInfo");
        }
        return PdfWriter.FromPages(doc, pages);
    }

    internal static bool Open(byte[] source, out PdfDocument doc, out List<PdfObject> pages, out PdfBuildResult fail)
    {
        bool ok = Open(source, "담을 쪽이 없습니다", out doc, out pages, out var error);
        fail = new PdfBuildResult { Error = error };
        return ok;
    }

    /// <summary>문서를 열고 쪽을 편다. 쪽이 없으면 거짓이고, error 는 그 까닭(잠김·읽기 오류, 그도 없으면 noPages)이다.</summary>
    internal static bool Open(byte[] source, string noPages, out PdfDocument doc, out List<PdfObject> pages, out string error)
    {
        doc = PdfDocument.Open(source);
        pages = doc.GetPages();
        error = doc.WhyNoPages(noPages);
        return pages.Count > 0;
    }

    private static PdfBuildResult OutOfRange(int n, int total) =>
        new() { Error = n + "쪽은 이 문서에 없습니다 (모두 " + total + "쪽)" };
}
