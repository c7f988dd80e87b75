/*
 * Rebuilds x86 code that was filtered with BCJ2 from four input streams and stops at the declared
 * output size. Read copies bytes from the main stream. After each E8, E9 or 0F 8x opcode it
 * decodes one adaptive-probability bit from the rc stream, and a set bit means the next four bytes
 * were moved to the call stream (for E8) or the jump stream (otherwise). Those stored absolute
 * addresses are made relative again against a running position counter and emitted through a small
 * pending buffer, which can carry over between Read calls. Disposing closes all four inputs.
 */
using System;
using System.IO;

namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// BCJ2 로 담긴 덩이를 푼다. 주된 흐름의 바이트와 call·jump 흐름의 주소, 범위 흐름(rc)의
/// 비트를 엮어 E8·E9·0F 8x 뒤의 절대 주소를 도로 상대 주소로 되돌린다.
/// </summary>
internal sealed class Bcj2ReadStream : Stream
{
    /// <summary>
    /// Range is renormalised by one byte whenever it drops below 2^24, so at least 24 bits stay
    /// available for the 11-bit probability split.
    /// </summary>
    private const uint TopValue = 1u << 24;
    private const int ModelBits = 11;
    private const uint BitModelTotal = 1u << ModelBits;
    private const int MoveBits = 5;

