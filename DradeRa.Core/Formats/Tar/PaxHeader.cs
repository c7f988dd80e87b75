/*
 * Reads and writes PAX extended-header records, each a line of "decimal length, space, key=value,
 * newline" whose length counts the whole line. Parse walks the payload one record at a time, using
 * each length to jump to the next. ParseTime turns a seconds value with an optional fraction into
 * a UTC DateTime. BuildRecord works out the length prefix, which must count its own digits.
 * NeedsPax and MakePaxEntryName decide when a path needs such a header and what the header entry
 * is called.
 */
using System.Text;

namespace DradeRa.Core.Formats.Tar;

/// <summary>
/// PAX 확장 머리(POSIX.1-2001).
/// 긴 이름·UTF-8·sub-second 시간을 "이름=값" 줄로 담는다.
/// 각 줄은 "길이 이름=값\n" 꼴인데 길이는 그 줄 전체(숫자·공백·줄바꿈 포함)의 바이트 수다.
/// </summary>
public static class PaxHeader
{
    /// <summary>이름·값 쌍을 읽는다. 줄이 어긋나면 거기서 멈추고 여지껏 읽은 것만 돌려준다.</summary>
    public static Dictionary<string, string> Parse(ReadOnlySpan<byte> payload)
    {
        var r = new Dictionary<string, string>();
        int i = 0;
        while (i < payload.Length)
        {
            // The length prefix runs from the record start up to the first space; with no space
            // left, nothing more can be read.
            int sp = payload.Slice(i).IndexOf((byte)' ');
            int ab = sp < 0 ? -1 : i + sp;
            if (ab == -1)
            {
                break;
            }

            int len = 0;
            bool num = true;
            for (int k = i; k < ab; k++)
            {
                byte b = payload[k];
                if (b < (byte)'0' || b > (byte)'9')
                {
                    num = false;
                    break;
                }

                len = (len * 10) + (b - '0');
            }

            // An empty prefix gives len 0 and stops here, as does a length running past the
            // payload, so i always moves forward by at least one byte and the loop ends.
            if (!num || len < 1 || i + len > payload.Length)
            {
                break;
            }

            int end = i + len;
            // The '=' search spans the rest of the payload, so an '=' past this record's end means
            // the record has no key and is skipped, while i still advances by its length.
            int eq = payload.Slice(ab + 1).IndexOf((byte)'=');
            int eqAbs = eq < 0 ? -1 : ab + 1 + eq;
            if (eqAbs != -1 && eqAbs < end)
            {
                int keyStart = ab + 1;
                int keyLen = eqAbs - keyStart;
                int valStart = eqAbs + 1;
                int valEnd = end;
                // Only one trailing newline is dropped; a record without one keeps its last byte
                // in the value.
                if (valEnd > i && payload[valEnd - 1] == (byte)'\n')
                {
                    valEnd--;
                }

                int valLen = valEnd - valStart;
                string key = Encoding.UTF8.GetString(payload.Slice(keyStart, keyLen));
                string val = Encoding.UTF8.GetString(payload.Slice(valStart, valLen));
                // A repeated key keeps the later value.
                r[key] = val;
            }

            i = end;
        }

        return r;
    }

    /// <summary>
    /// 시간 값. sub-second("...")·선행 0(037)·큰 수를 안전하게 처리한다.
    /// 너무 작거나 큰 수는 null.
    /// </summary>
    public static DateTime? ParseTime(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        string v = value.Trim();
        int dot = v.IndexOf('.');
        string secPart = dot >= 0 ? v.Substring(0, dot) : v;
        string frac = dot >= 0 ? v.Substring(dot + 1) : string.Empty;
        // NumberStyles.None rejects signs and surrounding whitespace in the number, so "-5" or "0"
        // gives null, while leading zeros such as "037" parse as 37.
        if (!long.TryParse(secPart, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long secs) || secs <= 0 || secs > 253402300799L)
        {
            return null;
        }

        long fracTicks = 0;
        // One tick is 100 ns, so the first fraction digit is worth 1,000,000 ticks and only seven
        // digits count; "1.25" adds 2,500,000 ticks to one second, and digits after the seventh
        // are not checked.
        long scale = 1000000;
        for (int k = 0; k < frac.Length && scale > 0; k++, scale /= 10)
        {
            if (frac[k] < '0' || frac[k] > '9')
            {
                return null;
            }

            fracTicks += (frac[k] - '0') * scale;
        }

        return DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime.AddTicks(fracTicks);
    }

    /// <summary>한 줄 "길이 키=값\n" 을 만든다.</summary>
    public static byte[] BuildRecord(string key, string value)
    {
        key ??= string.Empty;
        value ??= string.Empty;
        byte[] kb = Encoding.UTF8.GetBytes(key);
        byte[] vb = Encoding.UTF8.GetBytes(value);
        // Counts the key, '=', the value, the space after the length and the final newline.
        int core = kb.Length + 1 + vb.Length + 1 + 1;
        int nd = 1;
        int total;
        // The length's digit count changes the total it describes, so this repeats until they
        // agree: with core 9, one digit gives 10, which needs two digits, giving 11, which is
        // stable.
        while (true)
        {
            total = nd + core;
            int alt = total.ToString(System.Globalization.CultureInfo.InvariantCulture).Length;
            if (alt == nd)
            {
                break;
            }

            nd = alt;
        }

        var rec = new byte[total];
        string digits = total.ToString(System.Globalization.CultureInfo.InvariantCulture);
        int p = 0;
        for (int k = 0; k < digits.Length; k++)
        {
            rec[p++] = (byte)digits[k];
        }

        rec[p++] = (byte)' ';
        Array.Copy(kb, 0, rec, p, kb.Length);
        p += kb.Length;
        rec[p++] = (byte)'=';
        Array.Copy(vb, 0, rec, p, vb.Length);
        p += vb.Length;
        rec[p] = (byte)'\n';
        return rec;
    }

    /// <summary>path 확장 한 줄을 만든다.</summary>
    public static byte[] BuildPathRecord(string path)
    {
        return BuildRecord("path", path);
    }

    /// <summary>PaxHeader 머리 항목의 이름. 항목이 있는 디렉터리 아래 PaxHeader/ 에 둔다.</summary>
    public static string MakePaxEntryName(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "PaxHeader/unnamed";
        }

        // Backslashes become slashes and all trailing slashes go, so "a\b\" yields "a/PaxHeader/b"
        // and "a/" yields "PaxHeader/a".
        string cl = path.Replace("\\", "/");
        if (cl.EndsWith("/", StringComparison.Ordinal))
        {
            cl = cl.TrimEnd('/');
        }

        int slash = cl.LastIndexOf('/');
        if (slash == -1)
        {
            return "PaxHeader/" + cl;
        }

        string parent = cl.Substring(0, slash);
        string leaf = cl.Substring(slash + 1);
        return parent + "/PaxHeader/" + leaf;
    }

    /// <summary>긴 이름이나 유니코드가 필요한지. ASCII 이고 100바이트 이하면 옛 머리에 그대로 쓰면 된다.</summary>
    public static bool NeedsPax(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // The 100-byte limit is measured in UTF-8 bytes, not chars, and any char above 127 also
        // needs PAX even when the path is short.
        if (Encoding.UTF8.GetBytes(path!).Length > 100)
        {
            return true;
        }

        for (int i = 0; i < path.Length; i++)
        {
            if (path[i] > 127)
            {
                return true;
            }
        }

        return false;
    }
}
