using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// Converts passwords into the bytes used by ZipCrypto.
/// </summary>
public static class ZipPassword
{
    private const int Cp949 = 949;

    /// <summary>True iff every character is in U+0000..U+007F.</summary>
    public static bool IsPlainAscii(string password)
    {
        foreach (char c in password)
        {
            if (c > '\u007F') return false;
        }
        return true;
    }

    /// <summary>The canonical bytes to write when inserting a whole-entry ZipCrypto password.</summary>
    public static byte[] ForCreate(string password)
    {
        return Encoding.UTF8.GetBytes(password);
    }

    /// <summary>
    /// The bytes to try when the input may be UTF-8, CP949, the machine's ANSI codepage, or
    /// (if requested) the low byte of each char. Candidates are deduplicated, in order:
    /// UTF-8 bytes first, then CP949, the ANSI codepage, and low-byte.
    /// </summary>
    public static List<byte[]> Candidates(string password, bool includeLowByte)
    {
        var set = new List<byte[]>();
        if (password == null) return set;

        AddDistinct(set, Encoding.UTF8.GetBytes(password));

        if (IsPlainAscii(password))
        {
            return set; // the fast common path: nothing more to derive
        }

        AddDistinct(set, TryEncode(password, Cp949));
        AddDistinct(set, TryEncode(password, AnsiCodePage()));

        if (includeLowByte)
        {
            var lowByte = new byte[password.Length];
            for (int i = 0; i < password.Length; i++)
                lowByte[i] = (byte)password[i];
            AddDistinct(set, lowByte);
        }

        return set;
    }

    private static int AnsiCodePage()
    {
        try
        {
            return CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Encodes the password with the given codepage, without substituting unrepresentable characters.
    /// </summary>
    private static byte[]? TryEncode(string password, int codePage)
    {
        if (codePage <= 0 || codePage == ZipNames.Utf8CodePage)
        {
            return null;
        }

        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding encoding = Encoding.GetEncoding(codePage,
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
            return encoding.GetBytes(password);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void AddDistinct(List<byte[]> list, byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return;

        foreach (var existing in list)
        {
            if (existing.AsSpan().SequenceEqual(bytes.AsSpan()))
            {
                return; // dedup via Span.SequenceEqual
            }
        }

        list.Add(bytes);
    }
}
