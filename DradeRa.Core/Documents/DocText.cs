using System.Text;

namespace DradeRa.Core.Documents;

/// <summary>
/// 문서 본문 뽑아내기(DocText)
///
/// 한글(hwpx)·docx·xlsx·pptx·odt·epub처럼 압축 묶음 안에 본문이 XML 로 들어 있는 문서에서
/// 글자만 꺼낸다. 글이 들어 있는 조각만 추려 태그를 걷어내고 글만 남긴다.
/// 입력은 파일 경로가 아니라 조각 이름 → 바이트 묶음이다. 디스크를 읽는 일은 파서의 몫이 아니다.
/// </summary>
public static class DocText
{
    // 줄바꿈으로 볼 태그 이름들(네임스페이스 접두어를 뗀 이름, 대소문자 무시).
    private static readonly string[] LineBreakTags = { "br", "p", "tab", "cr", "tr", "linebreak", "line-break", "c", "row", "si" };

    // 슬라이드·구역 조각은 이름 속 숫자대로(slide2 가 slide10 앞에).
    private static readonly IComparer<string> PartOrder = Comparer<string>.Create(Ops.NaturalOrder.Compare);

    /// <summary>
    /// 문서 형식을 알아낸다. 묶음이 아니거나 알 수 없으면 DocKind.Unknown.
    /// 형식마다 정해져 있는 그 조각이 있는지로 판단한다.
    /// </summary>
    public static DocKind Detect(IReadOnlyDictionary<string, byte[]>? entries)
    {
        if (entries is null) return DocKind.Unknown;
        var paths = entries.Keys.Select(k => k.Replace('\\', '/')).Select(k => k.ToLowerInvariant()).ToList();

        if (paths.Contains("word/document.xml")) return DocKind.Word;
        if (paths.Contains("xl/workbook.xml")) return DocKind.Excel;
        if (paths.Contains("ppt/presentation.xml")) return DocKind.PowerPoint;
        if (paths.Any(k => k.StartsWith("contents/section"))) return DocKind.Hangul;
        if (EpubReader.LooksLikeEpub(entries)) return DocKind.Epub;
        if (paths.Contains("content.xml")) return DocKind.OpenDocument;
        return DocKind.Unknown;
    }

    /// <summary>
    /// 조각들(조각 이름 → 바이트)에서 본문 글만 뽑는다.
    /// </summary>
    public static DocTextResult Extract(IReadOnlyDictionary<string, byte[]>? entries)
    {
        var result = new DocTextResult();
        if (entries is null || entries.Count == 0)
        {
            result.Ok = false;
            result.Error = "문서가 비었습니다";
            return result;
        }

        var kind = Detect(entries);
        result.Kind = kind;
        if (kind == DocKind.Unknown)
        {
            result.Ok = false;
            result.Error = "이 문서는 아직 읽지 못합니다";
            return result;
        }

        // 조각 이름을 정규화한(슬래시, 대소문자 무시) 사전으로 다시 담는다 — 찾기 쉽도록.
        var map = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in entries)
            map[kv.Key.Replace('\\', '/')] = kv.Value;

        var parts = new List<string>();
        switch (kind)
        {
            case DocKind.Word:
                if (map.TryGetValue("word/document.xml", out var word)) parts.Add(ProcessPart(word));
                break;
            case DocKind.Excel:
                if (map.TryGetValue("xl/sharedStrings.xml", out var shared))
                {
                    parts.Add(ProcessPart(shared));
                }
                else
                {
                    // 공용 글이 따로 없는 통합 문서 — 칸 조각을 순서대로 모은다.
                    foreach (var k in map.Keys.Where(k => k.StartsWith("xl/worksheets/") && k.EndsWith(".xml")).OrderBy(k => k, PartOrder).ToList())
                        parts.Add(ProcessPart(map[k]));
                }
                break;
            case DocKind.PowerPoint:
                foreach (var k in map.Keys.Where(k => k.StartsWith("ppt/slides/") && k.EndsWith(".xml") && !k.Contains("ppt/slides/_rels/")).OrderBy(k => k, PartOrder).ToList())
                    parts.Add(ProcessPart(map[k]));
                break;
            case DocKind.Hangul:
                foreach (var k in map.Keys.Where(k => k.StartsWith("Contents/section", StringComparison.OrdinalIgnoreCase)).OrderBy(k => k, PartOrder).ToList())
                    parts.Add(ProcessPart(map[k]));
                break;
            case DocKind.OpenDocument:
                if (map.TryGetValue("content.xml", out var odf)) parts.Add(ProcessPart(odf));
                break;
            case DocKind.Epub:
            {
                // 책에서 제목·지은이·장 순서를 읽어 그 순서대로 글을 모은다.
                var book = EpubReader.Read(map);
                if (!book.Ok)
                {
                    result.Ok = false;
                    result.Error = book.Error;
                    return result;
                }
                if (book.Title.Length > 0 || book.Author.Length > 0)
                {
                    var info = new List<string>();
                    if (book.Title.Length > 0) info.Add("제목: " + book.Title);
                    if (book.Author.Length > 0) info.Add("지은이: " + book.Author);
                    parts.Add(string.Join(Environment.NewLine, info));
                }
                foreach (var path in book.ChapterPaths)
                    if (map.TryGetValue(path, out var chapter)) parts.Add(ProcessPart(chapter));
                break;
            }
        }

        var kept = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (kept.Count == 0)
        {
            result.Ok = false;
            result.Error = "글자를 찾지 못했습니다";
            return result;
        }

