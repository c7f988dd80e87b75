/*
 * Extracts the capture time from a JPEG's EXIF data and formats it as text. Read walks the JPEG
 * segments up to the start-of-scan marker to find an APP1 segment with the "Exif\0\0" identifier,
 * then checks the TIFF header after it. FindDateTime searches IFD0 and, when needed, the Exif
 * sub-IFD, using ReadAscii to pull out the string, and TryParseDateTime splits that string into
 * numbers. Failures set Ok false and an Error message on the shared result object rather than
 * throwing. Format turns a successful result into a file-name style string.
 */
using System.Globalization;
using System.Text;

namespace DradeRa.Core.Formats.Images;

public static class ExifDate
{
    public static ExifDateResult Read(byte[] jpeg)
    {
        var result = new ExifDateResult();
        // Fewer than 4 bytes cannot hold the start marker plus one more marker. A null input gives
        // an error result rather than an exception.
        if (jpeg == null || jpeg.Length < 4)
        {
            result.Ok = false;
            result.Error = "그림 파일이 아닙니다";
            return result;
        }
        if (jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            result.Ok = false;
            result.Error = "JPEG 이 아닙니다";
            return result;
        }
        int i = 2;
        int? exifBase = null;
        while (i + 1 < jpeg.Length)
        {
            // Bytes other than FF, such as fill or stray bytes, are skipped one by one until the
            // next marker.
            if (jpeg[i] != 0xFF)
            {
                i++;
                continue;
            }
            int marker = jpeg[i + 1];
            // The start and end markers carry no length field, so only their 2 bytes are skipped.
            if (marker == 0xD8 || marker == 0xD9)
            {
                i += 2;
                continue;
            }
            // Start-of-scan begins the image data, where marker scanning stops. The scan also
            // stops when the length bytes are missing.
            if (marker == 0xDA || i + 3 >= jpeg.Length)
            {
                break;
            }
            // The big-endian length counts its own 2 bytes but not the marker. For example, FF E1
            // at i=2 with length 0x0010 puts the next marker at 20.
            int segLen = (jpeg[i + 2] << 8) | jpeg[i + 3];
            // i + 10 <= length ensures that the six identifier bytes at i+4..i+9 exist.
            if (marker == 0xE1 && segLen >= 8 && i + 10 <= jpeg.Length)
            {
                bool isExif = true;
                for (int k = 0; k < 6; k++)
                {
                    if (jpeg[i + 4 + k] != (byte)"Exif\0\0"[k])
                    {
                        isExif = false;
                        break;
                    }
                }
                if (isExif)
                {
                    // Every EXIF offset is relative to the TIFF header, which begins right after
                    // the identifier. For example, APP1 at offset 2 gives tiffBase 12.
                    exifBase = i + 4 + 6;
                    break;
                }
            }
            // An APP1 segment without the EXIF identifier is skipped like any other segment.
            i += 2 + segLen;
        }
        if (exifBase == null)
        {
            result.Ok = false;
            result.Error = "찍은 날짜가 없습니다";
            return result;
        }
        int tiffBase = exifBase.Value;
        // The TIFF header needs 8 bytes: byte order, magic number and first IFD offset.
        if (tiffBase + 8 > jpeg.Length)
        {
            result.Ok = false;
            result.Error = "EXIF 를 읽을 수 없습니다";
            return result;
        }
        bool littleEndian;
        // "II" means little-endian and "MM" big-endian, and every later multi-byte read follows
        // this choice.
        if (jpeg[tiffBase] == (byte)'I' && jpeg[tiffBase + 1] == (byte)'I')
        {
            littleEndian = true;
        }
        else if (jpeg[tiffBase] == (byte)'M' && jpeg[tiffBase + 1] == (byte)'M')
        {
            littleEndian = false;
        }
        else
        {
            result.Ok = false;
            result.Error = "EXIF 를 읽을 수 없습니다";
            return result;
        }
        int magic = littleEndian
            ? (jpeg[tiffBase + 2] | (jpeg[tiffBase + 3] << 8))
            : ((jpeg[tiffBase + 2] << 8) | jpeg[tiffBase + 3]);
        // 42 is the TIFF magic number.
        if (magic != 0x002A)
        {
            result.Ok = false;
            result.Error = "EXIF 를 읽을 수 없습니다";
            return result;
        }
        // The offset is relative to tiffBase, not to the start of the file.
        int firstIfdOffset = littleEndian
            ? (jpeg[tiffBase + 4] | (jpeg[tiffBase + 5] << 8) | (jpeg[tiffBase + 6] << 16) | (jpeg[tiffBase + 7] << 24))
            : ((jpeg[tiffBase + 4] << 24) | (jpeg[tiffBase + 5] << 16) | (jpeg[tiffBase + 6] << 8) | jpeg[tiffBase + 7]);
        string? raw = FindDateTime(jpeg, tiffBase, firstIfdOffset, littleEndian, result);
        if (raw == null)
        {
            return result;
        }
        // Raw holds the trimmed text, which the range error message quotes.
        result.Raw = raw.Trim();
        if (!TryParseDateTime(raw, result))
        {
            return result;
        }
        // Month and day are checked only against fixed ranges, and the time fields are not
        // range-checked.
        if (result.Month < 1 || result.Month > 12 || result.Day < 1 || result.Day > 31)
        {
            result.Ok = false;
            result.Error = "날짜가 이상합니다: " + result.Raw;
            return result;
        }
        result.Ok = true;
        return result;
    }

