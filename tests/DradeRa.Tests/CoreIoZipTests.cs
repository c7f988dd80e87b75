using System.IO.Compression;
using DradeRa.Cli;
using DradeRa.Core.Io;

namespace DradeRa.Tests;

[Collection("Cli")]
public class CoreIoZipTests
{
    [Fact]
    public void SplitZipIsExtractedAcrossVolumesAndLeavesStalePieceOut()
    {
        var dir = Directory.CreateTempSubdirectory("dradera-io-").FullName;
        try
        {
            var target = Path.Combine(dir, "묶음.zip");
            var body = new byte[5000];
            new Random(3).NextBytes(body);
            File.WriteAllBytes(SplittingStream.VolumePath(target, 4), new byte[10]);   // 예전에 더 많이 나눈 조각
            string[] written;
            using (var split = new SplittingStream(target, 2048))
            {
                using (var zip = new ZipArchive(split, ZipArchiveMode.Create, leaveOpen: true))
                using (var s = zip.CreateEntry("가.bin", CompressionLevel.NoCompression).Open()) s.Write(body);
                written = split.Volumes.ToArray();
            }
            Assert.Equal(3, written.Length);
            // 가운데 조각을 주어도 dradera x 가 앞뒤 조각을 찾아 잇고, 예전 넷째 조각은 빼고 푼다
            Assert.Equal(0, Program.Main(["x", written[1], "-o:" + Path.Combine(dir, "풂")]));
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(dir, "풂", "가.bin")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
