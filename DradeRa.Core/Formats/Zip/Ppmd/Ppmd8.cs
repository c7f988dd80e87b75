using System.Buffers.Binary;

namespace DradeRa.Core.Formats.Zip.Ppmd;

/// <summary>
/// PPMd 변형 I 개정 1 (PPMII) 모형과 그 범위 복호기 — ZIP 방식 98 을 푼다.
///
/// 모형은 한 덩어리 메모리 안에서 12바이트 단위(unit)로 문맥과 상태 목록을 나눠 쓴다.
/// 아래쪽은 지나온 글자(text), 위쪽은 문맥들이다. 메모리가 다 차면 되살리기(restore)
/// 방식에 따라 모형을 처음부터 다시 짓거나(0), 쓰이지 않는 가지를 잘라 낸다(1).
/// 쪼개고 붙이는 순서까지 누르는 쪽과 똑같아야 같은 모형이 나오므로, 구조체 대신
/// 바이트 배열과 그 안의 위치(0 은 없음)로 다룬다.
///
///   문맥(12바이트): 0 NumStats(기호 수 - 1), 1 Flags, 2 SummFreq(16), 4 Stats(32), 8 Suffix(32)
///                   기호가 하나뿐이면 2..7 자리에 그 상태를 바로 담는다.
///   상태(6바이트):  0 Symbol, 1 Freq, 2 Successor(32)
///   빈 블록:        0 Stamp(32), 4 Next(32), 8 NU(32)
/// </summary>
internal sealed class Ppmd8
{
    private const int MaxOrderLimit = 16;
    private const int PeriodBits = 7;
    private const int BinScale = 1 << 14;
    private const int NumIndexes = 38;
    private const int MaxFreq = 124;
    private const uint UnitSize = 12;
    private const uint EmptyNode = 0xFFFFFFFF;
    private const uint RestoreRestart = 0;
    private const uint Top = 1 << 24;
    private const uint Bot = 1 << 15;
    private const int DummySee = 24 * 32;
    private const int CutOffBound = 9;

    private static readonly byte[] ExpEscape = { 25, 14, 9, 7, 5, 5, 4, 4, 4, 3, 3, 3, 2, 2, 2, 2 };
    private static readonly ushort[] InitBinEsc = { 0x3CDD, 0x1F3F, 0x59BF, 0x48F3, 0x64A1, 0x5ABC, 0x6632, 0x6051 };

    private readonly byte[] _indx2Units = new byte[NumIndexes];
    private readonly byte[] _units2Indx = new byte[128];
    private readonly uint[] _freeList = new uint[NumIndexes];
    private readonly uint[] _stamps = new uint[NumIndexes];
    private readonly byte[] _ns2BsIndx = new byte[256];
    private readonly byte[] _ns2Indx = new byte[260];
    private readonly ushort[] _seeSumm = new ushort[24 * 32 + 1];
    private readonly byte[] _seeShift = new byte[24 * 32 + 1];
    private readonly byte[] _seeCount = new byte[24 * 32 + 1];
    private readonly ushort[] _binSumm = new ushort[25 * 64];
    private readonly sbyte[] _charMask = new sbyte[256];
    private readonly uint[] _ps = new uint[256];
    private readonly uint[] _upStates = new uint[MaxOrderLimit + 1];
    private readonly byte[] _tmp = new byte[6];

    private byte[] _heap = Array.Empty<byte>();
    private uint _size, _alignOffset;
    private uint _text, _unitsStart, _loUnit, _hiUnit, _glueCount;
    private uint _minContext, _maxContext, _foundState;
    private int _orderFall, _prevSuccess, _maxOrder, _runLength, _initRL;
    private uint _initEsc, _restoreMethod;
    private uint _range, _code, _low;

    public IPpmdByteIn InStream { get; set; } = null!;

    /// <summary>크기와 쪽수 사이를 옮기는 표들을 만든다.</summary>
    public void Construct()
    {
        int k = 0;
        for (int i = 0; i < NumIndexes; i++)
        {
            int step = i >= 12 ? 4 : (i >> 2) + 1;
            do { _units2Indx[k++] = (byte)i; } while (--step != 0);
            _indx2Units[i] = (byte)k;
        }

        _ns2BsIndx[0] = 0;
        _ns2BsIndx[1] = 2;
        Array.Fill(_ns2BsIndx, (byte)4, 2, 9);
        Array.Fill(_ns2BsIndx, (byte)6, 11, 256 - 11);

        int n = 0;
        for (; n < 5; n++)
            _ns2Indx[n] = (byte)n;
        for (int m = n, left = 1; n < 260; n++)
        {
            _ns2Indx[n] = (byte)m;
            if (--left == 0)
                left = ++m - 4;
        }
    }

    /// <summary>모형이 쓸 메모리를 잡는다.</summary>
    public void Alloc(uint size)
    {
        _alignOffset = 4 - (size & 3);
        _heap = new byte[_alignOffset + size];
        _size = size;
    }

    /// <summary>범위 복호기를 첫 네 바이트로 채운다. 첫 값이 모두 1 이면 잘못된 자료다.</summary>
    public bool InitRangeDec()
    {
        _low = 0;
        _range = 0xFFFFFFFF;
        _code = 0;
        for (int i = 0; i < 4; i++)
            _code = (_code << 8) | InStream.ReadByte();
        return _code < 0xFFFFFFFF;
    }

