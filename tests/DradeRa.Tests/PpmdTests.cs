using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using DradeRa.Core.Formats.Zip.Ppmd;

namespace DradeRa.Tests;

public class PpmdTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ppmd").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void EntriesWrittenBy7zDecodeToTheOriginal()
    {
        byte[] text = Words(400_000);
        // 차수 2, 메모리가 모자라 다시 짓는 차수 6, 잘라 내는 차수 8과 16
        foreach (var (order, level) in new[] { (2, 5), (6, 5), (8, 9), (16, 9) })
        {
            byte[] raw = SevenZipEntry(text, $"-mo={order}", $"-mx={level}", "-mmem=1m");
            Assert.Equal(text, PpmdZipDecoder.Decode(raw, text.Length));
        }
    }

    [Fact]
    public void DamagedEntryFailsWithTheProjectsError()
    {
        byte[] text = Words(50_000);
        byte[] raw = SevenZipEntry(text, "-mo=8", "-mx=9");
        byte[] flipped = (byte[])raw.Clone();
        flipped[raw.Length / 2] ^= 0x5A;
        Assert.Throws<InvalidOperationException>(() => PpmdZipDecoder.Decode(flipped, text.Length));
        Assert.Throws<InvalidOperationException>(() => PpmdZipDecoder.Decode(raw[..^20], text.Length));
    }

    private static byte[] Words(int length)
    {
        var rnd = new Random(1);
        var words = Enumerable.Range(0, 3000)
            .Select(_ => new string(Enumerable.Range(0, rnd.Next(2, 10)).Select(_ => (char)('a' + rnd.Next(26))).ToArray()))
            .ToArray();
        var sb = new StringBuilder();
        while (sb.Length < length)
            sb.Append(words[rnd.Next(words.Length)]).Append(rnd.Next(12) == 0 ? ".\n" : " ");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>7-Zip 으로 PPMd zip 을 만들고 첫 항목의 눌린 자료를 로컬 머리 뒤에서 꺼낸다.</summary>
    private byte[] SevenZipEntry(byte[] content, params string[] switches)
    {
        string src = Path.Combine(_dir, "a.txt"), zip = Path.Combine(_dir, Guid.NewGuid() + ".zip");
        File.WriteAllBytes(src, content);
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DRADERA_7Z") ?? (File.Exists("/usr/bin/7z") ? "7z" : "7zz"))
        {
            RedirectStandardOutput = true,
        };
        foreach (string arg in new[] { "a", "-tzip", "-mm=PPMd" }.Concat(switches).Append(zip).Append(src))
            psi.ArgumentList.Add(arg);
        using (var p = Process.Start(psi)!)
        {
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        byte[] z = File.ReadAllBytes(zip);
        Assert.Equal(98, BinaryPrimitives.ReadUInt16LittleEndian(z.AsSpan(8)));
        int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(z.AsSpan(18));
        int start = 30 + BinaryPrimitives.ReadUInt16LittleEndian(z.AsSpan(26)) + BinaryPrimitives.ReadUInt16LittleEndian(z.AsSpan(28));
        return z.AsSpan(start, size).ToArray();
    }
}
