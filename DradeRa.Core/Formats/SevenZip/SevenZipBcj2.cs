/*
 * Holds BCJ2 decoding constants and a bounds-checked byte reader whose error message names the
 * stream that ran out.
 */
using System.IO;

namespace DradeRa.Core.Formats.SevenZip;

internal static class SevenZipBcj2
{
    private const uint kTopValue = 1u << 24;
    private const int kNumModelBits = 11;
    private const uint kBitModelTotal = 1u << kNumModelBits;
    private const int kNumMoveBits = 5;

    private static byte ReadByte(byte[] buf, ref int pos, string which)
    {
        // Reads one byte and advances pos. Running past the end throws InvalidDataException naming
        // the stream given in which.
        if (pos >= buf.Length) throw new InvalidDataException("BCJ2 의 " + which + " 흐름이 모자랍니다");
        return buf[pos++];
    }
}
