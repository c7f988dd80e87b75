/*
 * Produces the Burrows-Wheeler transform of one block. SortRotations orders every cyclic rotation
 * of the first n bytes, and Forward then reads the byte just before each sorted rotation to build
 * the last column. The sort first puts rotations into buckets by their first two bytes. It then
 * refines only the buckets that still hold ties, doubling the compared prefix each round. A rank
 * array, shared across rounds, records for each rotation start the first slot of the group that
 * rotation currently sits in.
 */
using System;

namespace DradeRa.Core.Formats.Bzip2;

// Burrows-Wheeler 앞 변환입니다 — 블럭의 회전들을 정렬합니다.
internal static class BurrowsWheeler
{
    // 한 블럭의 앞 변환입니다. 정렬된 회전들의 마지막 열과 원래 블럭이 놓인 자리를 돌려줍니다.
    public static byte[] Forward(byte[] block, int length, out int originPointer)
    {
        if (block == null) throw new ArgumentNullException(nameof(block));
        if (length < 0 || length > block.Length) throw new ArgumentOutOfRangeException(nameof(length));
        // An empty input yields an empty column with origin 0.
        if (length == 0) { originPointer = 0; return Array.Empty<byte>(); }

        int n = length;
        // A single byte is its own only rotation, so it is returned as it is.
        if (n == 1) { originPointer = 0; return new[] { block[0] }; }

        // sa[i] is the start index of the i-th smallest rotation.
        var sa = SortRotations(block, n);

        var lastColumn = new byte[n];
        int origin = 0;
        for (int i = 0; i < n; i++)
        {
            int p = sa[i];
            // The byte before rotation p is block[p - 1], wrapping to the last byte when p is 0;
            // that row is also where the unrotated block landed. For "ba", the sorted rotations
            // are "ab" (start 1) and then "ba" (start 0), which gives the column "ba" and origin
            // 1.
            if (p == 0) { origin = i; lastColumn[i] = block[n - 1]; }
            else lastColumn[i] = block[p - 1];
        }
        originPointer = origin;
        return lastColumn;
    }

    // 회전들을 앞 두 바이트로 먼저 나눈 뒤, 비교 길이를 두 배씩 늘리며 같은 무리를 쪼갭니다.
    // 순위는 무리의 첫 자리입니다.
    internal static int[] SortRotations(byte[] block, int n)
    {
        var ptr = new int[n];
        var rank = new int[n];
        var bucketStart = new int[65537];

        // Each rotation's first key is its own byte followed by the next byte, wrapping from the
        // last byte to block[0]. Counts go one slot up, so that after the prefix sum
        // bucketStart[k] is the first slot of bucket k.
        int wordVal = block[0];
        for (int i = n - 1; i >= 0; i--)
        {
            int hi = (block[i] << 8) | wordVal;
            bucketStart[hi + 1]++;
            wordVal = block[i];
        }
        for (int i = 0; i < 65536; i++) bucketStart[i + 1] += bucketStart[i];

        // 무리는 둘 이상씩이므로 n / 2 + 1 칸이면 넉넉합니다.
        int maxGroups = n / 2 + 1;
        var groupStart = new int[maxGroups];
        var groupSize = new int[maxGroups];
        var nextStart = new int[maxGroups];
        var nextSize = new int[maxGroups];
        int groups = 0;

        // Only buckets with two or more rotations need more work; a single rotation is already in
        // its final slot.
        for (int i = 0; i < 65536; i++)
        {
            int sz = bucketStart[i + 1] - bucketStart[i];
            if (sz >= 2) { groupStart[groups] = bucketStart[i]; groupSize[groups] = sz; groups++; }
        }

        var fill = new int[65536];
        Array.Copy(bucketStart, fill, 65536);

        wordVal = block[0];
        for (int i = n - 1; i >= 0; i--)
        {
            int hi = (block[i] << 8) | wordVal;
            rank[i] = bucketStart[hi];
            wordVal = block[i];
        }

        // Scattering in increasing i keeps the rotations inside a bucket in start order. That
        // order is the one kept for rotations that never become distinguishable.
        for (int i = 0; i < n; i++)
        {
            int next = i + 1 == n ? block[0] : block[i + 1];
            int hi = (block[i] << 8) | next;
            ptr[fill[hi]++] = i;
        }

        var keys = new int[n];
        int h = 2;
        while (groups > 0 && h < n)
        {
            int nextGroups = 0;

            for (int g = 0; g < groups; g++)
            {
                int start = groupStart[g];
                int size = groupSize[g];
                int end = start + size;
                int vMin = int.MaxValue;
                int vMax = int.MinValue;

                for (int j = start; j < end; j++)
                {
                    // rank[t] reflects the first h bytes of rotation t, so using the rank of the
                    // rotation h places ahead as the key orders the group by its first 2h bytes.
                    int t = ptr[j] + h;
                    if (t >= n) t -= n;
                    int v = rank[t];
                    keys[j] = v;
                    if (v < vMin) vMin = v;
                    if (v > vMax) vMax = v;
                }

                // A group whose keys all match stays whole for the next round.
                if (vMin == vMax)
                {
                    nextStart[nextGroups] = start;
                    nextSize[nextGroups] = size;
                    nextGroups++;
                }
                else if (size == 2)
                {
                    if (keys[start] > keys[start + 1])
                    {
                        int tmp = ptr[start];
                        ptr[start] = ptr[start + 1];
                        ptr[start + 1] = tmp;
                    }
                    // With two members, the lower one keeps the group start as its rank and the
                    // higher one gets start + 1.
                    rank[ptr[start + 1]] = start + 1;
                }
                else
                {
                    Array.Sort(keys, ptr, start, size);
                    int runStart = start;
                    for (int j = start + 1; j <= end; j++)
                    {
                        if (j >= end || keys[j] != keys[runStart])
                        {
                            int runLength = j - runStart;
                            // The first run already carries rank start, so only the later runs are
                            // relabelled with their own first slot. Runs of length one are
                            // finished.
                            if (runStart != start)
                            {
                                for (int k = runStart; k < j; k++) rank[ptr[k]] = runStart;
                            }
                            if (runLength >= 2)
                            {
                                nextStart[nextGroups] = runStart;
                                nextSize[nextGroups] = runLength;
                                nextGroups++;
                            }
                            runStart = j;
                        }
                    }
                }
            }

            var swapStart = groupStart; groupStart = nextStart; nextStart = swapStart;
            var swapSize = groupSize; groupSize = nextSize; nextSize = swapSize;
            groups = nextGroups;

            // Doubling is capped at int.MaxValue instead of overflowing, and since n is at most
            // that, the loop then ends. Rounds stop when no group remains or h reaches n;
            // rotations still tied at that point are identical, as in a periodic block such as
            // "abab".
            h = h > 1073741823 ? int.MaxValue : h << 1;
        }

        return ptr;
    }
}
