using System.IO.Compression;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 스트림 본문을 /Filter 대로 푼다 — FlateDecode(+PNG·TIFF 예측자), ASCIIHexDecode, ASCII85Decode, LZWDecode.
/// 그림 압축(DCT·JPX·CCITT·JBIG2)처럼 모르는 필터면 null 을 돌려준다.
/// </summary>
public static class PdfStreamData
{
    /// <summary>쪽의 /Contents(스트림 하나 또는 배열)를 풀어 줄바꿈으로 이은 본문. 없으면 빈 배열, 못 풀면 예외.</summary>
    public static byte[] PageContent(PdfDocument doc, PdfObject page)
    {
        var contents = doc.Resolve(page.Get("Contents"));
        if (contents == null) return Array.Empty<byte>();
        var parts = contents.Kind == PdfKind.Array ? contents.Items! : new List<PdfObject> { contents };
        var ms = new MemoryStream();
        foreach (var part in parts)
        {
            var stream = doc.Resolve(part);
            if (stream == null || stream.Kind != PdfKind.Stream) continue;
            var bytes = Decode(doc, stream) ?? throw new InvalidDataException("쪽 내용을 풀지 못했습니다");
            if (ms.Length > 0) ms.WriteByte((byte)'\n');
            ms.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    /// <summary>스트림 하나를 필터 차례대로 푼다. 모르는 필터나 깨진 본문이면 null.</summary>
    public static byte[]? Decode(PdfDocument doc, PdfObject stream)
    {
        if (stream == null || stream.Kind != PdfKind.Stream) return null;
        var filter = doc.Resolve(stream.Get("Filter"));
        var parms = doc.Resolve(stream.Get("DecodeParms"));
        var filters = filter == null ? new List<PdfObject>()
            : filter.Kind == PdfKind.Array ? filter.Items! : new List<PdfObject> { filter };
        var data = stream.StreamRaw;
        for (int i = 0; i < filters.Count; i++)
        {
            var name = doc.Resolve(filters[i])?.Name ?? string.Empty;
            var parm = parms != null && parms.Kind == PdfKind.Array
                ? (i < parms.Items!.Count ? doc.Resolve(parms.Items[i]) : null)
                : parms;
            byte[]? next = name switch
            {
                "FlateDecode" or "Fl" => Predict(Inflate(data), parm, doc),
                "LZWDecode" or "LZW" => Predict(Lzw(data, doc.Resolve(parm?.Get("EarlyChange"))?.AsInt(1) ?? 1), parm, doc),
                "ASCIIHexDecode" or "AHx" => AsciiHex(data),
                "ASCII85Decode" or "A85" => Ascii85(data),
                _ => null,
            };
            if (next == null) return null;
            data = next;
        }
        return data;
    }

    /// <summary>zlib 본문을 푼다. 끝이 잘렸으면 풀린 데까지를 돌려준다.</summary>
    private static byte[]? Inflate(byte[] data)
    {
        if (data.Length < 2) return null;
        var output = new MemoryStream();
        try
        {
            // zlib 머리가 없거나 이상하면 raw deflate 로 본다.
            bool zlib = (data[0] & 0x0F) == 8 && ((data[0] << 8) | data[1]) % 31 == 0;
            using var input = new MemoryStream(data, zlib ? 2 : 0, data.Length - (zlib ? 2 : 0));
            using var inflater = new DeflateStream(input, CompressionMode.Decompress);
            inflater.CopyTo(output);
        }
        catch (InvalidDataException)
        {
            if (output.Length == 0) return null;
        }
        return output.ToArray();
    }

    /// <summary>/Predictor — 2 는 TIFF(8비트 가로 차분), 10 이상은 줄마다 PNG 필터.</summary>
    private static byte[]? Predict(byte[]? data, PdfObject? parm, PdfDocument doc)
    {
        if (data == null) return null;
        int predictor = doc.Resolve(parm?.Get("Predictor"))?.AsInt(1) ?? 1;
        if (predictor < 2) return data;
        int colors = Math.Max(1, doc.Resolve(parm?.Get("Colors"))?.AsInt(1) ?? 1);
        int bpc = Math.Max(1, doc.Resolve(parm?.Get("BitsPerComponent"))?.AsInt(8) ?? 8);
        int columns = Math.Max(1, doc.Resolve(parm?.Get("Columns"))?.AsInt(1) ?? 1);
        int bpp = Math.Max(1, colors * bpc / 8);
        int rowLen = (colors * bpc * columns + 7) / 8;

        if (predictor == 2)
        {
            if (bpc != 8) return data;
            var t = (byte[])data.Clone();
            for (int row = 0; row + rowLen <= t.Length; row += rowLen)
                for (int i = bpp; i < rowLen; i++) t[row + i] += t[row + i - bpp];
            return t;
        }

        var output = new MemoryStream();
        var prev = new byte[rowLen];
        var cur = new byte[rowLen];
        for (int at = 0; at + 1 < data.Length; at += rowLen + 1)
        {
            int type = data[at];
            int n = Math.Min(rowLen, data.Length - at - 1);
            Array.Clear(cur);
            Array.Copy(data, at + 1, cur, 0, n);
            for (int i = 0; i < rowLen; i++)
            {
                int left = i >= bpp ? cur[i - bpp] : 0, up = prev[i], upLeft = i >= bpp ? prev[i - bpp] : 0;
                cur[i] = type switch
                {
                    1 => (byte)(cur[i] + left),
                    2 => (byte)(cur[i] + up),
                    3 => (byte)(cur[i] + ((left + up) >> 1)),
                    4 => (byte)(cur[i] + Paeth(left, up, upLeft)),
                    _ => cur[i],
                };
            }
            output.Write(cur, 0, n);
            (prev, cur) = (cur, prev);
        }
        return output.ToArray();
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static byte[] AsciiHex(byte[] data)
    {
        var output = new List<byte>();
        int pending = -1;
        foreach (var c in data)
        {
            if (c == '>') break;
            int v = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
            if (v < 0) continue;
            if (pending < 0) pending = v;
            else { output.Add((byte)((pending << 4) | v)); pending = -1; }
        }
        if (pending >= 0) output.Add((byte)(pending << 4));
        return output.ToArray();
    }

    private static byte[] Ascii85(byte[] data)
    {
        var output = new List<byte>();
        var group = new int[5];
        int n = 0;
        for (int i = 0; i < data.Length; i++)
        {
            var c = data[i];
            if (c == '~') break;
            if (c == 'z' && n == 0) { output.AddRange(new byte[4]); continue; }
            if (c < '!' || c > 'u') continue;
            group[n++] = c - '!';
            if (n == 5) { Emit(group, 4, output); n = 0; }
        }
        if (n > 1)
        {
            for (int i = n; i < 5; i++) group[i] = 84;
            Emit(group, n - 1, output);
        }
        return output.ToArray();
    }

    private static void Emit(int[] group, int count, List<byte> output)
    {
        uint v = 0;
        foreach (var g in group) v = unchecked(v * 85 + (uint)g);
        for (int i = 0; i < count; i++) output.Add((byte)(v >> (24 - 8 * i)));
    }

    /// <summary>LZW(가변 9~12비트, 256 = 표 비우기, 257 = 끝). EarlyChange 가 1 이면 한 칸 먼저 폭을 늘린다.</summary>
    private static byte[] Lzw(byte[] data, int earlyChange)
    {
        var output = new MemoryStream();
        var table = new List<byte[]>(4096);
        void Reset()
        {
            table.Clear();
            for (int i = 0; i < 256; i++) table.Add(new[] { (byte)i });
            table.Add(Array.Empty<byte>());
            table.Add(Array.Empty<byte>());
        }
        Reset();
        int width = 9, bitPos = 0;
        byte[]? prev = null;
        while (bitPos + width <= data.Length * 8)
        {
            int code = 0;
            for (int k = 0; k < width; k++, bitPos++)
                code = (code << 1) | ((data[bitPos >> 3] >> (7 - (bitPos & 7))) & 1);
            if (code == 256) { Reset(); width = 9; prev = null; continue; }
            if (code == 257) break;
            byte[] entry;
            if (code < table.Count) entry = table[code];
            else if (code == table.Count && prev != null) entry = [.. prev, prev[0]];
            else break;
            output.Write(entry, 0, entry.Length);
            if (prev != null && table.Count < 4096) table.Add([.. prev, entry[0]]);
            prev = entry;
            int next = table.Count + earlyChange;
            width = next >= 2048 ? 12 : next >= 1024 ? 11 : next >= 512 ? 10 : 9;
        }
        return output.ToArray();
    }
}
