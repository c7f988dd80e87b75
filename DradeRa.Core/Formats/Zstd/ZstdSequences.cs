/*
 * Supports writing backward bit streams and turning decode tables around for encoding.
 * ZstdBitWriter collects bits in write order, then packs them with an end marker into the layout
 * that ZstdReverseBits reads. FseEncodeTable maps a symbol and a wanted next state back to the
 * state to be in, and to the bits to write. ZstdBlockScratch keeps literal and sequence buffers
 * that are reused from block to block.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DradeRa.Core.Formats.Zstd;

/// <summary>역방향 비트 흐름 쓰기기</summary>
public sealed class ZstdBitWriter
{
    /// <summary>
    /// Each entry holds a single bit, kept in the order written.
    /// </summary>
    private readonly List<byte> _bits = new List<byte>();

    public int Count => _bits.Count;

    public void Write(int value, int count)
    {
        if (count == 0)
        {
            return;
        }

        if (count < 0 || count > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // Each value is stored from its highest bit to its lowest.
        for (int i = count - 1; i >= 0; i--)
        {
            _bits.Add((byte)((value >> i) & 1));
        }
    }

    /// <summary>쓴 비트를 바이트로 묶고 마지막 바이트에 끝 표식 비트를 붙입니다.</summary>
    public byte[] ToArray()
    {
        // The first total % 8 bits go into the last byte, below the marker. A bit count that
        // divides by 8 still gets one extra byte that holds only the marker.
        int total = _bits.Count;
        int lastCapacity = total % 8;
        int byteCount = total / 8 + 1;

        byte[] output = new byte[byteCount];
        // For example, 10 bits give lastCapacity 2, byteCount 2 and a last byte of 0x04. Bits 0
        // and 1 land in bits 1 and 0 of that byte, and bits 2 to 9 fill byte 0 from bit 7 down.
        // Reading backward from the marker then returns bit 0 first.
        output[byteCount - 1] = (byte)(1 << lastCapacity);

        for (int i = 0; i < total; i++)
        {
            if (_bits[i] == 0)
            {
                continue;
            }

            int byteIndex;
            int bitOffsetInByte;
            if (i < lastCapacity)
            {
                byteIndex = byteCount - 1;
                bitOffsetInByte = lastCapacity - 1 - i;
            }
            else
            {
                int afterLast = i - lastCapacity;
                byteIndex = byteCount - 2 - afterLast / 8;
                bitOffsetInByte = 7 - afterLast % 8;
            }

            if (byteIndex < 0 || byteIndex >= byteCount)
            {
                throw new InvalidDataException("zstd 비트 자리 셈이 어긋났습니다");
            }

            output[byteIndex] |= (byte)(1 << bitOffsetInByte);
        }

        return output;
    }
}

/// <summary>복호 표(FseTable)를 거꾸로 써서 부호화에 필요한 상태를 찾습니다.</summary>
public sealed class FseEncodeTable
{
    private readonly FseTable _table;
    private readonly Dictionary<int, int[]> _byTarget = new Dictionary<int, int[]>();

    public int Log => _table.Log;

    /// <summary>
    /// Each symbol gets an array that maps a target state to the cell u whose range, NewState up to
    /// NewState + 2^NumBits, contains it. Ranges are clamped to the table size, and a later cell
    /// overwrites an earlier one.
    /// </summary>
    public FseEncodeTable(FseTable table)
    {
        _table = table ?? throw new ArgumentNullException(nameof(table));

        int size = 1 << table.Log;
        for (int u = 0; u < size; u++)
        {
            int sym = table.Symbol[u];
            if (!_byTarget.TryGetValue(sym, out int[]? map))
            {
                map = new int[size];
                for (int i = 0; i < size; i++)
                {
                    map[i] = -1;
                }

                _byTarget[sym] = map;
            }

            int newState = table.NewState[u];
            int span = 1 << table.NumBits[u];
            for (int target = newState; target < newState + span && target < size; target++)
            {
                map[target] = u;
            }
        }
    }

    /// <summary>이 글자가 놓인 아무 상태 하나</summary>
    public int AnyStateFor(int symbol)
    {
        // Returns the lowest-numbered cell that holds the symbol, found by a linear scan.
        int size = 1 << _table.Log;
        for (int u = 0; u < size; u++)
        {
            if (_table.Symbol[u] == symbol)
            {
                return u;
            }
        }

        throw new InvalidDataException("zstd FSE 표에 없는 글자입니다: " + symbol);
    }

    /// <summary>
    /// 글자를 풀었을 때 다음 상태가 target 이 되는 상태를 찾고, 그때 써야 할 비트 값과 비트 수를 돌려줍니다.
    /// </summary>
    public int StateFor(int symbol, int target, out int bits, out int bitCount)
    {
        if (!_byTarget.TryGetValue(symbol, out int[]? map))
        {
            throw new InvalidDataException("zstd FSE 표에 없는 글자입니다: " + symbol);
        }

        int stateValue = map[target];
        if (stateValue < 0)
        {
            throw new InvalidDataException("zstd FSE 자리를 찾지 못했습니다");
        }

        bitCount = _table.NumBits[stateValue];
        // For example, a target of 20 matched to a cell with base 16 and 4 bits means writing the
        // value 4 in 4 bits.
        bits = target - _table.NewState[stateValue];
        // The bitCount < 31 guard keeps the shift from overflowing before the range test.
        if (bits < 0 || (bitCount < 31 && bits >= (1 << bitCount)))
        {
            throw new InvalidDataException("zstd FSE 비트 셈이 어긋났습니다");
        }

        return stateValue;
    }
}

/// <summary>
/// 블록마다 다시 쓰는 글자·순서열 버퍼.
/// </summary>
internal sealed class ZstdBlockScratch
{
    /// <summary>
    /// LiteralRoom is 128 KB of literals plus 32 bytes of slack.
    /// </summary>
    private const int LiteralRoom = 128 * 1024 + 32;

    private byte[] _literals = Array.Empty<byte>();
    private ZstdSequence[] _sequences = Array.Empty<ZstdSequence>();

    /// <summary>
    /// 적어도 count + 32 바이트가 되는 글자 버퍼를 빌려줍니다.
    /// </summary>
    internal byte[] RentLiterals(int count)
    {
        // The buffer is replaced only when too small, and the old contents are not kept. Otherwise
        // the same array goes back out, still holding the previous block's bytes.
        if (_literals.Length < count + 32)
        {
            _literals = new byte[Math.Max(LiteralRoom, count + 32)];
        }

        return _literals;
    }

    internal ZstdSequence[] RentSequences(int count)
    {
        if (_sequences.Length < count)
        {
            // The sequence array grows to at least 1024 entries and is otherwise reused as is.
            _sequences = new ZstdSequence[Math.Max(1024, count)];
        }

        return _sequences;
    }

    internal ZstdSequence[] Sequences => _sequences;

    internal readonly LiteralsResult Literals = new LiteralsResult();
}
