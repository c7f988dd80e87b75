/*
 * Reads a zstd backward bit stream, taking bits from the end of a byte range toward its start.
 * _left counts the bits still below the read position. Each read lowers it, and bits below zero
 * read as zero, so IsExhausted turns true only after more bits were taken than the stream held.
 * Take lifts a little-endian 64-bit window at any bit offset; PeekBits and ReadBits build on it.
 * The two Huffman loops repeat the same window read inline and write their progress back into
 * _left. The Raw members expose the array, start and counter so callers can move the read position
 * themselves.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;

namespace DradeRa.Core.Formats.Zstd;

/// <summary>
/// zstd 의 역방향 비트 흐름 읽기기.
/// 마지막 바이트의 가장 높은 1 비트 바로 아래 칸이 첫 비트이고, 흐름 앞쪽으로 거슬러 읽습니다.
/// 흐름 밖의 비트는 0 으로 읽힙니다.
/// </summary>
public sealed class ZstdReverseBits
{
    private readonly byte[] _data;
    private readonly int _start;
    private readonly int _end;
    private long _left;

    public bool IsExhausted => _left < 0;

    /// <summary>
    /// The last byte must be nonzero because its highest set bit is the end marker, and the data
    /// bits sit below it.
    /// </summary>
    public ZstdReverseBits(byte[] data, int offset, int length)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (length < 1)
        {
            throw new InvalidDataException("zstd 비트 흐름이 비었습니다");
        }

        if (offset < 0 || offset + length > data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        _data = data;
        _start = offset;
        _end = offset + length;

        byte last = data[_end - 1];
        if (last == 0)
        {
            throw new InvalidDataException("zstd 비트 흐름의 마지막 바이트가 0 입니다");
        }

        // The scan walks down from bit 7 and stops at the marker; the zero check above means it
        // always stops at 0 or higher.
        int high = 7;
        while (high >= 0 && ((last >> high) & 1) == 0)
        {
            high--;
        }

        // For example, a length of 3 with a last byte of 0x05 (binary 101) gives a high of 2, so
        // _left is 2*8 + 2 = 18 data bits.
        _left = (length - 1) * 8L + high;
    }

    /// <summary>lo 비트 위치에서 count 비트를 한 번에 읽기 (버퍼 밖 바이트는 0)</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private uint Take(long lo, int count)
    {
        // lo counts bits from _start. It splits into a byte index and a shift of 0 to 7, so a
        // count of up to 32 always fits in the 64-bit window.
        int byteAt = _start + (int)(lo >> 3);
        int shift = (int)(lo & 7);
        ulong raw;
        // The range check uses the whole array rather than _end, so the fast read may pick up
        // bytes past the stream. The mask below drops any of them that lie above the wanted bits.
        if (byteAt + 8 <= _data.Length)
        {
            raw = Unsafe.ReadUnaligned<ulong>(ref _data[byteAt]);
            if (!BitConverter.IsLittleEndian)
            {
                raw = BinaryPrimitives.ReverseEndianness(raw);
            }
        }
        else
        {
            // Near the end of the array, only the bytes that exist are joined; the missing high
            // bytes stay zero.
            raw = 0;
            for (int i = 0; byteAt + i < _data.Length && i < 8; i++)
            {
                raw |= (ulong)_data[byteAt + i] << (8 * i);
            }
        }

        // For example, a shift of 3 with a count of 5 returns bits 3 to 7 of the first byte.
        return (uint)((long)(raw >> shift) & ((1L << count) - 1));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int PeekBits(int count)
    {
        // The next count bits come back as one value with the earliest bit highest, and _left does
        // not move.
        long at = _left - count;
        if (at >= 0)
        {
            return (int)Take(at, count);
        }

        long rest = _left;
        // Once the stream is used up or overrun, every peek returns zero.
        if (rest <= 0)
        {
            return 0;
        }

        // 남은 비트가 모자라면 아래쪽을 0 으로 메웁니다.
        return (int)Take(0, (int)rest) << (int)(count - rest);
    }

    /// <summary>한 갈래 허프만 흐름을 limit 까지 풉니다. 8바이트를 한 번에 읽을 수 있는 동안은 빠른 길로, 나머지는 PeekBits 로 마칩니다.</summary>
    internal void DecodeHuffman(byte[] symbols, byte[] lengths, int max, byte[] outBuf, ref int outPos, int limit)
    {
        // The method works on local copies of the state. _left is written back before the slow
        // loop so that PeekBits sees how far the fast loop got.
        byte[] data = _data;
        int start = _start;
        long left = _left;
        int o = outPos;
        ulong mask = (1UL << max) - 1;
        // fastLimit is the last index from which 8 bytes can be read inside the array.
        int fastLimit = data.Length - 8;

        while (o < limit)
        {
            // byteAt0 is the bit where the max-bit window starts. The fast path stops once that
            // bit would fall before the stream or the 8-byte read would pass the array end.
            long byteAt0 = left - max;
            int byteAt = start + (int)(byteAt0 >> 3);
            if (byteAt0 < 0 || byteAt > fastLimit)
            {
                break;
            }

            ulong raw = Unsafe.ReadUnaligned<ulong>(ref data[byteAt]);
            if (!BitConverter.IsLittleEndian)
            {
                raw = BinaryPrimitives.ReverseEndianness(raw);
            }

            int code = (int)((raw >> (int)(byteAt0 & 7)) & mask);
            int len = lengths[code];
            // A length of 0 marks a table entry with no code, and a length above max cannot come
            // from a max-bit window. Either one is treated as a corrupt stream.
            if (len < 1 || len > max)
            {
                throw new InvalidDataException("zstd 허프만 부호가 망가졌습니다");
            }

            outBuf[o++] = symbols[code];
            // Only len bits are used up; the rest of the peeked window belongs to the next code.
            left -= len;
        }

        _left = left;

        while (o < limit)
        {
            // PeekBits fills missing low bits with zero, so the last codes near the stream start
            // still decode.
            int peek = PeekBits(max);

            int len = peek < lengths.Length ? lengths[peek] : 0;

            if (len < 1 || len > max)
            {
                throw new InvalidDataException("zstd 허프만 부호가 망가졌습니다");
            }

            outBuf[o++] = symbols[peek];
            _left -= len;
        }

        // outPos is only written here, so a throw leaves it at its value on entry.
        outPos = o;
    }

    /// <summary>
    /// 네 갈래 허프만 흐름을 나란히 풉니다. 네 갈래 모두 빠른 길로 읽을 수 있는 동안만 풀고,
    /// 남은 것은 부른 쪽이 한 갈래씩 마칩니다. 리틀 엔디안이 아니면 아무것도 하지 않습니다.
    /// </summary>
    internal static void DecodeHuffman4(ZstdReverseBits r0, ZstdReverseBits r1, ZstdReverseBits r2, ZstdReverseBits r3, byte[] symbols, byte[] lengths, int max, byte[] outBuf, int[] pos, int[] end)
    {
        if (!BitConverter.IsLittleEndian)
        {
            return;
        }

        // All four streams are read from r0's array, so the four readers must wrap the same array.
        byte[] data = r0._data;
        int fastLimit = data.Length - 8;
        ulong mask = (1UL << max) - 1;
        long left0 = r0._left;
        long left1 = r1._left;
        long left2 = r2._left;
        long left3 = r3._left;
        int start0 = r0._start;
        int start1 = r1._start;
        int start2 = r2._start;
        int start3 = r3._start;
        int o0 = pos[0];
        int o1 = pos[1];
        int o2 = pos[2];
        int o3 = pos[3];
        // The loop runs no more rounds than the shortest remaining output. For example, 10, 12, 9
        // and 11 symbols left gives 9 rounds.
        int rounds = Math.Min(Math.Min(end[0] - o0, end[1] - o1), Math.Min(end[2] - o2, end[3] - o3));
        bool broken = false;

        for (int round = 0; round < rounds; round++)
        {
            long at0 = left0 - max;
            long at1 = left1 - max;
            long at2 = left2 - max;
            long at3 = left3 - max;
            // The OR of four longs is negative if any of them is, so one test covers all four
            // streams.
            if ((at0 | at1 | at2 | at3) < 0)
            {
                break;
            }

            int byte0 = start0 + (int)(at0 >> 3);
            int byte1 = start1 + (int)(at1 >> 3);
            int byte2 = start2 + (int)(at2 >> 3);
            int byte3 = start3 + (int)(at3 >> 3);
            if (byte0 > fastLimit || byte1 > fastLimit || byte2 > fastLimit || byte3 > fastLimit)
            {
                break;
            }

            int code0 = (int)((Unsafe.ReadUnaligned<ulong>(ref data[byte0]) >> (int)(at0 & 7)) & mask);
            int code1 = (int)((Unsafe.ReadUnaligned<ulong>(ref data[byte1]) >> (int)(at1 & 7)) & mask);
            int code2 = (int)((Unsafe.ReadUnaligned<ulong>(ref data[byte2]) >> (int)(at2 & 7)) & mask);
            int code3 = (int)((Unsafe.ReadUnaligned<ulong>(ref data[byte3]) >> (int)(at3 & 7)) & mask);
            int len0 = lengths[code0];
            int len1 = lengths[code1];
            int len2 = lengths[code2];
            int len3 = lengths[code3];
            if (len0 < 1 || len1 < 1 || len2 < 1 || len3 < 1 || len0 > max || len1 > max || len2 > max || len3 > max)
            {
                broken = true;
                break;
            }

            outBuf[o0++] = symbols[code0];
            outBuf[o1++] = symbols[code1];
            outBuf[o2++] = symbols[code2];
            outBuf[o3++] = symbols[code3];
            left0 -= len0;
            left1 -= len1;
            left2 -= len2;
            left3 -= len3;
        }

        // Progress is stored before any throw, so pos and each reader match the last round that
        // finished.
        r0._left = left0;
        r1._left = left1;
        r2._left = left2;
        r3._left = left3;
        pos[0] = o0;
        pos[1] = o1;
        pos[2] = o2;
        pos[3] = o3;
        if (broken)
        {
            throw new InvalidDataException("zstd 허프만 부호가 망가졌습니다");
        }
    }

    internal byte[] RawData => _data;

    internal int RawStart => _start;

    /// <summary>
    /// Setting RawLeft moves the read position with no checks; a negative value makes IsExhausted
    /// true.
    /// </summary>
    internal long RawLeft
    {
        get => _left;
        set => _left = value;
    }

    /// <summary>
    /// count 비트를 읽지 않고 지나갑니다.
    /// </summary>
    public void Skip(int count)
    {
        // No bounds check applies here, so skipping past the start makes IsExhausted true.
        _left -= count;
    }

    /// <summary>
    /// count 비트(최대 32)를 읽고 그만큼 지나갑니다. 흐름 앞을 넘는 비트는 0 으로 읽힙니다.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int ReadBits(int count)
    {
        if (count == 0)
        {
            return 0;
        }

        // Casting to uint rejects negative counts in the same comparison.
        if ((uint)count > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        long at = _left - count;
        int raw;
        int value;
        if (at >= 0)
        {
            raw = (int)Take(at, count);
            value = raw;
        }
        else
        {
            if (_left <= 0)
            {
                raw = 0;
                value = 0;
            }
            else
            {
                raw = (int)Take(0, (int)_left);
                // As in PeekBits, the missing low bits are filled with zero.
                value = raw << (int)(count - _left);
            }
        }

        // _left moves by the full count even when bits ran out, so an overrun shows up in
        // IsExhausted.
        _left = at;
        return value;
    }
}
