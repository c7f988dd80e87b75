using System.IO.Compression;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Io;

namespace DradeRa.Tests;

public class CoreIoZipTests
{
    [Fact]
    public void DosDateRoundTripsWithTwoSecondStepAnd1980Floor()
    {
        DosDateTime.FromDateTime(new DateTime(2024, 2, 29, 23, 59, 58), out var d, out var t);
        Assert.Equal(new DateTime(2024, 2, 29, 23, 59, 58), DosDateTime.ToDateTime(d, t));
        DosDateTime.FromDateTime(new DateTime(2024, 5, 6, 7, 8, 9), out d, out t);
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 8), DosDateTime.ToDateTime(d, t));
        DosDateTime.FromDateTime(new DateTime(1970, 1, 1), out d, out t);
        Assert.Equal(new DateTime(1980, 1, 1), DosDateTime.ToDateTime(d, t));
        Assert.Equal(new DateTime(1980, 1, 1), DosDateTime.ToDateTime(0, 0));
    }

    [Fact]
    public void SplitZipReadsAcrossVolumesAndLeavesStalePieceOut()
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
            Assert.Equal(new[] { SplittingStream.VolumePath(target, 4) }, SplittingStream.ExistingVolumes(target, 3));
            var found = SegmentFinder.FindVolumes(written[1]);
            Assert.Equal(4, found.Count);
            Assert.Equal(3, NumberedZipTail.PartsNeeded(found));

            using var joined = new SegmentedStream(written);
            joined.Position = 2040;
            var across = new byte[16];
            Assert.Equal(16, joined.Read(across, 0, 16));
            Assert.Equal(File.ReadAllBytes(written[0])[2040..], across[..8]);
            Assert.Equal(File.ReadAllBytes(written[1])[..8], across[8..]);
            joined.Position = 0;
            using var read = new ZipArchive(joined, ZipArchiveMode.Read);
            using var ms = new MemoryStream();
            read.GetEntry("가.bin")!.Open().CopyTo(ms);
            Assert.Equal(body, ms.ToArray());
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void FileIdentitySeesTheSameFileUnderAnotherName()
    {
        var dir = Directory.CreateTempSubdirectory("dradera-id-").FullName;
        try
        {
            var a = Path.Combine(dir, "a.zip");
            File.WriteAllText(a, "x");
            File.Copy(a, Path.Combine(dir, "b.zip"));
            File.CreateSymbolicLink(Path.Combine(dir, "c.zip"), a);
            Assert.True(FileIdentity.Same(a, Path.Combine(dir, "c.zip")));
            Assert.False(FileIdentity.Same(a, Path.Combine(dir, "b.zip")));
            Assert.False(FileIdentity.TryGet(Path.Combine(dir, "없음.zip"), out _, out _));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ParallelPackerKeepsOrderAndInflatesBack()
    {
        var noise = new byte[70000];
        new Random(5).NextBytes(noise);
        var text = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("압축 시험 줄입니다. ", 4000)));
        var jobs = new List<PackJob>();
        for (var i = 0; i < 12; i++) jobs.Add(new PackJob { Content = i % 3 == 1 ? noise : text[..(text.Length - i)], Method = (ushort)(i % 3 == 2 ? 0 : 8) });

        var packed = ParallelPacker.PackAll(jobs, CompressionLevel.Optimal, 4, CancellationToken.None);

        for (var i = 0; i < jobs.Count; i++)
        {
            Assert.Equal(i % 3 == 0 ? 8 : 0, packed[i].Method);
            var plain = packed[i].Method == 8 ? ZipDeflate.RawInflate(packed[i].Data, jobs[i].Content.Length) : packed[i].Data;
            Assert.Equal(jobs[i].Content, plain);
            Assert.Equal(DradeRa.Core.Hashing.Crc32.Compute(jobs[i].Content), packed[i].Crc32);
        }
    }
}