        result.Ok = true;
        result.PartCount = kept.Count;
        result.Text = string.Join(Environment.NewLine, kept);
        return result;
    }

    /// <summary>
    /// 조각 하나 — 바이트를 글(UTF-8)로 풀고 BOM 을 벗긴 뒤, 태그를 걷어낸 글을 돌려준다.
    /// </summary>
    private static string ProcessPart(byte[] bytes)
    {
        var text = Encoding.UTF8.GetString(bytes);
        if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1); // BOM 벗기기
        return StripXml(text);
    }

    /// <summary>
    /// XML 을 태그 없는 글로 바꾼다.
    /// 태그·머리표·주석은 걷어내고, 줄 가림 태그 자리에는 줄바꿈을 넣으며, 글자 껍질(&amp;amp; 등)은 풀어 준다.
    /// </summary>
    public static string StripXml(string xml)
    {
        if (string.IsNullOrEmpty(xml)) return string.Empty;

        var sb = new StringBuilder();
        int i = 0, len = xml.Length;

        while (i < len)
        {
            char c = xml[i];
            if (c == '<')
            {
                if (i + 1 < len && xml[i + 1] == '?') // 문서 머리표 <?...?>
                {
                    i = SkipUntil(xml, i, "?>");
                }
                else if (i + 3 < len && xml[i + 1] == '!' && xml[i + 2] == '-' && xml[i + 3] == '-') // <!-- ... -->
                {
                    i = SkipUntil(xml, i, "-->");
                }
                else if (i + 1 < len && xml[i + 1] == '!') // <!DOCTYPE ...> 과 그 밖의 머리표 — 글이 아니다
                {
                    i = SkipUntil(xml, i, ">");
                }
                else
                {
                    bool linebreak;
                    if (i + 1 < len && xml[i + 1] == '/')
                    {
                        i = ParseTag(xml, ref i, isClosing: true, out linebreak);
                        if (linebreak) sb.Append('\n');
                    }
                    else
                    {
                        i = ParseTag(xml, ref i, isClosing: false, out linebreak);
                        if (linebreak) sb.Append('\n');
                    }
                }
            }
            else
            {
                if (c == '&') // 글자 껍질(&...;) 풀기
                {
                    int semi = xml.IndexOf(';', i);
                    if (semi > i)
                    {
                        string ent = xml.Substring(i, semi - i + 1);
                        string decoded = DecodeEntity(ent);
                        sb.Append(decoded);
                        i = semi + 1;
                        continue;
                    }
                }
                sb.Append(c);
                i++;
            }
        }

        return PostProcess(sb.ToString());
    }

    // ── 도우미 ──────────────────────────────────

    private static int SkipUntil(string xml, int start, string terminator)
    {
        int end = xml.IndexOf(terminator, start, StringComparison.Ordinal);
        if (end < 0) return xml.Length;
        return end + terminator.Length;
    }

    private static int ParseTag(string xml, ref int i, bool isClosing, out bool isLineBreak)
    {
        int len = xml.Length;
        i++; // '<' 건너뛰기

        if (isClosing)
            i++; // '/' 건너뛰기

        // 태그 이름 읽기
        int nameStart = i;
        while (i < len && !char.IsWhiteSpace(xml[i]) && xml[i] != '>' && xml[i] != '/')
            i++;
        string tagName = xml.Substring(nameStart, i - nameStart);

        // 속성 건너뛰기 ("..." · '...' 안의 > 에 속아 넘어가지 않도록 인용을 지킨다)
        if (!isClosing)
        {
            while (i < len && xml[i] != '>')
            {
                if (xml[i] == '"') { i++; while (i < len && xml[i] != '"') i++; if (i < len) i++; }
                else if (xml[i] == '\'') { i++; while (i < len && xml[i] != '\'') i++; if (i < len) i++; }
                else i++;
            }
        }

        if (i < len && xml[i] == '>')
            i++; // '>' 건너뛰기

        // 네임스페이스 접두어를 걷고, 줄 가림 태그인지 본다(대소문자 무시)
        string localName = GetLocalName(tagName);
        isLineBreak = LineBreakTags.Contains(localName, StringComparer.OrdinalIgnoreCase);

        return i;
    }

    private static string GetLocalName(string tagName)
    {
        int colon = tagName.IndexOf(':');
        if (colon >= 0)
            return tagName.Substring(colon + 1);
        return tagName;
    }

    private static string DecodeEntity(string entity)
    {
        // 적당히 널리 쓰는 것들만
        if (entity == "&amp;") return "&";
        if (entity == "&lt;") return "<";
        if (entity == "&gt;") return ">";
        if (entity == "&quot;") return "\"";
        if (entity == "&apos;") return "'";

        // 숫자 글자 껍질
        if (entity.StartsWith("&#x", StringComparison.Ordinal) && entity.EndsWith(";"))
        {
            string hex = entity.Substring(3, entity.Length - 4);
            if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int code))
                return char.ConvertFromUtf32(code);
        }
        if (entity.StartsWith("&#", StringComparison.Ordinal) && entity.EndsWith(";"))
        {
            string dec = entity.Substring(2, entity.Length - 3);
            if (int.TryParse(dec, out int code))
                return char.ConvertFromUtf32(code);
        }

        return entity; // 모르는 이름은 그대로
    }

    private static string PostProcess(string text)
    {
        // 모든 줄 끝 공백 지우기
        var lines = text.Split('\n');
        var cleaned = new List<string>();
        foreach (var line in lines)
        {
            cleaned.Add(line.TrimEnd());
        }

        // 빈 줄이 한 줄 넘게 붙어 있으면 하나만 남긴다
        var final = new List<string>();
        int emptyCount = 0;
        foreach (var line in cleaned)
        {
            if (line.Length == 0)
            {
                emptyCount++;
                if (emptyCount <= 1)
                    final.Add(line);
            }
            else
            {
                emptyCount = 0;
                final.Add(line);
            }
        }

        return string.Join("\n", final).Trim();
    }
}
