namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// PDF 잠금 풀기 — 아는 암호(열기 암호나 권한 암호, 권한만 막힌 문서는 빈 암호)로 열쇠를 풀어 글자와 스트림의
/// 암호를 벗긴 새 PDF 를 짓는다. 암호를 찾아 주지는 않는다. 결과 그릇(PdfUnlockResult)은 PdfUnlock.cs 에 있다.
/// </summary>
public static class PdfUnlock
{
    public static PdfUnlockResult Run(byte[] source, string password)
    {
        var result = new PdfUnlockResult();
        if (source == null || source.Length == 0) { result.Error = "PDF 가 비었습니다"; return result; }
        var doc = PdfDocument.Open(source, password ?? string.Empty);
        if (doc.Error != null) { result.Error = doc.Error; return result; }
        if (!doc.IsEncrypted) { result.Error = "이 PDF 는 잠겨 있지 않습니다"; return result; }
        if (doc.IsLocked) { result.Error = doc.WhyNoPages("풀지 못했습니다"); return result; }
        var pages = doc.GetPages();
        var built = PdfWriter.FromPages(doc, pages);
        if (built.Data.Length == 0) { result.Error = built.Error ?? "새로 짓지 못했습니다"; return result; }
        result.Data = built.Data;
        result.Decrypted = doc.Decrypted;
        result.OpenedWith = doc.OpenedWith;
        return result;
    }

    /// <summary>암호(/Encrypt)가 걸린 PDF 인가 — 열기 암호 없이 권한만 막힌 것도 잠긴 것으로 본다.</summary>
    public static bool IsLocked(byte[] source) => source != null && PdfDocument.Open(source).IsEncrypted;
}
