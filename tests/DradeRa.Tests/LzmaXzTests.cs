using System.Diagnostics;
using DradeRa.Core.Formats.Lzma;

namespace DradeRa.Tests;

public class LzmaXzTests
{
    // 3 MiB: words (LZMA chunks cut at 64 KiB packed), 100 KiB of noise (stored chunks), then zeros (cut at 2 MiB unpacked).
    private static byte[] Sample()
    {
        var rnd = new Random(4);
        var words = new[] { "압축 ", "archive ", "드라데라 ", "xz ", "\n" };
        var data = new byte[3 << 20];
        var text = new MemoryStream(data);
        while (text.Position < 400_000) text.Write(System.Text.Encoding.UTF8.GetBytes(words[rnd.Next(words.Length)] + rnd.Next(500)));
        rnd.NextBytes(data.AsSpan((int)text.Position, 100_000));
        return data;
    }

    private static byte[] Xz(string args, string file)
    {
        var p = Process.Start(new ProcessStartInfo("xz", args + " \"" + file + "\"") { RedirectStandardOutput = true })!;
        var output = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(output);
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output.ToArray();
    }

    [Fact]
    public void OurXzIsReadByXzUtils()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var data = Sample();
            var file = Path.Combine(dir.FullName, "a.xz");
            File.WriteAllBytes(file, XzEncoder.Encode(data));
            Assert.Equal(data, Xz("-dc", file));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void LzmaFromXzUtilsIsReadAndDamageFailsWithOurError()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var data = Sample();
            var plain = Path.Combine(dir.FullName, "a");
            File.WriteAllBytes(plain, data);
            var lzma = Xz("-c --format=lzma", plain); // size unknown: ends with the end marker
            var props = LzmaDecoder.ParseProperties(lzma[0], BitConverter.ToInt32(lzma, 1));
            Assert.Equal(data, LzmaDecoder.Decode(lzma, 13, props, -1));

            Assert.Throws<InvalidDataException>(() => LzmaDecoder.Decode(lzma, 13, props, data.Length + 1));
            Assert.Throws<InvalidDataException>(() => LzmaDecoder.Decode(lzma[..^100], 13, props, -1));
        }
        finally { dir.Delete(true); }
    }
}
