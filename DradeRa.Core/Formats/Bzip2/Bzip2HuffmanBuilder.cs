using System;

namespace DradeRa.Core.Formats.Bzip2;

/// <summary>
/// Length-limited canonical Huffman builder used by the bzip2 encoder.
/// Produces per-symbol code lengths no longer than the given maximum.
///
/// Layout note: the bzip2 bitstream requires codes that are canonical
/// (sorted by length, then by symbol index), so once we have the per-symbol
/// length vector we re-assign codes ourselves via AssignCodes().
/// </summary>
internal static class Bzip2HuffmanBuilder
{
    /// <summary>
    /// Build length-limited Huffman code lengths for `frequencies`. Returns
    /// a new array of code lengths in [1, maxLength] aligned to the input.
    /// Symbols with frequency 0 still get a code so the bitstream is
    /// well-formed.
    /// </summary>
    public static byte[] BuildLengths(int[] frequencies, int maxLength)
    {
        if (frequencies is null) throw new ArgumentNullException(nameof(frequencies));
        int n = frequencies.Length;
        if (n == 0) return Array.Empty<byte>();
        // A single symbol gets length 1, since a code cannot be empty.
        if (n == 1) return new byte[] { 1 };

        // Zero weights count as 1. While the longest code exceeds maxLength,
        // halve every weight (plus one) and rebuild.
        var w = new int[n];
        // Zero weights count as 1, so every symbol, including unused ones, gets a finite length.
        for (int i = 0; i < n; i++) w[i] = frequencies[i] == 0 ? 1 : frequencies[i];

        var result = new byte[n];
        while (true)
        {
            byte[] lens = ComputeHuffmanLengths(w, n);
            bool over = false;
            for (int i = 0; i < n; i++)
                if (lens[i] > maxLength) { over = true; break; }
            if (!over)
            {
                Array.Copy(lens, result, n);
                break;
            }
            // Weights shrink toward 1 or 2 (1000 → 501, 3 → 2, 2 → 2), flattening the tree until
            // it fits.
            for (int i = 0; i < n; i++) w[i] = w[i] / 2 + 1;
        }
        return result;
    }

    /// <summary>
    /// Set canonical codes for a length vector. Output array is the same
    /// length as `lengths`. Symbols with length 0 get no code.
    ///
    /// Bzip2's convention (also used by the bit-reader on the decode
    /// side): among symbols of equal length, lower symbol index gets the
    /// lower code. Ties within a width come out in symbol-index order
    /// because we scan i ascending.
    /// </summary>
    public static void AssignCodes(byte[] lengths, int[] codes)
    {
        if (lengths is null) throw new ArgumentNullException(nameof(lengths));
        if (codes is null) throw new ArgumentNullException(nameof(codes));
        if (lengths.Length != codes.Length) throw new ArgumentException("lengths.Length != codes.Length");

        int minW = int.MaxValue, maxW = 0;
        for (int i = 0; i < lengths.Length; i++)
        {
            int w = lengths[i];
            if (w == 0) continue;
            if (w < minW) minW = w;
            if (w > maxW) maxW = w;
        }
        if (maxW == 0) return;

        int code = 0;
        // Codes count up within a width and are doubled when the width grows. Example: lengths
        // {2,1,2} give 0 for symbol 1, then 10 and 11 for symbols 0 and 2.
        for (int width = minW; width <= maxW; width++)
        {
            for (int i = 0; i < lengths.Length; i++)
            {
                if (lengths[i] != width) continue;
                codes[i] = code;
                code++;
            }
            code <<= 1;
        }
    }

    /// <summary>
    /// Classical Huffman → per-symbol code lengths. Returns an array where
    /// the code-word length of each leaf is the resulting Huffman tree
    /// depth at that leaf.
    /// </summary>
    private static byte[] ComputeHuffmanLengths(int[] weights, int n)
    {
        // Tree of 2n-1 nodes: 0..n-1 = leaves, n..2n-2 = internal nodes.
        var parent = new int[2 * n];
        var used = new int[2 * n];

        for (int i = 0; i < n; i++)
        {
            parent[i] = weights[i];
            used[i] = -1;   // unparented
        }

        // Merge the two smallest unparented nodes iteratively. n-1 merges.
        for (int step = n; step < 2 * n - 1; step++)
        {
            int min1 = -1, min2 = -1;
            // A quadratic scan. On equal weights the lower index is kept as min1.
            for (int i = 0; i < step; i++)
            {
                if (used[i] != -1) continue;
                if (min1 == -1)        { min1 = i; continue; }
                if (min2 == -1)
                {
                    if (parent[i] < parent[min1]) { min2 = min1; min1 = i; }
                    else                          { min2 = i; }
                    continue;
                }
                if (parent[i] < parent[min1])      { min2 = min1; min1 = i; }
                else if (parent[i] < parent[min2]) { min2 = i; }
            }
            parent[step]    = parent[min1] + parent[min2];
            used[min1]      = step;
            used[min2]      = step;
            used[step]      = -1;
        }

        // For each leaf, depth = number of edges from leaf to root.
        var lengths = new byte[n];
        for (int i = 0; i < n; i++)
        {
            int d = 0;
            int p = i;
            while (used[p] != -1)
            {
                p = used[p];
                d++;
            }
            // A leaf that was never merged still needs one bit.
            if (d == 0) d = 1;   // single-node or empty alphabet
            lengths[i] = (byte)d;
        }
        return lengths;
    }
}
