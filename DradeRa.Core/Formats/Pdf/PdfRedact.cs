using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 가리기 — 네모에 걸친 글 조각(Tj·TJ 의 글자)을 본문 스트림에서 빈 글로 바꿔 정말 지우고, 그 자리에 검은 네모를 칠한다.
/// 쪽 본문은 풀어서 고친 뒤 스트림 하나로 다시 담는다. 지운 조각 뒤의 같은 줄 글은 왼쪽으로 당겨질 수 있다.
/// 그림 속 글자와 서식(Form XObject) 안의 글은 지우지 못하고 네모로 덮을 뿐이다.
/// </summary>
public static class PdfRedact
{
    public static RedactReport Apply(byte[] source, List<RedactBox> boxes)
    {
        var report = new RedactReport();
        if (boxes == null || boxes.Count == 0) { report.Error = "가릴 자리를 주세요"; return report; }
        if (!PdfPageOps.Open(source, "쪽이 없습니다", out var doc, out var pages, out var error)) { report.Error = error; return report; }
        foreach (var b in boxes)
            if (b.PageNumber < 1 || b.PageNumber > pages.Count)
            {
                report.Error = b.PageNumber + "쪽은 이 문서에 없습니다 (모두 " + pages.Count + "쪽)";
                return report;
            }

        foreach (var group in boxes.GroupBy(b => b.PageNumber))
        {
            var page = pages[group.Key - 1];
            byte[] content;
            List<PdfTextChunk> chunks;
            try
            {
                content = PdfStreamData.PageContent(doc, page);
                chunks = PdfContentText.Scan(content);
            }
            catch { report.UnreadablePages++; continue; }

            // 걸친 조각을 빈 글로 바꿔 새 본문을 엮는다.
            var edited = new MemoryStream();
            edited.Write("q\n"u8);
            int at = 0;
            foreach (var chunk in chunks.OrderBy(c => c.ByteOffset))
            {
                if (chunk.ByteOffset < at || !group.Any(b => PdfContentText.Overlaps(chunk, b.X0, b.Y0, b.X1, b.Y1))) continue;
                edited.Write(content, at, chunk.ByteOffset - at);
                edited.Write(chunk.WasHex ? "<>"u8 : "()"u8);
                at = chunk.ByteOffset + chunk.ByteLength;
                report.ErasedChunks++;
            }
            edited.Write(content, at, content.Length - at);

            var paint = new StringBuilder("\nQ\nq 0 g\n");
            foreach (var b in group)
            {
                paint.Append(OverlayMap.Num(Math.Min(b.X0, b.X1))).Append(' ').Append(OverlayMap.Num(Math.Min(b.Y0, b.Y1))).Append(' ')
                     .Append(OverlayMap.Num(Math.Abs(b.X1 - b.X0))).Append(' ').Append(OverlayMap.Num(Math.Abs(b.Y1 - b.Y0))).Append(" re f\n");
                report.PaintedBoxes++;
            }
            paint.Append("Q\n");
            edited.Write(Encoding.ASCII.GetBytes(paint.ToString()));
            page.Map!["Contents"] = PdfPageRes.Stream(edited.ToArray());
        }

        var built = PdfWriter.FromPages(doc, pages);
        report.Ok = built.Data.Length > 0;
        report.Data = built.Data;
        report.Error = built.Error ?? string.Empty;
        return report;
    }
}
