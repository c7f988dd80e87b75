using System;

namespace DradeRa.Core.Formats.Bzip2;

/// <summary>
/// Move-to-front encoder + bzip2's RLE2 outer stage. Converts a Burrows-
/// Wheeler-transformed block (runs of equal characters) into a token
/// stream where:
///   - a run of MTF index 0 is written as RUNA (0) / RUNB (1) digits
///   - any other MTF index k is written as k + 1
///   - BLOCK_EOB = (number of used symbols + 1) terminates the block
/// </summary>
internal static class Bzip2Mtf
{
    /// <summary>
    /// Encode a BWT block via MTF + RLE2. Returns the token stream;
    /// <paramref name="symbolCount"/> receives the number of tokens.
    /// </summary>
    public static int[] Encode(byte[] bwt, int length, bool[] used, out int symbolCount)
    {
        if (bwt is null) throw new ArgumentNullException(nameof(bwt));
        if (used is null) throw new ArgumentNullException(nameof(used));
        if (used.Length != 256) throw new ArgumentException("used.Length must be 256", nameof(used));

        for (int i = 0; i < 256; i++) used[i] = false;
        // Empty input yields no tokens, not even EOB. The encoder rejects such a block.
        if (length == 0) { symbolCount = 0; return new int[0]; }

        for (int i = 0; i < length; i++) used[bwt[i]] = true;

        // Compact used-symbol alphabet, sorted ascending so the MTF order
        // matches bzip2's encoder.
        var alpha = new int[256];
        int alen = 0;
        for (int i = 0; i < 256; i++)
        {
            if (used[i]) { alpha[alen] = i; alen++; }
        }

        // Each byte produces at most one token, and a run of k zeros at most k, plus EOB. Twice
        // the length leaves room.
        var buffer = new int[length * 2 + 2];
        int bufSize = 0;

        // MTF list, starting in ascending byte order.
        var order = new int[alen];
        Array.Copy(alpha, order, alen);

        int zeros = 0;
        for (int i = 0; i < length; i++)
        {
            byte symbolValue = bwt[i];
            int pos = -1;
            for (int k = 0; k < alen; k++)
                if (order[k] == symbolValue) { pos = k; break; }

            // A repeat of the front byte leaves the list unchanged and only lengthens the zero
            // run.
            if (pos == 0)
            {
                zeros++;
            }
            else
            {
                if (zeros > 0)
                {
                    bufSize += EmitRun(zeros, buffer, bufSize);
                    zeros = 0;
                }
                // Index pos is written as pos + 1 because 0 and 1 are RUNA and RUNB. Here pos is
                // always at least 1.
                buffer[bufSize++] = pos + 1;
                for (int k = pos; k > 0; k--)
                    order[k] = order[k - 1];
                order[0] = symbolValue;
            }
        }
        if (zeros > 0)
            bufSize += EmitRun(zeros, buffer, bufSize);
        // EOB is the largest symbol: alen + 1.
        buffer[bufSize++] = alen + 1;   // end of block

        symbolCount = bufSize;
        var result = new int[bufSize];
        Array.Copy(buffer, result, bufSize);
        return result;
    }

    /// <summary>
    /// Writes a run of <paramref name="run"/> zeros as RUNA/RUNB digits
    /// starting at <paramref name="offset"/>; returns the number of tokens.
    /// </summary>
    private static int EmitRun(int run, int[] buffer, int offset)
    {
        int rest = run;
        int written = 0;
        // Bijective base 2: RUNA is digit 1 and RUNB is digit 2, least significant first. Example:
        // 5 gives RUNA, RUNB (1 + 2·2).
        while (rest > 0)
        {
            if (rest % 2 == 1)
            {
                buffer[offset++] = 0;   // RUNA
                rest = (rest - 1) / 2;
            }
            else
            {
                buffer[offset++] = 1;   // RUNB
                rest = (rest - 2) / 2;
            }
            written++;
        }
        return written;
    }
}
