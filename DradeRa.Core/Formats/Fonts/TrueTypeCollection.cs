/*
 * Reads TrueType collection files, which pack several fonts behind a 'ttcf' header, and turns one
 * chosen font back into a standalone TrueType byte array. IsCollection checks the tag, Count reads
 * the font count at offset 8, and Unwrap follows the per-font offset list at offset 12 to one
 * font's offset table. Unwrap then rebuilds a file whose table directory points at tables copied
 * one after another. SplitFaceRef and KoreanFaceName work only on strings: the first turns a
 * "file.ttc#n" reference into a path and index for Unwrap, and the second maps English or Korean
 * family names to one Korean name. All numbers are read big-endian.
 */
using System.Globalization;
namespace DradeRa.Core.Formats.Fonts;

// 트루타입 컬렉션(ttcf) — 한 파일에 서체가 여럿 들어 있는 꼴입니다.
public static class TrueTypeCollection
{
    public static bool IsCollection(byte[] data)
    {
        // Twelve bytes is the smallest header that holds the tag, version and font count, so
        // shorter input is never treated as a collection.
        if (data == null || data.Length < 12)
        {
            return false;
        }
        return data[0] == (byte)'t' && data[1] == (byte)'t'
            && data[2] == (byte)'c' && data[3] == (byte)'f';
    }

    // 들어 있는 서체 수 — 컬렉션이 아니면 1, 많아도 64 까지만 셉니다
    public static int Count(byte[] data)
    {
        if (data == null || data.Length < 12)
        {
            return 0;
        }
        if (!IsCollection(data))
        {
            return 1;
        }
        // The font count sits big-endian at offset 8. Holding it as a long keeps the count * 4
        // check below from overflowing.
        long count = U32(data, 8);
        // A zero count, or a count whose offset list would run past the end, gives 0 rather than
        // 1. For example, a count of 5 needs 12 + 20 = 32 bytes.
        if (count <= 0 || 12 + count * 4 > data.Length)
        {
            return 0;
        }
        return (int)Math.Min(count, 64);
    }

    // '서체이름#인덱스'(TTC 서체 주소)를 파일 이름과 서체 번호로 가릅니다.
    // 꼬리표가 없으면 번호는 0 — 낱 서체 파일은 그대로 인덱스 0 입니다
    public static (string path, int index) SplitFaceRef(string faceRef)
    {
        string text = faceRef ?? string.Empty;
        // Only the last '#' counts, so a path with '#' earlier in it still splits at the tail.
        int hash = text.LastIndexOf('#');
        // It splits only when '#' is neither first nor last, the part before it ends in ".ttc" in
        // any case, and the rest is plain digits, since NumberStyles.None rejects signs and
        // spaces. "gulim.ttc#2" gives ("gulim.ttc", 2), while "a.ttf#1" and "b.ttc#-1" come back
        // whole with index 0.
        if (hash > 0 && hash < text.Length - 1
            && text.AsSpan(0, hash).EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(text.AsSpan(hash + 1), NumberStyles.None,
                CultureInfo.InvariantCulture, out int index))
        {
            return (text.Substring(0, hash), index);
        }
        return (text, 0);
    }

    // 한글 서체 이름(영문·한글)을 한글 이름으로 맞춥니다 — 모르는 이름이면
    // 빈 문자열을 돌려줍니다
    public static string KoreanFaceName(string family)
    {
        // Trimming and invariant lower-casing let "Batang " and "BATANG" both reach the "batang"
        // case; the Hangul keys don't change under lower-casing.
        string key = (family ?? string.Empty).Trim().ToLowerInvariant();
        switch (key)
        {
            case "batang":
            case "바탕":
                return "바탕";
            case "batangche":
            case "바탕체":
                return "바탕체";
            case "궁서":
            case "gungsuh":
                return "궁서";
            case "궁서체":
            case "gungsuhche":
                return "궁서체";
            case "굴림":
            case "gulim":
                return "굴림";
            case "굴림체":
            case "gulimche":
                return "굴림체";
            case "돋움":
            case "dotum":
                return "돋움";
            case "돋움체":
            case "dotumche":
                return "돋움체";
            default:
                return string.Empty;
        }
    }

