/*
 * Rebuilds a PDF with its pages reordered, duplicated, or extended with a blank page or the pages
 * of another PDF, and returns each result or failure as a PdfBuildResult instead of throwing. Most
 * edits open the source once, copy its page list, change that copy and hand it to
 * PdfWriter.FromPages together with the opened document. InsertPdf works on bytes instead: it
 * extracts the pages before and after the insertion point and merges them around the other file.
 * Any exception becomes the Error text.
 */
using System;
using System.Collections.Generic;
namespace DradeRa.Core.Formats.Pdf
{
    public static class PdfPageEdits
    {
        /// <summary>
        /// Each listed page is copied once per mention and placed directly after the original;
        /// numbers are 1-based, and out-of-range ones are dropped without an error.
        /// </summary>
        public static PdfBuildResult Duplicate(byte[] source, IReadOnlyList<int> pageNumbers)
        {
            try
            {
                if (pageNumbers.Count == 0) return new PdfBuildResult { Error = "복제할 쪽을 골라 주세요" };
                var doc = PdfDocument.Open(source);
                var pages = doc.GetPages();
                if (pages.Count == 0) return new PdfBuildResult { Error = doc.WhyNoPages("담을 쪽이 없습니다") };
                var newOrder = new List<PdfObject>(pages);
                var indices = new List<int>();
                foreach (var pn in pageNumbers) { var i = pn - 1; if (i >= 0 && i < pages.Count) indices.Add(i); }
                // Inserting from the last index backwards keeps earlier indices valid. For pages
                // A,B,C and numbers [1,3], indices are [0,2]: C goes in at 3 (A,B,C,C), then A
                // goes in at 1 (A,A,B,C,C).
                for (int k = indices.Count - 1; k >= 0; k--) { var i = indices[k]; newOrder.Insert(i + 1, pages[i]); }
                return PdfWriter.FromPages(doc, newOrder);
            }
            catch (Exception ex) { return new PdfBuildResult { Error = ex.Message }; }
        }
        public static PdfBuildResult InsertBlank(byte[] source, int afterPageNumber)
        {
            try
            {
                var doc = PdfDocument.Open(source);
                var pages = doc.GetPages();
                if (pages.Count == 0) return new PdfBuildResult { Error = doc.WhyNoPages("담을 쪽이 없습니다") };
                // The page number is used directly as the insert position and clamped to 0..Count,
                // so 0 puts the blank first and Count or more puts it last.
                int afterIdx = afterPageNumber;
                if (afterIdx < 0) afterIdx = 0;
                if (afterIdx > pages.Count) afterIdx = pages.Count;
                PdfObject? model = null;
                // The blank page borrows the MediaBox of the page before it, then of the page
                // after it; the fixed box is used only when neither page resolves one.
                if (afterIdx > 0) model = doc.Resolve(pages[afterIdx - 1].Get("MediaBox"));
                if (model == null && afterIdx < pages.Count) model = doc.Resolve(pages[afterIdx].Get("MediaBox"));
                if (model == null)
                    model = PdfObject.MakeArray(new List<PdfObject>
                    {
                        PdfObject.MakeNumber(0), PdfObject.MakeNumber(0), PdfObject.MakeNumber(595), PdfObject.MakeNumber(842)
                    });
                // The new page dictionary holds only Type and MediaBox, so it has no content or
                // resources.
                var blankPage = PdfObject.MakeDict(new Dictionary<string, PdfObject>
                {
                    ["Type"] = PdfObject.MakeName("Page"),
                    ["MediaBox"] = model!
                });
                var newOrder = new List<PdfObject>(pages);
                newOrder.Insert(afterIdx, blankPage);
                return PdfWriter.FromPages(doc, newOrder);
            }
            catch (Exception ex) { return new PdfBuildResult { Error = ex.Message }; }
        }
        public static PdfBuildResult InsertPdf(byte[] source, byte[] other, int afterPageNumber)
        {
            try
            {
                if (other == null || other.Length == 0) return new PdfBuildResult { Error = "끼워 넣을 PDF 가 비었습니다" };
                var doc = PdfDocument.Open(source);
                var pages = doc.GetPages();
                if (pages.Count == 0) return new PdfBuildResult { Error = doc.WhyNoPages("담을 쪽이 없습니다") };
                // Clamped like InsertBlank. With 5 pages and afterPageNumber 2, the first part is
                // pages [1,2] and the second part is [3,4,5].
                int afterIdx = afterPageNumber;
                if (afterIdx < 0) afterIdx = 0;
                if (afterIdx > pages.Count) afterIdx = pages.Count;
                var firstPageNs = new List<int>();
                for (int i = 0; i < afterIdx; i++) firstPageNs.Add(i + 1);
                var secondPageNs = new List<int>();
                for (int i = afterIdx; i < pages.Count; i++) secondPageNs.Add(i + 1);
                var parts = new List<byte[]>();
                // An empty part is skipped, so inserting at 0 or at Count merges only two parts.
                if (firstPageNs.Count > 0)
                {
                    var extractResult = PdfWriter.Extract(source, firstPageNs);
                    // An extraction failure is returned as is, and no merge is attempted.
                    if (extractResult.Error != null) return extractResult;
                    if (extractResult.Data != null) parts.Add(extractResult.Data);
                }
                parts.Add(other);
                if (secondPageNs.Count > 0)
                {
                    var extractResult = PdfWriter.Extract(source, secondPageNs);
                    if (extractResult.Error != null) return extractResult;
                    if (extractResult.Data != null) parts.Add(extractResult.Data);
                }
                // The merge order is source head, the other PDF, then source tail.
                return PdfWriter.Merge(parts);
            }
            catch (Exception ex) { return new PdfBuildResult { Error = ex.Message }; }
        }
        public static PdfBuildResult MovePage(byte[] source, int fromPageNumber, int toPageNumber)
        {
            try
            {
                var doc = PdfDocument.Open(source);
                var pages = doc.GetPages();
                if (pages.Count == 0) return new PdfBuildResult { Error = doc.WhyNoPages("담을 쪽이 없습니다") };
                // Equal numbers return a rewrite of the unchanged page list before any range
                // check, so even out-of-range equal numbers succeed.
                if (fromPageNumber == toPageNumber) return PdfWriter.FromPages(doc, pages);
                int fromIdx = fromPageNumber - 1;
                int toIdx = toPageNumber - 1;
                if (fromIdx < 0 || fromIdx >= pages.Count || toIdx < 0 || toIdx >= pages.Count) return new PdfBuildResult { Error = "쪽 번호가 범위 밖입니다" };
                var newOrder = new List<PdfObject>(pages);
                var movingPage = newOrder[fromIdx];
                // Removing before inserting makes toIdx the page's final position. Moving page 1
                // of A,B,C,D to 3 gives B,C,A,D.
                newOrder.RemoveAt(fromIdx);
                newOrder.Insert(toIdx, movingPage);
                return PdfWriter.FromPages(doc, newOrder);
            }
            catch (Exception ex) { return new PdfBuildResult { Error = ex.Message }; }
        }
    }
    /// <summary>
    /// Page-numbering settings with defaults. FontBytes is the only property without one and stays
    /// null unless set, and StartAt and FromPage both begin at 1.
    /// </summary>
    public sealed class PageNumberOptions
    {
        public string Position { get; set; } = "bottom-center";
        public int StartAt { get; set; } = 1;
        public double FontSize { get; set; } = 10;
        public double Margin { get; set; } = 24;
        public string Prefix { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;
        public byte[]? FontBytes { get; set; }
        public int FromPage { get; set; } = 1;
    }
}
