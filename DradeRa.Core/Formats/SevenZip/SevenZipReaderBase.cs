/*
 * Walks a fixed window of a byte array, from start for length bytes, decoding the primitive fields
 * of a 7z header: little-endian integers, variable-length numbers, bit vectors and UTF-16 names.
 * Every read advances one shared cursor and first checks it against the window end. It throws
 * InvalidDataException rather than reading past the end, so a truncated header fails before any
 * partial value is returned.
 */
namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 7z 머리(header) 바이트를 차례로 읽습니다.
/// </summary>
public sealed class SevenZipReaderBase
{
    private readonly byte[] _data;
    private int _pos;
    private readonly int _end;
    private readonly int _start;

    public SevenZipReaderBase(byte[] data, int start, int length)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        if (start < 0 || length < 0 || start + length > data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(start));
        }
        _data = data;
        _start = start;
        _pos = start;
        _end = start + length;
    }

    /// <summary>
    /// The cursor may be set anywhere from start to end inclusive; the end itself means nothing is
    /// left to read.
    /// </summary>
    public int Position
    {
        get => _pos;
        set
        {
            if (value < _start || value > _end)
            {
                throw new InvalidDataException("7z 머리가 끊겼습니다");
            }
            _pos = value;
        }
    }

    public int End => _end;

    public int Remaining => _end - _pos;

    public byte ReadByte()
    {
        if (_pos >= _end)
        {
            throw new InvalidDataException("7z 머리가 끊겼습니다");
        }
        return _data[_pos++];
    }

    public void Skip(int count)
    {
        if (count < 0 || count > _end - _pos)
        {
            throw new InvalidDataException("7z 머리가 끊겼습니다");
        }
        _pos += count;
    }

    /// <summary>
    /// 리틀 엔디안 32비트 값
    /// </summary>
    public uint ReadUInt32()
    {
        if (_pos + 4 > _end)
        {
            throw new InvalidDataException("7z 머리가 끊겼습니다");
        }
        uint v = (uint)(_data[_pos]
            | (_data[_pos + 1] << 8)
            | (_data[_pos + 2] << 16)
            | (_data[_pos + 3] << 24));
        _pos += 4;
        return v;
    }

    public ulong ReadUInt64()
    {
        if (_pos + 8 > _end)
        {
            throw new InvalidDataException("7z 머리가 끊겼습니다");
        }
        ulong v = ((ulong)_data[_pos] |
                   ((ulong)_data[_pos + 1] << 8) |
                   ((ulong)_data[_pos + 2] << 16) |
                   ((ulong)_data[_pos + 3] << 24) |
                   ((ulong)_data[_pos + 4] << 32) |
                   ((ulong)_data[_pos + 5] << 40) |
                   ((ulong)_data[_pos + 6] << 48) |
                   ((ulong)_data[_pos + 7] << 56));
        _pos += 8;
        return v;
    }

    /// <summary>
    /// Each leading 1 bit of the first byte announces one more little-endian byte, and the bits
    /// below the first 0 supply the top of the value. Example: for 0x81 0x2C the reader takes 0x2C,
    /// stops at the 0x40 bit, and adds (0x81 &amp; 0x3F) &lt;&lt; 8, giving 300. A first byte of
    /// 0xFF takes all eight following bytes as the value.
    /// </summary>
    public ulong ReadNumber()
    {
        byte firstByte = ReadByte();
        byte mask = 0x80;
        ulong value = 0;

        for (int i = 0; i < 8; i++)
        {
            if ((firstByte & mask) == 0)
            {
                ulong highPart = (ulong)(firstByte & (mask - 1));
                value |= highPart << (8 * i);
                return value;
            }
            value |= (ulong)ReadByte() << (8 * i);
            mask >>= 1;
        }
        return value;
    }

    /// <summary>
    /// Rejects anything above int.MaxValue, so callers can use the result as a count or index.
    /// </summary>
    public int ReadNum()
    {
        ulong value = ReadNumber();
        if (value > 0x7FFFFFFF)
        {
            throw new InvalidDataException("7z 머리의 숫자가 너무 큽니다");
        }
        return (int)value;
    }

    /// <summary>
    /// Bits are taken from the high bit of each byte downward; count 10 reads two bytes, using all
    /// of the first and the top two bits of the second. The length check runs before allocation, so
    /// an oversized count fails without creating a large array.
    /// </summary>
    public bool[] ReadBitVector(int count)
    {
        if (count < 0 || (count + 7L) / 8 > _end - _pos)
        {
            throw new InvalidDataException("7z 머리가 끊겼습니다");
        }
        var result = new bool[count];
        byte current = 0;
        byte mask = 0;
        for (int i = 0; i < count; i++)
        {
            if (mask == 0)
            {
                current = ReadByte();
                mask = 0x80;
            }
            result[i] = (current & mask) != 0;
            mask >>= 1;
        }
        return result;
    }

    /// <summary>
    /// A nonzero lead byte means every item is set and no bit bytes follow; a zero lead byte is
    /// followed by an explicit bit vector.
    /// </summary>
    public bool[] ReadBoolVector(int count)
    {
        if (ReadByte() != 0)
        {
            if (count < 0 || count > (_end - _pos + 1L) * 8)
            {
                throw new InvalidDataException("7z 머리가 끊겼습니다");
            }
            var all = new bool[count];
            for (int i = 0; i < count; i++)
            {
                all[i] = true;
            }
            return all;
        }
        return ReadBitVector(count);
    }

    /// <summary>
    /// Each name is UTF-16LE ending in a two-byte zero, so count can be at most byteLength / 2
    /// because every name needs at least its terminator. The names must use up the span exactly;
    /// for example, "a" alone needs byteLength 4 (61 00 00 00).
    /// </summary>
    public string[] ReadNames(int byteLength, int count)
    {
        if (byteLength < 0 || byteLength > _end - _pos || (byteLength & 1) != 0 || count < 0 || count > byteLength / 2)
        {
            throw new InvalidDataException("7z 머리의 이름 칸이 이상합니다");
        }
        var names = new string[count];
        int p = _pos;
        int limit = _pos + byteLength;
        for (int i = 0; i < count; i++)
        {
            int start = p;
            while (true)
            {
                if (p + 2 > limit)
                {
                    throw new InvalidDataException("7z 머리의 이름 칸이 이상합니다");
                }
                if (_data[p] == 0 && _data[p + 1] == 0)
                {
                    break;
                }
                p += 2;
            }
            names[i] = System.Text.Encoding.Unicode.GetString(_data, start, p - start);
            p += 2;
        }
        if (p != limit)
        {
            throw new InvalidDataException("7z 머리의 이름 칸이 이상합니다");
        }
        _pos = limit;
        return names;
    }

    /// <summary>
    /// Decodes the whole span as UTF-16LE and strips trailing NUL characters, so a terminator
    /// inside the span does not appear in the result.
    /// </summary>
    public string ReadName(int byteLength)
    {
        if (byteLength < 0 || byteLength > _end - _pos)
        {
            throw new InvalidDataException("7z 머리가 끊겼습니다");
        }
        string name = System.Text.Encoding.Unicode.GetString(_data, _pos, byteLength);
        _pos += byteLength;
        return name.TrimEnd('\0');
    }
}
