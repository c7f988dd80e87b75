// bzip2 block decoder.
//
// Each block is undone in three steps:
//
//   1. Huffman + MTF + zero-run code (RUNA/RUNB) — the reverse of the
//      encode side's token stream.
//   2. Inverse Burrows-Wheeler transform — turns the L-column back into
//      text using the orig-pointer recovered at block start.
//   3. RLE1 — runs of four equal bytes followed by a repeat count are
//      expanded while the output is written.

using System;
using System.IO;
using DradeRa.Core.Ops;

namespace DradeRa.Core.Formats.Bzip2;

public static class Bzip2Decoder
{
    /// <summary>
    /// bzip2 raw bytes → original bytes. Expects the bzip2 stream magic
    /// (’BZ’ version ’h’ blockSizeDigit), processes every contained block,
    /// and concatenates.
    ///
    /// We delegate to <see cref="Bzip2ReadStream"/> and pump it to memory,
    /// so there's exactly one parser to keep correct. Throws
    /// <see cref="InvalidDataException"/> when the magic is missing.
    /// </summary>
    public static byte[] Decode(byte[] data)
    {
        // Decoding goes through the stream reader. Its block CRC and stream CRC checks also apply
        // here.
        using var reader = new Bzip2ReadStream(data);
        var ms = new MemoryStream();
        var buf = new byte[1 << 20];
        int n;
        // The output is pumped in 1 MiB pieces, and progress is reported once per piece.
        while ((n = reader.Read(buf, 0, buf.Length)) > 0)
        {
            ms.Write(buf, 0, n);
            DecodeProgress.Report(n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Decode a single bzip2 block: reads the symbol-stream from
    /// <paramref name="bits"/>, runs the inverse pipeline (MTF + RLE2,
    /// inverse-BWT, RLE1) and appends the plaintext to
    /// <paramref name="output"/>. The block is delimited by
    /// <paramref name="bits"/> — the caller is responsible for peeking
    /// the block magic and CRC; this method only consumes the body.
    /// <paramref name="maxBlock"/> is the per-stream block buffer cap
    /// (level x 100 kB).
    /// </summary>
    internal static void DecodeBlock(Bzip2BitReader bits, int maxBlock, MemoryStream output)
    {
        int[]? scratch = null;
        DecodeBlock(bits, maxBlock, output, ref scratch);
    }

    /// <summary>
    /// As <see cref="DecodeBlock(Bzip2BitReader,int,MemoryStream)"/>, but the caller owns the
    /// BWT working buffer: pass a <c>scratch</c> array that is allocated once and reused across
    /// blocks instead of allocating a fresh one for every block.
    /// </summary>
    internal static void DecodeBlock(Bzip2BitReader bits, int maxBlock, MemoryStream output, ref int[]? scratch)
    {
        // Only the non-randomised block layout is accepted. A set bit is rejected.
        if (bits.ReadBit() != 0)
            throw new InvalidDataException("옛 bzip2(randomised) 는 읽지 못합니다");

        // origPtr is read before the body and checked against the decoded length after it.
        int origPtr   = bits.ReadBits(24);
        int symUsedBm = bits.ReadBits(16);

        var used = new bool[256];
        int numSym = 0;
        // Two-level bitmap. Top bit (15 - i) marks bytes i*16..i*16+15 as worth a 16-bit sub-map.
        for (int i = 0; i < 16; i++)
            if ((symUsedBm & (1 << (15 - i))) != 0)
            {
                int sub = bits.ReadBits(16);
                for (int j = 0; j < 16; j++)
                    if ((sub & (1 << (15 - j))) != 0)
                    {
                        used[i * 16 + j] = true;
                        numSym++;
                    }
            }

        if (numSym == 0)
            throw new InvalidDataException("빈 블록입니다");

        // Used bytes in ascending order. This is the starting MTF list the encoder also uses.
        var seqToUnseq = new byte[numSym];
        int idx = 0;
        for (int i = 0; i < 256; i++)
            if (used[i])
                seqToUnseq[idx++] = (byte)i;

        // RUNA, RUNB, MTF indexes 1..numSym-1 as 2..numSym, and EOB. Example: 3 used bytes give 5
        // symbols, with EOB = 4.
        int numSyms = numSym + 2;
        int numTables = bits.ReadBits(3);
        int numSelectors = bits.ReadBits(15);
        if (numTables < 2 || numTables > Bzip2Constants.MaxTables)
            throw new InvalidDataException("bzip2 블록이 망가졌습니다");

        // Selectors (MTF-encoded).
        var selectorMtf = new byte[numSelectors];
        for (int s = 0; s < numSelectors; s++)
        {
            int j = 0;
            // Each selector is unary: the count of 1 bits before a 0.
            while (bits.ReadBit() == 1)
                j++;
            if (j >= numTables)
                throw new InvalidDataException("bzip2 블록이 망가졌습니다");
            selectorMtf[s] = (byte)j;
        }
        var pos = new byte[numTables];
        for (int i = 0; i < numTables; i++)
            pos[i] = (byte)i;
        var selector = new byte[numSelectors];
        // Undo the MTF on selectors. Example: list {0,1} and index 1 gives table 1, and the list
        // becomes {1,0}.
        for (int s = 0; s < numSelectors; s++)
        {
            int j = selectorMtf[s];
            byte tmp = pos[j];
            for (; j > 0; j--)
                pos[j] = pos[j - 1];
            pos[0]   = tmp;
            selector[s] = tmp;
        }

        // Code-length arrays.
        var codeLengths = new byte[numTables][];
        for (int t = 0; t < numTables; t++)
        {
            codeLengths[t] = new byte[numSyms];
            // The start length is 5 bits. Per symbol, "10" adds one and "11" subtracts one until a
            // 0 bit. Every length must stay within 1..20.
            int clen = bits.ReadBits(5);
            for (int i = 0; i < numSyms; i++)
            {
                while (bits.ReadBit() == 1)
                {
                    if (bits.ReadBit() == 0) clen++;
                    else clen--;
                    if (clen < 1 || clen > 20)
                        throw new InvalidDataException("bzip2 길이 표가 망가졌습니다");
                }
                codeLengths[t][i] = (byte)clen;
            }
        }

        var tables = new Bzip2Huffman[numTables];
        for (int t = 0; t < numTables; t++)
            tables[t] = new Bzip2Huffman(codeLengths[t], numSyms);

        int eob = numSyms - 1;

        var sym2unseq = new int[256];
        // The MTF list is changed while decoding, so a copy is used and seqToUnseq stays in
        // ascending order.
        var seqMap    = (byte[])seqToUnseq.Clone();
        // The BWT working buffer: one int per block byte, reused across blocks.
        if (scratch == null || scratch.Length < maxBlock)
            scratch = new int[maxBlock];
        var generated = scratch;
        int nblock    = 0;
        int nextSym   = 0;
        int zt        = -1;
        int zn        = 0;
        int zvec      = 0;
        Bzip2Huffman? cur = null;
        ushort[] fast = Array.Empty<ushort>();

        // Fast (non-tracking) bit access to the block's contiguous input: hoisting memory,
        // cursor, 64-bit accumulator and bit count into locals removes the bits.ReadBit()
        // dispatch for every Huffman symbol (bit for bit the same stream), and Fast[] resolves
        // a symbol per 10-bit window.
        bits.Checkout(out byte[] bb, out int bp, out ulong bacc, out int bcnt);

        while (true)
        {
            // --- decode one Huffman symbol from the current group of 50 ---
            if (zn == 0)
            {
                zt++;
                // Each selector covers 50 symbols. Running past the last one without EOB means the
                // block is corrupt.
                if (zt >= numSelectors)
                {
                    // Every throw first hands the cursor back to the bit reader.
                    bits.Checkin(bp, bacc, bcnt);
                    throw new InvalidDataException("bzip2 블록이 망가졌습니다");
                }
                zn = Bzip2Constants.GroupSize;
                cur = tables[selector[zt]];
                fast = cur.Fast;
            }
            zn--;

            // Fewer than 32 bits remain here, so shifting the 64-bit accumulator left by 32 drops
            // only bits already consumed.
            if (bcnt < 32 && bp <= bb.Length - 4)
            {
                bacc = (bacc << 32) | System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bb.AsSpan(bp, 4));
                bp += 4;
                bcnt += 32;
            }
            // A fast entry holds the code length in its low 5 bits and the symbol above them.
            // Zero, or fewer than 10 buffered bits, falls back to the bit-by-bit decoder.
            int fastE = bcnt >= 10 ? fast[(int)(bacc >> (bcnt - 10)) & 1023] : 0;
            int z;
            if (fastE != 0)
            {
                bcnt -= fastE & 31;
                z = fastE >> 5;
            }
            else
            {
                // The slow decoder reads from the reader itself, so the local cursor is written
                // back first and taken again afterwards.
                bits.Checkin(bp, bacc, bcnt);
                z = cur!.Decode(bits);
                bits.Checkout(out bb, out bp, out bacc, out bcnt);
            }

            if (z <= 1)  // RUNA (0) / RUNB (1)
            {
                // RUNA adds 1 << n and RUNB adds 2 << n. Example: RUNB then RUNA gives 2 + 2 = 4
                // zeros.
                zvec += (z + 1) << nextSym;
                nextSym++;
                continue;
            }

            // Flush accumulated zero run.
            if (zvec > 0)
            {
                // A zero run repeats the byte at the front of the MTF list.
                byte ch = seqMap[0];
                // A negative value catches a shift overflow from an overlong run. The upper bound
                // keeps the fill inside the buffer.
                if (zvec < 0 || zvec > maxBlock - nblock)
                {
                    bits.Checkin(bp, bacc, bcnt);
                    throw new InvalidDataException("bzip2 블록이 너무 큽니다");
                }
                sym2unseq[ch] += zvec;
                Array.Fill(generated, ch, nblock, zvec);
                nblock += zvec;
                zvec = 0;
                nextSym = 0;
            }

            if (z == eob)
                break;

            // Symbol z stands for MTF index z - 1.
            int idx2 = z - 1;
            if (idx2 >= seqMap.Length)
            {
                bits.Checkin(bp, bacc, bcnt);
                throw new InvalidDataException("bzip2 블록이 망가졌습니다");
            }
            byte charByte = seqMap[idx2];
            // Short moves shift element by element. Longer ones use BlockCopy, which handles the
            // overlapping range.
            if (idx2 < 16)
            {
                for (int j = idx2; j > 0; j--)
                    seqMap[j] = seqMap[j - 1];
            }
            else
            {
                Buffer.BlockCopy(seqMap, 0, seqMap, 1, idx2);
            }
            seqMap[0] = charByte;
            // Per-byte counts feed cftab for the inverse BWT.
            sym2unseq[charByte]++;
            if (nblock >= maxBlock)
            {
                bits.Checkin(bp, bacc, bcnt);
                throw new InvalidDataException("bzip2 블록이 너무 큽니다");
            }
            generated[nblock++] = charByte;
        }
        bits.Checkin(bp, bacc, bcnt);

        // origPtr must name one of the decoded positions.
        if (origPtr < 0 || origPtr >= nblock)
            throw new InvalidDataException("bzip2 블록이 망가졌습니다");

        // --- inverse BWT ----------------------------------------------------
        // cftab[c] starts as the number of block bytes smaller than c. Each
        // slot of generated[] keeps its byte in the low 8 bits and receives
        // the index of the next position in the upper bits.
        var cftab = new int[257];
        // cftab[c + 1] = count of c, then a prefix sum. Example: counts a=2 and b=1 give starts
        // a=0 and b=2.
        for (int c = 0; c < 256; c++)
            cftab[c + 1] = sym2unseq[c];
        for (int c = 1; c <= 256; c++)
            cftab[c] += cftab[c - 1];
        for (int i = 0; i < nblock; i++)
        {
            int c = generated[i] & 255;
            // The index goes above the byte's 8 bits. A 900000-entry block times 256 still fits in
            // an int.
            generated[cftab[c]] |= i << 8;
            cftab[c]++;
        }

        // --- walk the chain, undoing RLE1 on the fly --------------------------
        // After four equal bytes the next byte is a repeat count for that byte.
        int tPos = generated[origPtr] >> 8;
        var outBuf = new byte[65536];
        int outLen = 0;
        int remaining = nblock;
        int prev = -1;
        int runLen = 0;
        while (remaining > 0)
        {
            int entry = generated[tPos];
            int ch = entry & 255;
            tPos = entry >> 8;
            remaining--;
            // After four equal bytes, this byte is a repeat count for the previous byte (0..255).
            // The run state resets so the following byte starts fresh.
            if (runLen == 4)
            {
                // A count is at most 255, so after a flush it always fits the 64 KiB buffer.
                if (outLen + ch > outBuf.Length)
                {
                    output.Write(outBuf, 0, outLen);
                    outLen = 0;
                }
                Array.Fill(outBuf, (byte)prev, outLen, ch);
                outLen += ch;
                runLen = 0;
                prev = -1;
            }
            else
            {
                if (ch == prev)
                {
                    runLen++;
                }
                else
                {
                    runLen = 1;
                    prev = ch;
                }
                if (outLen == outBuf.Length)
                {
                    output.Write(outBuf, 0, outLen);
                    outLen = 0;
                }
                outBuf[outLen++] = (byte)ch;
            }
        }
        if (outLen > 0)
            output.Write(outBuf, 0, outLen);
    }
}
