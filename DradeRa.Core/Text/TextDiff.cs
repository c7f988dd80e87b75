namespace DradeRa.Core.Text;

/// <summary>
/// 두 글을 줄 단위로 견준다 — 가장 긴 공통 줄 차례(LCS)를 찾고, 그 밖의 줄을 빠진 줄·새 줄로 적는다.
/// 앞뒤의 같은 줄은 먼저 떼어 내고, 가운데가 너무 크면(줄 수의 곱이 천만을 넘으면) 통째로 바뀐 것으로 본다.
/// </summary>
public static class TextDiff
{
    private const long MaxCells = 10_000_000;

    public static DiffReport Compare(string left, string right)
    {
        var a = SplitLines(left);
        var b = SplitLines(right);
        var report = new DiffReport();
        int head = 0;
        while (head < a.Length && head < b.Length && a[head] == b[head]) head++;
        int tail = 0;
        while (tail < a.Length - head && tail < b.Length - head && a[a.Length - 1 - tail] == b[b.Length - 1 - tail]) tail++;
        int n = a.Length - head - tail, m = b.Length - head - tail;

        for (int i = 0; i < head; i++) Add(report, DiffKind.Same, a[i]);
        if ((long)n * m > MaxCells)
        {
            for (int i = 0; i < n; i++) Add(report, DiffKind.Removed, a[head + i]);
            for (int j = 0; j < m; j++) Add(report, DiffKind.Added, b[head + j]);
        }
        else
        {
            // lcs[i, j] = a[i..] 와 b[j..] 의 공통 줄 수.
            var lcs = new int[n + 1, m + 1];
            for (int i = n - 1; i >= 0; i--)
                for (int j = m - 1; j >= 0; j--)
                    lcs[i, j] = a[head + i] == b[head + j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            int x = 0, y = 0;
            while (x < n || y < m)
            {
                if (x < n && y < m && a[head + x] == b[head + y]) { Add(report, DiffKind.Same, a[head + x]); x++; y++; }
                else if (y < m && (x == n || lcs[x, y + 1] > lcs[x + 1, y])) { Add(report, DiffKind.Added, b[head + y]); y++; }
                else { Add(report, DiffKind.Removed, a[head + x]); x++; }
            }
        }
        for (int i = a.Length - tail; i < a.Length; i++) Add(report, DiffKind.Same, a[i]);
        return report;
    }

    /// <summary>줄로 나눈다(\r\n·\r·\n). 빈 글은 줄이 없고, 끝의 줄바꿈은 빈 줄을 만들지 않는다.</summary>
    public static string[] SplitLines(string text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        return lines[^1].Length == 0 ? lines[..^1] : lines;
    }

    private static void Add(DiffReport report, DiffKind kind, string text)
    {
        report.Lines.Add(new DiffLine { Kind = kind, Text = text });
        if (kind == DiffKind.Added) report.AddedCount++;
        else if (kind == DiffKind.Removed) report.RemovedCount++;
    }
}
