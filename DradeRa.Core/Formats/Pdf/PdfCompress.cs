namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// PDF 용량 줄이기 — 쪽을 새로 짜면서 눌리지 않은 스트림(글자·표·글꼴)만 FlateDecode 로 누른다.
/// 이미 필터가 걸린 스트림(그림의 DCT·JPX, 이미 눌린 Flate 따위)은 그대로 둔다.
/// </summary>
public static class PdfCompress
{
    /// <summary>/Filter 가 하나라도 걸려 있으면 참 — 다시 누르면 커지거나 그림이 망가진다.</summary>
    public static bool AlreadySqueezed(PdfObject stream)
    {
        var filter = stream?.Get("Filter");
        if (filter == null) return false;
        if (filter.Kind == PdfKind.Array) return filter.Items!.Count > 0;
        return filter.Kind != PdfKind.Null;
    }

    public static CompressReport Squeeze(byte[] source)
    {
        var report = new CompressReport { BeforeBytes = source?.Length ?? 0 };
        if (source == null || source.Length == 0) { report.Error = "PDF 가 비었습니다"; return report; }
        if (!PdfPageOps.Open(source, "담을 쪽이 없습니다", out var doc, out var pages, out var error)) { report.Error = error; return report; }

        var squeezed = new int[1];
        var built = PdfWriter.FromPages(doc, pages, true, squeezed);
        if (built.Data.Length == 0) { report.Error = built.Error ?? "새로 짜지 못했습니다"; return report; }

        // 줄지 않았으면 원본을 그대로 돌려준다.
        bool smaller = built.Data.Length < source.Length;
        report.Ok = true;
        report.Data = smaller ? built.Data : source;
        report.AfterBytes = report.Data.Length;
        report.SavedPercent = smaller ? (source.Length - built.Data.Length) * 100.0 / source.Length : 0;
        report.SqueezedStreams = smaller ? squeezed[0] : 0;
        return report;
    }
}
