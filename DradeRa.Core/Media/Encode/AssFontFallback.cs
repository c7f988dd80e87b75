using System.Text;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// <see cref="AssFontFallback.Apply"/> 의 결과.
/// 바꾼 글자 모양 이름의 목록은 화면에 보여 주는 데 쓴다(중복 없음).
/// </summary>
public sealed class AssFontFallbackResult
{
    /// <summary>다 고친 다음의 ASS 글. 바꿀 것이 없는 줄은 한 글자도 바꾸지 않고 그대로 둔다.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>대체한 글자 모양 이름(중복은 한 번만). 바뀌지 않았으면 비어 있다.</summary>
    public List<string> Replaced { get; } = new();
}

/// <summary>
/// ASS 자막에서 PC 에 깔리지 않은 글자 모양 이름을 대체 글자 모양으로 바꾼다.
/// 바꾸는 것은 Style 줄의 글꼴 칸과 Dialogue 줄 {...} 안의 \fn 뿐이다. 색·위치·크기는 건드리지 않는다.
/// </summary>
public static class AssFontFallback
{
    /// <summary>
    /// ASS 글을 고친다.
    /// <paramref name="isInstalled"/> 는 이름으로 글자 모양이 깔려 있는지 알려 주는 함수다(@는 떼고 부른다).
    /// <paramref name="fallbackFont"/> 가 비어 있으면 한 글자도 바꾸지 않고 그대로 돌려준다.
    /// </summary>
    public static AssFontFallbackResult Apply(
        string? assText,
        string? fallbackFont,
        Func<string, bool> isInstalled)
    {
        AssFontFallbackResult result = new();

        // null 은 비어 있는 글로 받는다.
        if (assText == null)
        {
            result.Text = string.Empty;
            return result;
        }

        // 대체 이름이 비어 있으면 고칠 수 없다.
        if (fallbackFont == null || string.IsNullOrWhiteSpace(fallbackFont))
        {
            result.Text = assText;
            return result;
        }

        // Style / Dialogue 두 곳에서만 바꾼다. 그 외의 줄 — [Script Info], [V4+ Styles],
        // Format, Comment, 빈 줄 — 은 한 글자도 바꾸지 않고 그대로 옮긴다.
        // 줄 끝의 '\r' 는 그대로 보존해 CRLF/LF 두 형식을 모두 지킨다.
        HashSet<string> replacedSet = new(StringComparer.OrdinalIgnoreCase);
        // The list keeps the order names were first replaced, which the HashSet alone does not
        // hold.
        List<string> order = new();

        // 줄을 잘라 낸다. '\n' 를 자른 다음에 줄 끝의 '\r' 를 따로 다룬다(CRLF).
        List<string> rawLines = new List<string>();
        StringBuilder current = new StringBuilder();
        for (int i = 0; i < assText.Length; i++)
        {
            char ch = assText[i];
            if (ch == '\n')
            {
                rawLines.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // The last piece is always added, even when empty. Text ending in "\n" therefore ends with
        // an empty line, and the join puts the final "\n" back: "a\nb\n" becomes ["a","b",""] and
        // comes out as "a\nb\n".
        rawLines.Add(current.ToString());

        StringBuilder output = new();
        for (int i = 0; i < rawLines.Count; i++)
        {
            string line = rawLines[i];

            // 줄 끝의 '\r'(CRLF). 마지막 줄도 떼어 낸다.
            string body;
            string lineEnd = string.Empty;
            // Only a '\r' right before the '\n' is split off. A '\r' inside a line stays in the
            // body and passes through unchanged.
            if (line.EndsWith("\r"))
            {
                body = line.Substring(0, line.Length - 1);
                lineEnd = "\r";
            }
            else
            {
                body = line;
            }

            // The trimmed copy is used only to recognise the line type. The body keeps its leading
            // spaces.
            string trimmed = body.TrimStart();
            if (trimmed.StartsWith("Style:", StringComparison.OrdinalIgnoreCase))
            {
                body = ProcessStyleLine(body, fallbackFont, isInstalled, replacedSet, order);
            }
            else if (trimmed.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase))
            {
                body = ProcessDialogueLine(body, fallbackFont, isInstalled, replacedSet, order);
            }

            // 나머지 줄([Script Info]/[V4+ Styles]/Format:/Comment:)은 바뀌지 않았다.
            output.Append(body);
            output.Append(lineEnd);
            // A '\n' goes only between lines, never after the last, so the output has exactly as
            // many lines as the input.
            if (i < rawLines.Count - 1)
            {
                output.Append('\n');
            }
        }

        result.Text = output.ToString();
        result.Replaced.AddRange(order);
        return result;
    }

    /// <summary>
    /// Style: 줄. `Style: 이름,글꼴 이름,크기,...` 형식. 두 번째 칸(인덱스 1)이 글꼴 이름이다.
    /// 이름 칸은 앞뒤 공백을 둘 수 있고, 세로쓰기일 때만 맨 앞에 @가 붙는다.
    /// </summary>
    private static string ProcessStyleLine(
        string body,
        string fallbackFont,
        Func<string, bool> isInstalled,
        HashSet<string> replacedSet,
        List<string> order)
    {
        // "Style:" 뒤의 부분. 콜론이 없으면 손대지 않는다.
        int colon = body.IndexOf(':');
        if (colon < 0)
        {
            return body;
        }

        string prefix = body.Substring(0, colon + 1);
        string rest = body.Substring(colon + 1);
        string[] fields = rest.Split(',');

        // 글꼴 이름 칸이 없으면 건드리지 않는다.
        if (fields.Length < 2)
        {
            return body;
        }

        string nameRaw = fields[1];
        string trimmed = nameRaw.Trim();
        // The '@' is tested after trimming, and isInstalled is asked about the name without it.
        // "@Gulim" queries "Gulim" and becomes "@" + fallback.
        bool vertical = trimmed.StartsWith("@");
        string fontName = vertical ? trimmed.Substring(1) : trimmed;

        // An empty name, or a lone "@", is never looked up or replaced. If the font is installed,
        // fields[1] keeps its original spacing.
        if (fontName.Length > 0 && !isInstalled(fontName))
        {
            // 세로 표시의 @는 떼지 않고 그대로 옮긴다. 앞뒤 공백은 떨어져 나간다.
            string newName = vertical ? "@" + fallbackFont : fallbackFont;
            fields[1] = newName;
            Note(replacedSet, order, fontName);
        }

        // Every field except the replaced one is rejoined exactly as it was split, so the rest of
        // the line round-trips unchanged.
        return prefix + string.Join(",", fields);
    }

    /// <summary>
    /// Dialogue: 줄. `Dialogue: ...,{\fnXXX}...` 의 {...} 표식 안 \fn 만 바꾼다.
    /// 표식 밖의 글과 다른 명령(\pos 등)은 그대로 옮긴다.
    /// </summary>
    private static string ProcessDialogueLine(
        string body,
        string fallbackFont,
        Func<string, bool> isInstalled,
        HashSet<string> replacedSet,
        List<string> order)
    {
        StringBuilder sb = new StringBuilder();
        bool braceOpen = false;

        int i = 0;
        while (i < body.Length)
        {
            char ch = body[i];

            if (ch == '{')
            {
                // A second '{' before a '}' just keeps the tag open, and the first '}' closes it.
                braceOpen = true;
                sb.Append(ch);
                i++;
                continue;
            }

            if (ch == '}')
            {
                braceOpen = false;
                sb.Append(ch);
                i++;
                continue;
            }

            // The match is case-sensitive, so "\FN" is left alone. Outside braces, "\fn" is
            // ordinary text and is not touched.
            if (braceOpen && ch == '\\' && i + 2 < body.Length && body[i + 1] == 'f' && body[i + 2] == 'n')
            {
                // \fn 다음의 글자 모양 이름은 } 또는 다음 \ 가 나오기 전까지.
                int start = i + 3;
                int end = start;
                // On a line with no closing brace, the name runs to the end of the line.
                while (end < body.Length && body[end] != '}' && body[end] != '\\')
                {
                    end++;
                }

                string raw = body.Substring(start, end - start);
                string nameTrimmed = raw.Trim();
                bool vertical = nameTrimmed.StartsWith("@");
                string fontName = vertical ? nameTrimmed.Substring(1) : nameTrimmed;

                if (fontName.Length > 0 && !isInstalled(fontName))
                {
                    // 세로 표시의 @는 떼지 않고 그대로 옮긴다. 앞뒤 공백은 떨어져 나간다.
                    string newName = vertical ? "@" + fallbackFont : fallbackFont;
                    // The "\fn" and the name are written anew, so spaces around the original name
                    // are dropped.
                    sb.Append("\\fn");
                    sb.Append(newName);
                    Note(replacedSet, order, fontName);
                }
                else
                {
                    // When nothing is replaced, the span from the '\' to the name's end is copied
                    // verbatim.
                    sb.Append(body, i, end - i);
                }

                // Resuming at the '}' or '\' lets the loop close the tag, or handle the next
                // command, which may be another \fn.
                i = end;
                continue;
            }

            sb.Append(ch);
            i++;
        }

        return sb.ToString();
    }

    /// <summary>바뀐 글자 모양 이름을 목록에 한 번만 더한다.</summary>
    private static void Note(HashSet<string> seen, List<string> order, string name)
    {
        // The set ignores case, so "Arial" and "arial" are listed once, under the spelling seen
        // first.
        if (seen.Add(name))
        {
            order.Add(name);
        }
    }
}
