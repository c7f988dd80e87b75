using System.Diagnostics;
using System.Text;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Ui;

namespace DradeRa.Tests;

// PDFs written by hand for the PDF rules the jobs rest on (the jobs themselves: CliPdfDocTests). qpdf and pdftotext
// (Debian qpdf, poppler-utils) check what we write.
public sealed class PdfTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("dradera-pdf-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static List<string> PageTexts(byte[] pdf) => PdfTextExtract.Read(pdf).Pages;

    internal static byte[] Hand(string trailer, params string[] objects)
    {
        var sb = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++) { offsets.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
        int xref = sb.Length;
        sb.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
        sb.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R ").Append(trailer).Append(" >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    internal static string Stream(string body) => "<< /Length " + body.Length + " >>\nstream\n" + body + "\nendstream";

    (int Code, string Out) Tool(string exe, string args, byte[] pdf)
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, pdf);
        var p = Process.Start(new ProcessStartInfo(exe, args.Replace("IN", path)) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    void QpdfAccepts(byte[] pdf, string password = "")
    {
        var (code, output) = Tool("qpdf", "--password=" + password + " --check IN", pdf);
        Assert.True(code == 0, output);
    }

    [Fact]
    public void LockedPdfOpensOnlyWithItsPassword()
    {
        var source = Hand("/Info 4 0 R", "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Count 1 /Kids [3 0 R] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> /Contents 5 0 R >>",
            "<< /Title (Hidden title) >>", Stream("BT /F1 12 Tf 20 100 Td (Hidden body) Tj ET"));
        var locked = PdfWriter.Encrypt(source, "열쇠", "열쇠").Data;
        Assert.DoesNotContain("Hidden", Encoding.Latin1.GetString(locked));
        Assert.DoesNotContain(Convert.ToHexString(Encoding.ASCII.GetBytes("Hidden")), Encoding.Latin1.GetString(locked), StringComparison.OrdinalIgnoreCase);
        QpdfAccepts(locked, "열쇠");
        Assert.Contains("Hidden body", Tool("pdftotext", "-upw 열쇠 IN -", locked).Out);
        Assert.Contains("Hidden title", Tool("pdfinfo", "-upw 열쇠 IN", locked).Out);

        Assert.True(PdfUnlock.IsLocked(locked));
        Assert.Equal("잠긴 PDF 입니다. 먼저 「암호 풀기」로 푼 뒤에 해 주세요", PdfTextExtract.Read(locked).Error);
        Assert.Contains("맞지 않습니다", PdfUnlock.Run(locked, "틀림").Error);
        var open = PdfUnlock.Run(locked, "열쇠");
        Assert.Null(open.Error);
        Assert.False(PdfUnlock.IsLocked(open.Data));
        Assert.Equal("Hidden body", PdfTextExtract.Read(open.Data).Text);
        Assert.Contains("제목: Hidden title", PdfMetadata.Read(open.Data).Lines());
        Assert.Equal("이 PDF 는 잠겨 있지 않습니다", PdfUnlock.Run(source, "").Error);
    }

    [Fact]
    public void ReadsXrefStreamsEncryptedInputBrokenXrefAndInheritedAttributes()
    {
        var source = Hand("", "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Count 2 /Kids [3 0 R 4 0 R] /MediaBox [0 0 300 400] /Rotate 90 /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> >>",
            "<< /Type /Page /Parent 2 0 R /Contents 5 0 R >>", "<< /Type /Page /Parent 2 0 R /Rotate 0 /Contents 6 0 R >>",
            Stream("BT /F1 12 Tf 20 100 Td (First) Tj ET"), Stream("BT /F1 12 Tf 20 100 Td (Second) Tj ET"));
        var one = PdfWriter.Extract(source, new List<int> { 1 }).Data;
        var doc = PdfDocument.Open(one);
        var page = Assert.Single(doc.GetPages());
        Assert.Equal("[0 0 300 400]", PdfValueWriter.Write(doc.Resolve(page.Get("MediaBox"))!));
        Assert.Equal(90, doc.Resolve(page.Get("Rotate"))!.AsInt(0));
        Assert.Equal("First", PdfTextExtract.Read(one).Text);
        Assert.Equal(0, PdfDocument.Open(source).GetPages()[1].Get("Rotate")!.AsInt(-1));

        var packed = Path.Combine(_dir, "packed.pdf");
        Assert.Equal(0, Tool("qpdf", "--object-streams=generate --encrypt 사용자 주인 256 -- IN " + packed, source).Code);
        var bytes = File.ReadAllBytes(packed);
        Assert.Contains("/ObjStm", Encoding.Latin1.GetString(bytes));
        Assert.True(PdfDocument.Open(bytes).IsLocked);
        Assert.Equal("First\nSecond", string.Join("\n", PageTexts(PdfUnlock.Run(bytes, "주인").Data)));
        Assert.Equal(2, PdfDocument.Open(bytes, "사용자").GetPages().Count);
        Assert.Equal(0, Tool("qpdf", "--encrypt u o 128 --use-aes=y -- IN " + packed, source).Code);
        Assert.StartsWith("이 PDF 는 아직 풀지 못하는", PdfUnlock.Run(File.ReadAllBytes(packed), "u").Error);

        var text = Encoding.Latin1.GetString(source);
        var broken = Encoding.Latin1.GetBytes(text[..text.LastIndexOf("startxref")] + "startxref\n99999\n%%EOF\n");
        Assert.Equal("First\nSecond", PdfTextExtract.Read(broken).Text);
        Assert.Equal("PDF 파일이 아닙니다", PdfDocument.Open(Encoding.ASCII.GetBytes("hello")).Error);

        var spec = PageSpec.Parse("1-2,5", 3);
        Assert.Equal((false, "5쪽은 없습니다 (전체 3쪽)"), (spec.Ok, spec.Error));
        Assert.Equal(new[] { 2, 3 }, PageSpec.Complement(PageSpec.Parse("1", 3).Pages, 3));
        Assert.Equal(new[] { 2, 3, 4 }, PageSpec.Parse("2-", 4).Pages);
        Assert.Equal("1-3, 7", PageSpec.Describe(new[] { 7, 1, 2, 3 }));
        Assert.Equal("5쪽은 이 문서에 없습니다 (모두 2쪽)", PdfPageOps.Remove(source, new List<int> { 5 }).Error);
        Assert.StartsWith("담을 쪽이 없습니다 (9쪽은", PdfWriter.Extract(source, new List<int> { 9 }).Error);
    }
}
