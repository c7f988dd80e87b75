using System.Text;
using DradeRa.Core.Formats;
using DradeRa.Core.Ops;
using DradeRa.Core.Safety;
using DradeRa.Core.Text;

namespace DradeRa.Tests;

public class CoreTextSafetyTests
{
    [Theory]
    [InlineData(949, "보고서_최종본.hwp", "사진/2024년 가족여행/바다.jpg", "회의록(수정).txt")]
    [InlineData(936, "图片.jpg")] // GBK 바이트가 우연히 올바른 두 바이트 UTF-8("ͼƬ")이 되는 이름
    [InlineData(65001, "보고서_최종본.hwp", "사진/바다.jpg", "readme.txt")]
    public void NamesDecideTheirCodePageAndDecodeBack(int codePage, params string[] names)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var raw = names.Select(n => Encoding.GetEncoding(codePage).GetBytes(n)).ToList();

        CodePageDecision d = CodePageDetector.Detect(raw, false, 0);

        Assert.Equal(codePage, d.CodePage);
        Assert.Equal(codePage == 65001 ? CodePageSource.Utf8Decoded : CodePageSource.Scored, d.Source);
        Assert.Equal(names, raw.Select(b => CodePageDetector.Decode(b, d.CodePage)));
        Assert.Equal(CodePageSource.AllAscii, CodePageDetector.Detect([Encoding.ASCII.GetBytes("a.txt")], false, 0).Source);
        Assert.Equal(932, CodePageDetector.Detect(raw, false, 932).CodePage);
    }

    [Fact]
    public void PathGuardRefusesEscapesAndFixesWindowsNames()
    {
        foreach (string escape in new[] { "../x.txt", "a/../../x.txt", "/etc/passwd", "\\\\server\\share\\x", "C:\\Windows\\x.dll", "c:x.txt", "\u202E../x", "./" })
        {
            Assert.False(PathGuard.Check(escape).Allowed, escape);
            Assert.False(PathGuard.ForExtract(escape).Allowed, escape);
        }

        PathGuardResult tidy = PathGuard.Check("폴더\\.\\하\u1102\u1161.txt");
        Assert.True(tidy.Allowed);
        Assert.Equal("폴더/하나.txt", tidy.SafeRelativePath);
        Assert.Equal("dir/", PathGuard.Check("dir/").SafeRelativePath);

        foreach (var (name, fixedName) in new[] { ("ab:c?.txt", "ab_c_.txt"), ("CON.txt", "_CON.txt"), ("dir/name. ", "dir/name_") })
        {
            Assert.False(PathGuard.Check(name).Allowed, name);
            PathGuardResult r = PathGuard.ForExtract(name);
            Assert.True(r.Allowed && r.Changed && r.ChangeNote.Length > 0, name);
            Assert.Equal(fixedName, r.SafeRelativePath);
        }

        // 방향을 뒤집는 숨은 글자는 윈도우가 담을 수는 있어 담을 때는 그대로, 풀 때는 뺍니다.
        Assert.True(PathGuard.Check("x\u202Etxt.exe").Allowed);
        Assert.Equal("xtxt.exe", PathGuard.ForExtract("x\u202Etxt.exe").SafeRelativePath);
    }

    [Fact]
    public void SelectorMatchesPickedFilesAndFoldersAndReportsTheRest()
    {
        EntrySelector sel = EntrySelector.Exact(["문서/하\u1102\u1161.txt", "없는것.txt", "문서/하나.txt"], ["사진/", "빈폴더"]);

        Assert.Equal(4, sel.Count);
        Assert.True(sel.Matches("문서\\하나.txt"));
        Assert.True(sel.Matches("사진/2024/바다.jpg"));
        Assert.False(sel.Matches("사진첩/바다.jpg"));
        Assert.False(sel.Matches("문서/둘.txt"));
        Assert.Equal(["없는것.txt", "빈폴더"], sel.Unmatched());
    }

    [Fact]
    public void MisnamedArchiveIsRoutedByItsContentWhileLeased()
    {
        string dir = Directory.CreateTempSubdirectory("dradera-route-").FullName;
        try
        {
            string sevenZip = Path.Combine(dir, "받은파일.zip");
            File.WriteAllBytes(sevenZip, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0, 4]);
            string gzippedTar = Path.Combine(dir, "묶음.tar.001");
            File.WriteAllBytes(gzippedTar, [0x1F, 0x8B, 8, 0]);
            string docx = Path.Combine(dir, "글.docx");
            File.WriteAllBytes(docx, [0x50, 0x4B, 3, 4, 20, 0]);

            using (FormatRoute.Lease lease = FormatRoute.Open(sevenZip))
            {
                Assert.True(lease.Rerouted);
                Assert.Equal(Path.Combine(dir, "받은파일.7z"), FormatRoute.Routed(sevenZip));
                Assert.Equal("확장자는 .zip 인데 내용은 7Z 입니다", FormatRoute.Explain(sevenZip, out string ext));
                Assert.Equal(".7z", ext);
            }

            Assert.Same(sevenZip, FormatRoute.Routed(sevenZip));

            using (FormatRoute.Open(gzippedTar))
            {
                Assert.Equal(Path.Combine(dir, "묶음.tar.gz.001"), FormatRoute.Routed(gzippedTar));
                Assert.Equal(Path.Combine(dir, "묶음.tar.gz"), FormatRoute.AliasOf(Path.Combine(dir, "묶음.tar")));
            }

            using (FormatRoute.Lease lease = FormatRoute.Open(docx))
            {
                Assert.False(lease.Rerouted);
                Assert.Same(docx, FormatRoute.Routed(docx));
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
