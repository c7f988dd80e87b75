using System.IO.Compression;
using System.Text;
using DradeRa.Cli;

namespace DradeRa.Tests;

// PDF·문서·전자책·만화 일을 사용자처럼 dradera 의 Main 으로 한다. 두 PDF 는 doc-topdf 가 Debian fonts-nanum 으로 만들고,
// 그림은 ffmpeg 가 만든다. 쓴 PDF 는 qpdf --check 와 pdftotext(poppler-utils)가 본다.
[Collection("Cli")]
public sealed class CliPdfDocTests : IDisposable
{
    const string Font = "-font:/usr/share/fonts/truetype/nanum/NanumGothic.ttf";
    readonly string _dir = Directory.CreateTempSubdirectory("dradera-clipdf-").FullName;
    readonly string _a, _b;

    // 1x1 회색 baseline JPEG
    static readonly byte[] Gray = Convert.FromHexString("ffd8ffdb004300" + string.Concat(Enumerable.Repeat("01", 64))
        + "ffc0000b080001000101011100ffc40014000100000000000000000000000000000000ffc40014100100000000000000000000000000000000ffda0008010100003f003fffd9");

    public CliPdfDocTests()
    {
        File.WriteAllText(Here("가.txt"), "비밀 번호 1234\n공개 안내");
        File.WriteAllText(Here("나.txt"), string.Join("\n", Enumerable.Range(1, 100).Select(i => "나 " + i + "번째 줄")));
        Assert.Equal(0, Dradera("doc-topdf", Here("가.txt"), Here("나.txt"), Font));
        (_a, _b) = (Here("가.pdf"), Here("나.pdf"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    string Here(string name) => Path.Combine(_dir, name);

    static int Dradera(params string[] args) => Program.Main(args);

    static string Run(string exe, params string[] args) => MediaTests.Tool(exe, args);

    /// <summary>qpdf 가 받아들인 PDF 의 쪽마다 첫 줄(pdftotext).</summary>
    static string[] Firsts(string pdf, string password = "")
    {
        Run("qpdf", "--password=" + password, "--check", pdf);
        return Run("pdftotext", "-upw", password, pdf, "-").Split('\f')[..^1].Select(p => p.Split('\n')[0]).ToArray();
    }

    static string[] Entries(string zip)
    {
        using var z = ZipFile.OpenRead(zip);
        return z.Entries.Select(e => e.FullName).ToArray();
    }

    static string Entry(string zip, string name)
    {
        using var z = ZipFile.OpenRead(zip);
        using var r = new StreamReader(z.GetEntry(name)!.Open());
        return r.ReadToEnd();
    }

    /// <summary>ffmpeg testsrc 한 장 — 크기마다 다른 그림.</summary>
    string[] Pictures()
    {
        string folder = Directory.CreateDirectory(Here("그림")).FullName;
        File.WriteAllText(Path.Combine(folder, "메모.txt"), "그림이 아님");
        return new[] { "1", "2", "10" }.Select((n, i) =>
        {
            string path = Path.Combine(folder, n + ".jpg");
            Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", $"testsrc=s={64 + 16 * i}x48", "-frames:v", "1", path);
            return path;
        }).ToArray();
    }

    [Fact]
    public void PageJobsMoveTheRightPages()
    {
        string[] b = Firsts(_b);
        Assert.Equal(3, b.Length);
        string m = Here("m.pdf");
        Assert.Equal(0, Dradera("pdf-merge", _a, _b, "-o:" + m));
        Assert.Equal(b.Prepend("비밀 번호 1234"), Firsts(m));
        string[] Job(params string[] args)
        {
            Assert.Equal(0, Dradera([.. args, m, "-o:" + Here("r.pdf")]));
            return Firsts(Here("r.pdf"));
        }
        Assert.Equal(b[..2], Job("pdf-extract", "-pages:2-3"));
        Assert.Equal(b, Job("pdf-remove", "-pages:1"));
        Assert.Equal(new[] { b[2], "비밀 번호 1234", b[0], b[1] }, Job("pdf-reorder", "-pages:4"));
        Assert.Equal(Firsts(m).Reverse(), Job("pdf-reverse"));
        Assert.Equal(new[] { "비밀 번호 1234", b[1] }, Job("pdf-pick", "-pages:1,3"));
        Assert.Equal(4, Job("pdf-rotate", "-deg:270", "-pages:2").Length);
        string rot = Run("pdfinfo", "-f", "1", "-l", "4", Here("r.pdf"));
        Assert.Contains("Page    1 rot:   0", rot);
        Assert.Contains("Page    2 rot:   270", rot);
    }

    [Fact]
    public void LockUnlockCleanAndWrongInput()
    {
        string info = Here("정보.pdf"), locked = Here("잠김.pdf"), open = Here("풀림.pdf"), clean = Here("깨끗.pdf");
        File.WriteAllBytes(info, PdfTests.Hand("/Info 4 0 R", "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Count 1 /Kids [3 0 R] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> /Contents 5 0 R >>",
            "<< /Title (Hidden title) >>", PdfTests.Stream("BT /F1 12 Tf 20 100 Td (Hidden body) Tj ET")));
        Assert.Equal(0, Dradera("pdf-lock", info, "-o:" + locked, "-p:열쇠"));
        Assert.DoesNotContain("Hidden", Encoding.Latin1.GetString(File.ReadAllBytes(locked)));
        Assert.Equal(new[] { "Hidden body" }, Firsts(locked, "열쇠"));
        Assert.Contains("Hidden title", Run("pdfinfo", "-upw", "열쇠", locked));
        Assert.Equal(5, Dradera("doc-text", locked));
        Assert.Equal(4, Dradera("pdf-unlock", locked, "-p:틀림", "-o:" + open));
        Assert.Equal(2, Dradera("pdf-unlock", locked, "-o:" + open));
        Assert.False(File.Exists(open));
        Assert.Equal(0, Dradera("pdf-unlock", locked, "-p:열쇠", "-o:" + open));
        Assert.Equal(new[] { "Hidden body" }, Firsts(open));
        Assert.Contains("Hidden title", Run("pdfinfo", open));
        Assert.Equal(3, Dradera("pdf-unlock", open, "-p:", "-o:" + Here("x.pdf")));
        Assert.Equal(0, Dradera("pdf-clean", open, "-o:" + clean));
        Assert.Equal(new[] { "Hidden body" }, Firsts(clean));
        Assert.DoesNotContain("Hidden title", Run("pdfinfo", clean));

        foreach (string word in new[] { "pdf-extract", "pdf-pick", "pdf-remove", "pdf-reorder" })
            Assert.Equal(7, Dradera(word, _a, "-pages:2", "-o:" + Here("x.pdf")));
        Assert.Equal(7, Dradera("pdf-rotate", _a, "-deg:90", "-pages:2", "-o:" + Here("x.pdf")));
        Assert.Equal(7, Dradera("pdf-redact", _a, "-area:2,0,0,10,10", "-o:" + Here("x.pdf")));
        Assert.False(File.Exists(Here("x.pdf")));
        foreach (string[] job in new string[][] { ["pdf-reverse"], ["pdf-redact", "-area:1,0,0,9,9"], ["pdf-lock", "-p:열쇠"], ["pdf-merge", _a] })
            Assert.Equal(2, Dradera([.. job, Here("없음.pdf"), "-o:" + Here("x.pdf")]));
    }

    [Fact]
    public void MarkNumbersStampRedactImagesShrinkAndCompare()
    {
        string Out(string name) => Here(name + ".pdf");
        Assert.Equal(0, Dradera("pdf-mark", _a, "-o:" + Out("mark"), "-text:대외비", "-preset:mark.center", Font));
        Assert.Contains("대외비", Run("pdftotext", Out("mark"), "-"));
        Assert.Equal(7, Dradera("pdf-mark", _a, "-o:" + Out("x"), "-text:대외비"));   // 한글에 글꼴이 없다
        Assert.Equal(0, Dradera("pdf-numbers", _b, "-o:" + Out("num"), Font));
        Assert.Contains("\n2\n", Run("pdftotext", "-f", "2", "-l", "2", Out("num"), "-"));

        File.WriteAllBytes(Here("도장.jpg"), Gray);
        Assert.Equal(0, Dradera("pdf-stamp", _b, Here("도장.jpg"), "-o:" + Out("stamp")));
        Assert.Equal(3, Firsts(Out("stamp")).Length);
        // 도장(1x1 회색 JPEG)이 쪽마다 그려진다 — pdfimages 가 그리며 센 그림의 쪽 번호
        Assert.Equal(new[] { "1", "2", "3" }, Run("pdfimages", "-list", Out("stamp")).Split('\n')
            .Where(l => l.Contains(" 1     1  gray ")).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]));
        // 눌림을 푼 PDF 를 다시 누른다 — 이미 눌린 JPEG 는 손대지 않아 그대로 다시 나온다
        Run("qpdf", "--stream-data=uncompress", Out("stamp"), Out("plain"));
        Assert.Equal(0, Dradera("pdf-shrink", Out("plain"), "-o:" + Out("small")));
        Assert.True(new FileInfo(Out("small")).Length < new FileInfo(Out("plain")).Length / 3);
        Assert.Equal(Firsts(_b), Firsts(Out("small")));
        Assert.Equal(0, Dradera("pdf-images", Out("small"), "-o:" + Here("꺼냄")));
        Assert.Equal(Gray, File.ReadAllBytes(Here("꺼냄/001쪽_01.jpg")));

        Assert.Equal(0, Dradera("pdf-redact", _a, "-o:" + Out("red"), "-area:1,50,770,300,790"));
        string left = Run("pdftotext", Out("red"), "-");
        Assert.DoesNotContain("1234", left);
        Assert.Contains("공개 안내", left);
        // 본문이 cm 으로 옮겨 그린 글도 쪽 위에 보이는 자리로 가린다
        Run("qpdf", "--qdf", "--object-streams=disable", _a, Here("q.pdf"));
        string qdf = Encoding.Latin1.GetString(File.ReadAllBytes(Here("q.pdf")));
        File.WriteAllBytes(Here("q.pdf"), Encoding.Latin1.GetBytes(qdf.Replace("q BT ", "q 1 0 0 1 0 -100 cm BT ")));
        Run("sh", "-c", "fix-qdf \"$0\" > \"$1\"", Here("q.pdf"), Here("cm.pdf"));
        Assert.Equal(0, Dradera("pdf-redact", Here("cm.pdf"), "-o:" + Out("cmred"), "-area:1,50,670,300,690"));
        Assert.DoesNotContain("1234", Run("pdftotext", Out("cmred"), "-"));
        Assert.Equal(0, Dradera("pdf-compare", _a, _a));
        Assert.Equal(6, Dradera("pdf-compare", _a, Out("red"), "-o:" + Here("보고.txt")));
        Assert.Contains("  - 비밀 번호 1234", File.ReadAllText(Here("보고.txt")));
    }

    [Fact]
    public void DocumentsGiveTextAndEbooksAreMadeAndEdited()
    {
        void Zip(string name, params string[] parts)
        {
            using var z = ZipFile.Open(Here(name), ZipArchiveMode.Create);
            for (int i = 0; i < parts.Length; i += 2)
                using (var w = new StreamWriter(z.CreateEntry(parts[i]).Open())) w.Write(parts[i + 1]);
        }
        Zip("워드.docx", "word/document.xml", "<w:document xmlns:w=\"w\"><w:body><w:p><w:r><w:t>워드 글</w:t></w:r></w:p></w:body></w:document>");
        // 이름이 소문자인 한글 문서 조각도 읽는다
        Zip("한글.hwpx", "mimetype", "application/hwp+zip",
            "contents/section0.xml", "<hs:sec xmlns:hs=\"s\" xmlns:hp=\"p\"><hp:p><hp:run><hp:t>한글 글</hp:t></hp:run></hp:p></hs:sec>");
        Zip("오픈.odt", "content.xml", "<office:document-content xmlns:office=\"o\" xmlns:text=\"t\"><office:body><office:text><text:p>오픈 글</text:p></office:text></office:body></office:document-content>");
        Zip("모름.docx", "readme.txt", "x");
        string txt = Here("글자");
        Assert.Equal(0, Dradera("doc-text", _a, Here("워드.docx"), Here("한글.hwpx"), Here("오픈.odt"), "-o:" + txt));
        foreach (var (name, text) in new[] { ("가", "비밀 번호 1234\n공개 안내"), ("워드", "워드 글"), ("한글", "한글 글"), ("오픈", "오픈 글") })
            Assert.Equal(text, File.ReadAllText(Path.Combine(txt, name + ".txt")).Trim());
        Assert.Equal(5, Dradera("doc-text", Here("모름.docx")));
        Assert.Equal(0, Dradera("doc-topdf", Here("한글.hwpx"), "-o:" + txt, Font));
        Assert.Equal(new[] { "한글 글" }, Firsts(Path.Combine(txt, "한글.pdf")));

        Pictures();
        string book = Here("책.epub"), opf = "OEBPS/content.opf";
        Assert.Equal(0, Dradera("img-toepub", Here("그림"), "-o:" + book, "-title:내 만화", "-author:홍길동"));
        Assert.Contains("<dc:title>내 만화</dc:title>", Entry(book, opf));
        Assert.Equal(0, Dradera("epub-meta", book, "-o:" + Here("정보.epub"), "-title:새 제목"));
        Assert.Contains("<dc:title>새 제목</dc:title>", Entry(Here("정보.epub"), opf));
        Assert.Contains("<dc:creator>홍길동</dc:creator>", Entry(Here("정보.epub"), opf));
        Assert.Equal(0, Dradera("epub-cover", book, "-o:" + Here("표지.epub"), "-cover:" + Here("그림/10.jpg")));
        Assert.Contains("properties=\"cover-image\"", Entry(Here("표지.epub"), opf));
        Assert.Equal(0, Dradera("epub-replace", book, "-o:" + Here("바꿈.epub"), "-find:쪽", "-replace:면"));
        Assert.Contains(">면 3</a>", Entry(Here("바꿈.epub"), "OEBPS/nav.xhtml"));
        Assert.Equal(7, Dradera("epub-replace", book, "-o:" + Here("x.epub"), "-find:없는말"));
        Assert.Equal(7, Dradera("epub-meta", book, "-o:" + book, "-title:x"));
    }

    [Fact]
    public void ComicsComeFromPicturesEbooksAndPdfs()
    {
        string[] pictures = Pictures();
        string cbz = Here("만화.cbz"), book = Here("책.epub");
        Assert.Equal(0, Dradera("cbz", Here("그림"), "-o:" + cbz));
        Assert.Equal(new[] { "001_1.jpg", "002_2.jpg", "003_10.jpg" }, Entries(cbz));
        Assert.Equal(7, Dradera("cbz", Here("없음"), "-o:" + Here("x.cbz")));

        Assert.Equal(0, Dradera("img-toepub", Here("그림"), "-o:" + book));
        Assert.Equal(0, Dradera("epub-tocbz", book, "-o:" + cbz));
        Assert.Equal(new[] { "001.jpg", "002.jpg", "003.jpg" }, Entries(cbz));
        Assert.Equal(0, Dradera("epub-toimg", book, "-o:" + Here("쪽")));
        for (int i = 0; i < 3; i++)
            Assert.Equal(File.ReadAllBytes(pictures[i]), File.ReadAllBytes(Here($"쪽/00{i + 1}.jpg")));

        File.WriteAllBytes(Here("도장.jpg"), Gray);
        Assert.Equal(0, Dradera("pdf-stamp", _b, Here("도장.jpg"), "-o:" + Here("도장.pdf")));
        Assert.Equal(0, Dradera("pdf-tocbz", Here("도장.pdf"), "-o:" + cbz));
        Assert.Equal(new[] { "001.jpg" }, Entries(cbz));
        Assert.Equal(7, Dradera("pdf-tocbz", _a, "-o:" + Here("빈.cbz")));   // 그림이 없는 PDF
        Assert.False(File.Exists(Here("빈.cbz")));
    }

    [Fact]
    public void DocTextKeepsCellsSlidesAndOdtLineBreaksApart()
    {
        void Zip(string name, IEnumerable<(string Entry, string Xml)> parts)
        {
            using var z = ZipFile.Open(Here(name), ZipArchiveMode.Create);
            foreach (var (entry, xml) in parts)
                using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write(xml);
        }
        Zip("표.xlsx", [("xl/workbook.xml", "<workbook/>"), ("xl/worksheets/sheet1.xml",
            "<worksheet><sheetData><row><c><is><t>이름</t></is></c><c><is><t>나이</t></is></c></row><row><c><is><t>홍길동</t></is></c></row></sheetData></worksheet>")]);
        Zip("발표.pptx", [("ppt/presentation.xml", "<p:presentation xmlns:p=\"p\"/>"),
            .. Enumerable.Range(1, 11).Select(i => ($"ppt/slides/slide{i}.xml", $"<p:sld xmlns:p=\"p\" xmlns:a=\"a\"><a:p><a:t>쪽{i}</a:t></a:p></p:sld>"))]);
        Zip("글.odt", [("content.xml", "<office:text xmlns:office=\"o\" xmlns:text=\"t\"><text:p>첫 줄<text:line-break/>둘째 줄</text:p></office:text>")]);
        Assert.Equal(0, Dradera("doc-text", Here("표.xlsx"), Here("발표.pptx"), Here("글.odt")));
        string Lines(string name) => string.Join("|", File.ReadAllLines(Here(name + ".txt")).Where(l => l.Length > 0));
        Assert.Equal("이름|나이|홍길동", Lines("표"));
        Assert.Equal(string.Join("|", Enumerable.Range(1, 11).Select(i => "쪽" + i)), Lines("발표"));
        Assert.Equal("첫 줄|둘째 줄", Lines("글"));
    }

    [Fact]
    public void EpubReplaceWritesAnAmpersandAsXhtml()
    {
        Pictures();
        string book = Here("책.epub"), done = Here("떡.epub");
        Assert.Equal(0, Dradera("img-toepub", Here("그림"), "-o:" + book));
        Assert.Equal(0, Dradera("epub-replace", book, "-o:" + done, "-find:쪽", "-replace:떡&밥"));
        string nav = Entry(done, "OEBPS/nav.xhtml");
        Assert.Contains(">떡&amp;밥 3</a>", nav);
        System.Xml.Linq.XDocument.Parse(nav);
    }
}