    /// <summary>차수와 되살리기 방식을 정하고 빈 모형을 짓는다.</summary>
    public void Init(uint order, uint restore)
    {
        _maxOrder = (int)order;
        _restoreMethod = restore;
        RestartModel();
        _seeShift[DummySee] = PeriodBits;
        _seeSumm[DummySee] = 0;
        _seeCount[DummySee] = 64;
    }

    /// <summary>끝난 뒤 범위 복호기에 남은 값이 없어야 온전하다.</summary>
    public bool RangeDecIsFinishedOK() => _code == 0;

    /// <summary>
    /// 기호 하나를 푼다. 0..255 는 바이트, -1 은 끝 표시, -2 는 자료가 모형과 맞지 않음이다.
    /// </summary>
    public int DecodeSymbol()
    {
        uint mc = _minContext;
        if (NumStats(mc) != 0)
        {
            uint s = Stats(mc);
            uint summ = SummFreq(mc);
            uint count = GetThreshold(summ);
            uint hiCnt = _heap[s + 1];
            if (count < hiCnt)
            {
                RangeDecode(0, hiCnt);
                _foundState = s;
                byte symbol = _heap[s];
                UpdateFirst();
                return symbol;
            }

            _prevSuccess = 0;
            int i = NumStats(mc);
            do
            {
                s += 6;
                if ((hiCnt += _heap[s + 1]) > count)
                {
                    RangeDecode(hiCnt - _heap[s + 1], _heap[s + 1]);
                    _foundState = s;
                    byte symbol = _heap[s];
                    UpdateFound();
                    return symbol;
                }
            }
            while (--i != 0);

            if (count >= summ)
                return -2;
            RangeDecode(hiCnt, summ - hiCnt);
            Array.Fill(_charMask, (sbyte)-1);
            _charMask[_heap[s]] = 0;
            i = NumStats(mc);
            do { s -= 6; _charMask[_heap[s]] = 0; } while (--i != 0);
        }
        else
        {
            int bin = BinSummIndex();
            uint prob = _binSumm[bin];
            if (_code / (_range >>= 14) < prob)
            {
                RangeDecode(0, prob);
                _binSumm[bin] = (ushort)(prob + (1 << 7) - GetMean(prob));
                _foundState = OneState(mc);
                byte symbol = _heap[_foundState];
                UpdateBinary();
                return symbol;
            }

            RangeDecode(prob, BinScale - prob);
            _binSumm[bin] = (ushort)(prob - GetMean(prob));
            _initEsc = ExpEscape[_binSumm[bin] >> 10];
            Array.Fill(_charMask, (sbyte)-1);
            _charMask[_heap[OneState(mc)]] = 0;
            _prevSuccess = 0;
        }

        for (;;)
        {
            int numMasked = NumStats(_minContext);
            do
            {
                _orderFall++;
                if (Suffix(_minContext) == 0)
                    return -1;
                _minContext = Suffix(_minContext);
            }
            while (NumStats(_minContext) == numMasked);

            mc = _minContext;
            uint hiCnt = 0;
            uint s = Stats(mc);
            int i = 0;
            int num = NumStats(mc) - numMasked;
            do
            {
                int k = _charMask[_heap[s]];
                hiCnt += _heap[s + 1] & (uint)k;
                _ps[i] = s;
                s += 6;
                i -= k;
            }
            while (i != num);

            int see = MakeEscFreq(numMasked, out uint freqSum);
            freqSum += hiCnt;
            uint count = GetThreshold(freqSum);
            if (count < hiCnt)
            {
                int j = 0;
                hiCnt = 0;
                while ((hiCnt += _heap[_ps[j] + 1]) <= count)
                    j++;
                s = _ps[j];
                RangeDecode(hiCnt - _heap[s + 1], _heap[s + 1]);
                SeeUpdate(see);
                _foundState = s;
                byte symbol = _heap[s];
                UpdateMasked();
                return symbol;
            }

            if (count >= freqSum)
                return -2;
            RangeDecode(hiCnt, freqSum - hiCnt);
            _seeSumm[see] = (ushort)(_seeSumm[see] + freqSum);
            do { _charMask[_heap[_ps[--i]]] = 0; } while (i != 0);
        }
    }

    // ── 범위 복호기 (올림 없는 방식) ──

    /// <summary>합계 안에서 지금 값의 자리. 범위가 합계보다 작아지면 자료가 깨진 것이라 어느 기호에도 들지 않는 값을 준다.</summary>
    private uint GetThreshold(uint total) => (_range /= total) == 0 ? uint.MaxValue : _code / _range;

    private void RangeDecode(uint start, uint size)
    {
        start *= _range;
        _low += start;
        _code -= start;
        _range *= size;
        for (;;)
        {
            if ((_low ^ (_low + _range)) >= Top)
            {
                if (_range >= Bot)
                    break;
                _range = (0 - _low) & (Bot - 1);
            }

            _code = (_code << 8) | InStream.ReadByte();
            _range <<= 8;
            _low <<= 8;
        }
    }

    // ── 메모리 안의 필드 ──

