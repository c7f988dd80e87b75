using System.Text;

namespace DradeRa.Core.Text;

/// <summary>
/// 글을 정해진 너비의 줄로 자르고 쪽으로 나눈다. 글자 폭은 표에서 찾고(없으면 글자 높이의 절반,
/// 한글·한자 같은 넓은 글자는 높이만큼), 띄어쓰기가 있으면 거기서 끊고 없으면 글자 사이에서 끊는다.
/// </summary>
public static class TextWrap
{
    public static List<string> Wrap(string text, Dictionary<int, double> widths, double ascent, double width)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text)) return lines;
        foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ").Split('\n'))
        {
            var line = new StringBuilder();
            double used = 0;
            int lastSpace = -1;
            bool wrapped = false;
            for (int i = 0; i < paragraph.Length; i++)
            {
                int cp = char.ConvertToUtf32(paragraph, i);
                string ch = char.ConvertFromUtf32(cp);
                if (ch.Length == 2) i++;
                if (cp < 0x20 || (cp == ' ' && wrapped && line.Length == 0)) continue; // 넘긴 줄 머리의 빈칸은 버린다
                double w = widths.TryGetValue(cp, out var known) ? known : cp >= 0x1100 ? ascent : ascent * 0.5;
                if (used + w > width && line.Length > 0)
                {
                    string carry = string.Empty;
                    if (cp != ' ' && lastSpace > 0)
                    {
                        carry = line.ToString(lastSpace + 1, line.Length - lastSpace - 1);
                        line.Length = lastSpace;
                    }
                    lines.Add(line.ToString().TrimEnd());
                    line.Clear().Append(carry);
                    used = Measure(carry, widths, ascent);
                    lastSpace = -1;
                    wrapped = true;
                    if (cp == ' ') continue;
                }
                if (cp == ' ') lastSpace = line.Length;
                else wrapped = false;
                line.Append(ch);
                used += w;
            }
            lines.Add(line.ToString().TrimEnd());
        }
        return lines;
    }

    /// <summary>줄들을 perPage 줄씩 쪽으로 나눈다.</summary>
    public static List<List<string>> Paginate(List<string> lines, int perPage)
    {
        var pages = new List<List<string>>();
        if (perPage < 1) perPage = 1;
        for (int i = 0; i < lines.Count; i += perPage)
            pages.Add(lines.GetRange(i, Math.Min(perPage, lines.Count - i)));
        return pages;
    }

    private static double Measure(string s, Dictionary<int, double> widths, double ascent)
    {
        double sum = 0;
        for (int i = 0; i < s.Length; i++)
        {
            int cp = char.ConvertToUtf32(s, i);
            if (char.IsHighSurrogate(s[i])) i++;
            sum += widths.TryGetValue(cp, out var w) ? w : cp >= 0x1100 ? ascent : ascent * 0.5;
        }
        return sum;
    }
}