    // 들어 있는 n째 서체를 낱 TTF 바이트로 풉니다 — TTC 가 아니거나
    // 읽을 수 없으면 data 그대로
    public static byte[] Unwrap(byte[] data, int index = 0)
    {
        if (data == null)
        {
            return Array.Empty<byte>();
        }
        if (!IsCollection(data))
        {
            return data;
        }
        try
        {
            long count = U32(data, 8);
            // An index outside the count, or one whose entry in the offset list would end past the
            // data, returns the input unchanged instead of throwing.
            if (index < 0 || index >= count || 12L + (index + 1) * 4L > data.Length)
            {
                return data;
            }
            // Each font in the collection has a 4-byte offset at 12 + index * 4 that points to its
            // own offset table.
            long fontAt = U32(data, 12 + index * 4);
            if (fontAt + 12 > data.Length)
            {
                return data;
            }
            int offsetTable = (int)fontAt;
            // The table count is read at offset 4 of the font's offset table. Its 12-byte header
            // plus 16 bytes per table record must fit inside data.
            int tableCount = U16(data, offsetTable + 4);
            if (offsetTable + 12 + tableCount * 16 > data.Length)
            {
                return data;
            }
            // The directory is copied out first, so both later passes can assign new offsets while
            // still knowing where each table sits in the source.
            var tables = new (byte[] tag, uint sum, uint off, uint len)[tableCount];
            for (int i = 0; i < tableCount; i++)
            {
                int entry = offsetTable + 12 + i * 16;
                if (entry + 16 > data.Length)
                {
                    return data;
                }
                var tag = new byte[4];
                Array.Copy(data, entry, tag, 0, 4);
                tables[i] = (tag, U32(data, entry + 4), U32(data, entry + 8), U32(data, entry + 12));
            }
            // The first pass only sizes the output: the directory comes first, then each table
            // rounded up to a 4-byte boundary. For example, a 13-byte table takes 16 bytes.
            int sfDirSize = 12 + tableCount * 16;
            var sub = new byte[sfDirSize];
            Array.Copy(data, offsetTable, sub, 0, 12);
            int cursor = sfDirSize;
            for (int i = 0; i < tableCount; i++)
            {
                var (tag, sum, _, len) = tables[i];
                int dirAt = i * 16;
                Array.Copy(tag, 0, sub, 12 + dirAt, 4);
                Put32(sub, 12 + dirAt + 4, sum);
                Put32(sub, 12 + dirAt + 8, (uint)cursor);
                Put32(sub, 12 + dirAt + 12, len);
                int padded = (int)((len + 3u) / 4u) * 4;
                cursor += padded;
            }
            // The second pass allocates the exact size and writes the directory again, placing
            // each table right after the previous one. Padding bytes stay zero, and checksums and
            // lengths are kept as read.
            sub = new byte[cursor];
            Array.Copy(data, offsetTable, sub, 0, 12);
            cursor = sfDirSize;
            for (int i = 0; i < tableCount; i++)
            {
                var (tag, sum, off, len) = tables[i];
                int dirAt = i * 16;
                Array.Copy(tag, 0, sub, 12 + dirAt, 4);
                Put32(sub, 12 + dirAt + 4, sum);
                Put32(sub, 12 + dirAt + 8, (uint)cursor);
                Put32(sub, 12 + dirAt + 12, len);
                // If any table's offset plus length runs past the data, the unwrap stops and the
                // original bytes are returned.
                if (off + len > data.Length)
                {
                    return data;
                }
                Array.Copy(data, (long)off, sub, (long)cursor, (int)len);
                cursor += (int)((len + 3u) / 4u) * 4;
            }
            return sub;
        }
        catch
        {
            // Any exception while parsing also falls back to the unchanged input, so callers
            // always get a byte array back.
            return data;
        }
    }

    /// <summary>
    /// These big-endian readers and writers do no bounds checks, so callers check lengths first or
    /// rely on the catch in Unwrap.
    /// </summary>
    private static ushort U16(byte[] d, int at) => (ushort)((d[at] << 8) | d[at + 1]);
    private static uint U32(byte[] d, int at)
        => ((uint)d[at] << 24) | ((uint)d[at + 1] << 16) | ((uint)d[at + 2] << 8) | d[at + 3];
    private static void Put16(byte[] d, int at, ushort value)
    {
        d[at] = (byte)(value >> 8);
        d[at + 1] = (byte)(value & 0xFF);
    }
    private static void Put32(byte[] d, int at, uint value)
    {
        d[at] = (byte)(value >> 24);
        d[at + 1] = (byte)((value >> 16) & 0xFF);
        d[at + 2] = (byte)((value >> 8) & 0xFF);
        d[at + 3] = (byte)(value & 0xFF);
    }
}