    private static string? FindDateTime(byte[] data, int tiffBase, int ifdOffset, bool littleEndian, ExifDateResult result)
    {
        // The IFD needs 2 bytes for its entry count. Negative offsets, from a 32-bit field with
        // its high bit set, are rejected too.
        if (ifdOffset < 0 || ifdOffset > data.Length - tiffBase - 2)
        {
            result.Ok = false;
            result.Error = "EXIF 를 읽을 수 없습니다";
            return null;
        }
        int ifdAbs = tiffBase + ifdOffset;
        int entryCount = littleEndian
            ? (data[ifdAbs] | (data[ifdAbs + 1] << 8))
            : ((data[ifdAbs] << 8) | data[ifdAbs + 1]);

        string? dateTimeOriginal = null;
        string? dateTime = null;
        int? exifSubIfdOffset = null;

        // Each entry is 12 bytes: tag 2, type 2, count 4, and value-or-offset 4. The type field is
        // never read.
        for (int k = 0; k < entryCount; k++)
        {
            int entryAbs = ifdAbs + 2 + k * 12;
            // An entry that does not fully fit fails the whole read, even if a date was already
            // found.
            if (entryAbs + 12 > data.Length)
            {
                result.Ok = false;
                result.Error = "EXIF 를 읽을 수 없습니다";
                return null;
            }
            int tag = littleEndian
                ? (data[entryAbs] | (data[entryAbs + 1] << 8))
                : ((data[entryAbs] << 8) | data[entryAbs + 1]);
            int count = (int)(littleEndian
                ? (data[entryAbs + 4] | (data[entryAbs + 5] << 8) | (data[entryAbs + 6] << 16) | (data[entryAbs + 7] << 24))
                : ((data[entryAbs + 4] << 24) | (data[entryAbs + 5] << 16) | (data[entryAbs + 6] << 8) | data[entryAbs + 7]));
            int valueOffset = entryAbs + 8;

            // 0x8769 points to the Exif sub-IFD, 0x9003 is DateTimeOriginal and 0x0132 is
            // DateTime.
            if (tag == 0x8769)
            {
                exifSubIfdOffset = littleEndian
                    ? (data[valueOffset] | (data[valueOffset + 1] << 8) | (data[valueOffset + 2] << 16) | (data[valueOffset + 3] << 24))
                    : ((data[valueOffset] << 24) | (data[valueOffset + 1] << 16) | (data[valueOffset + 2] << 8) | data[valueOffset + 3]);
            }
            else if (tag == 0x9003)
            {
                // A repeated tag overwrites the earlier value.
                dateTimeOriginal = ReadAscii(data, tiffBase, valueOffset, count, littleEndian);
                if (dateTimeOriginal == null)
                {
                    result.Ok = false;
                    result.Error = "EXIF 를 읽을 수 없습니다";
                    return null;
                }
            }
            else if (tag == 0x0132)
            {
                dateTime = ReadAscii(data, tiffBase, valueOffset, count, littleEndian);
                if (dateTime == null)
                {
                    result.Ok = false;
                    result.Error = "EXIF 를 읽을 수 없습니다";
                    return null;
                }
            }
        }

        // The order of preference is DateTimeOriginal in IFD0, then DateTimeOriginal in the
        // sub-IFD, then DateTime from IFD0. The sub-IFD is searched only when IFD0 lacks
        // DateTimeOriginal.
        string? chosen = dateTimeOriginal;
        if (chosen == null && exifSubIfdOffset.HasValue)
        {
            if (exifSubIfdOffset.Value < 0 || exifSubIfdOffset.Value > data.Length - tiffBase - 2)
            {
                result.Ok = false;
                result.Error = "EXIF 를 읽을 수 없습니다";
                return null;
            }
            int subIfdAbs = tiffBase + exifSubIfdOffset.Value;
            int subCount = littleEndian
                ? (data[subIfdAbs] | (data[subIfdAbs + 1] << 8))
                : ((data[subIfdAbs] << 8) | data[subIfdAbs + 1]);
            for (int k = 0; k < subCount; k++)
            {
                int entryAbs = subIfdAbs + 2 + k * 12;
                if (entryAbs + 12 > data.Length)
                {
                    result.Ok = false;
                    result.Error = "EXIF 를 읽을 수 없습니다";
                    return null;
                }
                int tag = littleEndian
                    ? (data[entryAbs] | (data[entryAbs + 1] << 8))
                    : ((data[entryAbs] << 8) | data[entryAbs + 1]);
                int count = (int)(littleEndian
                    ? (data[entryAbs + 4] | (data[entryAbs + 5] << 8) | (data[entryAbs + 6] << 16) | (data[entryAbs + 7] << 24))
                    : ((data[entryAbs + 4] << 24) | (data[entryAbs + 5] << 16) | (data[entryAbs + 6] << 8) | data[entryAbs + 7]));
                int valueOffset = entryAbs + 8;
                if (tag == 0x9003)
                {
                    // The first 0x9003 entry in the sub-IFD ends the search. If it is unreadable,
                    // the whole read fails even when a DateTime is available.
                    chosen = ReadAscii(data, tiffBase, valueOffset, count, littleEndian);
                    if (chosen != null)
                    {
                        break;
                    }
                    result.Ok = false;
                    result.Error = "EXIF 를 읽을 수 없습니다";
                    return null;
                }
            }
        }
        // Falls back to DateTime, and gives null when neither tag was found.
        return chosen ?? dateTime;
    }