    // main, call, jump, rc 흐름의 차례
    public Bcj2ReadStream(Stream main, Stream call, Stream jump, Stream rc, long outSize)
    {
        if (outSize < 0)
            throw new InvalidDataException("BCJ2 로 담긴 덩이의 크기가 이상합니다");
        _main = new Feed(main ?? throw new ArgumentNullException(nameof(main)));
        _call = new Feed(call ?? throw new ArgumentNullException(nameof(call)));
        _jump = new Feed(jump ?? throw new ArgumentNullException(nameof(jump)));
        _rc = new Feed(rc ?? throw new ArgumentNullException(nameof(rc)));
        _outSize = outSize;
        // Every probability starts at 1024, half of 2048, so a converted opcode and an unchanged
        // one start out equally likely.
        for (int i = 0; i < _probs.Length; i++) _probs[i] = 1024;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary>
    /// Returns the next byte of a feed and treats its end as corrupt data, naming the stream in the
    /// message.
    /// </summary>
    private static byte Need(Feed feed, string which)
    {
        int b = feed.Next();
        if (b < 0) throw new InvalidDataException("BCJ2 의 " + which + " 흐름이 모자랍니다");
        return (byte)b;
    }

    // rc 흐름의 첫 바이트는 0 이고, 이어지는 네 바이트가 코드의 머리다.
    //  0xFFFFFFFF 이면 손상으로 본다.
    private void Start()
    {
        _started = true;
        if (Need(_rc, "rc") != 0) throw new InvalidDataException("BCJ2 흐름의 머리가 이상합니다");
        uint code = 0;
        for (int i = 0; i < 4; i++) code = (code << 8) | Need(_rc, "rc");
        if (code == 0xFFFFFFFFu) throw new InvalidDataException("BCJ2 흐름의 머리가 이상합니다");
        _code = code;
        _range = 0xFFFFFFFF;
    }

    private readonly Feed _main;
    private readonly Feed _call;
    private readonly Feed _jump;
    private readonly Feed _rc;

    /// <summary>
    /// Slot 0 models 0F 8x, slot 1 models E9, and slots 2 to 257 model E8 keyed by the byte before
    /// it.
    /// </summary>
    private readonly ushort[] _probs = new ushort[2 + 256];

    private readonly long _outSize;
    private long _done;

    private uint _range;
    private uint _code;
    /// <summary>
    /// Counts output positions, including restored address bytes, and is the base for turning
    /// absolute addresses back into relative ones.
    /// </summary>
    private uint _ip;
    private byte _prev;
    private bool _started;

    // 되돌린 주소의 바이트는 이어서 내보낼 자리에 둔다.
    private readonly byte[] _pend = new byte[4];
    private int _pendAt;
    private int _pendCount;

    // 내보낸 양이 _outSize 를 넘지 않도록 셈하고, 되돌린 주소는 _pend 에 두었다가 이어서 내보낸다.
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (offset < 0 || count < 0 || offset + count > buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(count));

        // The rc header is read only once output is actually requested, so an empty block never
        // touches the rc stream.
        if (!_started && _outSize > 0 && count > 0) Start();

        int done = 0;
        while (done < count)
        {
            if (_pendAt < _pendCount)
            {
                buffer[offset + done++] = _pend[_pendAt++];
                _done++;
                continue;
            }

            // Pending address bytes are drained first, and the size limit is checked only before a
            // new main byte is taken.
            if (_done >= _outSize) break;

            byte b = Need(_main, "main");
            // The previous byte is saved because _prev is overwritten before the E8 context slot
            // is chosen.
            bool isCpa = b is 0xE8 or 0xE9 || (_prev == 0x0F && (b & 0xF0) == 0x80);
            byte prevSaved = _prev;
            buffer[offset + done++] = b;
            _done++;
            _ip++;
            _prev = b;
            if (!isCpa) continue;

            if (_range < TopValue)
            {
                _range <<= 8;
                _code = (_code << 8) | Need(_rc, "rc");
            }
            // Example: E8 after 0x41 uses slot 67, E9 uses slot 1, and 0F 85 uses slot 0.
            int sym = b == 0xE8 ? 2 + prevSaved : (b == 0xE9 ? 1 : 0);
            uint prob = _probs[sym];
            uint bound = (_range >> ModelBits) * prob;
            // A code below bound decodes 0: the opcode was left unchanged and the probability
            // rises, e.g. 1024 + (2048 - 1024) / 32 = 1056.
            if (_code < bound)
            {
                _range = bound;
                _probs[sym] = (ushort)(prob + ((BitModelTotal - prob) >> MoveBits));
                continue;
            }

            // Otherwise the bit is 1: the upper part of the range is kept and the probability
            // falls, e.g. 1024 - 32 = 992, and an address follows.
            _range -= bound;
            _code -= bound;
            _probs[sym] = (ushort)(prob - (prob >> MoveBits));

            // Addresses are stored big-endian.
            Feed feed = b == 0xE8 ? _call : _jump;
            uint dest = 0;
            for (int i = 0; i < 4; i++)
            {
                int got = feed.Next();
                if (got < 0) throw new InvalidDataException("BCJ2 의 주소 흐름이 모자랍니다");
                dest = (dest << 8) | (byte)got;
            }

            // The relative form is measured from the end of the 4-byte operand. Example: _ip is 10
            // after the opcode and becomes 14, so a stored 0x100 becomes 0xF2, emitted
            // little-endian as F2 00 00 00.
            _ip += 4;
            dest -= _ip;

            // 남은 분량이 네 바이트보다 적으면 그만큼만 내보낸다.
            long remaining = _outSize - _done;
            _pendCount = remaining > 4 ? 4 : (int)remaining;
            _pendAt = 0;
            for (int i = 0; i < 4; i++) _pend[i] = (byte)(dest >> (8 * i));
            // The top address byte becomes the context, so a 0F there lets a following 8x main
            // byte count as a jump opcode.
            _prev = (byte)(dest >> 24);

        }

        return done;
    }

    // 흐름을 64 KiB 씩 묶어 읽고 한 바이트씩 내준다.
    private sealed class Feed
    {
        public Feed(Stream from) { _from = from; }
        private readonly System.IO.Stream _from;
        private readonly byte[] _buf = new byte[1 << 16];
        private int _at, _have;
        private bool _ended;

        /// <summary>
        /// Returns the next byte, or -1 once the source returns zero. After that the source is
        /// never read again.
        /// </summary>
        public int Next()
        {
            if (_at >= _have)
            {
                if (_ended) return -1;
                _have = _from.Read(_buf, 0, _buf.Length);
                _at = 0;
                if (_have <= 0)
                {
                    _have = 0;
                    _ended = true;
                    return -1;
                }
            }
            return _buf[_at++];
        }

        /// <summary>
        /// Disposes the wrapped stream, which means this reader owns all four inputs.
        /// </summary>
        public void Close() => _from.Dispose();
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    private bool _disposed;
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            _main.Close();
            _call.Close();
            _jump.Close();
            _rc.Close();
        }
        base.Dispose(disposing);
    }
}
