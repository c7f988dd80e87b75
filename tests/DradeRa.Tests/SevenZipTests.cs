using System.Diagnostics;
using DradeRa.Core.Formats.SevenZip;

namespace DradeRa.Tests;

// Needs Debian's 7-Zip (package 7zip: 7zz, newer releases also 7z): we read what it writes, it tests what we write.
public class SevenZipTests
{
    private static int SevenZip(string dir, string args)
    {
        var tool = File.Exists("/usr/bin/7zz") ? "7zz" : "7z";
        var p = Process.Start(new ProcessStartInfo(tool, args) { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    // text, x86-looking bytes (E8 then a near address) for BCJ/BCJ2, an empty file and an empty folder
    private static Dictionary<string, byte[]> MakeTree(string root)
    {
        var rnd = new Random(7);
        var text = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 20000).Select(i => "줄 " + i % 97 + " 압축\n")));
        var code = new byte[300_000];
        rnd.NextBytes(code);
        for (int i = 0; i + 5 < code.Length; i += 11) { code[i] = 0xE8; code[i + 4] = 0; code[i + 3] = 0; }
        var files = new Dictionary<string, byte[]> { ["a.txt"] = text, ["sub/b.exe"] = code, ["sub/empty.txt"] = Array.Empty<byte>() };
        foreach (var (name, data) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name))!);
            File.WriteAllBytes(Path.Combine(root, name), data);
        }
        Directory.CreateDirectory(Path.Combine(root, "emptydir"));
        return files;
    }

    // both ways SevenZipExtract reads: the folder's packed bytes in memory entry by entry, and the folder streamed
    private static Dictionary<string, byte[]> ReadAll(string path, string? password)
    {
        var info = SevenZipReader.ReadInfo(path, password);
        var got = new Dictionary<string, byte[]>();
        var memo = new SevenZipFolderMemo();
        for (int f = 0; f < info.Folders.Count; f++)
        {
            var block = SevenZipReader.LoadFolderPack(path, info, f, out long shift);
            info.DataShift = shift;
            using var stream = SevenZipReader.OpenFolderStream(path, info, f, password)!;
            var streamed = new MemoryStream();
            stream.CopyTo(streamed);
            var starts = SevenZipReader.EntryStartsInFolder(info, f);
            foreach (var e in info.Entries.Where(e => e.FolderIndex == f))
            {
                var bytes = SevenZipReader.ReadEntryBytes(block, info, e, password, memo);
                Assert.Equal(bytes, streamed.ToArray().AsSpan((int)starts[e.IndexInFolder], (int)e.Size).ToArray());
                got[e.Name] = bytes;
            }
        }
        foreach (var e in info.Entries.Where(e => !e.HasStream)) got[e.Name + (e.IsDirectory ? "/" : "")] = Array.Empty<byte>();
        return got;
    }

    [Theory]
    [InlineData("-m0=LZMA -ms=off")]
    [InlineData("-m0=LZMA2 -mhc=on")]
    [InlineData("-m0=PPMd")]
    [InlineData("-m0=BZip2")]
    [InlineData("-m0=Deflate")]
    [InlineData("-m0=Deflate64")]
    [InlineData("-m0=Copy")]
    [InlineData("-mf=BCJ -m0=LZMA")]
    [InlineData("-mf=BCJ2 -m0=LZMA2")]
    [InlineData("-mf=Delta:4 -m0=LZMA2")]
    [InlineData("-mf=ARM64 -m0=LZMA2")]
    public void ReadsWhat7ZipWrites(string methods)
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var src = Path.Combine(dir.FullName, "src");
            var files = MakeTree(src);
            Assert.Equal(0, SevenZip(src, "a -bd ../x.7z a.txt sub emptydir " + methods));
            var got = ReadAll(Path.Combine(dir.FullName, "x.7z"), null);
            foreach (var (name, data) in files) Assert.Equal(data, got[name]);
            Assert.True(got.ContainsKey("emptydir/") && got.ContainsKey("sub/"));
        }
        finally { dir.Delete(true); }
    }

    private static string Fails(Action read) => Assert.ThrowsAny<InvalidDataException>(read).Message;

    [Fact]
    public void PasswordsDamageAndSfx()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var src = Path.Combine(dir.FullName, "src");
            var files = MakeTree(src);
            string x = Path.Combine(dir.FullName, "x.7z"), hidden = Path.Combine(dir.FullName, "h.7z"), locked = Path.Combine(dir.FullName, "l.7z");
            Assert.Equal(0, SevenZip(src, "a -bd ../x.7z a.txt sub -m0=Deflate"));
            Assert.Equal(0, SevenZip(src, "a -bd ../h.7z a.txt sub -p비밀 -mhe=on"));
            Assert.Equal(0, SevenZip(src, "a -bd ../l.7z a.txt sub -p비밀"));

            // encrypted names: no listing without the password, a wrong one is told
            Assert.Equal(files["a.txt"], ReadAll(hidden, "비밀")["a.txt"]);
            Assert.Contains("암호를 넣어", Fails(() => SevenZipReader.ReadInfo(hidden, null)));
            Assert.Contains("암호가 맞지 않거나", Fails(() => SevenZipReader.ReadInfo(hidden, "틀림")));
            // encrypted data only: the listing reads, unpacking asks for the password
            Assert.Equal(files["sub/b.exe"], ReadAll(locked, "비밀")["sub/b.exe"]);
            Assert.Contains("암호를 넣어", Fails(() => ReadAll(locked, null)));
            Assert.Contains("암호가 맞지 않거나", Fails(() => ReadAll(locked, "틀림")));

            // self-extracting: a 7z behind an exe stub
            var sfx = Path.Combine(dir.FullName, "x.exe");
            File.WriteAllBytes(sfx, "MZ"u8.ToArray().Concat(new byte[5000]).Concat(File.ReadAllBytes(x)).ToArray());
            Assert.True(SevenZipReader.IsSfx(sfx) && !SevenZipReader.IsSfx(x));
            Assert.Equal(files["a.txt"], ReadAll(sfx, null)["a.txt"]);

            // damaged data, damaged header, cut file
            var bytes = File.ReadAllBytes(x);
            var broken = (byte[])bytes.Clone();
            for (int i = 1000; i < 1100; i++) broken[i] ^= 0x5A;
            File.WriteAllBytes(x, broken);
            Assert.Contains("손상", Fails(() => ReadAll(x, null)));
            broken = (byte[])bytes.Clone();
            broken[^10] ^= 1;
            File.WriteAllBytes(x, broken);
            Assert.Contains("손상", Fails(() => SevenZipReader.ReadInfo(x, null)));
            File.WriteAllBytes(x, bytes[..^100]);
            Assert.Contains("끊겼", Fails(() => SevenZipReader.ReadInfo(x, null)));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void SevenZipReadsWhatWeWrite()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var files = MakeTree(Path.Combine(dir.FullName, "src"));
            var items = files.Select(f => new SevenZipSourceItem { EntryName = f.Key, Data = f.Value }).ToList();
            items.Add(new SevenZipSourceItem { EntryName = "emptydir", IsDirectory = true });
            foreach (var password in new[] { null, "비밀" })
            {
                var path = Path.Combine(dir.FullName, "ours.7z");
                using (var fs = File.Create(path)) SevenZipWriter.Create(fs, items, new List<string>(), new List<string>(), password);
                Assert.Equal(0, SevenZip(dir.FullName, "t -bd ours.7z" + (password == null ? "" : " -p" + password)));
                var got = ReadAll(path, password);
                foreach (var (name, data) in files) Assert.Equal(data, got[name]);
                Assert.True(got.ContainsKey("emptydir/"));
            }
        }
        finally { dir.Delete(true); }
    }
}
