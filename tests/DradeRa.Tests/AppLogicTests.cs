using System.Text;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Safety;
using DradeRa.Ui;

namespace DradeRa.Tests;

public class AppLogicTests
{
    [Fact]
    public void FreeNamesAndExtractTargetsStepAroundWhatIsThere()
    {
        string dir = Directory.CreateTempSubdirectory("dradera-app-").FullName;
        try
        {
            string a = Path.Combine(dir, "a_1쪽.pdf");
            File.WriteAllText(a, "x");
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.Combine(dir, "A_1쪽 (2).pdf") };
            Assert.Equal(Path.Combine(dir, "a_1쪽 (3).pdf"), UniquePath.PickFree(a, taken));
            Assert.Equal(Path.Combine(dir, "b.pdf"), UniquePath.PickFree(Path.Combine(dir, "b.pdf"), taken));

            string zip = Path.Combine(dir, "사진.tar.gz");
            var one = SmartExtract.Decide(zip, new List<string> { "여행/", "여행/1.jpg", "여행\\2.jpg" }, dir);
            Assert.Equal((dir, "", 1), (one.TargetDirectory, one.WrapFolderName, one.TopLevelCount));
            var spread = SmartExtract.Decide(zip, new List<string> { "1.jpg", "2.jpg", "./1.JPG" }, dir);
            Assert.Equal((Path.Combine(dir, "사진"), 2), (spread.TargetDirectory, spread.TopLevelCount));
            Directory.CreateDirectory(Path.Combine(dir, "여행"));
            Directory.CreateDirectory(Path.Combine(dir, "사진"));
            Assert.Equal(Path.Combine(dir, "사진 (2)"), SmartExtract.Decide(zip, new List<string> { "여행/1.jpg" }, dir).TargetDirectory);
            Assert.Equal(("책", "영화", "자료"), (SmartExtract.MakeFolderName(Path.Combine(dir, "책.part1.rar")),
                SmartExtract.MakeFolderName("영화.7z.001"), SmartExtract.MakeFolderName("자료.zip")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ActionRankPutsTheKindsFrontOnTheBarAndKeepsTheRest()
    {
        var ids = new List<string> { "pdf.pages", "pdf.merge", "pdf.info", "pdf.split", "pdf.merge", "pdf.toimage", "pdf.shrink" };
        var pdf = ActionRank.Split("pdf", ids);
        Assert.Equal(new[] { "pdf.merge", "pdf.split", "pdf.shrink", "pdf.toimage" }, pdf.Primary);
        Assert.Equal(new[] { "pdf.pages", "pdf.info" }, pdf.Overflow);
        var join = ActionRank.Split("media.join", new List<string> { "media.detail", "video.mp4", "media.down", "media.up" });
        Assert.Equal(new[] { "media.up", "media.down", "media.detail" }, join.Primary);
        var unknown = ActionRank.Split("새 종류", new List<string> { "a", "b", "c", "d", "e" });
        Assert.Equal((4, "e"), (unknown.Primary.Count, unknown.Overflow.Single()));
    }

    [Fact]
    public void SavedPasswordsAreTriedAgainstTheSmallestLockedZipEntry()
    {
        string dir = Directory.CreateTempSubdirectory("dradera-pw-").FullName;
        try
        {
            string zip = Path.Combine(dir, "잠금.zip");
            using (var file = File.Create(zip))
                ZipArchiveWriter.Create(file, new[]
                {
                    new ZipSourceItem { EntryName = "큰것.txt", Data = Encoding.UTF8.GetBytes(new string('가', 5000)) },
                    new ZipSourceItem { EntryName = "작은것.txt", Data = Encoding.UTF8.GetBytes("비밀") },
                }, new ZipWriterOptions { Password = "맞는암호" });

            int built = 0;
            var found = PasswordProbe.Run(new[] { "틀림", "맞는암호" }, () => { built++; return PasswordProbe.OpenZipOnce(zip); });
            Assert.Equal(("맞는암호", 1, false), (found.Password, built, found.CannotTell));
            Assert.False(found.TryOpen!("또 틀림"));
            Assert.Null(PasswordProbe.Run(new[] { "틀림" }, () => PasswordProbe.OpenZipOnce(zip)).Password);
            Assert.True(PasswordProbe.Run(new[] { "아무거나" }, () => null).CannotTell);
            Assert.Null(PasswordProbe.Run(Array.Empty<string>(), () => throw new InvalidOperationException()).TryOpen);

            var files = new List<ProbeFile> { new("빈것", 0, 0), new("큰것", 900, 800), new("작은것", 20, 30) };
            string? tried = null;
            Assert.True(PasswordProbe.OpenByExtracting(files, 5000, (name, pw) => { tried = name; return pw == "p"; })!("p"));
            Assert.Equal("작은것", tried);
            Assert.Null(PasswordProbe.OpenByExtracting(new List<ProbeFile> { new("한덩이", 10, 0) }, long.MaxValue, (_, _) => true));
        }
        finally { Directory.Delete(dir, true); }
    }
}
