using System;
using System.IO;
using System.Threading.Tasks;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Bzip2;

/// <summary>
/// bzip2 encoder. Block-by-block pipeline:
///
///   Rle1   →   BurrowsWheeler.Forward   →   Bzip2Mtf.Encode
///              (origPtr)                    (MTF + RLE2)
///
///   →   Bzip2HuffmanBuilder   →   BitWriter (encode block)
///
/// Output is a full bzip2 file: 'B' 'Z' 'h' 'X' (X = '1'..'9' — block size
/// /100000), then blocks, then the 0x177245385090 footer + combined CRC.
/// </summary>
public static class Bzip2Encoder
{
    /// <summary>Default block-size digit. 9 (=900 kB) matches the bzip2 reference.</summary>
    public const int DefaultLevel = 9;

    public static byte[] Encode(byte[] data)
    {
        return Encode(data, DefaultLevel);
    }

    /// <param name="level">1..9, sets the bzip2 block size (level × 100 kB).</param>
    public static byte[] Encode(byte[] data, int level)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        if (level < 1 || level > Bzip2Constants.MaxBlockSizeDigit)
            throw new ArgumentOutOfRangeException(nameof(level), $"bzip2 등급은 1~9 입니다");
        int maxBlock = level * Bzip2Constants.BlockSizeBytes;
        // Rle1 turns a run of 4 bytes into 5 at worst, so a source chunk of
        // maxBlock/5*4 bytes never expands past maxBlock.
        int chunk = maxBlock / 5 * 4;
        if (chunk < 1) chunk = 1;

        // Header: "BZh" + block-size digit.
        var w = new Bzip2BitWriter();
        w.WriteBits('B', 8);
        w.WriteBits('Z', 8);
        w.WriteBits('h', 8);
        w.WriteBits('0' + level, 8);

        uint combinedCrc = 0;

