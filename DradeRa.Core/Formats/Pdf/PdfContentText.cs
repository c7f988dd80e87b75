/*
 * Walks an uncompressed PDF content stream byte by byte, collecting string operands (literal and
 * hex) and numeric operands until an operator token arrives, then applies that operator to a small
 * text and graphics state. The text-showing operators stamp each pending string with the current
 * font name, the font size and a page-space origin, which comes from multiplying the text matrix
 * by the current transformation matrix. Matrices are six-element arrays [a b c d e f] combined
 * through Multiply. q and Q save and restore only that transformation matrix. Overlaps then
 * estimates a box for a chunk from its font size and tests it against a rectangle.
 */
using System.Globalization;
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>콘텐츠(본문) 스트림에서 텍스트 그리기 토큰을 찾아 — 글꼴 이름, 글자 크기, 쓴 글자, 그리고 쓴 자리(페이지 왼쪽 아래를 0 으로 본 x, y)와 함께 — 뽑아내요.</summary>
public static class PdfContentText
{
    /// <summary>콘텐츠 스트림(압축을 푼 본문)을 훑어 그리기 토큰(`Tj`, `TJ`, `'`, `"`)을 그때의 탐색 상태와 함께 모아 돌려줘요. 좌표는 그리기 자리의 왼쪽 아래(PDF 72dpi 단위, 위쪽이 +y)예요.</summary>
    public static List<PdfTextChunk> Scan(byte[] content)
    {
        var chunks = new List<PdfTextChunk>();
        // Null or empty content yields an empty list instead of throwing.
        if (content == null || content.Length == 0) return chunks;

        // 탐색 상태.
        string font = string.Empty;
        double fontSize = 0;
        double leading = 0;
        // Text matrix places the next drawing, line matrix holds the start of the current line,
        // and ctm maps user space to the page; each starts as the identity from Unit.
        double[] textMatrix = Unit();
        double[] lineMatrix = Unit();
        double[] ctm = Unit();
        var ctmStack = new Stack<double[]>();

        // Pending string operands persist through the positioning operators and are dropped only
        // by q, Q, cm and unrecognised operators, or consumed by a show operator.
        var operands = new List<PdfTextChunk>();
        var numbers = new List<double>();
        // Tf takes the most recent name token, so in "/F1 12 Tf" the font becomes "F1".
        var lastName = string.Empty;

        var i = 0;
        var n = content.Length;
        while (i < n)
        {
            var b = content[i];

            // 공백·주석.
            if (b == '%') { while (i < n && content[i] != '\n' && content[i] != '\r') i++; continue; }
            if (b == ' ' || b == '\n' || b == '\r' || b == '\t' || b == 0 || b == '\f') { i++; continue; }

            // 이름 토큰(`/F1`) — 글꼴 이름.
            if (b == '/')
            {
                var j = i + 1;
                var nm = new StringBuilder();
                while (j < n && !IsDelimiter(content[j])) { nm.Append((char)content[j]); j++; }
                lastName = nm.ToString();
                i = j;
                continue;
            }

            // 사전 시작·끝.
            if (b == '<' && i + 1 < n && content[i + 1] == '<') { i += 2; continue; }
            if (b == '>' && i + 1 < n && content[i + 1] == '>') { i += 2; continue; }

            // 글자 그림 조각: 괄호 문자열, 16진 문자열.
            if (b == '(')
            {
                var start = i;
                var bytes = ReadParen(content, ref i);
                // The offset and length cover the whole token including both parentheses, because
                // ReadParen leaves i just past the closing one.
                operands.Add(new PdfTextChunk { Bytes = bytes, WasHex = false, ByteOffset = start, ByteLength = i - start });
                continue;
            }
            if (b == '<')
            {
                var start = i;
                var bytes = ReadHex(content, ref i);
                operands.Add(new PdfTextChunk { Bytes = bytes, WasHex = true, ByteOffset = start, ByteLength = i - start });
                continue;
            }

            // 숫자.
            if (b == '-' || b == '+' || b == '.' || (b >= '0' && b <= '9'))
            {
                var j = i;
                var num = new StringBuilder();
                while (j < n && !IsDelimiter(content[j]) && content[j] != ' ') { num.Append((char)content[j]); j++; }
                // A token that fails to parse, such as "--", is consumed and dropped; "-12.5"
                // becomes -12.5.
                if (double.TryParse(num.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    numbers.Add(d);
                i = j;
                continue;
            }

            // 배열 시작·끝 `[` `]` — 하나 넘어가요.
            if (b == '[' || b == ']') { i++; continue; }

            // 연산자.
            if (IsOperatorStart(b))
            {
                var j = i;
                var op = new StringBuilder();
                while (j < n && IsOperatorStart(content[j])) { op.Append((char)content[j]); j++; }
                if (op.Length == 0) { op.Append((char)content[j]); j++; }
                var opName = op.ToString();
                i = j;

                switch (opName)
                {
                    case "q":
                        // A copy is pushed so that a later cm cannot change the saved matrix.
                        ctmStack.Push(Copy(ctm));
                        operands.Clear();
                        break;
                    case "Q":
                        // Q with an empty stack keeps the current matrix.
                        if (ctmStack.Count > 0) ctm = ctmStack.Pop();
                        operands.Clear();
                        break;
                    case "cm":
                        // Uses the last six numbers and premultiplies, so with an identity ctm "1
                        // 0 0 1 50 100 cm" moves the origin to (50, 100).
                        if (numbers.Count >= 6)
                        {
                            var k = numbers.Count - 6;
                            ctm = Multiply(new[] { numbers[k], numbers[k + 1], numbers[k + 2], numbers[k + 3], numbers[k + 4], numbers[k + 5] }, ctm);
                        }
                        operands.Clear();
                        break;
                    // Font, size and leading are left as they are; only the matrices reset.
                    case "BT":
                        // 텍스트 묶음을 열어요 — 행렬을 처음으로 되돌려요.
                        textMatrix = Unit();
                        lineMatrix = Unit();
                        break;
                    case "Tf":
                        font = lastName;
                        if (numbers.Count > 0) fontSize = numbers[^1];
                        break;
                    case "TL":
                        if (numbers.Count > 0) leading = numbers[^1];
                        break;
                    case "Td":
                        if (numbers.Count >= 2)
                        {
                            // Moves the line start within the line's own space; with the line at
                            // (72, 700), "0 -14 Td" gives (72, 686), and the text matrix restarts
                            // there.
                            lineMatrix = Multiply(Shift(numbers[^2], numbers[^1]), lineMatrix);
                            textMatrix = Copy(lineMatrix);
                        }
                        break;
                    case "TD":
                        if (numbers.Count >= 2)
                        {
                            // TD also sets the leading to minus ty, so "0 -14 TD" gives a leading
                            // of 14 for later T*.
                            leading = -numbers[^1];
                            lineMatrix = Multiply(Shift(numbers[^2], numbers[^1]), lineMatrix);
                            textMatrix = Copy(lineMatrix);
                        }
                        break;
                    case "Tm":
                        if (numbers.Count >= 6)
                        {
                            var k = numbers.Count - 6;
                            // Tm replaces both matrices outright rather than multiplying.
                            textMatrix = new[] { numbers[k], numbers[k + 1], numbers[k + 2], numbers[k + 3], numbers[k + 4], numbers[k + 5] };
                            lineMatrix = Copy(textMatrix);
                        }
                        break;
                    case "T*":
                        // With a leading of 14 the line moves 14 units down.
                        lineMatrix = Multiply(Shift(0, -leading), lineMatrix);
                        textMatrix = Copy(lineMatrix);
                        break;
                    case "Tj":
                    case "TJ":
                    case "\"":
                    case "'":
                        {
                            // The spacing numbers of the double-quote operator are not applied;
                            // only the line move happens.
                            if (opName == "'" || opName == "\"")
                            {
                                // `'`/`"` 는 줄을 옮긴 뒤 그려요.
                                lineMatrix = Multiply(Shift(0, -leading), lineMatrix);
                                textMatrix = Copy(lineMatrix);
                            }
                            // The text matrix is never advanced by glyph widths, so all strings
                            // shown by one operator share the same origin.
                            foreach (var c in operands)
                            {
                                c.FontName = font;
                                c.FontSize = fontSize;
                                // The origin is the e and f entries of textMatrix × ctm; a text
                                // translation of (72, 700) under a ctm that scales by 2 gives
                                // (144, 1400).
                                var page = Multiply(textMatrix, ctm);
                                c.X = page[4];
                                c.Y = page[5];
                                chunks.Add(c);
                            }
                            operands.Clear();
                            break;
                        }
                    default:
                        operands.Clear();
                        break;
                }
                // Numbers are cleared after every operator, so each operator sees only the numbers
                // written since the previous one.
                numbers.Clear();
                continue;
            }

            // 그 밖의 것은 건너뛰어요.
            i++;
        }

        return chunks;
    }

    /// <summary>이 그림 조각이 주어진 영역 (x0,y0)-(x1,y1) 안에 걸리는지 — 그림 조각의 대강의 크기는 글꼴 크기에서 어림해요.</summary>
    public static bool Overlaps(PdfTextChunk chunk, double x0, double y0, double x1, double y1)
    {
        if (chunk == null) return false;
        // Sorting the corners lets the caller pass them in any order.
        double rx0 = Math.Min(x0, x1), rx1 = Math.Max(x0, x1), ry0 = Math.Min(y0, y1), ry1 = Math.Max(y0, y1);

        // 대략의 폭: 글자 개수(16진이면 두 바이트마다 한 글자)마다 글꼴 크기 × 0.6 정도의 너비로 어림해요.
        var glyphCount = chunk.WasHex ? Math.Max(1, chunk.Bytes.Length / 2) : Math.Max(1, chunk.Bytes.Length);
        var width = glyphCount * chunk.FontSize * 0.6;
        // With a size of 0 or less the width above is 0, and only the height falls back to 12.
        var height = chunk.FontSize <= 0 ? 12.0 : chunk.FontSize;

        var cx0 = chunk.X;
        var cx1 = chunk.X + width;
        var cy0 = chunk.Y;
        var cy1 = chunk.Y + height;

        // Edges are compared inclusively, so boxes that only touch still count as overlapping.
        return cx0 <= rx1 && cx1 >= rx0 && cy0 <= ry1 && cy1 >= ry0;
    }

    // -------------------- 행렬 도움수 --------------------

    public static double[] Multiply(double[] m, double[] n)
    {
        // Badly shaped input gives the identity instead of throwing.
        if (m == null || n == null || m.Length != 6 || n.Length != 6) return Unit();
        // Returns m × n as 3×3 affine matrices whose third column is (0, 0, 1), so m is applied
        // first and then n; swapping the arguments changes the result.
        return new[]
        {
            m[0]*n[0] + m[1]*n[2],
            m[0]*n[1] + m[1]*n[3],
            m[2]*n[0] + m[3]*n[2],
            m[2]*n[1] + m[3]*n[3],
            m[4]*n[0] + m[5]*n[2] + n[4],
            m[4]*n[1] + m[5]*n[3] + n[5],
        };
    }

    private static double[] Unit() => new[] { 1.0, 0, 0, 1, 0, 0 };
    /// <summary>
    /// Returns a fresh array, so stored matrices never alias the live state.
    /// </summary>
    private static double[] Copy(double[] m) => new[] { m[0], m[1], m[2], m[3], m[4], m[5] };
    private static double[] Shift(double tx, double ty) => new[] { 1.0, 0, 0, 1, tx, ty };

    // -------------------- 콘텐츠 낱말 풀이기 --------------------

    private static bool IsDelimiter(byte b) =>
        b == ' ' || b == '\n' || b == '\r' || b == '\t' || b == 0 || b == '\f' ||
        b == '/' || b == '(' || b == ')' || b == '<' || b == '>' || b == '[' || b == ']' || b == '{' || b == '}' || b == '%';

    private static bool IsOperatorStart(byte b) => (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || b == '*' || b == '\'' || b == '"';

    /// <summary>괄호 문자열을 읽어요. 중첩 괄호와 \ 이스케이프를 챙겨요.</summary>
    private static byte[] ReadParen(byte[] content, ref int i)
    {
        var bytes = new List<byte>();
        var n = content.Length;
        // The outer opening parenthesis raises depth to 1 and is not stored, while nested ones are
        // kept: "(a(b)c)" yields "a(b)c".
        var depth = 0;
        while (i < n)
        {
            var b = content[i];
            if (b == '\\')
            {
                i++;
                if (i >= n) break;
                var e = content[i];
                switch (e)
                {
                    case (byte)'n': bytes.Add(10); i++; break;
                    case (byte)'r': bytes.Add(13); i++; break;
                    case (byte)'t': bytes.Add(9); i++; break;
                    case (byte)'b': bytes.Add(8); i++; break;
                    case (byte)'f': bytes.Add(12); i++; break;
                    default:
                        // Reads up to three octal digits, so \101 gives 65, and the mask keeps
                        // \777 within a byte.
                        if (e >= '0' && e <= '7')
                        {
                            var v = 0;
                            for (var k = 0; k < 3 && i < n && content[i] >= '0' && content[i] <= '7'; k++)
                            {
                                v = v * 8 + (content[i] - '0');
                                i++;
                            }
                            bytes.Add((byte)(v & 0xFF));
                        }
                        else
                        {
                            // Any other escaped byte is kept as itself, so \( gives '(' and \\
                            // gives a backslash.
                            bytes.Add(e);
                            i++;
                        }
                        break;
                }
                continue;
            }
            if (b == '(')
            {
                depth++;
                i++;
                if (depth > 1) bytes.Add(b);
                continue;
            }
            if (b == ')')
            {
                depth--;
                i++;
                // The closing parenthesis that matches the outer one ends the string, and i is
                // already past it.
                if (depth <= 0) break;
                bytes.Add(b);
                continue;
            }
            bytes.Add(b);
            i++;
        }
        return bytes.ToArray();
    }

    /// <summary>16진 문자열을 바이트로 풀어요(홀수이면 끝에 0 이 붙어요).</summary>
    private static byte[] ReadHex(byte[] content, ref int i)
    {
        var bytes = new List<byte>();
        var n = content.Length;
        i++; // '<' 한 글자를 건너뛰어요.
        int? pending = null;
        while (i < n && content[i] != '>')
        {
            var c = content[i];
            i++;
            var v = HexValue(c);
            // Whitespace and other non-hex bytes between the digits are ignored.
            if (v < 0) continue;
            if (pending == null) pending = v;
            else { bytes.Add((byte)((pending.Value << 4) | v)); pending = null; }
        }
        if (i < n) i++; // '>' 한 글자를 건너뛰어요.
        // An odd digit count pads the last nibble, so "<414>" yields 0x41 and 0x40.
        if (pending != null) bytes.Add((byte)(pending.Value << 4));
        return bytes.ToArray();
    }

    /// <summary>
    /// Returns -1 for any byte that is not a hex digit, which the caller skips.
    /// </summary>
    private static int HexValue(byte b)
    {
        if (b >= '0' && b <= '9') return b - '0';
        if (b >= 'a' && b <= 'f') return b - 'a' + 10;
        if (b >= 'A' && b <= 'F') return b - 'A' + 10;
        return -1;
    }
}
