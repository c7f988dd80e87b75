using System.Globalization;
using System.IO.Hashing;
using System.Text;
using DradeRa.Cli;
using DradeRa.Core.Workers;

namespace DradeRa.Tests;

// Main 은 콘솔을 바꾸고, 이름 바꾸기는 지금 폴더와 환경을 바꾼다 — 다른 시험과 나란히 돌리지 않는다.
[CollectionDefinition("Cli", DisableParallelization = true)]
public class CliCollection;

[Collection("Cli")]
public class CliTests
{
    static int Dradera(params string[] args) => Program.Main(args);

    /// <summary>지어진 dradera 를 띄워 찍은 글을 받는다(Main 은 콘솔을 제 것으로 바꿔 잡을 수 없다). 끝 코드 0 이어야 한다.</summary>
    internal static string Said(params string[] args) => MediaTests.Tool(WorkerHost.ResolvePath("dradera.exe"), args);

    static string[] Names(string dir) => Directory.GetFiles(dir).Select(f => Path.GetFileName(f)).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void ArchivesAreMadeListedTestedAndExtracted()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string src = Path.Combine(dir.FullName, "원본");
            Directory.CreateDirectory(Path.Combine(src, "속"));
            File.WriteAllText(Path.Combine(src, "한글.txt"), "가나다");
            byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i * i)).ToArray();
            File.WriteAllBytes(Path.Combine(src, "속", "수.bin"), data);
            foreach (string name in new[] { "묶음.zip", "묶음.7z", "묶음.tar.gz" })
            {
                string a = Path.Combine(dir.FullName, name), x = a + "_x", e = a + "_e";
                Assert.Equal(0, Dradera("a", a, src));
                string listed = Said("l", a, "*.txt");
                Assert.Contains("원본/한글.txt", listed);
                Assert.DoesNotContain("수.bin", listed);
                Assert.Equal(0, Dradera("t", a));
                Assert.Equal(0, Dradera("x", a, "-o:" + x));
                Assert.Equal(0, Dradera("e", a, "-o:" + e));
                Assert.Equal("가나다", File.ReadAllText(Path.Combine(x, "원본", "한글.txt")));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(x, "원본", "속", "수.bin")));
                Assert.Equal(new[] { "수.bin", "한글.txt" }, Names(e));
            }
            string again = Path.Combine(dir.FullName, "묶음.zip_e");
            Assert.Equal(0, Dradera("e", Path.Combine(dir.FullName, "묶음.zip"), "-o:" + again, "-overwrite:rename"));
            Assert.Equal(new[] { "수(1).bin", "수.bin", "한글(1).txt", "한글.txt" }, Names(again));
            Assert.Equal(7, Dradera("e", Path.Combine(dir.FullName, "묶음.zip"), "-o:" + again, "-overwrite:maybe"));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void SingleFilesArePackedListedTestedAndExtracted()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string text = Path.Combine(dir.FullName, "글.txt");
            File.WriteAllText(text, string.Concat(Enumerable.Repeat("가나다라 ", 500)));
            foreach (var (ext, kind) in new[] { ("gz", "GZIP"), ("bz2", "BZIP2"), ("xz", "XZ"), ("zst", "ZSTD") })
            {
                string packed = text + "." + ext, x = packed + "_x";
                Assert.Equal(0, Dradera("a", packed, text));
                string listed = Said("l", packed);
                Assert.Contains("형식: " + kind + " (파일 하나)", listed);
                Assert.Contains(string.Create(CultureInfo.InvariantCulture, $"{6500,14:N0}{new FileInfo(packed).Length,14:N0}  글.txt"), listed);
                Assert.Contains("이상 없습니다: 6,500바이트", Said("t", packed));
                Assert.Equal(0, Dradera("x", packed, "-o:" + x));
                Assert.Equal(File.ReadAllBytes(text), File.ReadAllBytes(Path.Combine(x, "글.txt")));
            }
        }
        finally { dir.Delete(true); }
    }

    // EGG 를 공개된 배치대로 손으로: 머리, 파일 머리와 CP949 이름(플래그 8 — 글자표 2바이트가 앞선다), 담기만 한 덩어리, 끝 표시
    static byte[] Egg(string name, byte[] data)
    {
        byte[] end = [0x22, 0x82, 0xE2, 0x08], n = Encoding.GetEncoding(949).GetBytes(name);
        return [.. "EGGA"u8, 0, 1, .. new byte[8], .. end,
            0xE3, 0x90, 0x85, 0x0A, .. new byte[4], .. BitConverter.GetBytes((long)data.Length),
            0xAC, 0x91, 0x85, 0x0A, 8, .. BitConverter.GetBytes((ushort)(n.Length + 2)), .. BitConverter.GetBytes((ushort)949), .. n, .. end,
            0x13, 0x0C, 0xB5, 0x02, 0, 0, .. BitConverter.GetBytes(data.Length), .. BitConverter.GetBytes(data.Length),
            .. BitConverter.GetBytes(Crc32.HashToUInt32(data)), .. end, .. data, .. end];
    }

    [Fact]
    public void AlzAndEggShowAndExtractACp949Name()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            byte[] data = Encoding.UTF8.GetBytes("알집 속 글");
            File.WriteAllBytes(Path.Combine(dir.FullName, "묶음.alz"), ExtractTests.Alz("한글 이름.txt", data));
            File.WriteAllBytes(Path.Combine(dir.FullName, "묶음.egg"), Egg("한글 이름.txt", data));
            foreach (string name in new[] { "묶음.alz", "묶음.egg" })
            {
                string a = Path.Combine(dir.FullName, name);
                Assert.Contains($"{14,14}{14,14}  한글 이름.txt", Said("l", a));
                Assert.Equal(0, Dradera("x", a, "-o:" + a + "_x"));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(a + "_x", "한글 이름.txt")));
            }
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void ConvertAndRepairACutZip()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string Here(string n) => Path.Combine(dir.FullName, n);
            File.WriteAllText(Here("가.txt"), string.Concat(Enumerable.Repeat("가나다라 ", 500)));
            File.WriteAllText(Here("나.txt"), "마바사");
            Assert.Equal(0, Dradera("a", Here("a.zip"), Here("가.txt"), Here("나.txt")));
            Assert.Equal(0, Dradera("convert", Here("a.zip"), "-fmt:7z", "-o:" + Here("b.7z")));
            Assert.Equal(0, Dradera("x", Here("b.7z"), "-o:" + Here("b")));
            Assert.Equal(File.ReadAllText(Here("가.txt")), File.ReadAllText(Here("b/가.txt")));

            // 끝의 목록을 잘라 낸 ZIP — 검사는 못 읽고, 살리기는 두 파일을 다 건진다
            byte[] zip = File.ReadAllBytes(Here("a.zip"));
            File.WriteAllBytes(Here("cut.zip"), zip[..^60]);
            Assert.Equal(2, Dradera("t", Here("cut.zip")));
            Assert.Equal(0, Dradera("repair", Here("cut.zip"), "-o:" + Here("saved.zip")));
            Assert.Equal(0, Dradera("x", Here("saved.zip"), "-o:" + Here("s")));
            Assert.Equal(new[] { "가.txt", "나.txt" }, Names(Here("s")));
            Assert.Equal("마바사", File.ReadAllText(Here("s/나.txt")));
        }
        finally { dir.Delete(true); }
    }

    /// <summary>EXIF 만 든 JPEG — 첫 목록에 고친 날짜(0132)와 하위 목록 자리(8769), 하위 목록에 찍은 날짜(9003).</summary>
    static byte[] ExifJpeg(string modified, string taken)
    {
        var tiff = new MemoryStream();
        var w = new BinaryWriter(tiff);
        w.Write("II*\0"u8); w.Write(8);
        w.Write((ushort)2);
        w.Write((ushort)0x0132); w.Write((ushort)2); w.Write(20); w.Write(38);
        w.Write((ushort)0x8769); w.Write((ushort)4); w.Write(1); w.Write(58);
        w.Write(0);
        w.Write(Encoding.ASCII.GetBytes(modified + "\0"));
        w.Write((ushort)1);
        w.Write((ushort)0x9003); w.Write((ushort)2); w.Write(20); w.Write(76);
        w.Write(0);
        w.Write(Encoding.ASCII.GetBytes(taken + "\0"));
        byte[] t = tiff.ToArray();
        return [0xFF, 0xD8, 0xFF, 0xE1, (byte)((t.Length + 8) >> 8), (byte)(t.Length + 8), .. "Exif\0\0"u8, .. t, 0xFF, 0xD9];
    }

    [Fact]
    public void RenameByRuleWithRelativeNamesAndUndo()
    {
        var dir = Directory.CreateTempSubdirectory();
        string cwd = Environment.CurrentDirectory;
        try
        {
            Environment.SetEnvironmentVariable("DRADERA_SETTINGS", dir.FullName); // 되돌리기 기록은 설정 폴더에
            string photos = Directory.CreateDirectory(Path.Combine(dir.FullName, "사진")).FullName;
            File.WriteAllText(Path.Combine(photos, "b.jpg"), "b");
            File.WriteAllText(Path.Combine(photos, "a.jpg"), "a");
            Environment.CurrentDirectory = dir.FullName;
            Assert.Equal(0, Dradera("rename", "사진/*.jpg", "-new:제주"));
            Environment.CurrentDirectory = cwd;
            Assert.Equal(new[] { "제주_001.jpg", "제주_002.jpg" }, Names(photos));
            Assert.Equal("a", File.ReadAllText(Path.Combine(photos, "제주_001.jpg")));
            Assert.True(File.Exists(Path.Combine(dir.FullName, "rename-undo.json")));
            // 그새 옛 이름으로 새 파일이 생기면 그 걸음만 건너뛴다 — 덮어쓰지 않는다
            File.WriteAllText(Path.Combine(photos, "a.jpg"), "새 a");
            Assert.Equal(0, Dradera("rename-undo"));
            Assert.Equal(new[] { "a.jpg", "b.jpg", "제주_001.jpg" }, Names(photos));
            Assert.Equal("새 a", File.ReadAllText(Path.Combine(photos, "a.jpg")));
            Assert.Equal(3, Dradera("rename-undo"));
            // 사진기는 찍은 날짜를 EXIF 하위 목록에 둔다 — 첫 목록의 고친 날짜로 이름 짓지 않는다
            string taken = Path.Combine(photos, "찍음.jpg");
            File.WriteAllBytes(taken, ExifJpeg("2025:01:02 03:04:05", "2024:05:06 07:08:09"));
            Assert.Equal(0, Dradera("rename", taken, "-by:date", "-pattern:yyyy-MM-dd"));
            Assert.True(File.Exists(Path.Combine(photos, "2024-05-06.jpg")));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            Environment.SetEnvironmentVariable("DRADERA_SETTINGS", null);
            dir.Delete(true);
        }
    }

    [Fact]
    public void WrongInputGivesTheDocumentedCodes()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string Here(string n) => Path.Combine(dir.FullName, n);
            File.WriteAllText(Here("글.txt"), "비밀");
            Assert.Equal(0, Dradera("a", Here("잠김.zip"), Here("글.txt"), "-p:맞는암호"));
            Assert.Equal(2, Dradera("x", Here("잠김.zip"), "-p:틀린암호", "-o:" + Here("x")));
            Assert.Equal(1, Dradera("t", Here("잠김.zip"), "-p:틀린암호"));
            Assert.Equal(0, Dradera("e", Here("잠김.zip"), "-p:맞는암호", "-o:" + Here("x")));
            Assert.Equal("비밀", File.ReadAllText(Here("x/글.txt")));
            foreach (string word in new[] { "l", "t", "x", "e" })
                Assert.Equal(2, Dradera(word, Here("없음.7z"), "-o:" + Here("y")));
            Assert.Equal(7, Dradera("무엇"));
            Assert.Equal(7, Dradera("x", Here("잠김.zip"), "-없는칸:1"));
            Assert.Equal(7, Dradera("a", Here("n.tar.gz"), Here("글.txt"), "-p:암호"));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void SfxExeUnpacksItselfInAnEmptyFolder()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string Here(string n) => Path.Combine(dir.FullName, n);
            string src = CompressEditRenameTests.MakeFolder(dir.FullName);
            Assert.Equal(0, Dradera("a", Here("묶음.exe"), src, "-fmt:sfx"));
            Assert.Equal(0, Dradera("l", Here("묶음.exe")));
            Assert.Equal(0, Dradera("x", Here("묶음.exe"), "-o:" + Here("x")));
            CompressEditRenameTests.AssertSameTree(src, Here("x/자료"));
            // 받는 PC 처럼: 빈 폴더에 옮긴 exe 를 돌리면 앞머리(net48, 여기서는 mono)가 옆의 '묶음' 폴더에 푼다
            Directory.CreateDirectory(Here("받는곳"));
            File.Copy(Here("묶음.exe"), Here("받는곳/묶음.exe"));
            string said = System.Text.Encoding.UTF8.GetString(CompressEditRenameTests.Tool("mono", Here("받는곳/묶음.exe")));
            Assert.Contains(Here("받는곳/묶음"), said);
            CompressEditRenameTests.AssertSameTree(src, Here("받는곳/묶음/자료"));
        }
        finally { dir.Delete(true); }
    }
}
