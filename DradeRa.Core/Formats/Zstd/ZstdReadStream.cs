using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Hashing;

namespace DradeRa.Core.Formats.Zstd;

/// <summary>
/// zstd(RFC 8878) 자료를 앞에서부터 풀어 읽는 읽기 전용 스트림.
/// 이어 붙은 프레임과 건너뛰는 프레임을 차례로 지나고, 블록 하나씩 창(window) 버퍼에 풀어 내줍니다.
/// 프레임에 내용 검사값(XXH64)이 있으면 프레임 끝에서 맞춰 봅니다.
/// </summary>
public sealed class ZstdReadStream : Stream
{
    private const int BlockMaxSize = 128 * 1024;

    // 창과 블록 하나가 배열 하나(Array.MaxLength)에 들어가야 합니다.
    private const int MaxWindow = 0x7FFFFFC7 - BlockMaxSize;

    private const int RoleLiteral = 0;
    private const int RoleOffset = 1;
    private const int RoleMatch = 2;

    // 길이 부호마다 덧붙는 비트 수 (RFC 8878 3.1.1.3.2.1.1). 바탕값은 앞 부호의 바탕값 + 2^비트수 입니다.
    private static readonly byte[] LiteralExtra =
    {
        0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        1, 1, 1, 1, 2, 2, 3, 3, 4, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16,
    };

    private static readonly byte[] MatchExtra =
    {
        0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        1, 1, 1, 1, 2, 2, 3, 3, 4, 4, 5, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16,
    };

    private static readonly int[] LiteralBase = Bases(0, LiteralExtra);

    private static readonly int[] MatchBase = Bases(3, MatchExtra);

    // 미리 정해진 분포 (RFC 8878 3.1.1.3.2.2)
    private static readonly FseTable PredefinedLiteral = Predefined(new short[]
    {
        4, 3, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 3, 2, 1, 1, 1, 1, 1, -1, -1, -1, -1,
    }, 6, RoleLiteral);

    private static readonly FseTable PredefinedMatch = Predefined(new short[]
    {
        1, 4, 3, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
        1, 1, 1, 1, 1, 1, 1, 1, 1, 1, -1, -1, -1, -1, -1, -1, -1,
    }, 6, RoleMatch);

    private static readonly FseTable PredefinedOffset = Predefined(new short[]
    {
        1, 1, 1, 1, 1, 1, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, -1, -1, -1, -1, -1,
    }, 5, RoleOffset);

    private readonly PackedSource _source;
    private byte[] _in;
    private int _at;
    private bool _inFrame;
    private bool _done;

    // 지금 프레임
    private ZstdFrame? _frame;
    private int _window;
    private int _blockMax;
    private long _produced;
    private readonly XxHash64 _hash = new XxHash64();
    private int _rep1;
    private int _rep2;
    private int _rep3;
    private byte[]? _huffSymbols;
    private byte[] _huffLengths = Array.Empty<byte>();
    private int _huffMax;
    private FseTable? _literalTable;
    private FseTable? _offsetTable;
    private FseTable? _matchTable;

    // 풀린 내용. 앞쪽 창 크기만큼은 거리(offset)로 다시 베낄 수 있게 남겨 둡니다.
    private byte[] _out = Array.Empty<byte>();
    private int _outEnd;
    private int _outAt;

    private readonly ZstdBlockScratch _scratch = new ZstdBlockScratch();
    private readonly int[] _huffPos = new int[4];
    private readonly int[] _huffEnd = new int[4];

    public ZstdReadStream(byte[] data)
        : this(PackedSource.FromArray(data))
    {
    }

    /// <summary>원본에서 창 하나씩 읽어 가며 풉니다. 스트림을 닫으면 원본도 닫습니다.</summary>
    public ZstdReadStream(PackedSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _in = source.Buffer;
        CheckMagic();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _source.Dispose();
        }

