using System.Diagnostics;
using System.IO.Compression;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;

namespace DradeRa.Tests;

public class CompressEditRenameTests
{
    // 자료/글.txt (한글), 자료/속/noise.bin (눌리지 않는 바이트), 자료/빈 (빈 폴더)
    internal static string MakeFolder(string root)
    {
        string src = Path.Combine(root, "자료");
        Directory.CreateDirectory(Path.Combine(src, "속"));
        Directory.CreateDirectory(Path.Combine(src, "빈"));
        File.WriteAllText(Path.Combine(src, "글.txt"), string.Concat(Enumerable.Repeat("드라데라 압축 시험 ", 2000)));
        var noise = new byte[150_000];
        new Random(7).NextBytes(noise);
        File.WriteAllBytes(Path.Combine(src, "속", "noise.bin"), noise);
        return src;
    }

    internal static byte[] Tool(string name, params string[] args)
    {
        var start = new ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) start.ArgumentList.Add(a);
        start.Environment["LC_ALL"] = "C.UTF-8";
        using var p = Process.Start(start)!;
        var output = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(output);
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, name + ": " + err);
        return output.ToArray();
    }

    internal static void AssertSameTree(string expected, string actual)
    {
        string[] Rel(string root) => Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(root, p)).Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(Rel(expected), Rel(actual));
        foreach (string f in Directory.GetFiles(expected, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(actual, Path.GetRelativePath(expected, f))));
    }

    [Fact]
    public void EveryFormatIsReadBackByDebianTools()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string src = MakeFolder(dir.FullName);
            foreach (var (format, ext, password) in new (string, string, string?)[]
            {
                ("zip", ".zip", null), ("zip", ".zip", "secret-1"), ("7z", ".7z", null), ("7z", ".7z", "secret-1"),
                ("tar", ".tar", null), ("tgz", ".tar.gz", null), ("tbz2", ".tar.bz2", null), ("txz", ".tar.xz", null), ("tzst", ".tar.zst", null),
            })
            {
                string archive = Path.Combine(dir.FullName, format + password + ext);
                var r = CompressOperation.Run(new CompressRequest { ArchivePath = archive, Sources = { src }, Format = format, Password = password }, null, default);
                Assert.True(r.Error == null && r.Failures.Count == 0, format + ": " + r.Error);
                Assert.Equal(4, r.Written);
                string output = Path.Combine(dir.FullName, "out-" + Path.GetFileName(archive));
                Directory.CreateDirectory(output);
                if (format is "tar" or "tgz" or "tbz2" or "txz" or "tzst") Tool("tar", "-xf", archive, "-C", output);
                else Tool("7zz", "x", "-y", "-p" + password, "-o" + output, archive);
                AssertSameTree(src, Path.Combine(output, "자료"));
            }

            string file = Path.Combine(src, "글.txt");
            foreach (var (format, tool) in new[] { ("gz", "gzip"), ("bz2", "bzip2"), ("xz", "xz"), ("zst", "zstd") })
            {
                string archive = Path.Combine(dir.FullName, "글.txt." + format);
                Assert.Null(CompressOperation.Run(new CompressRequest { ArchivePath = archive, Sources = { file }, Format = format }, null, default).Error);
                Assert.Equal(File.ReadAllBytes(file), Tool(tool, "-dc", archive));
            }
            // 한 파일 형식에 폴더, 암호를 못 거는 형식에 암호 — 만들지 않는다
            Assert.NotNull(CompressOperation.Run(new CompressRequest { ArchivePath = Path.Combine(dir.FullName, "x.gz"), Sources = { src }, Format = "gz" }, null, default).Error);
            Assert.NotNull(CompressOperation.Run(new CompressRequest { ArchivePath = Path.Combine(dir.FullName, "x.tar"), Sources = { src }, Format = "tar", Password = "p" }, null, default).Error);
            Assert.False(File.Exists(Path.Combine(dir.FullName, "x.gz")) || File.Exists(Path.Combine(dir.FullName, "x.tar")));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void VolumesReplaceOldPiecesOnlyWhenAskedAndCancelLeavesNothing()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string src = MakeFolder(dir.FullName);
            string archive = Path.Combine(dir.FullName, "v.zip");
            for (int i = 1; i <= 6; i++) File.WriteAllText(SplittingStream.VolumePath(archive, i), "예전 조각");
            var req = new CompressRequest { ArchivePath = archive, Sources = { src }, VolumeSize = 50_000 };
            Assert.NotNull(CompressOperation.Run(req, null, default).Error);
            Assert.Equal("예전 조각", File.ReadAllText(SplittingStream.VolumePath(archive, 6)));

            req.ReplaceOldVolumes = true;
            var r = CompressOperation.Run(req, null, default);
            Assert.Null(r.Error);
            Assert.Equal(4, r.Volumes.Count);
            Assert.False(File.Exists(SplittingStream.VolumePath(archive, 5)) || File.Exists(SplittingStream.VolumePath(archive, 6)));
            string output = Path.Combine(dir.FullName, "out");
            Tool("7zz", "x", "-y", "-o" + output, r.Volumes[0]);
            AssertSameTree(src, Path.Combine(output, "자료"));

            // 첫 항목을 쓴 뒤 멈추면 만들다 만 것도, 작업 파일도 남지 않는다
            using var stop = new CancellationTokenSource();
            var cancelled = CompressOperation.Run(new CompressRequest
            {
                ArchivePath = Path.Combine(dir.FullName, "c.zip"), Sources = { src },
                Bytes = new ByteMeter((done, total) => { if (done > 0) stop.Cancel(); }),
            }, null, stop.Token);
            Assert.True(cancelled.Cancelled);
            Assert.Empty(Directory.GetFiles(dir.FullName, "c.zip*"));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void EditZipRemovesRenamesAddsAndRefusesBadNames()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string src = Directory.CreateDirectory(Path.Combine(dir.FullName, "src")).FullName;
            foreach (string n in new[] { "a.txt", "b.txt", "c.txt" }) File.WriteAllText(Path.Combine(src, n), "내용 " + n);
            string zip = Path.Combine(dir.FullName, "e.zip");
            ZipFile.CreateFromDirectory(src, zip);
            string added = Path.Combine(dir.FullName, "새.txt");
            File.WriteAllText(added, "더한 것");

            var r = ArchiveEditOperation.Run(zip, new ZipEditPlan { Remove = { "a.txt" }, RenameFrom = { "b.txt" }, RenameTo = { "폴더/나.txt" } });
            Assert.True(r.Error == null && r.Removed == 1 && r.Renamed == 1, r.Error);
            Assert.Equal(1, ArchiveEditOperation.Run(zip, ArchiveEditOperation.PlanAdd(new List<string> { added }).Plan).Added);

            byte[] before = File.ReadAllBytes(zip);
            Assert.True(ArchiveEditOperation.Run(zip, new ZipEditPlan { Remove = { "없는.txt" } }).NothingChanged);
            Assert.NotNull(ArchiveEditOperation.Run(zip, new ZipEditPlan { RenameFrom = { "c.txt" }, RenameTo = { "../밖.txt" } }).Error);
            Assert.NotNull(ArchiveEditOperation.CheckNewName("../밖.txt"));
            Assert.Equal(before, File.ReadAllBytes(zip));

            using var read = ZipFile.OpenRead(zip);
            var got = read.Entries.Where(e => e.Length > 0).ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
            Assert.Equal(new Dictionary<string, string> { ["폴더/나.txt"] = "내용 b.txt", ["c.txt"] = "내용 c.txt", ["새.txt"] = "더한 것" }, got);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void RenameRulesThatCanGoWrong()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var files = new[] { "a.jpg", "b.jpg", "c.jpg" }.Select(n => Path.Combine(dir.FullName, n)).ToList();
            files.ForEach(f => File.WriteAllText(f, "x"));
            var sources = new RenameSources
            {
                Exists = File.Exists,
                TakenAt = p => p.EndsWith("c.jpg") ? null : new DateTime(2024, 5, 6, 7, 8, 9),
            };
            var date = new RenameRecipe { DatePattern = "yyyy-MM-dd_HHmmss" };
            string[] Said(RenameRecipe recipe) => RenamePlanner.Plan(files, recipe, sources).Items
                .Select(i => i.Problem ?? Path.GetFileName(i.To)).ToArray();

            // 같은 때 찍은 둘은 막고, 날짜가 없는 것은 건너뛴다
            Assert.Equal(new[] { "이 계획 안에서 이름이 겹칩니다", "이 계획 안에서 이름이 겹칩니다", "찍은 날짜가 없습니다" }, Said(date));
            // 이미 있는 이름은 번호를 달아 비켜 가거나, 달지 않으면 막는다
            File.WriteAllText(Path.Combine(dir.FullName, "2024-05-06_070809.jpg"), "있던 것");
            date.AutoNumberCollisions = true;
            Assert.Equal(new[] { "2024-05-06_070809 (2).jpg", "2024-05-06_070809 (3).jpg", "찍은 날짜가 없습니다" }, Said(date));
            Assert.Equal("그 이름이 이미 있습니다", Said(new RenameRecipe { Rules = { Find = "a", Replace = "2024-05-06_070809" } })[0]);
            Assert.StartsWith("찾을 글의 정규식이", Said(new RenameRecipe { Rules = { Find = "(", UseRegex = true } })[0]);
            Assert.Equal("이름이 비게 됩니다", Said(new RenameRecipe { Rules = { RemoveFirst = 5 } })[0]);
        }
        finally { dir.Delete(true); }
    }
}
