using System.IO.Compression;
using System.Text;
using DradeRa.Core.Documents;
using DradeRa.Core.Ops;

namespace DradeRa.Tests;

public sealed class DocsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("dradera-docs-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static Dictionary<string, byte[]> Parts(params (string Name, string Xml)[] parts) =>
        parts.ToDictionary(p => p.Name, p => Encoding.UTF8.GetBytes(p.Xml));

    [Fact]
    public void OfficeDocumentsGiveTheirText()
    {
        var docx = DocText.Extract(Parts(("word/document.xml",
            "<w:document xmlns:w=\"w\"><w:body><w:p><w:r><w:t>워드 글</w:t></w:r></w:p></w:body></w:document>")));
        // 이름이 소문자인 한글 문서 조각도 읽는다
        var hwpx = DocText.Extract(Parts(("mimetype", "application/hwp+zip"),
            ("contents/section0.xml", "<hs:sec xmlns:hs=\"s\" xmlns:hp=\"p\"><hp:p><hp:run><hp:t>한글 글</hp:t></hp:run></hp:p></hs:sec>")));
        var odt = DocText.Extract(Parts(("content.xml",
            "<office:document-content xmlns:office=\"o\" xmlns:text=\"t\"><office:body><office:text><text:p>오픈 글</text:p></office:text></office:body></office:document-content>")));
        Assert.Equal((true, DocKind.WordprocessingML, "워드 글"), (docx.Ok, docx.Kind, docx.Text.Trim()));
        Assert.Equal((true, DocKind.Hwpx, "한글 글"), (hwpx.Ok, hwpx.Kind, hwpx.Text.Trim()));
        Assert.Equal((true, DocKind.ODF, "오픈 글"), (odt.Ok, odt.Kind, odt.Text.Trim()));
        Assert.Equal("이 문서는 아직 읽지 못합니다", DocText.Extract(Parts(("readme.txt", "x"))).Error);
    }

    [Fact]
    public void PicturesBecomeAComicInReadingOrder()
    {
        var pictures = Path.Combine(_dir, "그림");
        Directory.CreateDirectory(pictures);
        File.WriteAllBytes(Path.Combine(pictures, "2.jpg"), [0xFF, 0xD8, 2]);
        File.WriteAllBytes(Path.Combine(pictures, "10.jpg"), [0xFF, 0xD8, 10]);
        File.WriteAllText(Path.Combine(pictures, "메모.txt"), "그림이 아님");

        var plan = ComicPlanner.Plan(new List<string> { pictures, Path.Combine(_dir, "없음") }, new[] { ".jpg" });
        Assert.Equal(new[] { "2.jpg", "10.jpg" }, plan.Pages.Select(Path.GetFileName));
        Assert.Equal("찾지 못했습니다: 없음", ComicPlanner.Plan(new List<string> { "없음" }, new[] { ".jpg" }).Error);

        var cbz = Path.Combine(_dir, "만화.cbz");
        var made = ComicMaker.Make(new[] { pictures }, cbz);
        Assert.True(made.Ok, made.Error);
        Assert.Equal((2, true, "메모.txt"), (made.PageCount, made.Renumbered, Assert.Single(made.Skipped)));
        using var zip = ZipFile.OpenRead(cbz);
        Assert.Equal(new[] { "001_2.jpg", "002_10.jpg" }, zip.Entries.Select(e => e.FullName));
        using var first = new MemoryStream();
        zip.Entries[0].Open().CopyTo(first);
        Assert.Equal(new byte[] { 0xFF, 0xD8, 2 }, first.ToArray());
    }
}
