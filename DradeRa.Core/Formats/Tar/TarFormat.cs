/*
 * Reads and writes 512-byte tar headers in the USTAR layout. Parse slices fixed fields out of a
 * block and decodes numbers with ParseOctal or TryParseSize, which accept octal text or a binary
 * form flagged by the top bit. It checks the stored checksum against both unsigned and signed byte
 * sums, and treats an all-zero block as the end marker. BuildHeader goes the other way: it splits
 * long paths into prefix and name, writes octal fields, and computes the checksum last over a
 * block whose checksum field holds spaces.
 */
namespace DradeRa.Core.Formats.Tar;

public static class TarFormat
{
    public const int BlockSize = 512;

    public static long ParseOctal(System.ReadOnlySpan<byte> field)
    {
        if (field.IsEmpty) return 0;
        // With the top bit set, the field is binary: the low 7 bits of byte 0, then the remaining
        // bytes big-endian. For example, 80 00 01 00 gives 256.
        if ((field[0] & 0x80) != 0)
        {
            long value = field[0] & 0x7F;
            for (int i = 1; i < field.Length; i++)
                value = (value << 8) | field[i];
            return value;
        }
        long result = 0;
        for (int i = 0; i < field.Length; i++)
        {
            byte b = field[i];
            // Spaces and NULs are skipped wherever they occur, and the first other non-octal byte
            // ends the number: "0000644\0" gives 420.
            if (b == ' ' || b == 0) continue;
            if (b < '0' || b > '7') break;
            result = (result * 8) + (b - '0');
        }
        return result;
    }

    public static void WriteOctal(System.Span<byte> dst, int offset, int fieldLength, long value)
    {
        // Negative values are written as zero.
        if (value < 0) value = 0;
        int eff = fieldLength - 1;
        char[] buf = new char[eff];
        long v = value;
        // This writes fieldLength - 1 digits, zero-padded on the left, and drops any higher digits
        // that do not fit. Field length 8 with value 420 gives "0000644" followed by a NUL.
        for (int i = eff - 1; i >= 0; i--)
        {
            buf[i] = (char)('0' + (v % 8));
            v /= 8;
        }
        for (int i = 0; i < eff; i++)
            dst[offset + i] = (byte)buf[i];
        dst[offset + eff] = 0;
    }

    public static int ComputeChecksum(System.ReadOnlySpan<byte> block)
    {
        if (block.Length != BlockSize) return 0;
        int sum = 0;
        for (int i = 0; i < block.Length; i++)
        {
            // The eight checksum bytes count as spaces, 8 × 0x20 = 256, whatever they hold.
            if (i is >= 148 and < 156)
                sum += 0x20;
            else
                sum += block[i];
        }
        return sum;
    }

    public static int ComputeSignedChecksum(System.ReadOnlySpan<byte> block)
    {
        if (block.Length != BlockSize) return 0;
        int sum = 0;
        for (int i = 0; i < block.Length; i++)
        {
            if (i is >= 148 and < 156)
                sum += 0x20;
            else
                sum += (sbyte)block[i];
        }
        return sum;
    }

    public static bool TryParseSize(System.ReadOnlySpan<byte> field, out long value)
    {
        value = 0;
        if (field.IsEmpty) return true;
        if ((field[0] & 0x80) != 0)
        {
            // Only a first byte of exactly 0x80 is accepted, so no other flag bits and no negative
            // values.
            if (field[0] != 0x80) return false;
            // Only the last 8 bytes may carry the value; any bytes before them must be zero. In a
            // 12-byte field, bytes 1 to 3 must be zero and bytes 4 to 11 are read.
            int firstSignificant = System.Math.Max(1, field.Length - 8);
            for (int i = 1; i < firstSignificant; i++)
            {
                if (field[i] != 0) return false;
            }
            // The top bit of the first significant byte must be clear so the value fits a
            // non-negative long.
            if (field.Length >= 9 && (field[firstSignificant] & 0x80) != 0) return false;
            long v = 0;
            for (int i = firstSignificant; i < field.Length; i++)
                v = (v << 8) | field[i];
            value = v;
            return true;
        }
        else
        {
            long result = 0;
            int i = 0;
            // One leading NUL and then leading spaces are allowed before the digits.
            if (field[0] == 0) { i = 1; }
            while (i < field.Length && field[i] == ' ') i++;
            while (i < field.Length && field[i] >= '0' && field[i] <= '7')
            {
                // Checking before the 3-bit shift keeps the result below 2^63; for example,
                // "00000001750\0" gives 1000.
                if (result > (1L << 60) - 1) return false;
                result = (result << 3) | (field[i] - '0');
                i++;
            }
            while (i < field.Length && field[i] != 0)
            {
                // After the digits, only spaces may come before a NUL or the end of the field;
                // anything else makes the size invalid.
                if (field[i] != ' ') return false;
                i++;
            }
            value = result;
            return true;
        }
    }

