/*
 * Collects basic facts about a PDF: the header version, whether encryption or linearization
 * markers appear, and the page count. Read loads the whole file into memory and checks it with
 * LooksLikePdf. It then runs byte searches through IndexOf. It asks PdfDocument for the page count
 * and falls back to the CountPages scan when that fails or finds nothing. CollectPdfs gathers
 * candidate PDF paths from a mix of files and folders.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using DradeRa.Core.Formats.Pdf;

namespace DradeRa.Media;

/// <summary>PDF 파일의 사실. 쪽 수·버전·암호·선형화 여부를 보여 준다.</summary>
public static class PdfProbe {
    /// <summary>데이터가 PDF인지 파일 머리를 본다.</summary>
    public static bool LooksLikePdf(byte[] data) {
        if (data == null || data.Length < 8) {
            return false;
        }
        // PDF signature may follow a few leading bytes.
        int end = System.Math.Min(1024, data.Length - 5);
        for (int i = 0; i <= end; i++) {
            if (data[i] == 37 && data[i + 1] == 80 && data[i + 2] == 68 && data[i + 3] == 70 && data[i + 4] == 45) {
                return true;
            }
        }
        return false;
    }

    /// <summary>PDF 파일을 읽어 사실을 모은다.</summary>
    public static PdfFacts Read(string path) {
        if (string.IsNullOrEmpty(path)) {
            throw new System.ArgumentNullException(nameof(path));
        }
        if (!File.Exists(path)) {
            throw new FileNotFoundException("PDF 파일이 없습니다", path);
        }
        byte[] data = File.ReadAllBytes(path);
        if (!LooksLikePdf(data)) {
            throw new InvalidDataException("PDF 파일이 아닙니다");
        }
        PdfFacts facts = new PdfFacts { Bytes = data.Length };
        // Version like "%PDF-1.7".
        int at = IndexOf(data, Encoding.ASCII.GetBytes("%PDF-"), 0, System.Math.Min(1024, data.Length));
        if (at >= 0) {
            StringBuilder ver = new StringBuilder();
            // Takes up to 8 bytes after the dash and stops at CR, LF or space, so "%PDF-1.7\n"
            // gives "1.7".
            for (int i = at + 5; i < data.Length && ver.Length < 8; i++) {
                byte b = data[i];
                if (b == 13 || b == 10 || b == 32) {
                    break;
                }
                ver.Append((char)b);
            }
            facts.Version = ver.ToString();
        }
        // The encryption marker is searched for in the whole file, but the linearization marker
        // only in the first 4096 bytes.
        facts.IsEncrypted = IndexOf(data, Encoding.ASCII.GetBytes("/Encrypt"), 0, data.Length) >= 0;
        facts.IsLinearized = IndexOf(data, Encoding.ASCII.GetBytes("/Linearized"), 0, System.Math.Min(4096, data.Length)) >= 0;
        // 쪽 수는 문서를 열어 직접 센다.
        int counted = 0;
        // Any exception from opening or paging, such as on encrypted or damaged data, leaves
        // counted at 0 so the heuristic runs.
        try {
            PdfDocument doc = PdfDocument.Open(data);
            counted = doc.GetPages().Count;
        } catch (System.Exception) {
            counted = 0;
        }
        // 문서가 열리지 않으면 /Type /Page 표시를 센다.
        facts.PageCount = counted > 0 ? counted : CountPages(data);
        if (facts.PageCount == 0) {
            facts.Note = facts.IsEncrypted ? "암호가 걸려 있어 쪽 수를 셀 수 없습니다" : "쪽 수를 세지 못했습니다 (눌린 짜임일 수 있습니다)";
        }
        return facts;
    }

    /// <summary>
    /// Counts "/Page" keys that are not the start of a longer name and that have "/Type" ending
    /// within the 24 bytes before them. For "/Type /Page", the match is at 6 and "/Type" is found
    /// at 0.
    /// </summary>
    private static int CountPages(byte[] data) {
        // Cheap heuristic: count "/Type /Page" occurrences (not /Pages).
        byte[] needle = Encoding.ASCII.GetBytes("/Page");
        int count = 0;
        int at = 0;
        while (true) {
            int found = IndexOf(data, needle, at, data.Length);
            if (found < 0) {
                break;
            }
            at = found + needle.Length;
            // Skip /Pages
            int next = found + needle.Length;
            // A following letter or digit means a longer name such as "/Pages", so that hit is not
            // counted.
            if (next < data.Length && data[next] is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z' or >= (byte)'0' and <= (byte)'9') {
                continue;
            }
            // Require the nearby key /Type to precede with optional spaces.
            int back = System.Math.Max(0, found - 24);
            if (IndexOf(data, Encoding.ASCII.GetBytes("/Type"), back, found) >= 0) {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Naive search for a match lying wholly inside [from, to). It returns -1 for an empty needle
    /// or a range shorter than the needle, and a negative from is treated as 0.
    /// </summary>
    private static int IndexOf(byte[] hay, byte[] needle, int from, int to) {
        if (needle.Length == 0 || to - from < needle.Length) {
            return -1;
        }
        int limit = to - needle.Length;
        for (int i = System.Math.Max(0, from); i <= limit; i++) {
            int k = 0;
            while (k < needle.Length && hay[i + k] == needle[k]) {
                k++;
            }
            if (k == needle.Length) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>경로가 PDF 확장자인지.</summary>
    public static bool IsPdf(string path) {
        return !string.IsNullOrEmpty(path) && string.Equals(Path.GetExtension(path), ".pdf", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>모음에서 PDF 경로만 모은다.</summary>
    public static System.Collections.Generic.List<string> CollectPdfs(System.Collections.Generic.IEnumerable<string> inputs) {
        List<string> outList = new List<string>();
        if (inputs == null) {
            return outList;
        }
        // Paths that are neither an existing file nor a directory are dropped silently, and
        // duplicates are kept.
        foreach (string path in inputs) {
            if (File.Exists(path)) {
                if (IsPdf(path)) {
                    outList.Add(path);
                }
            } else if (Directory.Exists(path)) {
                // Recurses into subfolders and skips folders it cannot enter. AttributesToSkip = 0
                // keeps hidden and system files.
                foreach (string file in Directory.GetFiles(path, "*.pdf", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })) {
                    outList.Add(file);
                }
            }
        }
        return outList;
    }
}
