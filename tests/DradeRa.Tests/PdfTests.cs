using System.Diagnostics;
using System.Text;
using DradeRa.Core.Documents;
using DradeRa.Core.Formats.Pdf;
using DradeRa.Ui;

namespace DradeRa.Tests;

// PDFs are made here: TextToPdf with Debian's fonts-nanum, or written by hand. qpdf and pdftotext (Debian qpdf,
// poppler-utils) check what we write.
public sealed class PdfTests : IDisposable
{
    const string FontPath = "/usr/share/fonts/truetype/nanum/NanumGothic.ttf";
    static readonly byte[] Font = File.ReadAllBytes(FontPath);
    readonly string _dir = Directory.CreateTempSubdirectory("dradera-pdf-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // 1x1 grey baseline JPEG
    static readonly byte[] Jpeg = Convert.FromHexString("ffd8ffdb004300" + string.Concat(Enumerable.Repeat("01", 64))
        + "ffc0000b080001000101011100ffc40014000100000000000000000000000000000000ffc40014100100000000000000000000000000000000ffda0008010100003f003fffd9");

    static byte[] TextPdf(string text) => TextToPdf.Build(text, new TextPdfOptions { FontBytes = Font }).Data;

    static string Lines(string tag, int n) => string.Join("\n", Enumerable.Range(1, n).Select(i => tag + " " + i + "번째 줄"));

    static List<string> PageTexts(byte[] pdf) => PdfTextExtract.Read(pdf).Pages;

    static byte[] Hand(string trailer, params string[] objects)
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

    static string Stream(string body) => "<< /Length " + body.Length + " >>\nstream\n" + body + "\nendstream";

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
    public void PageOperationsMoveTheRightPages()
    {
        var a = TextPdf(Lines("가", 100));
        var b = TextPdf("나 문서");
        var pages = PageTexts(a);
        Assert.Equal(3, pages.Count);
        Assert.StartsWith("가 1번째 줄\n가 2번째 줄", pages[0]);

        var merged = PdfWriter.Merge(new List<byte[]> { a, b });
        Assert.Equal(pages.Append("나 문서"), PageTexts(merged.Data));
        Assert.Equal(new[] { pages[1] }, PageTexts(PdfWriter.Extract(a, new List<int> { 2 }).Data));
        Assert.Equal(new[] { pages[2], pages[0], pages[1] }, PageTexts(PdfPageOps.Reorder(a, new List<int> { 3 }).Data));
        Assert.Equal(new[] { pages[1], pages[2] }, PageTexts(PdfPageOps.Remove(a, new List<int> { 1 }).Data));
        Assert.Equal(new[] { pages[2], pages[1], pages[0] }, PageTexts(PdfPageOps.Reverse(a).Data));
        var rotated = PdfPageOps.Rotate(a, new List<int> { 2 }, 270).Data;
        var doc = PdfDocument.Open(rotated);
        Assert.Equal(new[] { 0, 270, 0 }, doc.GetPages().Select(p => doc.Resolve(p.Get("Rotate"))?.AsInt(0) ?? 0));

        foreach (var pdf in new[] { a, merged.Data, rotated })
        {
            QpdfAccepts(pdf);
            Assert.Contains("가 48번째 줄", Tool("pdftotext", "IN -", pdf).Out);
        }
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
    public void MarksNumbersAndStampAreDrawnAndImagesComeBack()
    {
        var a = TextPdf(Lines("본문", 60));
        var marked = PdfWatermark.Add(a, new WatermarkOptions { Text = "대외비", FontBytes = Font, PresetId = "mark.center" });
        var numbered = PdfPageNumbers.Add(a, new PageNumberOptions { FontBytes = Font, Suffix = " 쪽" });
        var stamped = PdfStamp.Add(a, new StampImage { Data = Jpeg, Width = 1, Height = 1, IsJpeg = true, IsGray = true },
            new StampOptions { Position = 3, WidthPt = 96, Margin = 28, Opacity = 0.5 });
        foreach (var r in new[] { marked, numbered, stamped })
        {
            Assert.Null(r.Error);
            QpdfAccepts(r.Data);
        }
        Assert.Contains("대외비", Tool("pdftotext", "IN -", marked.Data).Out);
        Assert.Contains("2 쪽", PageTexts(numbered.Data)[1]);
        Assert.Contains("한글을 넣으시려면 글꼴이 필요합니다", PdfWatermark.Add(a, new WatermarkOptions { Text = "대외비" }).Error);
        Assert.True(JpegSize.TryRead(Jpeg, out int w, out int h, out bool gray) && w == 1 && h == 1 && gray);
        Assert.Equal((0, ""), Tool("pdftoppm", "-r 10 -f 2 -l 2 IN " + Path.Combine(_dir, "shot"), stamped.Data));

        var images = PdfImageExtract.Read(stamped.Data);
        Assert.True(images.Ok);
        var jpeg = Assert.Single(images.Images);
        Assert.Equal((1, ".jpg"), (jpeg.PageNumber, jpeg.Extension));
        Assert.Equal(Jpeg, jpeg.Data);
    }

    [Fact]
    public void RedactionRemovesTheTextUnderTheBox()
    {
        var a = TextPdf("비밀 번호 1234\n공개 안내");
        // 첫 줄: 여백 56.7, 글씨 11 → 밑줄 y ≈ 774
        var r = PdfRedact.Apply(a, new List<RedactBox> { new() { PageNumber = 1, X0 = 50, Y0 = 770, X1 = 300, Y1 = 790 } });
        Assert.True(r.Ok, r.Error);
        Assert.Equal((1, 1), (r.ErasedChunks, r.PaintedBoxes));
        Assert.Equal("공개 안내", PdfTextExtract.Read(r.Data).Text);
        Assert.DoesNotContain("비밀", Tool("pdftotext", "IN -", r.Data).Out);
        QpdfAccepts(r.Data);
        Assert.Equal("2쪽은 이 문서에 없습니다 (모두 1쪽)", PdfRedact.Apply(a, new List<RedactBox> { new() { PageNumber = 2 } }).Error);
    }

    [Fact]
    public void CompressSqueezesPlainStreamsOnlyAndCompareFindsChanges()
    {
        string body = string.Concat(Enumerable.Repeat("BT /F1 12 Tf 20 100 Td (Same words again) Tj ET\n", 200));
        var plain = Hand("", "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Count 1 /Kids [3 0 R] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> /XObject << /Im 5 0 R >> >> /Contents 4 0 R >>",
            Stream(body), "<< /Type /XObject /Subtype /Image /Width 1 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /ASCIIHexDecode /Length 3 >>\nstream\n80>\nendstream");
        var r = PdfCompress.Squeeze(plain);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(1, r.SqueezedStreams);
        Assert.True(r.AfterBytes < r.BeforeBytes / 5);
        Assert.Equal(PageTexts(plain), PageTexts(r.Data));
        Assert.Contains("/ASCIIHexDecode", Encoding.Latin1.GetString(r.Data));
        QpdfAccepts(r.Data);

        var a = TextPdf("하나\n둘\n셋");
        Assert.True(PdfCompare.Run(a, TextPdf("하나\n둘\n셋"), "가.pdf", "나.pdf").Identical);
        var diff = PdfCompare.Run(a, TextPdf("하나\n둘째\n셋\n넷"), "가.pdf", "나.pdf");
        Assert.Equal((1, 1, 2), (diff.DifferentPages, diff.Pages[0].Removed, diff.Pages[0].Added));
        Assert.Contains("  - 둘\n  + 둘째\n  + 넷", PdfCompare.ToText(diff));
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