    public static bool IsEndBlock(System.ReadOnlySpan<byte> block)
    {
        if (block.Length != BlockSize) return false;
        for (int i = 0; i < block.Length; i++)
            if (block[i] != 0) return false;
        return true;
    }

    public static TarHeader? Parse(System.ReadOnlySpan<byte> block)
    {
        // A block of the wrong length and the all-zero end marker both yield null.
        if (block.Length != BlockSize) return null;
        if (IsEndBlock(block)) return null;

        var h = new TarHeader
        {
            Name = ReadNullTerminatedString(block, 0, 100),
            NameBytes = ReadNullTerminatedBytes(block, 0, 100),
            Prefix = ReadNullTerminatedString(block, 345, 155),
            PrefixBytes = ReadNullTerminatedBytes(block, 345, 155),
            LinkName = ReadNullTerminatedString(block, 157, 100),
            LinkNameBytes = ReadNullTerminatedBytes(block, 157, 100),
            Mode = (int)ParseOctal(block[100..108]),
        };

        // An unreadable size is stored as 0, with SizeValid false.
        h.SizeValid = TryParseSize(block[124..136], out long parsedSize);
        h.Size = h.SizeValid ? parsedSize : 0;
        h.ModifiedUnix = ParseOctal(block[136..148]);

        byte typeFlag = block[156];
        // Flags not listed here, and the D, M and N flags, still give a header; unknown flags read
        // as File.
        h.Type = typeFlag switch
        {
            0x00 or (byte)'0' or (byte)'7' => TarEntryType.File,
            (byte)'5' => TarEntryType.Directory,
            (byte)'1' => TarEntryType.HardLink,
            (byte)'2' => TarEntryType.SymLink,
            (byte)'L' => TarEntryType.LongName,
            (byte)'K' => TarEntryType.LongLink,
            (byte)'g' or (byte)'x' => TarEntryType.PaxHeader,
            (byte)'S' => TarEntryType.GnuSparse,
            (byte)'3' => TarEntryType.CharDevice,
            (byte)'4' => TarEntryType.BlockDevice,
            (byte)'6' => TarEntryType.Fifo,
            (byte)'V' => TarEntryType.VolumeLabel,
            (byte)'D' or (byte)'M' or (byte)'N' => TarEntryType.Other,
            _ => TarEntryType.File,
        };

        // For GNU sparse headers only, byte 482 says whether extended sparse headers follow.
        h.SparseExtended = h.Type == TarEntryType.GnuSparse && block[482] != 0;

        long storedChecksum = ParseOctal(block[148..156]);
        int computed = ComputeChecksum(block);
        h.ChecksumValid = storedChecksum == computed || storedChecksum == ComputeSignedChecksum(block);

        return h;
    }

    private static string ReadNullTerminatedString(System.ReadOnlySpan<byte> block, int offset, int length)
    {
        int end = offset + length;
        int realEnd = -1;
        for (int i = offset; i < end; i++)
        {
            if (block[i] == 0) { realEnd = i; break; }
        }
        // The field ends at its first NUL, or fills its whole length if it has none.
        int len = realEnd >= 0 ? realEnd - offset : length;
        if (len <= 0) return string.Empty;
        return System.Text.Encoding.UTF8.GetString(block.Slice(offset, len));
    }