    private uint U32(uint at) => BinaryPrimitives.ReadUInt32LittleEndian(_heap.AsSpan((int)at, 4));

    private void SetU32(uint at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(_heap.AsSpan((int)at, 4), value);

    private byte NumStats(uint ctx) => _heap[ctx];

    private uint SummFreq(uint ctx) => BinaryPrimitives.ReadUInt16LittleEndian(_heap.AsSpan((int)ctx + 2, 2));

    private void SetSummFreq(uint ctx, uint value) => BinaryPrimitives.WriteUInt16LittleEndian(_heap.AsSpan((int)ctx + 2, 2), (ushort)value);

    private uint Stats(uint ctx) => U32(ctx + 4);

    private uint Suffix(uint ctx) => U32(ctx + 8);

    private static uint OneState(uint ctx) => ctx + 2;

    private uint Successor(uint state) => U32(state + 2);

    private void SetSuccessor(uint state, uint value) => SetU32(state + 2, value);

    private void CopyState(uint to, uint from) => Buffer.BlockCopy(_heap, (int)from, _heap, (int)to, 6);

    private void SwapStates(uint a, uint b)
    {
        Buffer.BlockCopy(_heap, (int)a, _tmp, 0, 6);
        CopyState(a, b);
        Buffer.BlockCopy(_tmp, 0, _heap, (int)b, 6);
    }

    private static uint GetMean(uint prob) => (prob + (1 << (PeriodBits - 2))) >> PeriodBits;

    private int BinSummIndex()
    {
        uint mc = _minContext;
        return _ns2Indx[_heap[OneState(mc) + 1] - 1] * 64
            + _ns2BsIndx[NumStats(Suffix(mc))] + _prevSuccess + _heap[mc + 1] + ((_runLength >> 26) & 0x20);
    }

    // ── 단위 나누기 ──

    private uint I2U(int indx) => _indx2Units[indx];

    private int U2I(uint nu) => _units2Indx[nu - 1];

    private void InsertNode(uint node, int indx)
    {
        SetU32(node, EmptyNode);
        SetU32(node + 4, _freeList[indx]);
        SetU32(node + 8, I2U(indx));
        _freeList[indx] = node;
        _stamps[indx]++;
    }

    private uint RemoveNode(int indx)
    {
        uint node = _freeList[indx];
        _freeList[indx] = U32(node + 4);
        _stamps[indx]--;
        return node;
    }

    private void SplitBlock(uint ptr, int oldIndx, int newIndx)
    {
        uint nu = I2U(oldIndx) - I2U(newIndx);
        ptr += I2U(newIndx) * UnitSize;
        int i = U2I(nu);
        if (I2U(i) != nu)
        {
            uint k = I2U(--i);
            InsertNode(ptr + k * UnitSize, (int)(nu - k - 1));
        }

        InsertNode(ptr, i);
    }

    // 이웃한 빈 블록들을 이어 붙여 크기별 목록에 다시 나눠 넣는다.
    private void GlueFreeBlocks()
    {
        uint head = 0;
        uint prev = 0;   // 0 이면 head, 아니면 그 블록의 Next 자리에 잇는다
        _glueCount = 1 << 13;
        Array.Clear(_stamps);

        // 맨 위 단위는 늘 0차 문맥이라 끝 표시는 LoUnit 에만 둔다.
        if (_loUnit != _hiUnit)
            SetU32(_loUnit, 0);

        for (int i = 0; i < NumIndexes; i++)
        {
            uint next = _freeList[i];
            _freeList[i] = 0;
            while (next != 0)
            {
                uint node = next;
                uint nu = U32(node + 8);
                if (nu != 0)
                {
                    if (prev == 0)
                        head = node;
                    else
                        SetU32(prev + 4, node);
                    prev = node;
                    uint node2;
                    while (U32(node2 = node + nu * UnitSize) == EmptyNode)
                    {
                        nu += U32(node2 + 8);
                        SetU32(node2 + 8, 0);
                        SetU32(node + 8, nu);
                    }
                }

                next = U32(node + 4);
            }
        }

        if (prev == 0)
            head = 0;
        else
            SetU32(prev + 4, 0);

        while (head != 0)
        {
            uint node = head;
            head = U32(node + 4);
            uint nu = U32(node + 8);
            if (nu == 0)
                continue;
            for (; nu > 128; nu -= 128, node += 128 * UnitSize)
                InsertNode(node, NumIndexes - 1);
            int i = U2I(nu);
            if (I2U(i) != nu)
            {
                uint k = I2U(--i);
                InsertNode(node + k * UnitSize, (int)(nu - k - 1));
            }

            InsertNode(node, i);
        }
    }

    private uint AllocUnitsRare(int indx)
    {
        if (_glueCount == 0)
        {
            GlueFreeBlocks();
            if (_freeList[indx] != 0)
                return RemoveNode(indx);
        }

        int i = indx;
        do
        {
            if (++i == NumIndexes)
            {
                uint numBytes = I2U(indx) * UnitSize;
                _glueCount--;
                return _unitsStart - _text > numBytes ? (_unitsStart -= numBytes) : 0;
            }
        }
        while (_freeList[i] == 0);

        uint block = RemoveNode(i);
        SplitBlock(block, i, indx);
        return block;
    }

    private uint AllocUnits(int indx)
    {
        if (_freeList[indx] != 0)
            return RemoveNode(indx);
        uint numBytes = I2U(indx) * UnitSize;
        if (numBytes <= _hiUnit - _loUnit)
        {
            uint block = _loUnit;
            _loUnit += numBytes;
            return block;
        }

        return AllocUnitsRare(indx);
    }

    private uint ShrinkUnits(uint oldPtr, uint oldNU, uint newNU)
    {
        int i0 = U2I(oldNU);
        int i1 = U2I(newNU);
        if (i0 == i1)
            return oldPtr;
        if (_freeList[i1] != 0)
        {
            uint ptr = RemoveNode(i1);
            Buffer.BlockCopy(_heap, (int)oldPtr, _heap, (int)ptr, (int)(newNU * UnitSize));
            InsertNode(oldPtr, i0);
            return ptr;
        }

        SplitBlock(oldPtr, i0, i1);
        return oldPtr;
    }

    private void FreeUnits(uint ptr, uint nu) => InsertNode(ptr, U2I(nu));

    private void SpecialFreeUnit(uint ptr)
    {
        if (ptr != _unitsStart)
            InsertNode(ptr, 0);
        else
            _unitsStart += UnitSize;
    }

    private uint MoveUnitsUp(uint oldPtr, uint nu)
    {
        int indx = U2I(nu);
        if (oldPtr > _unitsStart + 16 * 1024 || oldPtr > _freeList[indx])
            return oldPtr;
        uint ptr = RemoveNode(indx);
        Buffer.BlockCopy(_heap, (int)oldPtr, _heap, (int)ptr, (int)(nu * UnitSize));
        if (oldPtr != _unitsStart)
            InsertNode(oldPtr, indx);
        else
            _unitsStart += I2U(indx) * UnitSize;
        return ptr;
    }

    // 글자 영역 바로 위의 빈 블록들을 글자 영역으로 돌린다.
    private void ExpandTextArea()
    {
        var count = new uint[NumIndexes];
        if (_loUnit != _hiUnit)
            SetU32(_loUnit, 0);

        uint node = _unitsStart;
        for (; U32(node) == EmptyNode; node += U32(node + 8) * UnitSize)
        {
            SetU32(node, 0);
            count[U2I(U32(node + 8))]++;
        }

        _unitsStart = node;

        for (int i = 0; i < NumIndexes; i++)
        {
            uint link = 0;   // 0 이면 _freeList[i], 아니면 그 블록의 Next 자리
            while (count[i] != 0)
            {
                uint cur = link == 0 ? _freeList[i] : U32(link + 4);
                while (U32(cur) == 0)
                {
                    cur = U32(cur + 4);
                    if (link == 0)
                        _freeList[i] = cur;
                    else
                        SetU32(link + 4, cur);
                    _stamps[i]--;
                    if (--count[i] == 0)
                        break;
                }

                link = cur;
            }
        }
    }

    // 문맥과 상태가 차지한 바이트 수.
    private uint GetUsedMemory()
    {
        uint v = 0;
        for (int i = 0; i < NumIndexes; i++)
            v += _stamps[i] * I2U(i);
        return _size - (_hiUnit - _loUnit) - (_unitsStart - _text) - v * UnitSize;
    }

    // ── 모형 ──

    private void RestartModel()
    {
        Array.Clear(_freeList);
        Array.Clear(_stamps);
        _text = _alignOffset;
        _hiUnit = _text + _size;
        _loUnit = _unitsStart = _hiUnit - _size / 8 / UnitSize * 7 * UnitSize;
        _glueCount = 0;

        _orderFall = _maxOrder;
        _runLength = _initRL = -(_maxOrder < 12 ? _maxOrder : 12) - 1;
        _prevSuccess = 0;

        _minContext = _maxContext = _hiUnit -= UnitSize;
        SetU32(_minContext + 8, 0);
        _heap[_minContext] = 255;
        _heap[_minContext + 1] = 0;
        SetSummFreq(_minContext, 256 + 1);
        _foundState = _loUnit;
        SetU32(_minContext + 4, _foundState);
        _loUnit += 256 / 2 * UnitSize;
        for (uint i = 0; i < 256; i++)
        {
            uint s = _foundState + i * 6;
            _heap[s] = (byte)i;
            _heap[s + 1] = 1;
            SetSuccessor(s, 0);
        }

        // 각 행은 그 행에 드는 마지막 빈도 다음 값으로 나눠 시작한다
        for (int m = 0, i = 0; m < 25; m++)
        {
            while (_ns2Indx[i] == m)
                i++;
            for (int k = 0; k < 8; k++)
            {
                ushort val = (ushort)(BinScale - InitBinEsc[k] / (i + 1));
                for (int c = 0; c < 64; c += 8)
                    _binSumm[m * 64 + k + c] = val;
            }
        }

        // SEE 행도 그 행에 드는 마지막 기호 수를 보고 시작값을 정한다
        for (int m = 0, i = 0; m < 24; m++)
        {
            while (_ns2Indx[i + 3] == m + 3)
                i++;
            for (int k = 0; k < 32; k++)
            {
                _seeShift[m * 32 + k] = PeriodBits - 4;
                _seeSumm[m * 32 + k] = (ushort)((2 * i + 5) << (PeriodBits - 4));
                _seeCount[m * 32 + k] = 7;
            }
        }
    }

    /// <summary>
    /// 메모리가 모자랄 때. 만들다 만 가지를 되돌리고, 방식에 따라 모형을 새로 짓거나 잘라 낸다.
    /// </summary>
    private void RestoreModel(uint c1)
    {
        _text = _alignOffset;
        uint c;
        for (c = _maxContext; c != c1; c = Suffix(c))
        {
            if (--_heap[c] == 0)
            {
                uint s = Stats(c);
                _heap[c + 1] = (byte)((_heap[c + 1] & 0x10) + (_heap[s] >= 0x40 ? 0x08 : 0));
                CopyState(OneState(c), s);
                SpecialFreeUnit(s);
                _heap[c + 3] = (byte)((_heap[c + 3] + 11) >> 3);
            }
            else
            {
                Refresh(c, (uint)(_heap[c] + 3) >> 1, 0);
            }
        }

        for (; c != _minContext; c = Suffix(c))
        {
            if (_heap[c] == 0)
            {
                _heap[c + 3] -= (byte)(_heap[c + 3] >> 1);
            }
            else
            {
                SetSummFreq(c, SummFreq(c) + 4);
                if (SummFreq(c) > 128 + 4 * (uint)_heap[c])
                    Refresh(c, (uint)(_heap[c] + 2) >> 1, 1);
            }
        }

        if (_restoreMethod == RestoreRestart || GetUsedMemory() < (_size >> 1))
        {
            RestartModel();
        }
        else
        {
            while (Suffix(_maxContext) != 0)
                _maxContext = Suffix(_maxContext);
            do
            {
                CutOff(_maxContext, 0);
                ExpandTextArea();
            }
            while (GetUsedMemory() > 3 * (_size >> 2));
            _glueCount = 0;
            _orderFall = _maxOrder;
        }
    }

    // 기호를 뺀 뒤 상태 목록을 줄이고 빈도 합과 표시를 다시 센다.
    private void Refresh(uint ctx, uint oldNU, int scale)
    {
        int i = _heap[ctx];
        uint s = ShrinkUnits(Stats(ctx), oldNU, (uint)(i + 2) >> 1);
        SetU32(ctx + 4, s);
        int flags = (_heap[ctx + 1] & (0x10 + 0x04 * scale)) + (_heap[s] >= 0x40 ? 0x08 : 0);
        uint escFreq = SummFreq(ctx) - _heap[s + 1];
        uint sumFreq = _heap[s + 1] = (byte)((_heap[s + 1] + scale) >> scale);
        do
        {
            s += 6;
            escFreq -= _heap[s + 1];
            sumFreq += _heap[s + 1] = (byte)((_heap[s + 1] + scale) >> scale);
            flags |= _heap[s] >= 0x40 ? 0x08 : 0;
        }
        while (--i != 0);
        SetSummFreq(ctx, sumFreq + ((escFreq + (uint)scale) >> scale));
        _heap[ctx + 1] = (byte)flags;
    }

    // 글자 자리만 가리키는 가지를 잘라 낸다. 문맥이 통째로 없어지면 0.
    private uint CutOff(uint ctx, int order)
    {
        if (_heap[ctx] == 0)
        {
            uint one = OneState(ctx);
            if (Successor(one) >= _unitsStart)
            {
                SetSuccessor(one, order < _maxOrder ? CutOff(Successor(one), order + 1) : 0);
                // 깊은 차수에서 이어지는 곳이 없어진 한 기호 문맥은 지운다
                if (Successor(one) != 0 || order <= CutOffBound)
                    return ctx;
            }

            SpecialFreeUnit(ctx);
            return 0;
        }

        uint tmp = (uint)(_heap[ctx] + 2) >> 1;
        SetU32(ctx + 4, MoveUnitsUp(Stats(ctx), tmp));
        uint stats = Stats(ctx);
        int i = _heap[ctx];
        for (int j = i; j >= 0; j--)
        {
            uint s = stats + (uint)j * 6;
            if (Successor(s) < _unitsStart)
            {
                uint s2 = stats + (uint)i-- * 6;
                SetSuccessor(s, 0);
                SwapStates(s, s2);
            }
            else
            {
                SetSuccessor(s, order < _maxOrder ? CutOff(Successor(s), order + 1) : 0);
            }
        }

        if (i != _heap[ctx] && order != 0)
        {
            _heap[ctx] = (byte)i;
            if (i < 0)
            {
                FreeUnits(stats, tmp);
                SpecialFreeUnit(ctx);
                return 0;
            }

            if (i == 0)
            {
                _heap[ctx + 1] = (byte)((_heap[ctx + 1] & 0x10) + (_heap[stats] >= 0x40 ? 0x08 : 0));
                CopyState(OneState(ctx), stats);
                FreeUnits(stats, tmp);
                _heap[ctx + 3] = (byte)((_heap[ctx + 3] + 11) >> 3);
            }
            else
            {
                Refresh(ctx, tmp, SummFreq(ctx) > 16 * (uint)i ? 1 : 0);
            }
        }

        return ctx;
    }

    // 지나온 글자를 따라 아직 없는 높은 차수 문맥들을 만든다. 메모리가 없으면 0.
    private uint CreateSuccessors(bool skip, uint s1, uint c)
    {
        uint upBranch = Successor(_foundState);
        byte fSymbol = _heap[_foundState];
        uint[] ps = _upStates;
        int numPs = 0;
        if (!skip)
            ps[numPs++] = _foundState;

        while (Suffix(c) != 0)
        {
            c = Suffix(c);
            uint s;
            if (s1 != 0)
            {
                s = s1;
                s1 = 0;
            }
            else if (_heap[c] != 0)
            {
                for (s = Stats(c); _heap[s] != fSymbol; s += 6) { }
                if (_heap[s + 1] < MaxFreq - 9)
                {
                    _heap[s + 1]++;
                    SetSummFreq(c, SummFreq(c) + 1);
                }
            }
            else
            {
                s = OneState(c);
                if (_heap[Suffix(c)] == 0 && _heap[s + 1] < 24)
                    _heap[s + 1]++;
            }

            uint successor = Successor(s);
            if (successor != upBranch)
            {
                c = successor;
                break;
            }

            ps[numPs++] = s;
        }

        if (numPs == 0)
            return c;

        byte upSymbol = _heap[upBranch];
        byte flags = (byte)((fSymbol >= 0x40 ? 0x10 : 0) + (upSymbol >= 0x40 ? 0x08 : 0));
        byte upFreq;
        if (_heap[c] == 0)
        {
            upFreq = _heap[OneState(c) + 1];
        }
        else
        {
            uint s;
            for (s = Stats(c); _heap[s] != upSymbol; s += 6) { }
            uint cf = (uint)_heap[s + 1] - 1;
            uint s0 = SummFreq(c) - _heap[c] - cf;
            upFreq = (byte)(1 + (2 * cf <= s0 ? (5 * cf > s0 ? 1u : 0u) : (cf + 2 * s0 - 3) / s0));
        }

        do
        {
            uint c1;
            if (_hiUnit != _loUnit)
            {
                c1 = _hiUnit -= UnitSize;
            }
            else if (_freeList[0] != 0)
            {
                c1 = RemoveNode(0);
            }
            else
            {
                c1 = AllocUnitsRare(0);
                if (c1 == 0)
                    return 0;
            }

            _heap[c1] = 0;
            _heap[c1 + 1] = flags;
            _heap[c1 + 2] = upSymbol;
            _heap[c1 + 3] = upFreq;
            SetU32(c1 + 4, upBranch + 1);
            SetU32(c1 + 8, c);
            SetSuccessor(ps[--numPs], c1);
            c = c1;
        }
        while (numPs != 0);
        return c;
    }

    // 찾은 상태에 다음 문맥이 없을 때, 글자 자리를 걸어 두고 낮은 차수에서 이어 갈 곳을 찾는다.
    private uint ReduceOrder(uint s1, uint c)
    {
        uint s;
        uint c1 = c;
        uint upBranch = _text;
        byte fSymbol = _heap[_foundState];
        SetSuccessor(_foundState, upBranch);
        _orderFall++;

        for (;;)
        {
            if (s1 != 0)
            {
                c = Suffix(c);
                s = s1;
                s1 = 0;
            }
            else
            {
                if (Suffix(c) == 0)
                    return c;
                c = Suffix(c);
                if (_heap[c] != 0)
                {
                    for (s = Stats(c); _heap[s] != fSymbol; s += 6) { }
                    if (_heap[s + 1] < MaxFreq - 9)
                    {
                        _heap[s + 1] += 2;
                        SetSummFreq(c, SummFreq(c) + 2);
                    }
                }
                else
                {
                    s = OneState(c);
                    if (_heap[s + 1] < 32)
                        _heap[s + 1]++;
                }
            }

            if (Successor(s) != 0)
                break;
            SetSuccessor(s, upBranch);
            _orderFall++;
        }

        if (Successor(s) <= upBranch)
        {
            uint s2 = _foundState;
            _foundState = s;
            SetSuccessor(s, CreateSuccessors(false, 0, c));
            _foundState = s2;
        }

        if (_orderFall == 1 && c1 == _maxContext)
        {
            SetSuccessor(_foundState, Successor(s));
            _text--;
        }

        return Successor(s);
    }

    // 찾은 기호를 지나온 높은 차수 문맥들에 더하고, 다음 문맥을 정한다.
    private void UpdateModel()
    {
        uint fSuccessor = Successor(_foundState);
        byte fSymbol = _heap[_foundState];
        uint fFreq = _heap[_foundState + 1];
        uint s = 0;
        uint c;

        if (fFreq < MaxFreq / 4 && Suffix(_minContext) != 0)
        {
            c = Suffix(_minContext);
            if (_heap[c] == 0)
            {
                s = OneState(c);
                if (_heap[s + 1] < 32)
                    _heap[s + 1]++;
            }
            else
            {
                s = Stats(c);
                if (_heap[s] != fSymbol)
                {
                    do { s += 6; } while (_heap[s] != fSymbol);
                    if (_heap[s + 1] >= _heap[s - 6 + 1])
                    {
                        SwapStates(s, s - 6);
                        s -= 6;
                    }
                }

                if (_heap[s + 1] < MaxFreq - 9)
                {
                    _heap[s + 1] += 2;
                    SetSummFreq(c, SummFreq(c) + 2);
                }
            }
        }

        c = _maxContext;
        if (_orderFall == 0 && fSuccessor != 0)
        {
            uint cs = CreateSuccessors(true, s, _minContext);
            SetSuccessor(_foundState, cs);
            if (cs == 0)
                RestoreModel(c);
            else
                _maxContext = cs;
            return;
        }

        _heap[_text++] = fSymbol;
        uint successor = _text;
        if (_text >= _unitsStart)
        {
            RestoreModel(c);
            return;
        }

        if (fSuccessor == 0)
        {
            fSuccessor = ReduceOrder(s, _minContext);
            if (fSuccessor == 0)
            {
                RestoreModel(c);
                return;
            }
        }
        else if (fSuccessor < _unitsStart)
        {
            fSuccessor = CreateSuccessors(false, s, _minContext);
            if (fSuccessor == 0)
            {
                RestoreModel(c);
                return;
            }
        }

        if (--_orderFall == 0)
        {
            successor = fSuccessor;
            if (_maxContext != _minContext)
                _text--;
        }

        uint ns = _heap[_minContext];
        uint s0 = SummFreq(_minContext) - ns - fFreq;
        byte flag = (byte)(fSymbol >= 0x40 ? 0x08 : 0);

        for (; c != _minContext; c = Suffix(c))
        {
            uint ns1 = _heap[c];
            if (ns1 != 0)
            {
                if ((ns1 & 1) != 0)
                {
                    // 한 단위 넓힌다
                    uint oldNU = (ns1 + 1) >> 1;
                    int i = U2I(oldNU);
                    if (i != U2I(oldNU + 1))
                    {
                        uint ptr = AllocUnits(i + 1);
                        if (ptr == 0)
                        {
                            RestoreModel(c);
                            return;
                        }

                        uint oldPtr = Stats(c);
                        Buffer.BlockCopy(_heap, (int)oldPtr, _heap, (int)ptr, (int)(oldNU * UnitSize));
                        InsertNode(oldPtr, i);
                        SetU32(c + 4, ptr);
                    }
                }

                SetSummFreq(c, SummFreq(c) + (3 * ns1 + 1 < ns ? 1u : 0u));
            }
            else
            {
                uint s2 = AllocUnits(0);
                if (s2 == 0)
                {
                    RestoreModel(c);
                    return;
                }

                CopyState(s2, OneState(c));
                SetU32(c + 4, s2);
                _heap[s2 + 1] = _heap[s2 + 1] < MaxFreq / 4 - 1 ? (byte)(_heap[s2 + 1] << 1) : (byte)(MaxFreq - 4);
                SetSummFreq(c, _heap[s2 + 1] + _initEsc + (ns > 2 ? 1u : 0u));
            }

            uint cf = 2 * fFreq * (SummFreq(c) + 6);
            uint sf = s0 + SummFreq(c);
            if (cf < 6 * sf)
            {
                cf = 1 + (cf > sf ? 1u : 0u) + (cf >= 4 * sf ? 1u : 0u);
                SetSummFreq(c, SummFreq(c) + 4);
            }
            else
            {
                cf = 4 + (cf > 9 * sf ? 1u : 0u) + (cf > 12 * sf ? 1u : 0u) + (cf > 15 * sf ? 1u : 0u);
                SetSummFreq(c, SummFreq(c) + cf);
            }

            uint added = Stats(c) + (ns1 + 1) * 6;
            SetSuccessor(added, successor);
            _heap[added] = fSymbol;
            _heap[added + 1] = (byte)cf;
            _heap[c + 1] |= flag;
            _heap[c] = (byte)(ns1 + 1);
        }

        _maxContext = _minContext = fSuccessor;
    }

    // 빈도가 너무 커지면 반으로 줄이고, 0 이 된 기호는 뺀다.
    private void Rescale()
    {
        uint mc = _minContext;
        uint stats = Stats(mc);
        uint s = _foundState;

        // 찾은 상태를 맨 앞으로
        if (s != stats)
        {
            Buffer.BlockCopy(_heap, (int)s, _tmp, 0, 6);
            do { CopyState(s, s - 6); s -= 6; } while (s != stats);
            Buffer.BlockCopy(_tmp, 0, _heap, (int)s, 6);
        }

        uint escFreq = SummFreq(mc) - _heap[s + 1];
        uint adder = _orderFall != 0 ? 1u : 0u;
        _heap[s + 1] = (byte)((byte)(_heap[s + 1] + 4) + adder >> 1);
        uint sumFreq = _heap[s + 1];

        int i = _heap[mc];
        do
        {
            s += 6;
            escFreq -= _heap[s + 1];
            _heap[s + 1] = (byte)((_heap[s + 1] + adder) >> 1);
            sumFreq += _heap[s + 1];
            if (_heap[s + 1] > _heap[s - 6 + 1])
            {
                uint s1 = s;
                Buffer.BlockCopy(_heap, (int)s1, _tmp, 0, 6);
                do { CopyState(s1, s1 - 6); s1 -= 6; } while (s1 != stats && _tmp[1] > _heap[s1 - 6 + 1]);
                Buffer.BlockCopy(_tmp, 0, _heap, (int)s1, 6);
            }
        }
        while (--i != 0);

        if (_heap[s + 1] == 0)
        {
            // 0 이 된 기호들을 뺀다
            uint numStats = _heap[mc];
            i = 0;
            do { i++; s -= 6; } while (_heap[s + 1] == 0);
            escFreq += (uint)i;
            _heap[mc] = (byte)(numStats - i);
            if (_heap[mc] == 0)
            {
                Buffer.BlockCopy(_heap, (int)stats, _tmp, 0, 6);
                uint freq = (2 * (uint)_tmp[1] + escFreq - 1) / escFreq;
                _tmp[1] = (byte)(freq > MaxFreq / 3 ? MaxFreq / 3 : freq);
                InsertNode(stats, U2I((numStats + 2) >> 1));
                _heap[mc + 1] = (byte)((_heap[mc + 1] & 0x10) + (_tmp[0] >= 0x40 ? 0x08 : 0));
                _foundState = OneState(mc);
                Buffer.BlockCopy(_tmp, 0, _heap, (int)_foundState, 6);
                return;
            }

            uint n0 = (numStats + 2) >> 1;
            uint n1 = (uint)(_heap[mc] + 2) >> 1;
            if (n0 != n1)
                SetU32(mc + 4, ShrinkUnits(stats, n0, n1));
            s = Stats(mc);
            int flags = (_heap[mc + 1] & ~0x08) | (_heap[s] >= 0x40 ? 0x08 : 0);
            i = _heap[mc];
            do { s += 6; flags |= _heap[s] >= 0x40 ? 0x08 : 0; } while (--i != 0);
            _heap[mc + 1] = (byte)flags;
        }

        SetSummFreq(mc, sumFreq + escFreq - (escFreq >> 1));
        _heap[mc + 1] |= 0x04;
        _foundState = Stats(mc);
    }

    // 가려진 기호가 있는 문맥의 빠져나감 빈도를 SEE 로 어림한다.
    private int MakeEscFreq(int numMasked, out uint escFreq)
    {
        uint mc = _minContext;
        int ns = _heap[mc];
        if (ns == 0xFF)
        {
            escFreq = 1;
            return DummySee;
        }

        int see = (_ns2Indx[ns + 2] - 3) * 32
            + (SummFreq(mc) > 11 * (uint)(ns + 1) ? 1 : 0)
            + (2 * ns < _heap[Suffix(mc)] + numMasked ? 2 : 0)
            + _heap[mc + 1];
        uint r = (uint)_seeSumm[see] >> _seeShift[see];
        _seeSumm[see] = (ushort)(_seeSumm[see] - r);
        escFreq = r + (r == 0 ? 1u : 0u);
        return see;
    }

    // SEE 칸이 맞혔을 때 적응 속도를 차츰 늦춘다.
    private void SeeUpdate(int see)
    {
        if (_seeShift[see] < PeriodBits && --_seeCount[see] == 0)
        {
            _seeSumm[see] = (ushort)(_seeSumm[see] << 1);
            _seeCount[see] = (byte)(3 << _seeShift[see]++);
        }
    }

    // 찾은 상태가 이미 다음 문맥을 가리키면 그리로 가고, 아니면 모형을 늘린다.
    private void NextContext()
    {
        uint c = Successor(_foundState);
        if (_orderFall == 0 && c > _text)
        {
            _minContext = _maxContext = c;
        }
        else
        {
            UpdateModel();
            _minContext = _maxContext;
        }
    }

    // 문맥의 첫 자리가 아닌 기호를 찾았을 때: 빈도를 올리고 앞 기호보다 커지면 자리를 바꾼다.
    private void UpdateFound()
    {
        uint s = _foundState;
        _heap[s + 1] += 4;
        SetSummFreq(_minContext, SummFreq(_minContext) + 4);
        if (_heap[s + 1] > _heap[s - 6 + 1])
        {
            SwapStates(s, s - 6);
            _foundState = s -= 6;
            if (_heap[s + 1] > MaxFreq)
                Rescale();
        }

        NextContext();
    }

    // 문맥의 첫 기호를 찾았을 때.
    private void UpdateFirst()
    {
        _prevSuccess = 2 * _heap[_foundState + 1] >= SummFreq(_minContext) ? 1 : 0;
        _runLength += _prevSuccess;
        SetSummFreq(_minContext, SummFreq(_minContext) + 4);
        if ((_heap[_foundState + 1] += 4) > MaxFreq)
            Rescale();
        NextContext();
    }

    // 한 기호 문맥에서 맞혔을 때.
    private void UpdateBinary()
    {
        if (_heap[_foundState + 1] < 196)
            _heap[_foundState + 1]++;
        _prevSuccess = 1;
        _runLength++;
        NextContext();
    }

    // 높은 차수를 빠져나와 낮은 차수에서 찾았을 때.
    private void UpdateMasked()
    {
        SetSummFreq(_minContext, SummFreq(_minContext) + 4);
        if ((_heap[_foundState + 1] += 4) > MaxFreq)
            Rescale();
        _runLength = _initRL;
        UpdateModel();
        _minContext = _maxContext;
    }
}
