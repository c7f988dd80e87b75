using System.Diagnostics;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Zstd;
using DradeRa.Core.Ops;

namespace DradeRa.Tests;

// Needs Debian's zstd on PATH.
public class ZstdTests
{
    [Fact]
    public void DecodesWhatDebiansZstdWrites()
    {
        string dir = Directory.CreateTempSubdirectory("zst").FullName;
        try
        {
            // words for 4-stream Huffman literals and FSE-described tables, random bytes for raw blocks, zeros for RLE blocks
            var rnd = new Random(8);
            string[] words = Enumerable.Range(0, 400).Select(_ => new string((char)('a' + rnd.Next(26)), 1 + rnd.Next(3)) + rnd.Next(900)).ToArray();
            byte[] text = System.Text.Encoding.ASCII.GetBytes(string.Join(' ', Enumerable.Range(0, 160_000).Select(_ => words[rnd.Next(words.Length)])));
            byte[] noise = new byte[300_000];
            rnd.NextBytes(noise);
            byte[] data = [.. text, .. noise, .. new byte[300_000], .. text.AsSpan(0, 5000)];
            File.WriteAllBytes(Path.Combine(dir, "d"), data);

            string[] variants = ["-1", "-19", "--ultra -22", "--long=27 -3", "--no-check -3", "--check --no-content-size -9"];
            var frames = new List<byte[]>();
            foreach (string v in variants)
            {
                string packed = Path.Combine(dir, "d.zst");
                using (var zstd = Process.Start("zstd", $"-q -f {v} \"{Path.Combine(dir, "d")}\" -o \"{packed}\"")!)
                {
                    zstd.WaitForExit();
                    Assert.Equal(0, zstd.ExitCode);
                }

                frames.Add(File.ReadAllBytes(packed));
                Assert.True(ZstdDecoder.Decode(frames[^1]).AsSpan().SequenceEqual(data), v);
            }

            // two frames in a row with a skippable frame between
            byte[] joined = [.. frames[0], 0x5A, 0x2A, 0x4D, 0x18, 3, 0, 0, 0, 1, 2, 3, .. frames[4]];
            Assert.True(ZstdDecoder.Decode(joined).AsSpan().SequenceEqual([.. data, .. data]));

            // damaged: cut short, one byte changed (checksum or structure), not zstd at all
            byte[] bent = (byte[])frames[1].Clone();
            bent[bent.Length / 2] ^= 0x10;
            Assert.Throws<InvalidDataException>(() => ZstdDecoder.Decode(frames[1][..(frames[1].Length / 2)]));
            Assert.Throws<InvalidDataException>(() => ZstdDecoder.Decode(bent));
            Assert.Throws<InvalidDataException>(() => ZstdDecoder.Decode(text[..100]));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void StreamingUnpackNotesUncheckedContentAndTrailingBytes()
    {
        string dir = Directory.CreateTempSubdirectory("zst").FullName;
        try
        {
            string path = Path.Combine(dir, "a.txt");
            File.WriteAllText(path, string.Concat(Enumerable.Repeat("zstd 창 넘어 읽기 ", 200_000)));
            using (var zstd = Process.Start("zstd", $"-q --no-check -1 \"{path}\" -o \"{path}.zst\"")!)
            {
                zstd.WaitForExit();
            }

            File.AppendAllText(path + ".zst", "tail!");
            Assert.Equal(new FileInfo(path).Length, PackedStream.CopyStreaming(path + ".zst", null, null, CancellationToken.None));
            Assert.True(PackedTail.IsUnverified(path + ".zst"));
            Assert.Equal(5, PackedTail.TrailingOf(path + ".zst"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
