/*
 * Orders strings naturally by splitting them into alternating runs of ASCII digits and non-digits:
 * digit runs compare by value and text runs compare case-insensitively, character by character.
 * Sort and SortPaths copy the input into a new list and sort it with Compare. SortPaths ranks by
 * file name and breaks ties with an ordinal comparison of the full path.
 */
namespace DradeRa.Core.Ops;

/// <summary>이름 속 숫자를 값으로 견주는 자연 정렬.</summary>
/// <remarks>
/// 숫자 덩어리는 값으로 견줍니다 — 9.txt·10.txt·100.txt 순서가 됩니다.
/// </remarks>
public static class NaturalOrder
{
    public static int Compare(string? a, string? b)
    {
        a ??= string.Empty;
        b ??= string.Empty;
        int i = 0, j = 0;
        while (i < a.Length || j < b.Length)
        {
            int sliceA = i;
            int sliceB = j;
            // If one string runs out while the other still has characters, the shorter one sorts
            // first.
            if (i >= a.Length) return -1;
            if (j >= b.Length) return 1;
            bool numA = IsDigit(a[i]);
            bool numB = IsDigit(b[j]);
            if (numA && numB)
            {
                while (i < a.Length && IsDigit(a[i])) i++;
                while (j < b.Length && IsDigit(b[j])) j++;
                int numDiff = CompareNumeric(a, sliceA, i, b, sliceB, j);
                if (numDiff != 0) return numDiff;
                continue;
            }

            // A digit run sorts before a text run, so "1a" comes before "a1".
            if (numA) { while (i < a.Length && IsDigit(a[i])) i++; return -1; }
            if (numB) { while (j < b.Length && IsDigit(b[j])) j++; return 1; }
            while (i < a.Length && !IsDigit(a[i])) i++;
            while (j < b.Length && !IsDigit(b[j])) j++;
            int letterDiff = CompareText(a, sliceA, i, b, sliceB, j);
            if (letterDiff != 0) return letterDiff;
        }
        return 0;
    }

    public static List<string> Sort(IEnumerable<string> names)
    {
        if (names is null) return new List<string>();
        var items = names.ToList();
        items.Sort(Compare);
        return items;
    }

    public static List<string> SortPaths(IEnumerable<string> paths)
    {
        if (paths is null) return new List<string>();
        var items = paths.ToList();
        // Compare returns 0 for names such as "A" and "a", so the ordinal fallback gives those
        // paths a fixed order.
        items.Sort((x, y) =>
        {
            int diff = Compare(Path.GetFileName(x), Path.GetFileName(y));
            return diff != 0 ? diff : string.CompareOrdinal(x, y);
        });
        return items;
    }

    private static bool IsDigit(char c) => c >= '0' && c <= '9';

    /// <summary>숫자의 크기를 글자 수로 — 앞자리 0은 무시하고, 같은 크기일 때는 앞자리 0이 적은 쪽이 빠릅니다.</summary>
    private static int CompareNumeric(string a, int aStart, int aEnd, string b, int bStart, int bEnd)
    {
        int sa = aStart; while (sa < aEnd && a[sa] == '0') sa++;
        int sb = bStart; while (sb < bEnd && b[sb] == '0') sb++;
        // Value is judged by the number of digits once leading zeros are skipped: "10" has two and
        // "9" has one, so 10 sorts after 9.
        int lenA = aEnd - sa;
        int lenB = bEnd - sb;
        if (lenA != lenB) return lenA.CompareTo(lenB);
        int digits = string.CompareOrdinal(a, sa, b, sb, lenA);
        if (digits != 0) return digits;
        // 같은 값이면 앞자리 0이 적은 쪽이 빠릅니다 — 그래야 1·01·001이 한데 모이고 안정된 순서를 냅니다.
        int zerosA = sa - aStart;
        int zerosB = sb - bStart;
        return zerosA.CompareTo(zerosB);
    }

    private static int CompareText(string a, int aStart, int aEnd, string b, int bStart, int bEnd)
    {
        int len = Math.Min(aEnd - aStart, bEnd - bStart);
        for (int k = 0; k < len; k++)
        {
            int cmp = char.ToLowerInvariant(a[aStart + k]).CompareTo(char.ToLowerInvariant(b[bStart + k]));
            if (cmp != 0) return cmp;
        }
        // If the shared prefix matches, the shorter run sorts first, so "ab" comes before "abc".
        return (aEnd - aStart).CompareTo(bEnd - bStart);
    }
}
