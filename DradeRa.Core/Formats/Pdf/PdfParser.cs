/*
 * Builds PdfObject values from PdfLexer tokens by recursive descent. The parser rewinds
 * lexer.Position to look ahead: to tell "n g R" references from plain numbers, to re-read array
 * items, and to check whether a dictionary is followed by a stream. Stream bodies are copied
 * straight from the raw byte array. Nesting is cut off at a fixed depth. Malformed or unrecognised
 * input yields null rather than an exception.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
namespace DradeRa.Core.Formats.Pdf
{
    public static class PdfParser
    {
        /// <summary>
        /// Unparsable text becomes 0. The invariant culture keeps "." as the decimal separator
        /// whatever the machine locale.
        /// </summary>
        private static int ToInt(string s)
        {
            int v;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        private static double ToDouble(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0;
        }
        private const int MaxDepth = 64;
        public static PdfObject ParseValue(PdfLexer lexer, byte[] data)
        { return ParseValueInternal(lexer, data, 0); }
        private static PdfObject ParseValueInternal(PdfLexer lexer, byte[] data, int depth)
        {
            // Past the depth limit, one token is consumed and a Null object is returned, or null
            // at end of input, so recursion stops growing.
            if (depth > MaxDepth) { var skip = lexer.Next(); return skip.Kind == PdfTokenKind.End ? null : PdfObject.MakeNull(); }
            var t = lexer.Next();
            switch (t.Kind)
            {
                case PdfTokenKind.Number:
                    // The two tokens after a number are read ahead. "5 0 R" becomes a reference to
                    // object 5, generation 0. In "[1 2 3]" the position is restored, so 1 stays a
                    // number and 2 is read again.
                    int saved = lexer.Position;
                    var t2 = lexer.Next();
                    if (t2.Kind == PdfTokenKind.Number)
                    {
                        var t3 = lexer.Next();
                        if (t3.Kind == PdfTokenKind.Keyword && t3.Text == "R")
                            return PdfObject.MakeRef(ToInt(t.Text), ToInt(t2.Text));
                        lexer.Position = saved;
                    }
                    else lexer.Position = saved;
                    return PdfObject.MakeNumber(ToDouble(t.Text));
                case PdfTokenKind.Name:
                    return PdfObject.MakeName(t.Text);
                case PdfTokenKind.StringLiteral:
                case PdfTokenKind.StringHex:
                    return PdfObject.MakeString(t.Bytes);
                case PdfTokenKind.ArrayOpen:
                    var items = new List<PdfObject>();
                    while (true)
                    {
                        var nt = lexer.Next();
                        if (nt.Kind == PdfTokenKind.ArrayClose) break;
                        if (nt.Kind == PdfTokenKind.End) return null;
                        // The lexer is rewound to the item's first token so the recursive call
                        // reads it as the start of the value.
                        lexer.Position = nt.Start;
                        var start = lexer.Position;
                        var item = ParseValueInternal(lexer, data, depth + 1);
                        // If parsing consumed nothing, the loop stops so it cannot spin forever.
                        // Null items, such as unknown keywords, are skipped.
                        if (lexer.Position <= start) break;
                        if (item != null) items.Add(item);
                    }
                    return PdfObject.MakeArray(items);
                case PdfTokenKind.DictOpen:
                    var dict = new Dictionary<string, PdfObject>();
                    while (true)
                    {
                        var key = lexer.Next();
                        if (key.Kind == PdfTokenKind.DictClose) break;
                        if (key.Kind == PdfTokenKind.End || key.Kind != PdfTokenKind.Name) return null;
                        var val = ParseValueInternal(lexer, data, depth + 1);
                        if (val == null) return null;
                        dict[key.Text] = val;
                    }
                    var dictObj = PdfObject.MakeDict(dict);
                    // A dictionary followed by the "stream" keyword becomes a stream. Otherwise
                    // the peeked token is pushed back.
                    var after = lexer.Next();
                    if (after.Kind == PdfTokenKind.Keyword && after.Text == "stream")
                    {
                        byte[] streamBytes = ReadStreamData(lexer, data, dictObj);
                        return PdfObject.MakeStream(dict, streamBytes);
                    }
                    else
                        lexer.Position = after.Start;
                    return dictObj;
                case PdfTokenKind.Keyword:
                    if (t.Text == "true") return PdfObject.MakeBool(true);
                    if (t.Text == "false") return PdfObject.MakeBool(false);
                    if (t.Text == "null") return PdfObject.MakeNull();
                    // Only true, false and null are values. Other keywords, such as obj or endobj,
                    // yield null.
                    return null;
                case PdfTokenKind.End:
                    return null;
                default:
                    return null;
            }
        }
        private static byte[] ReadStreamData(PdfLexer lexer, byte[] data, PdfObject dict)
        {
            int pos = lexer.Position;
            // One end-of-line after "stream" is skipped: CRLF, a lone LF or a lone CR.
            if (pos < data.Length && data[pos] == 0x0D)
            {
                if (pos + 1 < data.Length && data[pos + 1] == 0x0A) pos += 2;
                else pos++;
            }
            else if (pos < data.Length && data[pos] == 0x0A) pos++;
            PdfObject len = dict.Get("Length");
            int? declared = null;
            // Length counts only as a direct non-negative number, clipped to the bytes left. With
            // pos 100, a 150-byte buffer and Length 80, 50 bytes are taken. A reference or a
            // missing Length falls back to scanning for endstream.
            if (len != null && len.Kind == PdfKind.Number && len.Number >= 0)
            {
                int available = Math.Max(0, data.Length - pos);
                declared = len.Number > available ? available : (int)len.Number;
            }
            int endMarker;
            if (declared.HasValue)
            {
                endMarker = pos + declared.Value;
                if (endMarker > data.Length) endMarker = data.Length;
            }
            else
                endMarker = FindEndStream(data, pos);
            var streamData = new byte[endMarker - pos];
            Array.Copy(data, pos, streamData, 0, endMarker - pos);
            // The lexer resyncs by scanning for endstream whatever Length said, then skips the
            // 9-byte keyword. Length therefore affects only the copied bytes.
            int endIdx = FindEndStream(data, pos);
            if (endIdx >= 0) lexer.Position = endIdx + 9;
            else lexer.Position = data.Length;
            return streamData;
        }
        /// <summary>
        /// This is a plain byte-by-byte search for the ASCII "endstream". When it is absent,
        /// data.Length is returned, so an unterminated stream takes the rest of the buffer.
        /// </summary>
        private static int FindEndStream(byte[] data, int from)
        {
            string marker = "endstream";
            int markerLen = marker.Length;
            for (int i = from; i <= data.Length - markerLen; i++)
            {
                bool ok = true;
                for (int j = 0; j < markerLen; j++)
                {
                    if (data[i + j] != (byte)marker[j]) { ok = false; break; }
                }
                if (ok) return i;
            }
            return data.Length;
        }
    }
}
