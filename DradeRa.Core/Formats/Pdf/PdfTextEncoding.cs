using System;
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 우리가 만든 PDF 에 글자를 넣고, 그 글자를 다시 읽는 약속. 이 둘이 같은 줄에 서 있어야, 우리가 만든 PDF 를 우리가 되읽을 수 있습니다.
/// </summary>
public static class PdfTextEncoding
{
    /// <summary>PDF 글자를 읽음. 앞머리가 FE FF 이면 UTF-16BE, 아니면 바이트 하나가 글자 하나입니다.</summary>
    public static string Decode(byte[] bytes)
    {
        // null and empty input both give an empty string.
        if (bytes == null || bytes.Length == 0) return string.Empty;

        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
        {
            // An odd trailing byte after the FE FF mark is dropped: FE FF 00 41 00 gives "A".
            var count = bytes.Length - 2; if (count % 2 != 0) count--;
            var chars = new char[count / 2];
            for (var i = 0; i < count / 2; i++) { int hi = bytes[2 + i * 2], lo = bytes[3 + i * 2]; chars[i] = (char)((hi << 8) | lo); }
            return new string(chars);
        }

        var content = new char[bytes.Length];
        for (var i = 0; i < bytes.Length; i++) content[i] = (char)bytes[i];
        return new string(content);
    }

    /// <summary>글자를 PDF 안 글씨가 알아보는 모양으로 바꿈. ASCII 는 그대로, 그 밖은 UTF-16BE(한글).</summary>
    public static byte[] Encode(string text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<byte>();
        var asciiOnly = true;
        // Only printable ASCII 0x20–0x7E stays one byte per char. Any other char, control chars
        // included, switches the whole string to UTF-16BE.
        foreach (var c in text) if (c < 0x20 || c > 0x7E) { asciiOnly = false; break; }
        if (asciiOnly)
        {
            var bytes = new byte[text.Length];
            for (var i = 0; i < text.Length; i++) bytes[i] = (byte)text[i];
            return bytes;
        }
        // This uses two bytes per char plus the FE FF mark: "A가" gives FE FF 00 41 AC 00. ASCII
        // output never starts with FE, so Decode picks the matching branch.
        var utf16 = new byte[text.Length * 2 + 2];
        utf16[0] = 0xFE; utf16[1] = 0xFF;
        for (var i = 0; i < text.Length; i++) { var c = text[i]; utf16[2 + i * 2] = (byte)(c >> 8); utf16[3 + i * 2] = (byte)(c & 0xFF); }
        return utf16;
    }

    /// <summary>제어문자를 걷어내고 이어진 빈칸을 하나로 줄임 — 출력/표시에 공통.</summary>
    public static string Strip(string? text)
    {
        if (text == null) return string.Empty;
        var sb = new StringBuilder();
        var lastSpace = false;
        foreach (var c in text)
        {
            // Tabs and line breaks are removed, not turned into spaces, so "a\nb" becomes "ab".
            if (c < 0x20 || c == 0x7F) continue;
            if (c == ' ') { if (!lastSpace) { sb.Append(c); lastSpace = true; } continue; }
            sb.Append(c); lastSpace = false;
        }
        return sb.ToString().Trim();
    }
}