    public static byte[] ReadNullTerminatedBytes(System.ReadOnlySpan<byte> block, int offset, int length)
    {
        // An out-of-range request returns an empty array instead of throwing.
        if (offset < 0 || length < 0 || offset + length > block.Length) return System.Array.Empty<byte>();
        int end = offset + length;
        int realEnd = -1;
        for (int i = offset; i < end; i++)
        {
            if (block[i] == 0) { realEnd = i; break; }
        }
        int len = realEnd >= 0 ? realEnd - offset : length;
        if (len <= 0) return System.Array.Empty<byte>();
        return block.Slice(offset, len).ToArray();
    }

    public static byte[] BuildHeader(string fullName, long size, long modifiedUnix, int mode, TarEntryType type)
    {
        var block = new byte[BlockSize];

        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(fullName);
        string prefixStr = string.Empty;
        string shortName = fullName;

        // USTAR: 경로를 prefix(155) + name(100) 으로 쪼갠다. 100바이트에 다 들어가면 그대로 쓴다.
        if (nameBytes.Length > 100)
        {
            // The path is split at its last '/'. A slash at index 0, or no slash at all, leaves
            // the whole name, and it is then cut to 100 bytes.
            int cut = fullName.LastIndexOf('/');
            if (cut > 0)
            {
                prefixStr = fullName.Substring(0, cut);
                shortName = fullName.Substring(cut + 1);
            }
        }

        byte[] shortNameBytes = System.Text.Encoding.UTF8.GetBytes(shortName);
        if (shortNameBytes.Length > 100) shortNameBytes = shortNameBytes.AsSpan(0, 100).ToArray();
        shortNameBytes.CopyTo(block.AsSpan(0, 100));

        byte[] prefixBytes = System.Text.Encoding.UTF8.GetBytes(prefixStr);
        if (prefixBytes.Length > 155) prefixBytes = prefixBytes.AsSpan(0, 155).ToArray();
        prefixBytes.CopyTo(block.AsSpan(345, 155));

        WriteOctal(block, 100, 8, mode);
        WriteOctal(block, 108, 8, 0);
        WriteOctal(block, 116, 8, 0);

        // 디렉토리 항목의 크기는 0 으로 쓴다.
        long storedSize = size;
        // Directory entries are written with size 0.
        if (type == TarEntryType.Directory) storedSize = 0;
        WriteOctal(block, 124, 12, storedSize);

        WriteOctal(block, 136, 12, modifiedUnix);

        // Types without a flag of their own are written as '0', which means a regular file.
        byte typeFlag = type switch
        {
            TarEntryType.File => (byte)'0',
            TarEntryType.Directory => (byte)'5',
            TarEntryType.HardLink => (byte)'1',
            TarEntryType.SymLink => (byte)'2',
            TarEntryType.LongName => (byte)'L',
            TarEntryType.PaxHeader => (byte)'x',
            TarEntryType.Other => (byte)'0',
            _ => (byte)'0',
        };
        block[156] = typeFlag;

        // Writes the USTAR magic "ustar" with its NUL and version "00", which Parse does not
        // check.
        block[257] = (byte)'u';
        block[258] = (byte)'s';
        block[259] = (byte)'t';
        block[260] = (byte)'a';
        block[261] = (byte)'r';
        block[262] = 0;
        block[263] = (byte)'0';
        block[264] = (byte)'0';

        // The checksum field must hold spaces while summing, matching what ComputeChecksum assumes
        // for those bytes.
        for (int i = 148; i < 156; i++) block[i] = (byte)' ';
        int checksum = ComputeChecksum(block);
        // Six digits and a NUL go into the first 7 bytes, and the 8th byte is a space.
        WriteOctal(block, 148, 7, checksum);
        block[155] = (byte)' ';
        return block;
    }

    public static long RoundUpToBlock(long size)
    {
        // Rounds up to whole blocks: 1 gives 512, 512 gives 512, 513 gives 1024, and zero or less
        // gives 0.
        if (size <= 0) return 0;
        return ((size + BlockSize - 1) / BlockSize) * BlockSize;
    }
}
