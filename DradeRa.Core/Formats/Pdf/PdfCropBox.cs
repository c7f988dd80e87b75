namespace DradeRa.Core.Formats.Pdf;

/// <summary>가장자리로부터 잘라 낼 폭(단위는 점, 1점=1/72인치)이에요.</summary>
public sealed class CropMargins
{
    public double Left { get; set; }
    public double Bottom { get; set; }
    public double Right { get; set; }
    public double Top { get; set; }
}

/// <summary>쪽의 볼 수 있는 영역(자르기 상자/큰 상자)을 안쪽으로 줄이거나, 자르기 상자를 지워요. 원본 바이트 배열은 바뀌지 않아요.</summary>
public static class PdfCropBox
{
    /// <summary>pdf(원본 바이트 배열)에 대하여, 고른 쪽(1부터 -- 비우면 전체 쪽)마다 볼 수 있는 영역을 네 가장자리에서 안쪽으로 margins 의 크기만큼 줄인 `CropBox` 로 다시 써요. 새 pdf 를 돌려줘요. 자른 뒤 가장자리가 엇갈리거나 10x10 포인트보다 작아지는 쪽은 손대지 않아요.</summary>
    public static PdfBuildResult Crop(byte[] source, IReadOnlyList<int> pageNumbers, CropMargins margins)
    {
        if (margins == null)
            return new PdfBuildResult { Error = "얼마나 자를지 알려 주세요" };

        try
        {
            var doc = PdfDocument.Open(source);
            var pages = doc.GetPages();
            if (pages.Count == 0)
                return new PdfBuildResult { Error = doc.WhyNoPages("담을 쪽이 없습니다") };

            var targets = new List<PdfObject>();
            if (pageNumbers == null || pageNumbers.Count == 0)
            {
                targets.AddRange(pages);
            }
            else
            {
                foreach (var p in pageNumbers)
                {
                    var idx = p - 1;
                    if (idx >= 0 && idx < pages.Count) targets.Add(pages[idx]);
                }
            }

            var ml = Math.Max(0.0, margins.Left);
            var mb = Math.Max(0.0, margins.Bottom);
            var mr = Math.Max(0.0, margins.Right);
            var mt = Math.Max(0.0, margins.Top);

            var changed = 0;
            foreach (var page in targets)
            {
                var box = PdfCropBox.VisibleBox(doc, page); // [llx, lly, urx, ury]
                double llx = box[0], lly = box[1], urx = box[2], ury = box[3];

                var newLlx = llx + ml;
                var newLly = lly + mb;
                var newUrx = urx - mr;
                var newUry = ury - mt;

                // 가장자리가 엇갈리면 이 쪽은 그대로 둬요.
                if (newLlx >= newUrx || newLly >= newUry) continue;
                var cw = newUrx - newLlx;
                var ch = newUry - newLly;
                // 자르고 남는 크기가 너무 작으면 이 쪽은 그대로 둬요.
                if (cw < 10 || ch < 10) continue;

                page.Map["CropBox"] = PdfObject.MakeArray(new List<PdfObject>
                {
                    PdfObject.MakeNumber(newLlx),
                    PdfObject.MakeNumber(newLly),
                    PdfObject.MakeNumber(newUrx),
                    PdfObject.MakeNumber(newUry),
                });
                changed++;
            }

            if (changed == 0)
                return new PdfBuildResult { Error = "잘라 낼 수 있는 쪽이 없습니다" };

            return PdfWriter.FromPages(doc, pages);
        }
        catch (Exception ex)
        {
            return new PdfBuildResult { Error = ex.Message };
        }
    }

    /// <summary>pdf(원본 바이트 배열)에 대하여, 고른 쪽(1부터 -- 비우면 전체 쪽)에서 `CropBox` 항목을 지워요. 새 pdf 를 돌려줘요.</summary>
    public static PdfBuildResult ClearCrop(byte[] source, IReadOnlyList<int> pageNumbers)
    {
        try
        {
            var doc = PdfDocument.Open(source);
            var pages = doc.GetPages();
            if (pages.Count == 0)
                return new PdfBuildResult { Error = doc.WhyNoPages("담을 쪽이 없습니다") };

            var targets = new List<PdfObject>();
            if (pageNumbers == null || pageNumbers.Count == 0)
            {
                targets.AddRange(pages);
            }
            else
            {
                foreach (var p in pageNumbers)
                {
                    var idx = p - 1;
                    if (idx >= 0 && idx < pages.Count) targets.Add(pages[idx]);
                }
            }

            foreach (var page in targets)
            {
                page.Map.Remove("CropBox");
            }

            return PdfWriter.FromPages(doc, pages);
        }
        catch (Exception ex)
        {
            return new PdfBuildResult { Error = ex.Message };
        }
    }

    // -------------------- 볼 수 있는 영역 --------------------

    /// <summary>쪽의 볼 수 있는 영역 [llx, lly, urx, ury] 를 돌려줘요 -- 자르기 상자가 있으면 그것을, 없으면 큰 상자를 쓰고(필요하면 모서리 순서를 바꿔요), 둘 다 없거나 네 숫자 배열이 아니면 A4 세로 쪽 크기 [0, 0, 595, 842] 예요.</summary>
    public static double[] VisibleBox(PdfDocument doc, PdfObject page)
    {
        var rect = page.Get("CropBox") ?? page.Get("MediaBox");
        if (rect == null) return new[] { 0.0, 0.0, 595.0, 842.0 };

        var resolved = doc.Resolve(rect);
        if (resolved == null || resolved.Items == null || resolved.Items.Count != 4)
            return new[] { 0.0, 0.0, 595.0, 842.0 };

        double ax = resolved.Items[0].AsNumber(0);
        double ay = resolved.Items[1].AsNumber(0);
        double bx = resolved.Items[2].AsNumber(0);
        double by = resolved.Items[3].AsNumber(0);
        if (ax > bx) { var t = bx; bx = ax; ax = t; }
        if (ay > by) { var t = by; by = ay; ay = t; }
        return new[] { ax, ay, bx, by };
    }
}
