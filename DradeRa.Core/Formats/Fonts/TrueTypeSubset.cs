namespace DradeRa.Core.Formats.Fonts;

// 트루타입 글꼴 자르기 — 고른 글리프(와 그것이 끌어 쓰는 조각 글리프)만 남기고
// 나머지 글리프의 윤곽을 비웁니다. 글리프 번호는 그대로라서 cmap·hmtx 는 손대지 않습니다.
// pdfTablesOnly 면 PDF 에 심는 데 드는 표(glyf·loca·head·hhea·hmtx·maxp·cvt·fpgm·prep)만 남깁니다
public static class TrueTypeSubset
{
    private static readonly string[] PdfTables = { "glyf", "loca", "head", "hhea", "hmtx", "maxp", "cvt ", "fpgm", "prep" };

    public static TrueTypeSubsetResult KeepOnly(byte[] ttf, List<int> glyphs, bool pdfTablesOnly)
    {
        var result = new TrueTypeSubsetResult();
        try
        {
            byte[] data = TrueTypeCollection.Unwrap(ttf);
            if (data.Length < 12)
            {
                result.Error = "글꼴 파일이 아닙니다";
                return result;
            }
            uint version = U32(data, 0);
            if (version != 0x00010000 && version != 0x74727565)
            {
                result.Error = "윤곽이 glyf 로 된 트루타입 글꼴만 자를 수 있습니다";
                return result;
            }
            int count = U16(data, 4);
            var tables = new SortedDictionary<string, (int at, int length)>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                int rec = 12 + i * 16;
                string tag = System.Text.Encoding.ASCII.GetString(data, rec, 4);
                int at = (int)U32(data, rec + 8), length = (int)U32(data, rec + 12);
                if (at < 0 || length < 0 || (long)at + length > data.Length)
                {
                    result.Error = "글꼴의 표가 잘렸습니다: " + tag;
                    return result;
                }
                tables[tag] = (at, length);
            }
            var missing = new[] { "head", "maxp", "loca", "glyf" }.Where(t => !tables.ContainsKey(t)).ToList();
            if (missing.Count > 0)
            {
                result.Error = "필요한 표가 없습니다: " + string.Join(", ", missing);
                return result;
            }

            var head = tables["head"];
            var glyf = tables["glyf"];
            int total = U16(data, tables["maxp"].at + 4);
            bool longLoca = U16(data, head.at + 50) == 1;
            var loca = new long[total + 1];
            for (int g = 0; g <= total; g++)
                loca[g] = longLoca ? U32(data, tables["loca"].at + g * 4) : U16(data, tables["loca"].at + g * 2) * 2L;

            // 고른 글리프와 .notdef, 조각 글리프(composite)가 끌어 쓰는 글리프까지.
            var keep = new HashSet<int> { 0 };
            var todo = new Queue<int>(glyphs.Where(g => g >= 0 && g < total));
            todo.Enqueue(0);
            while (todo.Count > 0)
            {
                int g = todo.Dequeue();
                keep.Add(g);
                long at = glyf.at + loca[g], end = glyf.at + loca[g + 1];
                if (end - at < 10 || (short)U16(data, (int)at) >= 0) continue;
                int p = (int)at + 10;
                while (p + 4 <= end)
                {
                    int flags = U16(data, p), part = U16(data, p + 2);
                    if (part < total && !keep.Contains(part)) todo.Enqueue(part);
                    p += 4 + ((flags & 1) != 0 ? 4 : 2) + ((flags & 8) != 0 ? 2 : (flags & 0x40) != 0 ? 4 : (flags & 0x80) != 0 ? 8 : 0);
                    if ((flags & 0x20) == 0) break;
                }
            }

            // 새 glyf 와 긴 꼴(4바이트) loca.
            var newGlyf = new MemoryStream();
            var newLoca = new byte[(total + 1) * 4];
            for (int g = 0; g < total; g++)
            {
                Put32(newLoca, g * 4, (uint)newGlyf.Length);
                if (!keep.Contains(g) || loca[g + 1] <= loca[g]) continue;
                newGlyf.Write(data, (int)(glyf.at + loca[g]), (int)(loca[g + 1] - loca[g]));
                while (newGlyf.Length % 4 != 0) newGlyf.WriteByte(0);
            }
            Put32(newLoca, total * 4, (uint)newGlyf.Length);
            var newHead = data.AsSpan(head.at, head.length).ToArray();
            Put32(newHead, 8, 0);
            newHead[50] = 0;
            newHead[51] = 1;

            // 서명(DSIG)은 더는 맞지 않으니 뺍니다.
            var parts = new List<(string tag, byte[] body)>();
            foreach (var (tag, where) in tables)
            {
                if (tag == "DSIG" || (pdfTablesOnly && !PdfTables.Contains(tag))) continue;
                byte[] body = tag switch
                {
                    "glyf" => newGlyf.ToArray(),
                    "loca" => newLoca,
                    "head" => newHead,
                    _ => data.AsSpan(where.at, where.length).ToArray(),
                };
                parts.Add((tag, body));
            }

            int n = parts.Count, pow = 1, log = 0;
            while (pow * 2 <= n) { pow *= 2; log++; }
            int offset = 12 + n * 16;
            int size = offset + parts.Sum(t => (t.body.Length + 3) & ~3);
            var font = new byte[size];
            Put32(font, 0, version);
            Put16(font, 4, n);
            Put16(font, 6, pow * 16);
            Put16(font, 8, log);
            Put16(font, 10, n * 16 - pow * 16);
            int headAt = 0;
            for (int i = 0; i < n; i++)
            {
                var (tag, body) = parts[i];
                int rec = 12 + i * 16;
                System.Text.Encoding.ASCII.GetBytes(tag, 0, 4, font, rec);
                Put32(font, rec + 4, Sum(body));
                Put32(font, rec + 8, (uint)offset);
                Put32(font, rec + 12, (uint)body.Length);
                Array.Copy(body, 0, font, offset, body.Length);
                if (tag == "head") headAt = offset;
                offset += (body.Length + 3) & ~3;
            }
            Put32(font, headAt + 8, 0xB1B0AFBA - Sum(font));

            result.Ok = true;
            result.Font = font;
            result.KeptGlyphs = keep.Count;
            result.TotalGlyphs = total;
        }
        catch (Exception)
        {
            result.Ok = false;
            result.Error = "글꼴을 자르지 못했습니다 (표가 깨졌습니다)";
        }
        return result;
    }

    // 표 검사합 — 4바이트씩 더합니다(끝은 0 으로 채운 셈)
    private static uint Sum(byte[] body)
    {
        uint sum = 0;
        for (int i = 0; i < body.Length; i += 4)
        {
            uint word = 0;
            for (int k = 0; k < 4; k++) word = (word << 8) | (i + k < body.Length ? body[i + k] : 0u);
            sum = unchecked(sum + word);
        }
        return sum;
    }

    private static int U16(byte[] d, int at) => (d[at] << 8) | d[at + 1];
    private static uint U32(byte[] d, int at)
        => ((uint)d[at] << 24) | ((uint)d[at + 1] << 16) | ((uint)d[at + 2] << 8) | d[at + 3];
    private static void Put16(byte[] d, int at, int value)
    {
        d[at] = (byte)(value >> 8);
        d[at + 1] = (byte)value;
    }
    private static void Put32(byte[] d, int at, uint value)
    {
        d[at] = (byte)(value >> 24);
        d[at + 1] = (byte)(value >> 16);
        d[at + 2] = (byte)(value >> 8);
        d[at + 3] = (byte)value;
    }
}
