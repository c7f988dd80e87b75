using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// Start and Length cover the raw bytes of the token, delimiters included. String tokens carry
/// their content in Bytes with an empty Text; every other kind carries Text with an empty Bytes
/// array.
/// </summary>
public readonly struct PdfToken
{
    public PdfTokenKind Kind { get; }
    public int Start { get; }
    public int Length { get; }
    public string Text { get; }
    public byte[] Bytes { get; }

    public PdfToken(PdfTokenKind kind, int start, int length, string text, byte[] bytes)
    {
        Kind = kind; Start = start; Length = length; Text = text; Bytes = bytes;
    }
}

/// <summary>
/// Reads one token per Next call, skipping whitespace and comments. Position may be set from
/// outside to resume at any offset.
/// </summary>
public sealed class PdfLexer
{
    private readonly byte[] _data;
    public int Position { get; set; }

    public PdfLexer(byte[] data) { _data = data; Position = 0; }

    /// <summary>
    /// Running out of data never throws here: an unclosed string or name just ends at the last
    /// byte. Once the data is used up, every call returns End at the data length.
    /// </summary>
    public PdfToken Next()
    {
        while (Position < _data.Length)
        {
            var c = _data[Position];
            if (IsWhite(c)) { Position++; continue; }
            if (c == (byte)'%')
            {
                while (Position < _data.Length && _data[Position] != (byte)'\n' && _data[Position] != (byte)'\r') Position++;
                continue;
            }

            if (c == (byte)'(')
            {
                var start = Position;
                Position++;
                var sb = new List<byte>();
                var depth = 1;
                // depth counts unescaped parentheses, so "(a(b)c)" yields a(b)c. Only the paren
                // that brings depth to zero is dropped.
                while (Position < _data.Length && depth > 0)
                {
                    var b = _data[Position];
                    if (b == (byte)'\\')
                    {
                        Position++;
                        if (Position >= _data.Length) break;
                        var esc = _data[Position];
                        switch (esc)
                        {
                            case (byte)'n': sb.Add((byte)'\n'); Position++; break;
                            case (byte)'r': sb.Add((byte)'\r'); Position++; break;
                            case (byte)'t': sb.Add((byte)'\t'); Position++; break;
                            case (byte)'b': sb.Add((byte)'\b'); Position++; break;
                            case (byte)'f': sb.Add((byte)'\f'); Position++; break;
                            case (byte)'(': sb.Add((byte)'('); Position++; break;
                            case (byte)')': sb.Add((byte)')'); Position++; break;
                            case (byte)'\\': sb.Add((byte)'\\'); Position++; break;
                            // A backslash before a line break joins the lines and keeps neither
                            // byte.
                            case (byte)'\n': case (byte)'\r': Position++; break;
                            default:
                                // Takes up to three octal digits: "\101" gives 65 ('A'). The byte
                                // cast keeps only the low eight bits, so "\777" (511) becomes
                                // 0xFF.
                                if (esc >= (byte)'0' && esc <= (byte)'7')
                                {
                                    var v = esc - (byte)'0';
                                    Position++;
                                    for (var i = 1; Position < _data.Length && i < 3; i++)
                                    {
                                        var d = _data[Position];
                                        if (d < (byte)'0' || d > (byte)'7') break;
                                        v = (v * 8) + (d - (byte)'0');
                                        Position++;
                                    }
                                    sb.Add((byte)v);
                                    continue;
                                }
                                // Any other escaped byte stands for itself, and the backslash is
                                // dropped.
                                sb.Add(esc); Position++; break;
                        }
                        continue;
                    }
                    if (b == (byte)'(') { depth++; sb.Add(b); Position++; }
                    else if (b == (byte)')')
                    {
                        depth--;
                        if (depth > 0) sb.Add(b);
                        Position++;
                    }
                    else { sb.Add(b); Position++; }
                }
                var len = Position - start;
                return new PdfToken(PdfTokenKind.StringLiteral, start, len, string.Empty, sb.ToArray());
            }

            // Checked before hex strings so "<<" is never read as a hex string.
            if (c == (byte)'<')
            {
                if (Position + 1 < _data.Length && _data[Position + 1] == (byte)'<')
                {
                    var start = Position;
                    Position += 2;
                    return new PdfToken(PdfTokenKind.DictOpen, start, 2, "<<", Array.Empty<byte>());
                }
                {
                    var start = Position;
                    Position++;
                    var sb = new List<char>();
                    // Whitespace inside the brackets is dropped. Every other byte up to '>' must
                    // be a hex digit, or Convert.ToInt32 throws.
                    while (Position < _data.Length && _data[Position] != (byte)'>')
                    {
                        var b = _data[Position];
                        if (!IsWhite(b)) sb.Add((char)b);
                        Position++;
                    }
                    if (Position < _data.Length) Position++;
                    var hex = new string(sb.ToArray());
                    // An odd digit count is padded with a trailing zero: "<ABC>" gives AB C0.
                    if (hex.Length % 2 != 0) hex += "0";
                    var bytes = new byte[hex.Length / 2];
                    for (var i = 0; i < bytes.Length; i++)
                        bytes[i] = (byte)Convert.ToInt32(hex.Substring(i * 2, 2), 16);
                    var len = Position - start;
                    return new PdfToken(PdfTokenKind.StringHex, start, len, string.Empty, bytes);
                }
            }

            if (c == (byte)'>')
            {
                if (Position + 1 < _data.Length && _data[Position + 1] == (byte)'>')
                {
                    var start = Position;
                    Position += 2;
                    return new PdfToken(PdfTokenKind.DictClose, start, 2, ">>", Array.Empty<byte>());
                }
                {
                    var start = Position;
                    Position++;
                    // A lone '>' outside a hex string comes back as a one-character keyword.
                    return new PdfToken(PdfTokenKind.Keyword, start, 1, ">", Array.Empty<byte>());
                }
            }

            if (c == (byte)'[')
            {
                var start = Position;
                Position++;
                return new PdfToken(PdfTokenKind.ArrayOpen, start, 1, "[", Array.Empty<byte>());
            }
            if (c == (byte)']')
            {
                var start = Position;
                Position++;
                return new PdfToken(PdfTokenKind.ArrayClose, start, 1, "]", Array.Empty<byte>());
            }

            if (c == (byte)'/')
            {
                var start = Position;
                Position++;
                var sb = new List<char>();
                while (Position < _data.Length)
                {
                    var b = _data[Position];
                    if (IsWhite(b) || IsDelimiter(b)) break;
                    if (b == (byte)'#')
                    {
                        // "#xx" becomes the char with that hex value, so "/A#20B" gives the name
                        // "A B". Without two hex digits after it, the '#' is kept as is.
                        if (Position + 2 < _data.Length)
                        {
                            if (int.TryParse(new string(new[] { (char)_data[Position + 1], (char)_data[Position + 2] }),
                                NumberStyles.HexNumber, null, out var v))
                            {
                                sb.Add((char)v);
                                Position += 3;
                                continue;
                            }
                        }
                        sb.Add((char)b);
                        Position++;
                        continue;
                    }
                    sb.Add((char)b);
                    Position++;
                }
                var len = Position - start;
                var name = new string(sb.ToArray());
                return new PdfToken(PdfTokenKind.Name, start, len, name, Array.Empty<byte>());
            }

            // Sign and dot starts share the digit scan, and only the first byte may be a sign. The
            // text is not checked, so "1.2.3" stays one Number token.
            if (c == (byte)'+')
            {
                var start = Position;
                Position++;
                while (Position < _data.Length)
                {
                    var b = _data[Position];
                    if ((b < (byte)'0' || b > (byte)'9') && b != (byte)'.') break;
                    Position++;
                }
                var len = Position - start;
                var text = Encoding.ASCII.GetString(_data, start, len);
                return new PdfToken(PdfTokenKind.Number, start, len, text, Array.Empty<byte>());
            }
            if (c == (byte)'-')
            {
                var start = Position;
                Position++;
                while (Position < _data.Length)
                {
                    var b = _data[Position];
                    if ((b < (byte)'0' || b > (byte)'9') && b != (byte)'.') break;
                    Position++;
                }
                var len = Position - start;
                var text = Encoding.ASCII.GetString(_data, start, len);
                return new PdfToken(PdfTokenKind.Number, start, len, text, Array.Empty<byte>());
            }
            if (c == (byte)'.')
            {
                var start = Position;
                Position++;
                while (Position < _data.Length)
                {
                    var b = _data[Position];
                    if ((b < (byte)'0' || b > (byte)'9') && b != (byte)'.') break;
                    Position++;
                }
                var len = Position - start;
                var text = Encoding.ASCII.GetString(_data, start, len);
                return new PdfToken(PdfTokenKind.Number, start, len, text, Array.Empty<byte>());
            }
            if (c >= (byte)'0' && c <= (byte)'9')
            {
                var start = Position;
                while (Position < _data.Length)
                {
                    var b = _data[Position];
                    if ((b < (byte)'0' || b > (byte)'9') && b != (byte)'.') break;
                    Position++;
                }
                var len = Position - start;
                var text = Encoding.ASCII.GetString(_data, start, len);
                return new PdfToken(PdfTokenKind.Number, start, len, text, Array.Empty<byte>());
            }

            // Digits end a keyword, so "d0" gives Keyword "d" then Number "0".
            if ((c >= (byte)'a' && c <= (byte)'z') || (c >= (byte)'A' && c <= (byte)'Z') ||
                c == (byte)'_' || c == (byte)'$' || c == (byte)'@')
            {
                var start = Position;
                while (Position < _data.Length)
                {
                    var b = _data[Position];
                    if ((b < (byte)'a' || b > (byte)'z') && (b < (byte)'A' || b > (byte)'Z') &&
                        b != (byte)'_' && b != (byte)'$' && b != (byte)'@') break;
                    Position++;
                }
                var len = Position - start;
                var text = Encoding.ASCII.GetString(_data, start, len);
                return new PdfToken(PdfTokenKind.Keyword, start, len, text, Array.Empty<byte>());
            }

            // Only ')', '{' and '}' reach this point, each as a one-character keyword.
            if (IsDelimiter(c))
            {
                var start = Position;
                Position++;
                var text = new string(new[] { (char)c });
                return new PdfToken(PdfTokenKind.Keyword, start, 1, text, Array.Empty<byte>());
            }

            Position++; // 알 수 없는 바이트 — 멈추지 않고 지남
        }
        return new PdfToken(PdfTokenKind.End, Position, 0, string.Empty, Array.Empty<byte>());
    }

    /// <summary>
    /// The six PDF whitespace bytes are NUL, tab, LF, FF, CR and space.
    /// </summary>
    public static bool IsWhite(byte b) =>
        b == 0 || b == 9 || b == 10 || b == 12 || b == 13 || b == 32;

    public static bool IsDelimiter(byte b) =>
        b == (byte)'(' || b == (byte)')' || b == (byte)'<' || b == (byte)'>' ||
        b == (byte)'[' || b == (byte)']' || b == (byte)'{' || b == (byte)'}' ||
        b == (byte)'/' || b == (byte)'%';
}