        // Each block is independent (its own CRC, BWT, and bit-level payload), so the blocks
        // are encoded on all cores and then stitched back together in order. The non-byte-
        // aligned joint is bridged by copying the bits of one writer's in-progress byte into
        // the next — nothing past the leading magic is byte-aligned, so every boundary is one.
        int blocks = (int)(((long)data.Length + chunk - 1) / chunk);
        var parts = new Bzip2BitWriter[blocks];
        var crcs = new uint[blocks];
        // Threads are capped at 8, and each pending block holds its own writer.
        var par = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, 8)) };
        Action<int> blockBody = b =>
        {
            int off = b * chunk;
            int cnt = Math.Min(chunk, data.Length - off);
            // The CRC covers the source bytes before Rle1, because the reader checks it after
            // undoing RLE1.
            uint bcrc = Bzip2Crc.Compute(data, off, cnt);
            byte[] rleBlock = Rle1(data, off, cnt);
            var w2 = new Bzip2BitWriter();
            w2.WriteBits(Bzip2Constants.BlockMagicHi, 24);
            w2.WriteBits(Bzip2Constants.BlockMagicLo, 24);
            w2.WriteUInt32(bcrc);
            WriteBlock(w2, rleBlock);
            parts[b] = w2;
            crcs[b] = bcrc;
        };
        try { Parallel.For(0, blocks, par, blockBody); }
        catch (AggregateException ex) when (ex.InnerException is not null)
        {
            // Surface a per-block failure unwrapped.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
        for (int b = 0; b < blocks; b++)
        {
            // Rotate left by one, then xor each block CRC, in block order.
            combinedCrc = (combinedCrc << 1) | (combinedCrc >> 31);
            combinedCrc ^= crcs[b];
            w.Append(parts[b]);
            // Each part is released once appended, so finished writers do not stay alive until the
            // end.
            parts[b] = null!;
        }

        // End-of-stream sentinel + combined CRC.
        w.WriteBits(Bzip2Constants.StreamEndHi, 24);
        w.WriteBits(Bzip2Constants.StreamEndLo, 24);
        w.WriteUInt32(combinedCrc);

        return w.ToArray();
    }

    /// <summary>bzip2 stage 1: RLE of 4+ byte runs.</summary>
    private static byte[] Rle1(byte[] src, int offset, int count)
    {
        // Output capacity: input length plus a quarter, since a run of 4
        // becomes 5 bytes.
        var ms = new MemoryStream(count + count / 4 + 16);
        int i = 0;
        while (i < count)
        {
            byte c = src[offset + i];
            int run = 1;
            // Runs are capped at 255 so the count after the four bytes (run - 4) fits in one byte.
            while (i + run < count && src[offset + i + run] == c && run < 255)
                run++;

            // A run of exactly 4 still writes a count of 0. The decoder always reads a count after
            // four equal bytes.
            if (run >= 4)
            {
                ms.WriteByte(c);
                ms.WriteByte(c);
                ms.WriteByte(c);
                ms.WriteByte(c);
                ms.WriteByte((byte)(run - 4));   // remaining count
                i += run;
            }
            else
            {
                // Emit the first `run` bytes literally.
                for (int k = 0; k < run; k++) ms.WriteByte(c);
                i += run;
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// One bzip2 block: BWT → MTF + RLE2 → Huffman → bit-level payload.
    /// The block header (magic + per-block CRC) is written by the caller.
    /// </summary>
    private static void WriteBlock(Bzip2BitWriter w, byte[] block)
    {
        // BWT forward.
        byte[] bwt = BurrowsWheeler.Forward(block, block.Length, out int origPtr);

        // MTF + RLE2.
        var inUse = new bool[256];
        var symbols = Bzip2Mtf.Encode(bwt, bwt.Length, inUse, out int symbolCount);

        // Bitmap of which symbols appear.
        int symbolsInUse = 0;
        for (int i = 0; i < 256; i++) if (inUse[i]) symbolsInUse++;
        if (symbolsInUse == 0)
            throw new InvalidDataException("빈 블록은 적지 않는다");
        // numSyms also covers RUNB. EOB is symbolsInUse + 1.
        int numSyms = symbolsInUse + 2;   // + RUNA + EOB

        // Block header.
        w.WriteBit(0);                                        // randomised = 0
        w.WriteBits(origPtr, 24);                              // orig-pointer (24 bits, BE)

        // Symbol bitmap (16 region bits + 16 bits per used region).
        int map = 0;
        for (int i = 0; i < 16; i++)
        {
            for (int j = 0; j < 16; j++)
            {
                // A region bit is set when any of its 16 bytes is used.
                if (inUse[i * 16 + j]) { map |= (0x8000 >> i); break; }
            }
        }
        w.WriteBits(map, 16);
        for (int i = 0; i < 16; i++)
            if ((map & (0x8000 >> i)) != 0)
            {
                int sub = 0;
                for (int j = 0; j < 16; j++)
                    if (inUse[i * 16 + j]) sub |= (0x8000 >> j);
                w.WriteBits(sub, 16);
            }

        // Symbol frequencies.
        var freq = new int[numSyms];
        for (int i = 0; i < symbolCount; i++) freq[symbols[i]]++;

        // Huffman code lengths per symbol (at most 20 bits). Use the dedicated
        // bzip2 length-limited Huffman builder.
        byte[] lens = Bzip2HuffmanBuilder.BuildLengths(freq, 20);

        // bzip2 also emits a code from canonical assignment.
        var codes = new int[numSyms];
        Bzip2HuffmanBuilder.AssignCodes(lens, codes);

        // Selector tables — always 2 tables (the format's minimum), both with
        // the same code lengths; every group of 50 symbols selects table 0.
        int numTables = 2;
        // One selector per 50 tokens, rounded up. Example: 120 tokens need 3 selectors.
        int numSelectors = (symbolCount + Bzip2Constants.GroupSize - 1) / Bzip2Constants.GroupSize;
        if (numSelectors < 1) numSelectors = 1;
        w.WriteBits(numTables, 3);
        w.WriteBits(numSelectors, 15);

        // Selector list (every group uses table 0).
        for (int i = 0; i < numSelectors; i++) w.WriteBit(0);   // emits "0"

        // Code-length delta encoding per table:
        //   curr = len[0];  emit "curr" (5 bits);
        //   foreach symbol: "10" per step up, "11" per step down, then "0".
        for (int t = 0; t < numTables; t++)
        {
            // Starting from lens[0] makes the first symbol cost only its terminating 0 bit.
            int curr = lens[0];
            w.WriteBits(curr, 5);
            for (int i = 0; i < numSyms; i++)
            {
                int next = lens[i];
                while (curr < next) { w.WriteBit(1); w.WriteBit(0); curr++; }
                while (curr > next) { w.WriteBit(1); w.WriteBit(1); curr--; }
                w.WriteBit(0);
            }
        }

        // Encode each sym with its canonical code (MSB first).
        for (int i = 0; i < symbolCount; i++)
        {
            int s = symbols[i];
            int code = codes[s];
            int len = lens[s];
            // A code of length len is written as its len low bits.
            w.WriteBits(code, len);
        }
    }
}
