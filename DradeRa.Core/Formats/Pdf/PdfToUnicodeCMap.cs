using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

public static class PdfToUnicodeCMap
{
    /// <summary>
    /// CMap 스트림 텍스트에서 beginbfchar/beginbfrange 를 파싱해 glyphId → unicode 맵 생성
    /// </summary>
    public static Dictionary<uint, string> Parse(string cmapText)
    {
        var map = new Dictionary<uint, string>();
        if (string.IsNullOrWhiteSpace(cmapText)) return map;

        // Parsing goes line by line. A line holding a section marker only switches sections, so
        // mappings must sit on their own lines.
        var lines = cmapText.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
        bool inBfChar = false, inBfRange = false;

        foreach (var raw in lines)
        {
            var line = raw.Trim();

            if (line.Contains("beginbfchar")) { inBfChar = true; inBfRange = false; continue; }
            if (line.Contains("endbfchar"))   { inBfChar = false; continue; }
            if (line.Contains("beginbfrange")) { inBfRange = true; inBfChar = false; continue; }
            if (line.Contains("endbfrange"))   { inBfRange = false; continue; }

            if (inBfChar)
            {
                // 예: <0041> <0061>  또는 <0041> <FFFD>
                var tokens = ExtractHexTokens(line);
                if (tokens.Length >= 2)
                {
                    var gid = HexToCode(tokens[0]);
                    var uni = HexToText(tokens[1]);
                    // A later entry for the same code replaces an earlier one.
                    map[gid] = uni;
                }
            }
            else if (inBfRange)
            {
                // 예: <0020> <007E> <0020>  또는 <0020> <007E> [<0020> <0021> ...]
                var tokens = ExtractHexTokens(line);
                if (tokens.Length >= 3)
                {
                    var start = HexToCode(tokens[0]);
                    var end = HexToCode(tokens[1]);
                    var dstToken = tokens[2];

                    // Destinations are assigned in order from start and stop at end; extra array
                    // entries are ignored.
                    if (line.Contains('['))
                    {
                        // 배열 형태: [<0041> <0061> ...]
                        var destTokens = tokens[2..];
                        for (var i = 0; i < destTokens.Length; i++)
                        {
                            if (start + (uint)i > end) break;
                            map[start + (uint)i] = HexToText(destTokens[i]);
                        }
                    }
                    else
                    {
                        // 단일 시작값: <0041>
                        var dst = HexToCode(dstToken);
                        // 글자 ID 는 2바이트(0xFFFF)까지만 읽으므로 범위도 그 안에서만 채움
                        var last = Math.Min(end, 0xFFFFu);
                        // Each code gets dst plus its offset, so <0020> <0022> <0041> maps 0x20,
                        // 0x21 and 0x22 to "A", "B" and "C". A start above end adds nothing.
                        for (var g = start; g <= last; g++)
                        {
                            var u = dst + (g - start);
                            map[g] = HexToText(u.ToString("X4"));
                        }
                    }
                }
            }
        }

        return map;
    }

    /// <summary>16진수 문자열 → C# 문자열 (surrogate pair 포함 UTF-16 BE)</summary>
    public static string HexToText(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return string.Empty;
        var clean = new string(hex.Where(c => char.IsAsciiHexDigit(c)).ToArray());
        if (clean.Length == 0) return string.Empty;
        // Padding goes in front, so "041" reads as 0041 and gives "A".
        if (clean.Length % 2 != 0) clean = "0" + clean;

        var sb = new StringBuilder();
        // Each group of four digits is one UTF-16 unit, so a surrogate pair comes out as two
        // units. A leftover pair of digits becomes one char.
        for (var i = 0; i < clean.Length; i += 4)
        {
            if (i + 4 <= clean.Length)
            {
                var ch = (char)Convert.ToUInt16(clean.Substring(i, 4), 16);
                sb.Append(ch);
            }
            else if (i + 2 <= clean.Length)
            {
                var ch = (char)Convert.ToUInt16(clean.Substring(i, 2), 16);
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    /// <summary>16진수 문자열 → glyphId (uint)</summary>
    public static uint HexToCode(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return 0;
        var clean = new string(hex.Where(c => char.IsAsciiHexDigit(c)).ToArray());
        if (clean.Length == 0) return 0;
        // Only the last eight digits fit a uint. Input with no hex digits gives 0.
        if (clean.Length > 8) clean = clean.Substring(clean.Length - 8);
        uint v = 0;
        foreach (var c in clean)
        {
            v <<= 4;
            if (c >= '0' && c <= '9') v += (uint)(c - '0');
            else if (c >= 'a' && c <= 'f') v += (uint)(c - 'a' + 10);
            else if (c >= 'A' && c <= 'F') v += (uint)(c - 'A' + 10);
        }
        return v;
    }

    /// <summary>
    /// Brackets and text outside angle brackets are skipped. An unclosed '&lt;' drops what follows
    /// it, and "&lt;&gt;" adds no token.
    /// </summary>
    private static string[] ExtractHexTokens(string line)
    {
        // < ... > 안의 16진수 토큰 추출
        var tokens = new List<string>();
        var sb = new StringBuilder();
        var inToken = false;
        foreach (var c in line)
        {
            if (c == '<') { inToken = true; sb.Clear(); continue; }
            if (c == '>') { inToken = false; if (sb.Length > 0) tokens.Add(sb.ToString()); continue; }
            if (inToken) sb.Append(c);
        }
        return tokens.ToArray();
    }
}
