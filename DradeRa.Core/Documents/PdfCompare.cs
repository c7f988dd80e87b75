/*
 * Compares two PDFs by their extracted text, page by page, and turns the outcome into a readable
 * report. Run extracts text from both files and diffs each pair of pages with TextDiff. Extra
 * pages on the longer side are recorded as left-only or right-only and counted as different.
 * ToText then prints only the pages that differ, capped at 40 changed lines per page. Failures are
 * reported through PdfCompareResult.Error instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Core.Text;

namespace DradeRa.Core.Documents
{
    /// <summary>PDF 한 쪽을 견준 결과.</summary>
    public sealed class PdfComparePage
    {
        public int PageNo { get; set; }      // 1부터
        public bool Same { get; set; }       // 이 쪽은 글이 같다
        public int Added { get; set; }       // 왼쪽에 없는 줄
        public int Removed { get; set; }     // 오른쪽에 없는 줄
        public List<DiffLine> Lines { get; } = new List<DiffLine>(); // 다른 줄만
        public string OnlyIn { get; set; } = string.Empty; // "왼쪽만" · "오른쪽만" · ""
    }

    /// <summary>두 PDF 를 견준 결과.</summary>
    public sealed class PdfCompareResult
    {
        public string LeftName { get; set; } = string.Empty;
        public string RightName { get; set; } = string.Empty;
        public string Error { get; set; }       // null 이면 둘 다 읽었습니다
        public int LeftPages { get; set; }
        public int RightPages { get; set; }
        public int DifferentPages { get; set; } // 쪽 수가 달라 못 견준 쪽 포함
        /// <summary>
        /// Pages are in order: paired pages first, then left-only extras, then right-only extras.
        /// </summary>
        public List<PdfComparePage> Pages { get; } = new List<PdfComparePage>();
        /// <summary>쪽 수까지 같고 글도 다 같으면 참입니다.</summary>
        public bool Identical => Error == null && DifferentPages == 0 && LeftPages == RightPages;
    }

    /// <summary>PDF 두 개를 쪽마다 나란히 놓고 다른 곳을 찾습니다 (견주기).</summary>
    public static class PdfCompare
    {
        /// <summary>두 PDF 의 바탕을 <paramref name="left"/> 와(과) <paramref name="right"/> 로 견줍니다.</summary>
        public static PdfCompareResult Run(byte[] left, byte[] right, string leftName, string rightName)
        {
            var r = new PdfCompareResult { LeftName = leftName, RightName = rightName };
            // Null or empty input stops before any text extraction.
            if (left == null || left.Length == 0 || right == null || right.Length == 0)
            {
                r.Error = "견줄 PDF 두 개를 주세요";
                return r;
            }

            PdfTextResult a = PdfTextExtract.Read(left);
            PdfTextResult b = PdfTextExtract.Read(right);
            // Both sides must yield text, and the error names whichever side failed, or both.
            if (!a.Ok && !b.Ok)
            {
                r.Error = "두 PDF 모두 글을 읽지 못했습니다 (그림만 든 스캔본은 글로 못 견줍니다)";
                return r;
            }
            if (!a.Ok)
            {
                r.Error = leftName + " 에서 글을 읽지 못했습니다 (그림만 든 스캔본일 수 있습니다)";
                return r;
            }
            if (!b.Ok)
            {
                r.Error = rightName + " 에서 글을 읽지 못했습니다 (그림만 든 스캔본일 수 있습니다)";
                return r;
            }

            r.LeftPages = a.Pages.Count;
            r.RightPages = b.Pages.Count;
            // Only the first min(left, right) pages are paired; with 5 and 3 pages, pages 1 to 3
            // are diffed.
            int both = Math.Min(a.Pages.Count, b.Pages.Count);

            for (int p = 0; p < both; p++)
            {
                DiffReport rep = TextDiff.Compare(a.Pages[p], b.Pages[p]);
                // Added and Removed come from the diff counts and are set even when the page is
                // the same.
                var pg = new PdfComparePage { PageNo = p + 1, Same = rep.Identical };
                pg.Added = rep.AddedCount;
                pg.Removed = rep.RemovedCount;
                if (!rep.Identical)
                {
                    r.DifferentPages++;
                    // Only added and removed lines are kept, so the report lists changes without
                    // the unchanged context.
                    foreach (DiffLine line in rep.Lines)
                        if (line.Kind != DiffKind.Same) pg.Lines.Add(line);
                }
                r.Pages.Add(pg);
            }
            // 쪽 수가 다르면 남는 쪽을 따로 적습니다 (다른 쪽으로 칩니다).
            for (int p = both; p < a.Pages.Count; p++)
            {
                var pg = new PdfComparePage { PageNo = p + 1, OnlyIn = "왼쪽만" };
                // A left-only page counts all its lines as removed; with 5 and 3 pages, pages 4
                // and 5 land here and DifferentPages rises by 2.
                pg.Removed = TextDiff.SplitLines(a.Pages[p]).Length;
                r.Pages.Add(pg);
                r.DifferentPages++;
            }
            for (int p = both; p < b.Pages.Count; p++)
            {
                var pg = new PdfComparePage { PageNo = p + 1, OnlyIn = "오른쪽만" };
                // A right-only page counts all its lines as added.
                pg.Added = TextDiff.SplitLines(b.Pages[p]).Length;
                r.Pages.Add(pg);
                r.DifferentPages++;
            }
            return r;
        }

        /// <summary>견준 결과를 글로 (알림·문서함·저장에 담아 가는 글).</summary>
        public static string ToText(PdfCompareResult r)
        {
            // A null result gives an empty string.
            if (r == null) return string.Empty;
            var sb = new StringBuilder();
            sb.Append("두 PDF 견주기\n");
            sb.Append("  왼쪽 : ").Append(r.LeftName).Append('\n');
            sb.Append("  오른쪽: ").Append(r.RightName).Append('\n');
            // With an error, only the header and the message are written.
            if (r.Error != null) { sb.Append('\n').Append(r.Error).Append('\n'); return sb.ToString(); }
            // Numbers are formatted with the invariant culture, so the report reads the same on
            // every system.
            sb.Append("  쪽 수 : ").Append(r.LeftPages.ToString(CultureInfo.InvariantCulture))
              .Append(" · ").Append(r.RightPages.ToString(CultureInfo.InvariantCulture))
              .Append('\n');
            // Identical also needs equal page counts, so PDFs of different length reach the page
            // list below.
            if (r.Identical) { sb.Append("\n글이 똑같습니다.\n"); return sb.ToString(); }
            sb.Append("  다른 쪽: ").Append(r.DifferentPages.ToString(CultureInfo.InvariantCulture))
              .Append("쪽\n");
            foreach (PdfComparePage pg in r.Pages)
            {
                // Same pages are skipped; extra pages never set Same and carry an OnlyIn label, so
                // they are printed.
                if (pg.Same && pg.OnlyIn.Length == 0) continue;
                sb.Append("\n── ").Append(pg.PageNo.ToString(CultureInfo.InvariantCulture)).Append("쪽");
                if (pg.OnlyIn.Length > 0) sb.Append(" (").Append(pg.OnlyIn).Append(" 있음)");
                sb.Append(" · 빠진 줄 ").Append(pg.Removed.ToString(CultureInfo.InvariantCulture)).Append(" · 새 줄 ").Append(pg.Added.ToString(CultureInfo.InvariantCulture)).Append('\n');
                int shown = 0;
                foreach (DiffLine line in pg.Lines)
                {
                    // At most 40 lines per page are printed; a 41st line adds the "more" note and
                    // ends that page.
                    if (shown >= 40) { sb.Append("   … 더 있습니다\n"); break; }
                    // Lines holds only changed lines, so anything that is not Removed is printed
                    // as added.
                    sb.Append(line.Kind == DiffKind.Removed ? "  - " : "  + ").Append(line.Text).Append('\n');
                    shown++;
                }
            }
            return sb.ToString();
        }
    }
}
