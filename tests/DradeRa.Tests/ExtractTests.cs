using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using DradeRa.Core.Formats.Bzip2;
using DradeRa.Core.Formats.Lzma;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Ops;

namespace DradeRa.Tests;

// Needs Debian's 7zip (7zz), xz-utils and zstd on PATH.
public class ExtractTests
{
    private static readonly byte[] Text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("안녕 압축파일 · archive\n", 900)));
    private static readonly byte[] Bin = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7 % 251)).ToArray();

    private static ExtractResult Extract(string archive, string dest, ExtractOverwrite? rule = null, string? password = null, bool verify = false) =>
        ExtractOperation.Run(new ExtractRequest
        {
            ArchivePath = archive, DestinationRoot = dest, Overwrite = rule, Password = password, VerifyOnly = verify,
        }, progress: null, cancellation: CancellationToken.None);

    private static void Tool(string dir, string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    private static string Zip(string path, string password, params (string Name, byte[] Data)[] files)
    {
        using var fs = File.Create(path);
        ZipArchiveWriter.Create(fs, files.Select(f => new ZipSourceItem { EntryName = f.Name, Data = f.Data }).ToList(),
            new ZipWriterOptions { Password = password });
        return path;
    }

    // 알집을 손으로: 머리, 담기만 한 항목 하나(크기 칸 4바이트, 이름은 CP949), 끝 표시
    internal static byte[] Alz(string name, byte[] data)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        byte[] n = Encoding.GetEncoding(949).GetBytes(name);
        var b = new List<byte>("ALZ\x01\x0A\x00\x00\x00"u8.ToArray());
        b.AddRange("BLZ\x01"u8.ToArray());
        b.AddRange(BitConverter.GetBytes((ushort)n.Length));
        b.AddRange([0x20, 0, 0, 0x21, 0x58, 0x40, 0, 0, 0]);
        b.AddRange(BitConverter.GetBytes(Crc32.HashToUInt32(data)));
        b.AddRange(BitConverter.GetBytes(data.Length));
        b.AddRange(BitConverter.GetBytes(data.Length));
        b.AddRange(n);
        b.AddRange(data);
        b.AddRange("CLZ\x01"u8.ToArray());
        return [.. b];
    }

    [Fact]
    public void EveryFormatExtracts()
    {
        string dir = Directory.CreateTempSubdirectory("extract").FullName;
        try
        {
            string src = Path.Combine(dir, "src");
            Directory.CreateDirectory(Path.Combine(src, "가"));
            File.WriteAllBytes(Path.Combine(src, "가", "나.txt"), Text);
            File.WriteAllBytes(Path.Combine(src, "b.bin"), Bin);
            File.WriteAllBytes(Path.Combine(dir, "n.txt"), Text);
            string At(string name) => Path.Combine(dir, name);

            ZipFile.CreateFromDirectory(src, At("t.zip"));
            Zip(At("aes.zip"), "비밀", ("가/나.txt", Text), ("b.bin", Bin));
            TarFile.CreateFromDirectory(src, At("t.tar"), includeBaseDirectory: false);
            byte[] tar = File.ReadAllBytes(At("t.tar"));
            using (var gz = new GZipStream(File.Create(At("t.tgz")), CompressionLevel.Fastest)) gz.Write(tar);
            File.WriteAllBytes(At("t.txz"), XzEncoder.Encode(tar));
            Tool(dir, "zstd", "-q t.tar -o t.tzst");
            Tool(src, "7zz", "a -bd ../t.7z .");
            File.WriteAllBytes(At("t.rar"), RarTests.Rar5(false, ("가", null, 0), ("가/나.txt", Text, 0), ("b.bin", Bin, 0)));
            using (var gz = new GZipStream(File.Create(At("n.txt.gz")), CompressionLevel.Fastest)) gz.Write(Text);
            File.WriteAllBytes(At("n.txt.bz2"), Bzip2Encoder.Encode(Text));
            File.WriteAllBytes(At("n.txt.xz"), XzEncoder.Encode(Text));
            Tool(dir, "xz", "-k --format=lzma n.txt");
            Tool(dir, "zstd", "-q n.txt -o n.txt.zst");
            File.WriteAllBytes(At("n.alz"), Alz("n.txt", Text));

            foreach (string name in new[] { "t.zip", "aes.zip", "t.tar", "t.tgz", "t.txz", "t.tzst", "t.rar", "t.7z" })
            {
                string dest = At("out-" + name);
                ExtractResult r = Extract(At(name), dest, password: name == "aes.zip" ? "비밀" : null);
                Assert.True(r.Error == null && r.FailCount == 0, name + ": " + r.Error + string.Join(" · ", r.Failures.Select(f => f.Reason)));
                Assert.Equal(Text, File.ReadAllBytes(Path.Combine(dest, "가", "나.txt")));
                Assert.Equal(Bin, File.ReadAllBytes(Path.Combine(dest, "b.bin")));
            }

            foreach (string name in new[] { "n.txt.gz", "n.txt.bz2", "n.txt.xz", "n.txt.lzma", "n.txt.zst", "n.alz" })
            {
                string dest = At("out-" + name);
                ExtractResult r = Extract(At(name), dest);
                Assert.True(r.Error == null && r.FailCount == 0 && r.OkCount == 1, name + ": " + r.Error);
                Assert.Equal(Text, File.ReadAllBytes(Path.Combine(dest, "n.txt")));
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PickedEntriesOfAnArchiveTooBigForUsAreAllThat7ZipWrites()
    {
        string dir = Directory.CreateTempSubdirectory("pickbig").FullName;
        try
        {
            string src = Path.Combine(dir, "src");
            Directory.CreateDirectory(src);
            File.WriteAllBytes(Path.Combine(src, "a.txt"), Text);
            File.WriteAllBytes(Path.Combine(src, "b.bin"), Bin);
            Tool(src, "7zz", "a -bd ../big.zip .");
            // 끝에 빈 자리를 붙여 2GB 를 넘깁니다 — 우리 읽개는 못 읽고 7-Zip 은 읽습니다.
            using (var fs = new FileStream(Path.Combine(dir, "big.zip"), FileMode.Open)) fs.SetLength(2100L << 20);
            if (Environment.GetEnvironmentVariable("DRADERA_7Z") == null) Environment.SetEnvironmentVariable("DRADERA_7Z", "/usr/bin/7zz");

            string dest = Path.Combine(dir, "out");
            ExtractResult r = PickOperation.Run(new PickRequest
            {
                ArchivePath = Path.Combine(dir, "big.zip"), Names = ["a.txt"], DestinationRoot = dest,
            }, null, CancellationToken.None);
            Assert.True(r.HandedToSevenZip && r.FailCount == 0, r.Error + string.Join(" · ", r.Failures.Select(f => f.Name + " " + f.Reason)));
            Assert.Equal(["a.txt"], Directory.GetFiles(dest).Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void NamesLeavingTheFolderAreRefusedAndNothingLandsOutside()
    {
        string dir = Directory.CreateTempSubdirectory("escape").FullName;
        try
        {
            string zip = Path.Combine(dir, "bad.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "../밖.txt", "/절대.txt", "안/../../위.txt", "안.txt" })
                {
                    using var s = archive.CreateEntry(name).Open();
                    s.Write(Text);
                }
            }

            string tar = Path.Combine(dir, "bad.tar");
            using (var writer = new TarWriter(File.Create(tar), TarEntryFormat.Pax, leaveOpen: false))
            {
                writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "../밖2.txt") { DataStream = new MemoryStream(Text) });
            }

            ExtractResult r = Extract(zip, Path.Combine(dir, "out"));
            Assert.Equal(1, r.OkCount);
            Assert.Equal(3, r.FailCount);
            Assert.Equal(new[] { "../밖.txt", "/절대.txt", "안/../../위.txt" }, r.Failures.Select(f => f.Name));
            Assert.Equal(1, Extract(tar, Path.Combine(dir, "out")).FailCount);
            Assert.Equal(new[] { Path.Combine(dir, "out", "안.txt") },
                Directory.GetFiles(dir, "*.txt", SearchOption.AllDirectories));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ExistingFileFollowsTheOverwriteRule()
    {
        string dir = Directory.CreateTempSubdirectory("overwrite").FullName;
        try
        {
            string zip = Zip(Path.Combine(dir, "new.zip"), null!, ("a.txt", "새것"u8.ToArray()));
            string Fresh(string rule)
            {
                string dest = Path.Combine(dir, rule);
                Directory.CreateDirectory(dest);
                File.WriteAllText(Path.Combine(dest, "a.txt"), "옛것");
                return dest;
            }

            string skip = Fresh("skip");
            ExtractResult r = Extract(zip, skip, ExtractOverwrite.Skip);
            Assert.Equal((0, 0, "a.txt"), (r.OkCount, r.FailCount, r.Skipped.Single()));
            Assert.Equal("옛것", File.ReadAllText(Path.Combine(skip, "a.txt")));

            string over = Fresh("over");
            r = Extract(zip, over, ExtractOverwrite.Overwrite);
            Assert.Equal((1, "a.txt"), (r.OkCount, r.Replaced.Single()));
            Assert.Equal("새것", File.ReadAllText(Path.Combine(over, "a.txt")));

            string both = Fresh("both");
            r = Extract(zip, both, ExtractOverwrite.KeepBoth);
            Assert.Equal(("a.txt", "a(1).txt"), (r.KeptBoth.Single().Name, r.KeptBoth.Single().SavedAs));
            Assert.Equal("옛것", File.ReadAllText(Path.Combine(both, "a.txt")));
            Assert.Equal("새것", File.ReadAllText(Path.Combine(both, "a(1).txt")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void WrongPasswordStopsWithOurReasonAndLeavesNothing()
    {
        string dir = Directory.CreateTempSubdirectory("password").FullName;
        try
        {
            string zip = Zip(Path.Combine(dir, "locked.zip"), "맞는 암호", ("비밀.txt", Text));
            string dest = Path.Combine(dir, "out");
            Assert.Equal(ExtractOperation.WrongPasswordText, Extract(zip, dest, password: "틀린 암호").Error);
            Assert.False(Directory.Exists(dest) && Directory.EnumerateFiles(dest).Any());

            ExtractResult none = Extract(zip, dest);
            Assert.True(ZipVerify.IsLockedReason(none.Failures.Single().Reason));
            Assert.Equal(ExtractOperation.WrongPasswordText,
                ZipVerify.Run(zip, 0, "틀린 암호", null!, CancellationToken.None).Damaged.Single().Reason);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ZipVerifyTellsSoundDamagedAndUnreadableApart()
    {
        string dir = Directory.CreateTempSubdirectory("verify").FullName;
        try
        {
            string good = Zip(Path.Combine(dir, "good.zip"), null!, ("a.txt", Text), ("b.bin", Bin));
            ZipVerifyResult v = ZipVerify.Run(good, 0, null, null!, CancellationToken.None);
            Assert.Equal((ZipVerifyKind.Counted, 2, 0), (v.Kind, v.Normal, v.ExitCode));

            byte[] bytes = File.ReadAllBytes(good);
            bytes[30 + BitConverter.ToUInt16(bytes, 26) + BitConverter.ToUInt16(bytes, 28) + 40] ^= 0x55;
            string bad = Path.Combine(dir, "bad.zip");
            File.WriteAllBytes(bad, bytes);
            v = ZipVerify.Run(bad, 0, null, null!, CancellationToken.None);
            Assert.Equal((1, "a.txt", 1), (v.Normal, v.Damaged.Single().Name, v.ExitCode));

            ExtractResult checkedOnly = Extract(bad, Path.Combine(dir, "out"), verify: true);
            Assert.Equal((1, 1), (checkedOnly.OkCount, checkedOnly.FailCount));
            Assert.False(Directory.Exists(Path.Combine(dir, "out")));

            string cut = Path.Combine(dir, "cut.zip");
            File.WriteAllBytes(cut, bytes[..(bytes.Length / 2)]);
            v = ZipVerify.Run(cut, 0, null, null!, CancellationToken.None);
            Assert.Equal((ZipVerifyKind.NotArchive, 2), (v.Kind, v.ExitCode));
            Assert.Equal(ZipVerifyKind.Missing, ZipVerify.Run(Path.Combine(dir, "none.zip"), 0, null, null!, CancellationToken.None).Kind);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
