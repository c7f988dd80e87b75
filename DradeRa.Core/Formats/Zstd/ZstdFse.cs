/*
 * Builds FSE decoding tables, either from normalized counts or for a single repeated symbol, and
 * reads forward bit fields. Build spreads the symbols over 2^tableLog cells. It then gives each
 * cell the number of bits to read and a base state; the next state is that base plus the bits
 * read. ZstdForwardBits reads from the start of a range, lowest bit of each byte first, and counts
 * every bit it takes.
 */
using System;
using System.IO;

namespace DradeRa.Core.Formats.Zstd;

/// <summary>FSE 복호 표. 칸마다 글자, 읽을 비트 수, 다음 상태의 바탕값을 가집니다.</summary>
public sealed class FseTable
{
    public int Log { get; set; }

    public byte[] Symbol { get; set; } = Array.Empty<byte>();

    public byte[] NumBits { get; set; } = Array.Empty<byte>();

    public ushort[] NewState { get; set; } = Array.Empty<ushort>();

    internal ulong[]? Packed;

    internal int PackedRole = -1;

    public FseTable()
    {
    }
}

/// <summary>FSE 표 만들기</summary>
public static class Fse
{
    public const int MaxLog = 15;

    /// <summary>한 글자만 되풀이되는 흐름(RLE)의 표</summary>
    public static FseTable BuildRle(byte symbol)
    {
        // A Log of 0 gives a single state with zero bits, so decoding stays in state 0 and repeats
        // the one symbol.
        FseTable t = new FseTable
        {
            Log = 0,
            Symbol = new byte[1],
            NumBits = new byte[1],
            NewState = new ushort[1],
        };
        t.Symbol[0] = symbol;
        t.NumBits[0] = 0;
        t.NewState[0] = 0;
        return t;
    }

    /// <summary>
    /// 정규화된 셈으로 복호 표를 만듭니다.
    /// </summary>
    public static FseTable Build(short[] normalizedCounts, int maxSymbol, int tableLog)
    {
        // Only table logs from 1 to 15 are accepted.
        if (tableLog < 1 || tableLog > MaxLog)
        {
            throw new InvalidDataException("zstd FSE 표 크기가 이상합니다");
        }

        int size = 1 << tableLog;
        FseTable table = new FseTable
        {
            Log = tableLog,
            Symbol = new byte[size],
            NumBits = new byte[size],
            NewState = new ushort[size],
        };

        // 확률이 -1 인 글자는 표 끝에서부터 한 칸씩 채웁니다.
        int highThreshold = size - 1;
        // Symbols with a count of -1 take one cell each from the top. For example, with 32 cells
        // and two such symbols, cells 31 and 30 are taken and highThreshold ends at 29.
        for (int s = 0; s <= maxSymbol; s++)
        {
            if (normalizedCounts[s] == -1)
            {
                table.Symbol[highThreshold] = (byte)s;
                highThreshold--;
            }
        }

        // 나머지 글자는 정해진 보폭으로 흩어 놓습니다.
        int step = (size >> 1) + (size >> 3) + 3;
        int mask = size - 1;
        int pos = 0;
        // With 32 cells the step is 16+4+3 = 23. From 16 cells up the step is odd, so the walk
        // reaches every cell before it returns to 0.
        for (int s = 0; s <= maxSymbol; s++)
        {
            int count = normalizedCounts[s];
            if (count <= 0)
            {
                continue;
            }

            for (int i = 0; i < count; i++)
            {
                table.Symbol[pos] = (byte)s;
                // The walk skips the top cells already held by -1 symbols.
                do
                {
                    pos = (pos + step) & mask;
                } while (pos > highThreshold);
            }
        }

        // The check expects the walk to end back at 0 right after the last symbol is placed; any
        // other end position rejects the counts.
        if (pos != 0)
        {
            throw new InvalidDataException("zstd FSE 표가 맞지 않습니다");
        }

        // Each symbol's counter starts at its count (1 for -1 symbols) and goes up once per cell
        // of that symbol.
        int[] symbolNext = new int[maxSymbol + 1];
        for (int s = 0; s <= maxSymbol; s++)
        {
            symbolNext[s] = normalizedCounts[s] == -1 ? 1 : normalizedCounts[s];
        }

        for (int u = 0; u < size; u++)
        {
            byte sym = table.Symbol[u];
            int next = symbolNext[sym]++;
            // For example, with 32 cells and a count of 3, next takes the values 3, 4 and 5. These
            // give 4 bits with base 16, 3 bits with base 0, and 3 bits with base 8, which together
            // cover states 0 to 31.
            int nb = tableLog - HighBit(next);
            table.NumBits[u] = (byte)nb;
            table.NewState[u] = (ushort)((next << nb) - size);
        }

        return table;
    }

    /// <summary>
    /// Returns the index of the highest set bit, and 0 for any value below 1.
    /// </summary>
    private static int HighBit(int v)
    {
        if (v < 1)
        {
            return 0;
        }

        int r = 0;
        while (v > 1)
        {
            v >>= 1;
            r++;
        }

        return r;
    }
}

/// <summary>
/// zstd 의 정방향 비트 읽기기 (낮은 비트부터, 범위 밖 비트는 0)
/// </summary>
public sealed class ZstdForwardBits
{
    private readonly byte[] _data;
    private readonly int _end;
    private int _bytePos;
    private int _bitPos;

    public ZstdForwardBits(byte[] data, int offset, int length)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (offset < 0 || length < 0 || offset + length > data.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        _data = data;
        _bytePos = offset;
        _end = offset + length;
        _bitPos = 0;
    }

    /// <summary>
    /// 지금까지 읽은 비트 수
    /// </summary>
    public int BitsRead { get; private set; }

    /// <summary>
    /// 다음 바이트 경계로 올려 잡은 읽기 위치
    /// </summary>
    public int BytePositionRoundedUp => _bitPos != 0 ? _bytePos + 1 : _bytePos;

    /// <summary>
    /// count 비트(최대 32)를 낮은 비트부터 읽습니다.
    /// </summary>
    public int ReadBits(int count)
    {
        if (count == 0)
        {
            return 0;
        }

        if (count < 0 || count > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        int value = 0;

        for (int i = 0; i < count; i++)
        {
            // Bits past _end read as zero but still advance the position and BitsRead.
            int bitValue = _bytePos < _end ? (_data[_bytePos] >> _bitPos) & 1 : 0;
            value |= bitValue << i;

            _bitPos++;
            if (_bitPos == 8)
            {
                _bitPos = 0;
                _bytePos++;
            }

            BitsRead++;
        }

        return value;
    }
}