        base.Dispose(disposing);
    }

    private void CheckMagic()
    {
        if (!Have(4) || !IsFrameMagic(BinaryPrimitives.ReadUInt32LittleEndian(_in.AsSpan(_at))))
        {
            throw new InvalidDataException("zstd 파일이 아닙니다");
        }
    }

    private static bool IsFrameMagic(uint magic)
    {
        return magic == ZstdFrame.Magic || (magic & 0xFFFFFFF0) == ZstdFrame.SkippableMagic;
    }

    private static InvalidDataException Damaged(string why)
    {
        return new InvalidDataException("zstd: 내용이 손상됐습니다 (" + why + ")");
    }

    /// <summary>지금 자리에서 count 바이트를 읽을 수 있는지. 모자라면 원본의 창을 다시 채워 봅니다.</summary>
    private bool Have(int count)
    {
        _at = _source.Need(_at, count);
        _in = _source.Buffer;
        return _in.Length - _at >= count;
    }

    private void Need(int count)
    {
        if (!Have(count))
        {
            throw new InvalidDataException("zstd: 자료가 중간에 끊겼습니다");
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count <= 0)
        {
            return 0;
        }

        while (_outAt >= _outEnd)
        {
            if (!Next())
            {
                return 0;
            }
        }

        int n = Math.Min(count, _outEnd - _outAt);
        Buffer.BlockCopy(_out, _outAt, buffer, offset, n);
        _outAt += n;
        return n;
    }

    /// <summary>블록 하나를 더 풉니다. 더 풀 것이 없으면 거짓.</summary>
    private bool Next()
    {
        while (!_inFrame)
        {
            if (_done || !Have(4))
            {
                if (!_done)
                {
                    NoteTrailing();
                }

                return false;
            }

            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(_in.AsSpan(_at));
            if (magic == ZstdFrame.Magic)
            {
                StartFrame();
            }
            else if ((magic & 0xFFFFFFF0) == ZstdFrame.SkippableMagic)
            {
                Need(8);
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(_in.AsSpan(_at + 4));
                _at = _source.Skip(_at + 8, size);
                _in = _source.Buffer;
                if (_at < 0)
                {
                    throw new InvalidDataException("zstd: 자료가 중간에 끊겼습니다");
                }
            }
            else
            {
                NoteTrailing();
                return false;
            }
        }

        DecodeBlock();
        return true;
    }

    /// <summary>마지막 프레임 뒤에 남은 것. 모두 0 이 아니면 적어 둡니다 (bzip2 와 같이).</summary>
    private void NoteTrailing()
    {
        _done = true;
        long total = PackedTail.Measure(_source, _at, out bool clean);
        if (!clean)
        {
            PackedTail.NoteTrailing(_source.Path, total);
        }
    }

    private void StartFrame()
    {
        Need(6);
        int headerSize = ZstdFrame.HeaderSize(_in[_at + 4]);
        Need(headerSize);
        ZstdFrame frame = ZstdFrame.Read(_in, _at);
        _at += headerSize;
        if (frame.DictionaryId != 0)
        {
            throw new NotSupportedException("사전(dictionary)을 써서 눌린 zstd 는 풀지 못합니다");
        }

        long window = frame.ContentSize >= 0 ? Math.Min(frame.WindowSize, frame.ContentSize) : frame.WindowSize;
        if (window > MaxWindow)
        {
            throw new NotSupportedException("zstd 창(window)이 너무 커서 풀지 못합니다: " + frame.WindowSize.ToString() + "바이트");
        }

        _frame = frame;
        _window = (int)window;
        _blockMax = (int)Math.Min(frame.WindowSize, BlockMaxSize);
        _produced = 0;
        _hash.Reset();
        _rep1 = 1;
        _rep2 = 4;
        _rep3 = 8;
        _huffSymbols = null;
        _literalTable = null;
        _offsetTable = null;
        _matchTable = null;

        // 앞 프레임의 내용은 다시 베낄 수 없으니 버퍼를 비웁니다 (모두 내준 뒤에만 여기 옵니다).
        _outEnd = 0;
        _outAt = 0;
        _inFrame = true;
        if (!frame.HasChecksum)
        {
            PackedTail.NoteUnverified(_source.Path);
        }
    }

    private void DecodeBlock()
    {
        Need(3);
        int header = _in[_at] | (_in[_at + 1] << 8) | (_in[_at + 2] << 16);
        bool last = (header & 1) != 0;
        int type = (header >> 1) & 3;
        int size = header >> 3;
        if (type == 3)
        {
            throw Damaged("블록 종류가 잘못됐습니다");
        }

        if (size > _blockMax)
        {
            throw Damaged("블록이 허용된 크기보다 큽니다");
        }

        int stored = type == 1 ? 1 : size;
        Need(3 + stored);
        int at = _at + 3;
        MakeRoom(_blockMax);
        int start = _outEnd;
        if (type == 0)
        {
            Buffer.BlockCopy(_in, at, _out, _outEnd, size);
            _outEnd += size;
        }
        else if (type == 1)
        {
            _out.AsSpan(_outEnd, size).Fill(_in[at]);
            _outEnd += size;
        }
        else
        {
            LiteralsResult literals = DecodeLiterals(at, at + size);
            int count = DecodeSequences(at + literals.Consumed, at + size);
            Execute(literals, count);
        }

        _at = at + stored;
        _produced += _outEnd - start;
        if (_frame!.HasChecksum)
        {
            _hash.Append(_out.AsSpan(start, _outEnd - start));
        }

        if (_frame.ContentSize >= 0 && _produced > _frame.ContentSize)
        {
            throw Damaged("풀린 크기가 머리에 적힌 것보다 큽니다");
        }

        if (last)
        {
            EndFrame();
        }
    }

    private void EndFrame()
    {
        if (_frame!.ContentSize >= 0 && _produced != _frame.ContentSize)
        {
            throw Damaged("풀린 크기가 머리에 적힌 것보다 작습니다");
        }

        if (_frame.HasChecksum)
        {
            Need(4);
            uint expect = BinaryPrimitives.ReadUInt32LittleEndian(_in.AsSpan(_at));
            _at += 4;
            if ((uint)_hash.GetCurrentHashAsUInt64() != expect)
            {
                throw Damaged("검사값이 맞지 않습니다");
            }
        }

        _inFrame = false;
    }

    /// <summary>
    /// 버퍼 끝에 need 바이트 자리를 만듭니다. 창 크기만큼의 앞 내용은 남기고 앞으로 옮기며,
    /// 옮길 때마다 적어도 남기는 만큼의 자리가 생기도록 버퍼를 키웁니다.
    /// </summary>
    private void MakeRoom(int need)
    {
        if (_out.Length - _outEnd >= need)
        {
            return;
        }

        int keep = Math.Min(_outEnd, _window);
        long size = _out.Length;
        if (size < 2L * (keep + need))
        {
            size = Math.Min(2L * (keep + need), Array.MaxLength);
        }

        byte[] into = size == _out.Length ? _out : new byte[size];
        Buffer.BlockCopy(_out, _outEnd - keep, into, 0, keep);
        _out = into;
        _outEnd = keep;
        _outAt = keep;
    }

    /// <summary>글자 구역 (RFC 8878 3.1.1.3.1): 날 글자, 한 글자 되풀이, 허프만 1·4 갈래</summary>
    private LiteralsResult DecodeLiterals(int at, int end)
    {
        if (at >= end)
        {
            throw Damaged("글자 구역이 없습니다");
        }

        LiteralsResult result = _scratch.Literals;
        int b0 = _in[at];
        int type = b0 & 3;
        int format = (b0 >> 2) & 3;
        if (type < 2)
        {
            int headerSize = format == 1 ? 2 : format == 3 ? 3 : 1;
            if (end - at < headerSize + 1)
            {
                throw Damaged("글자 구역 머리가 끊겼습니다");
            }

            int size = headerSize == 1 ? b0 >> 3
                : headerSize == 2 ? (b0 >> 4) + (_in[at + 1] << 4)
                : (b0 >> 4) + (_in[at + 1] << 4) + (_in[at + 2] << 12);
            if (size > _blockMax)
            {
                throw Damaged("글자 수가 블록보다 큽니다");
            }

            if (type == 0)
            {
                if (end - at - headerSize < size)
                {
                    throw Damaged("글자 구역이 끊겼습니다");
                }

                result.Data = _in;
                result.Start = at + headerSize;
                result.Consumed = headerSize + size;
            }
            else
            {
                byte[] repeated = _scratch.RentLiterals(size);
                repeated.AsSpan(0, size).Fill(_in[at + headerSize]);
                result.Data = repeated;
                result.Start = 0;
                result.Consumed = headerSize + 1;
            }

            result.Count = size;
            return result;
        }

        int sizeBytes = format < 2 ? 3 : format + 2;
        int sizeBits = format < 2 ? 10 : format == 2 ? 14 : 18;
        if (end - at < sizeBytes)
        {
            throw Damaged("글자 구역 머리가 끊겼습니다");
        }

        long header = 0;
        for (int i = 0; i < sizeBytes; i++)
        {
            header |= (long)_in[at + i] << (8 * i);
        }

        int mask = (1 << sizeBits) - 1;
        int regenerated = (int)(header >> 4) & mask;
        int compressed = (int)(header >> (4 + sizeBits)) & mask;
        int p = at + sizeBytes;
        int stop = p + compressed;
        if (regenerated > _blockMax || compressed > end - p)
        {
            throw Damaged("글자 구역 크기가 이상합니다");
        }

        if (type == 2)
        {
            p += ReadHuffmanTable(p, stop);
        }
        else if (_huffSymbols == null)
        {
            throw Damaged("앞 블록의 허프만 표가 없는데 다시 쓰라고 합니다");
        }

        byte[] literals = _scratch.RentLiterals(regenerated);
        if (format == 0)
        {
            var bits = new ZstdReverseBits(_in, p, stop - p);
            int o = 0;
            bits.DecodeHuffman(_huffSymbols!, _huffLengths, _huffMax, literals, ref o, regenerated);
            if (bits.RawLeft != 0)
            {
                throw Damaged("허프만 흐름의 길이가 맞지 않습니다");
            }
        }
        else
        {
            DecodeFourStreams(p, stop, literals, regenerated);
        }

        result.Data = literals;
        result.Start = 0;
        result.Count = regenerated;
        result.Consumed = sizeBytes + compressed;
        return result;
    }

    /// <summary>네 갈래 허프만: 6바이트 자리표 뒤에 네 흐름, 앞 세 갈래는 (크기+3)/4 글자씩</summary>
    private void DecodeFourStreams(int p, int stop, byte[] literals, int regenerated)
    {
        if (stop - p < 10)
        {
            throw Damaged("허프만 네 갈래 자리표가 끊겼습니다");
        }

        int size1 = _in[p] | (_in[p + 1] << 8);
        int size2 = _in[p + 2] | (_in[p + 3] << 8);
        int size3 = _in[p + 4] | (_in[p + 5] << 8);
        int start1 = p + 6;
        int size4 = stop - start1 - size1 - size2 - size3;
        int segment = (regenerated + 3) / 4;
        if (size4 < 1 || 3 * segment > regenerated)
        {
            throw Damaged("허프만 네 갈래 크기가 맞지 않습니다");
        }

        var r0 = new ZstdReverseBits(_in, start1, size1);
        var r1 = new ZstdReverseBits(_in, start1 + size1, size2);
        var r2 = new ZstdReverseBits(_in, start1 + size1 + size2, size3);
        var r3 = new ZstdReverseBits(_in, stop - size4, size4);
        for (int i = 0; i < 4; i++)
        {
            _huffPos[i] = i * segment;
            _huffEnd[i] = i == 3 ? regenerated : (i + 1) * segment;
        }

        ZstdReverseBits.DecodeHuffman4(r0, r1, r2, r3, _huffSymbols!, _huffLengths, _huffMax, literals, _huffPos, _huffEnd);
        ZstdReverseBits[] streams = { r0, r1, r2, r3 };
        for (int i = 0; i < 4; i++)
        {
            streams[i].DecodeHuffman(_huffSymbols!, _huffLengths, _huffMax, literals, ref _huffPos[i], _huffEnd[i]);
            if (streams[i].RawLeft != 0)
            {
                throw Damaged("허프만 흐름의 길이가 맞지 않습니다");
            }
        }
    }

    /// <summary>허프만 나무 설명 (RFC 8878 4.2.1): 무게를 읽어 표를 만들고, 쓴 바이트 수를 돌려줍니다.</summary>
    private int ReadHuffmanTable(int p, int stop)
    {
        if (p >= stop)
        {
            throw Damaged("허프만 나무 설명이 없습니다");
        }

        int head = _in[p];
        byte[] weights = new byte[256];
        int count;
        int used;
        if (head >= 128)
        {
            count = head - 127;
            used = 1 + (count + 1) / 2;
            if (used > stop - p)
            {
                throw Damaged("허프만 나무 설명이 끊겼습니다");
            }

            for (int i = 0; i < count; i++)
            {
                int b = _in[p + 1 + i / 2];
                weights[i] = (byte)((i & 1) == 0 ? b >> 4 : b & 15);
            }
        }
        else
        {
            used = 1 + head;
            if (used > stop - p)
            {
                throw Damaged("허프만 나무 설명이 끊겼습니다");
            }

            count = DecodeWeights(p + 1, p + used, weights);
        }

        // 마지막 글자의 무게는 적혀 있지 않고, 합이 2 의 거듭제곱이 되도록 채웁니다.
        int total = 0;
        for (int i = 0; i < count; i++)
        {
            if (weights[i] > 11)
            {
                throw Damaged("허프만 무게가 너무 큽니다");
            }

            total += weights[i] == 0 ? 0 : 1 << (weights[i] - 1);
        }

        if (total == 0)
        {
            throw Damaged("허프만 무게가 모두 0 입니다");
        }

        int max = HighBit(total) + 1;
        int rest = (1 << max) - total;
        if (max > 11 || (rest & (rest - 1)) != 0)
        {
            throw Damaged("허프만 무게의 합이 맞지 않습니다");
        }

        weights[count] = (byte)(HighBit(rest) + 1);
        int symbols = count + 1;

        // 무게가 가벼운 글자부터 표 앞쪽을 차지합니다. 무게 w 는 2^(w-1) 칸, 부호 길이 max+1-w.
        int[] next = new int[max + 2];
        for (int i = 0; i < symbols; i++)
        {
            next[weights[i]]++;
        }

        int position = 0;
        for (int w = 1; w <= max; w++)
        {
            int many = next[w];
            next[w] = position;
            position += many << (w - 1);
        }

        var table = new byte[1 << max];
        var lengths = new byte[1 << max];
        for (int s = 0; s < symbols; s++)
        {
            int w = weights[s];
            if (w == 0)
            {
                continue;
            }

            int span = 1 << (w - 1);
            table.AsSpan(next[w], span).Fill((byte)s);
            lengths.AsSpan(next[w], span).Fill((byte)(max + 1 - w));
            next[w] += span;
        }

        _huffSymbols = table;
        _huffLengths = lengths;
        _huffMax = max;
        return used;
    }

    /// <summary>FSE 로 눌린 허프만 무게: 두 상태를 번갈아 풀다가 흐름이 다하면 다른 상태의 글자로 마칩니다.</summary>
    private int DecodeWeights(int start, int stop, byte[] weights)
    {
        FseTable table = ReadFseTable(start, stop, 12, 6, out int used);
        var bits = new ZstdReverseBits(_in, start + used, stop - start - used);
        int state = bits.ReadBits(table.Log);
        int other = bits.ReadBits(table.Log);
        int n = 0;
        while (true)
        {
            if (n > 253)
            {
                throw Damaged("허프만 무게가 너무 많습니다");
            }

            weights[n++] = table.Symbol[state];
            state = table.NewState[state] + bits.ReadBits(table.NumBits[state]);
            if (bits.IsExhausted)
            {
                weights[n++] = table.Symbol[other];
                return n;
            }

            (state, other) = (other, state);
        }
    }

    /// <summary>FSE 표 설명 (RFC 8878 4.1.1): 정규화된 셈을 읽어 복호 표를 만들고, 쓴 바이트 수를 알려 줍니다.</summary>
    private FseTable ReadFseTable(int start, int stop, int maxSymbol, int maxLog, out int used)
    {
        var bits = new ZstdForwardBits(_in, start, stop - start);
        int log = bits.ReadBits(4) + 5;
        if (log > maxLog)
        {
            throw Damaged("FSE 표 정밀도가 너무 큽니다");
        }

        short[] counts = new short[maxSymbol + 1];
        int remaining = (1 << log) + 1;
        int threshold = 1 << log;
        int nbBits = log + 1;
        int symbol = 0;
        while (remaining > 1)
        {
            if (symbol > maxSymbol)
            {
                throw Damaged("FSE 표의 글자가 너무 많습니다");
            }

            int max = (2 * threshold - 1) - remaining;
            int count = bits.ReadBits(nbBits - 1);
            if (count >= max)
            {
                count += bits.ReadBits(1) << (nbBits - 1);
                if (count >= threshold)
                {
                    count -= max;
                }
            }

            count--;
            remaining -= Math.Abs(count);
            counts[symbol++] = (short)count;
            if (count == 0)
            {
                int repeat;
                do
                {
                    repeat = bits.ReadBits(2);
                    if (symbol + repeat > maxSymbol + 1)
                    {
                        throw Damaged("FSE 표의 글자가 너무 많습니다");
                    }

                    symbol += repeat;
                } while (repeat == 3);
            }

            if (remaining < 1)
            {
                throw Damaged("FSE 표의 셈이 맞지 않습니다");
            }

            while (remaining < threshold)
            {
                nbBits--;
                threshold >>= 1;
            }
        }

        used = bits.BytePositionRoundedUp - start;
        if (used > stop - start)
        {
            throw Damaged("FSE 표 설명이 끊겼습니다");
        }

        return Fse.Build(counts, symbol - 1, log);
    }

    /// <summary>순서열 구역 (RFC 8878 3.1.1.3.2): 순서열 수, 세 표의 방식, 역방향 비트 흐름. 푼 순서열 수를 돌려줍니다.</summary>
    private int DecodeSequences(int p, int end)
    {
        if (p >= end)
        {
            throw Damaged("순서열 구역이 없습니다");
        }

        int count = _in[p++];
        if (count == 255)
        {
            if (end - p < 2)
            {
                throw Damaged("순서열 구역 머리가 끊겼습니다");
            }

            count = _in[p] + (_in[p + 1] << 8) + 0x7F00;
            p += 2;
        }
        else if (count >= 128)
        {
            if (p >= end)
            {
                throw Damaged("순서열 구역 머리가 끊겼습니다");
            }

            count = ((count - 128) << 8) + _in[p++];
        }

        if (count == 0)
        {
            if (p != end)
            {
                throw Damaged("순서열 구역 뒤에 남는 것이 있습니다");
            }

            return 0;
        }

        if (p >= end)
        {
            throw Damaged("순서열 구역 머리가 끊겼습니다");
        }

        int modes = _in[p++];
        if ((modes & 3) != 0)
        {
            throw Damaged("순서열 방식의 예약 비트가 켜져 있습니다");
        }

        _literalTable = PickTable(modes >> 6, _literalTable, PredefinedLiteral, 35, 9, ref p, end);
        _offsetTable = PickTable((modes >> 4) & 3, _offsetTable, PredefinedOffset, 31, 8, ref p, end);
        _matchTable = PickTable((modes >> 2) & 3, _matchTable, PredefinedMatch, 52, 9, ref p, end);
        ulong[] literalCodes = Pack(_literalTable, RoleLiteral);
        ulong[] offsetCodes = Pack(_offsetTable, RoleOffset);
        ulong[] matchCodes = Pack(_matchTable, RoleMatch);
        if (p >= end)
        {
            throw Damaged("순서열 비트 흐름이 없습니다");
        }

        var bits = new ZstdReverseBits(_in, p, end - p);
        int literalState = bits.ReadBits(_literalTable.Log);
        int offsetState = bits.ReadBits(_offsetTable.Log);
        int matchState = bits.ReadBits(_matchTable.Log);
        ZstdSequence[] sequences = _scratch.RentSequences(count);
        for (int i = 0; i < count; i++)
        {
            ulong of = offsetCodes[offsetState];
            ulong ml = matchCodes[matchState];
            ulong ll = literalCodes[literalState];

            // 읽는 차례는 거리, 베낄 길이, 글자 수 입니다.
            long offsetValue = (long)(of >> 32) + bits.ReadBits((int)(of >> 24) & 0xFF);
            int matchLength = (int)(ml >> 32) + bits.ReadBits((int)(ml >> 24) & 0xFF);
            int literalLength = (int)(ll >> 32) + bits.ReadBits((int)(ll >> 24) & 0xFF);
            int offset;
            if (offsetValue > 3)
            {
                if (offsetValue - 3 > int.MaxValue)
                {
                    throw Damaged("거리가 너무 큽니다");
                }

                offset = (int)(offsetValue - 3);
                _rep3 = _rep2;
                _rep2 = _rep1;
                _rep1 = offset;
            }
            else
            {
                // 되풀이 거리 (RFC 8878 3.1.2.5). 글자 수가 0 이면 한 칸씩 밀려 셉니다.
                int pick = (int)offsetValue - 1 + (literalLength == 0 ? 1 : 0);
                if (pick == 0)
                {
                    offset = _rep1;
                }
                else
                {
                    offset = pick == 1 ? _rep2 : pick == 2 ? _rep3 : _rep1 - 1;
                    if (pick != 1)
                    {
                        _rep3 = _rep2;
                    }

                    _rep2 = _rep1;
                    _rep1 = offset;
                }
            }

            sequences[i].LiteralLength = literalLength;
            sequences[i].MatchLength = matchLength;
            sequences[i].Offset = offset;

            // 마지막 순서열 뒤에는 상태를 고치지 않습니다.
            if (i + 1 < count)
            {
                literalState = (int)(ll & 0xFFFF) + bits.ReadBits((int)(ll >> 16) & 0xFF);
                matchState = (int)(ml & 0xFFFF) + bits.ReadBits((int)(ml >> 16) & 0xFF);
                offsetState = (int)(of & 0xFFFF) + bits.ReadBits((int)(of >> 16) & 0xFF);
            }
        }

        if (bits.RawLeft != 0)
        {
            throw Damaged("순서열 흐름의 길이가 맞지 않습니다");
        }

        return count;
    }

    /// <summary>표 방식: 0 미리 정한 것, 1 한 글자(RLE), 2 FSE 설명, 3 앞 블록의 것 그대로</summary>
    private FseTable PickTable(int mode, FseTable? previous, FseTable predefined, int maxSymbol, int maxLog, ref int p, int end)
    {
        switch (mode)
        {
            case 0:
                return predefined;
            case 1:
                if (p >= end || _in[p] > maxSymbol)
                {
                    throw Damaged("순서열 RLE 글자가 이상합니다");
                }

                return Fse.BuildRle(_in[p++]);
            case 2:
                FseTable table = ReadFseTable(p, end, maxSymbol, maxLog, out int used);
                p += used;
                return table;
            default:
                return previous ?? throw Damaged("앞 블록의 FSE 표가 없는데 다시 쓰라고 합니다");
        }
    }

    /// <summary>
    /// 표의 칸마다 다음 상태의 바탕값(16비트), 상태 비트 수(8), 덧붙는 비트 수(8), 길이·거리의 바탕값(32)을 한 ulong 에 묶어 둡니다.
    /// 같은 표를 같은 쓰임으로 다시 쓰면 묶은 것을 그대로 씁니다.
    /// </summary>
    private static ulong[] Pack(FseTable table, int role)
    {
        if (table.PackedRole == role && table.Packed != null)
        {
            return table.Packed;
        }

        var packed = new ulong[1 << table.Log];
        for (int u = 0; u < packed.Length; u++)
        {
            int s = table.Symbol[u];
            uint baseline = role == RoleOffset ? 1u << s : role == RoleLiteral ? (uint)LiteralBase[s] : (uint)MatchBase[s];
            int extra = role == RoleOffset ? s : role == RoleLiteral ? LiteralExtra[s] : MatchExtra[s];
            packed[u] = table.NewState[u] | ((ulong)table.NumBits[u] << 16) | ((ulong)extra << 24) | ((ulong)baseline << 32);
        }

        table.Packed = packed;
        table.PackedRole = role;
        return packed;
    }

    /// <summary>순서열대로 글자를 옮기고 앞 내용을 베껴 블록을 풉니다. 남은 글자는 끝에 붙입니다.</summary>
    private void Execute(LiteralsResult literals, int count)
    {
        byte[] output = _out;
        int pos = _outEnd;
        int limit = pos + _blockMax;
        byte[] source = literals.Data;
        int lit = literals.Start;
        int litEnd = literals.Start + literals.Count;
        ZstdSequence[] sequences = _scratch.Sequences;
        for (int i = 0; i < count; i++)
        {
            ZstdSequence s = sequences[i];
            if (s.LiteralLength > litEnd - lit)
            {
                throw Damaged("순서열이 가진 것보다 많은 글자를 씁니다");
            }

            if ((long)s.LiteralLength + s.MatchLength > limit - pos)
            {
                throw Damaged("블록이 허용된 크기보다 큽니다");
            }

            Buffer.BlockCopy(source, lit, output, pos, s.LiteralLength);
            lit += s.LiteralLength;
            pos += s.LiteralLength;
            if (s.Offset < 1 || s.Offset > pos)
            {
                throw Damaged("거리가 앞 내용을 벗어납니다");
            }

            int from = pos - s.Offset;
            int left = s.MatchLength;
            while (left > 0)
            {
                // 겹치는 베끼기는 이미 베낀 만큼씩 늘려 가며 나눠 합니다.
                int n = Math.Min(left, pos - from);
                Buffer.BlockCopy(output, from, output, pos, n);
                pos += n;
                left -= n;
            }
        }

        int rest = litEnd - lit;
        if (rest > limit - pos)
        {
            throw Damaged("블록이 허용된 크기보다 큽니다");
        }

        Buffer.BlockCopy(source, lit, output, pos, rest);
        _outEnd = pos + rest;
    }

    private static int HighBit(int v)
    {
        return 31 - System.Numerics.BitOperations.LeadingZeroCount((uint)v);
    }

    private static int[] Bases(int first, byte[] extra)
    {
        var bases = new int[extra.Length];
        bases[0] = first;
        for (int i = 1; i < extra.Length; i++)
        {
            bases[i] = bases[i - 1] + (1 << extra[i - 1]);
        }

        return bases;
    }

    private static FseTable Predefined(short[] counts, int log, int role)
    {
        FseTable table = Fse.Build(counts, counts.Length - 1, log);
        Pack(table, role);
        return table;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
