/*
 * Reads a bzip2 bit stream most significant bit first, either from a byte array or from a
 * PackedSource whose buffer is asked for more bytes when the current one runs out. Whole bytes are
 * shifted into a 64-bit window, _buf, whose lowest _have bits are the unread ones. _taken counts
 * the bytes moved into the window, so BitPosition can subtract the unread bits from it. Peek and
 * Skip form a look-then-consume pair for the Huffman decoder. Checkout and Checkin let a caller
 * work on copies of the state and then hand them back.
 */
using System;

namespace DradeRa.Core.Formats.Bzip2;

// bzip2 는 '앞에서부터 한 비트씩' 읽습니다.
public sealed class Bzip2BitReader
{
    byte[] _data;
    readonly PackedSource _src; // 모자란 바이트를 더 불러옵니다(null 이면 배열만 읽습니다)
    int _bytePos;
    ulong _buf;
    int _have;
    long _taken;

    public Bzip2BitReader(PackedSource source)
    {
        _src = source ?? throw new ArgumentNullException(nameof(source));
        _data = source.Buffer;
    }

    bool More()
    {
        if (_bytePos < _data.Length) return true;
        if (_src == null) return false;
        // The position returned by Need and the source's Buffer are both taken afresh after the
        // call.
        _bytePos = _src.Need(_bytePos, 1);
        _data = _src.Buffer;
        return _bytePos < _data.Length;
    }

    /// <summary>
    /// With no source, reading past the end of data fails instead of fetching more.
    /// </summary>
    public Bzip2BitReader(byte[] data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _bytePos = 0;
    }

    // 읽은 위치(비트 단위).
    public long BitPosition => _taken * 8 - _have;

    public bool HasMore => _have > 0 || More();

    void Pull()
    {
        if (_bytePos >= _data.Length && !More())
            throw new InvalidOperationException("압축파일이 도중에 끊겼습니다");
        _buf = (_buf << 8) | _data[_bytePos++];
        _taken++;
        _have += 8;
    }

    // 한 비트를 읽습니다.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public int ReadBit()
    {
        if (_have == 0) Pull();
        _have--;
        return (int)(_buf >> _have) & 1;
    }

    public int ReadBits(int count)
    {
        if (count < 0 || count > 32) throw new ArgumentOutOfRangeException(nameof(count));
        while (_have < count) Pull();
        _have -= count;
        return (int)(uint)((_buf >> _have) & ((1UL << count) - 1));
    }

    // 비트를 꺼내지 않고 앞을 봅니다. 끝에 못 미치면 모자란 만큼 0 으로 채웁니다.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal int Peek(int count)
    {
        while (_have < count)
        {
            if (_bytePos >= _data.Length && !More())
                return (int)((_buf << (count - _have)) & ((1UL << count) - 1));
            _buf = (_buf << 8) | _data[_bytePos++];
            _taken++;
            _have += 8;
        }
        return (int)((_buf >> (_have - count)) & ((1UL << count) - 1));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal void Skip(int count)
    {
        // Only bits already in the window can be skipped, so skipping bits that Peek padded with
        // zeros reports truncation.
        if (count > _have) throw new InvalidOperationException("압축파일이 도중에 끊겼습니다");
        _have -= count;
    }

    // 빠른 길에서 읽기 상태(버퍼·위치·비트 수)를 빼내 쓰고 도로 넣습니다.
    internal void Checkout(out byte[] data, out int bytePos, out ulong buf, out int have)
    {
        data = _data; bytePos = _bytePos; buf = _buf; have = _have;
    }

    internal void Checkin(int bytePos, ulong buf, int have)
    {
        // _taken grows by the bytes consumed since Checkout, which keeps BitPosition right. No
        // other read may run between the two calls.
        _taken += bytePos - _bytePos;
        _bytePos = bytePos; _buf = buf; _have = have;
    }

    // 32 비트를 앞에서부터 읽습니다.
    public uint ReadUInt32()
    {
        uint hi = (uint)ReadBits(16);
        uint lo = (uint)ReadBits(16);
        return (hi << 16) | lo;
    }

    /// <summary>
    /// Bytes enter the window whole, so _have % 8 is what is left of the partly read byte; 13
    /// unread bits become 8.
    /// </summary>
    public void AlignToByte() => _have -= _have % 8;
}