    private static string? ReadAscii(byte[] data, int tiffBase, int valueOffset, int count, bool littleEndian)
    {
        int addr;
        // Values of 4 bytes or fewer sit inline in the entry's value field; longer ones sit at an
        // offset from tiffBase. A 19-character date plus its NUL makes 20, so it is stored at an
        // offset.
        if (count <= 4)
        {
            addr = valueOffset;
        }
        else
        {
            int byte0Rel = littleEndian
                ? (data[valueOffset] | (data[valueOffset + 1] << 8) | (data[valueOffset + 2] << 16) | (data[valueOffset + 3] << 24))
                : ((data[valueOffset] << 24) | (data[valueOffset + 1] << 16) | (data[valueOffset + 2] << 8) | data[valueOffset + 3]);
            // The offset must land inside the data.
            if (byte0Rel < 0 || byte0Rel > data.Length - tiffBase)
            {
                return null;
            }
            addr = tiffBase + byte0Rel;
        }
        // All count bytes must fit after addr. The comparison is written as a subtraction, so the
        // int sum cannot overflow.
        if (count > data.Length - addr)
        {
            return null;
        }
        int len = 0;
        // The text stops at the first NUL or after count bytes, so the terminator is not included.
        while (len < count && data[addr + len] != 0)
        {
            len++;
        }
        return Encoding.ASCII.GetString(data, addr, len);
    }

    private static bool TryParseDateTime(string text, ExifDateResult result)
    {
        // The expected form is YYYY:MM:DD HH:MM:SS, which is exactly 19 characters.
        if (text.Length != 19)
        {
            result.Ok = false;
            result.Error = "날짜 꼴이 이상합니다: " + text;
            return false;
        }

        // Colons must sit at indexes 4, 7, 13 and 16 and a space at index 10. The numbers fill the
        // remaining positions.
        if (text[4] != ':' || text[7] != ':' || text[10] != ' ' || text[13] != ':' || text[16] != ':')
        {
            result.Ok = false;
            result.Error = "날짜 꼴이 이상합니다: " + text;
            return false;
        }

        // NumberStyles.Integer allows leading and trailing white space and a leading sign, so a
        // field such as " 5" parses as 5.
        if (!int.TryParse(text.Substring(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out int year)
            || !int.TryParse(text.Substring(5, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int month)
            || !int.TryParse(text.Substring(8, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int day)
            || !int.TryParse(text.Substring(11, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int hour)
            || !int.TryParse(text.Substring(14, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int minute)
            || !int.TryParse(text.Substring(17, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int second))
        {
            result.Ok = false;
            result.Error = "날짜 꼴이 이상합니다: " + text;
            return false;
        }

        // The fields are written only after all six parse, so a failure leaves them untouched.
        result.Year = year;
        result.Month = month;
        result.Day = day;
        result.Hour = hour;
        result.Minute = minute;
        result.Second = second;
        return true;
    }

    public static string Format(ExifDateResult r, string pattern)
    {
        // A missing or failed result gives an empty string, not null.
        if (r == null || !r.Ok)
        {
            return "";
        }

        if (pattern == null || pattern.Length == 0)
        {
            // The default gives a four-digit year, month and day joined by dashes, then an
            // underscore and six time digits with no separators.
            pattern = "yyyy-MM-dd_HHmmss";
        }

        string result = pattern;
        // Replace is ordinal and case-sensitive, so MM (month) and mm (minute) stay distinct.
        // Since the inserted text is only digits, later replacements cannot touch it. For example,
        // Year 7 becomes "0007". Any other occurrence of these letter pairs in the pattern is
        // replaced too.
        result = result.Replace("yyyy", r.Year.ToString("D4", CultureInfo.InvariantCulture));
        result = result.Replace("MM", r.Month.ToString("D2", CultureInfo.InvariantCulture));
        result = result.Replace("dd", r.Day.ToString("D2", CultureInfo.InvariantCulture));
        result = result.Replace("HH", r.Hour.ToString("D2", CultureInfo.InvariantCulture));
        result = result.Replace("mm", r.Minute.ToString("D2", CultureInfo.InvariantCulture));
        result = result.Replace("ss", r.Second.ToString("D2", CultureInfo.InvariantCulture));
        return result;
    }
}
