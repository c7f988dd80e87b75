// Bzip2ReadStream — read-only, forward-only view over a bzip2-compressed stream.
//
// Decodes one block at a time with Bzip2Decoder and serves Read() out of
// that block's buffer. Seeking is not supported.

using System;
using System.IO;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Bzip2;

/// <summary>
/// Read-only, forward-only view over a bzip2-compressed stream. Decompresses
/// on demand, one block at a time.
/// </summary>
public sealed class Bzip2ReadStream : Stream
{
    private readonly Bzip2BitReader _bits;
    private int _maxBlock;
    private readonly MemoryStream _block = new();
    private int _at;
    private uint _streamCrc;
    private bool _done;
    private int[]? _scratch;

    // The PackedSource behind the bit reader when this stream is in
    // charge of it (constructed from the source, not from bytes). Null for
    // byte[] ctor.
    private readonly PackedSource? _owned;

    /// <summary>
    /// After the stream completes, the number of bytes that trailed the
    /// bzip2 stream footer, when they were not all zero.
    /// </summary>
    public long TrailingBytes { get; private set; }

    public Bzip2ReadStream(PackedSource source)
    {
        _owned = source ?? throw new ArgumentNullException(nameof(source));
        // Fewer than four bytes may be available. The length check covers that.
        source.Need(0, 4);
        var h = source.Buffer;
        if (h.Length < 4 || h[0] != 'B' || h[1] != 'Z' || h[2] != 'h' || h[3] < '1' || h[3] > '9')
            throw new InvalidDataException("bzip2 파일이 아닙니다");
        // The block-size digit bounds every block of this stream (digit × BlockSizeBytes).
        _maxBlock = (h[3] - '0') * Bzip2Constants.BlockSizeBytes;
        _bits = new Bzip2BitReader(source);
        // Moves the bit reader past the four header bytes.
        _bits.ReadBits(32);            // skip stream magic already seen above
    }

    protected override void Dispose(bool disposing)
    {
        // Only a source passed to the constructor is disposed here. The byte[] variant has none.
        if (disposing) _owned?.Dispose();
        base.Dispose(disposing);
    }

    public Bzip2ReadStream(byte[] data)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        if (data.Length < 4) throw new InvalidDataException("bzip2 파일이 아닙니다");
        if (data[0] != 'B' || data[1] != 'Z' || data[2] != 'h')
            throw new InvalidDataException("bzip2 파일이 아닙니다");
        if (data[3] < '1' || data[3] > '9')
            throw new InvalidDataException("bzip2 파일이 아닙니다");
        _maxBlock = (data[3] - '0') * Bzip2Constants.BlockSizeBytes;
        _bits = new Bzip2BitReader(data);
        _bits.ReadBits(32);            // skip stream magic already seen above
    }

    private bool Fill()
    {
        // Each block starts with the 48-bit block magic; the stream ends with
        // the 48-bit end-of-stream marker and the combined CRC. After that,
        // another "BZh" stream may follow; anything else is trailing data.
        while (!_done)
        {
            uint hi = (uint)_bits.ReadBits(24);
            uint lo = (uint)_bits.ReadBits(24);
            if (hi == Bzip2Constants.BlockMagicHi && lo == Bzip2Constants.BlockMagicLo)
            {
                uint blockCrc = _bits.ReadUInt32();
                // The same buffer serves every block, and Read serves from it.
                _block.SetLength(0);
                Bzip2Decoder.DecodeBlock(_bits, _maxBlock, _block, ref _scratch);
                // GetBuffer avoids a copy. The span is limited to the written length.
                uint actual = Crc32Bzip2.Compute(new ReadOnlySpan<byte>(
                    _block.GetBuffer(), 0, (int)_block.Length));
                if (actual != blockCrc)
                    throw new InvalidDataException(
                        "bzip2: 내용이 손상됐습니다 (블록 검사값이 맞지 않습니다)");
                _streamCrc = Crc32Bzip2.Combine(_streamCrc, actual);
                _at = 0;
                // A block with no output goes straight on to the next header.
                if (_block.Length > 0) return true;
            }
            else if (hi == Bzip2Constants.StreamEndHi && lo == Bzip2Constants.StreamEndLo)
            {
                uint expect = _bits.ReadUInt32();
                if (_streamCrc != expect)
                    throw new InvalidDataException(
                        "bzip2: 내용이 손상됐습니다 (흐름 검사값이 맞지 않습니다)");
                // A following stream starts on a byte boundary, after the footer's padding bits.
                _bits.AlignToByte();
                _done = true;
                // Does another bzip2 stream follow immediately?
                int n = 0;
                bool clean = true, magicOk = true;
                int lastByte = 0;
                // At most four bytes are read. Both the all-zero test and the magic test run in
                // this one pass.
                for (; n < 4 && _bits.HasMore; n++)
                {
                    int b = _bits.ReadBits(8);
                    if (b != 0) clean = false;
                    if (n == 0 && b != 'B' || (n == 1 && b != 'Z' || (n == 2 && b != 'h'
                        || n == 3 && (b < '1' || b > '9'))))
                        magicOk = false;
                    lastByte = b;
                }
                if (n == 4 && magicOk)
                {
                    // A further stream: fresh block size and CRC scope.
                    _maxBlock = (lastByte - '0') * Bzip2Constants.BlockSizeBytes;
                    _streamCrc = 0;
                    _done = false;
                }
                else
                {
                    // Trailing data: count it, and report it unless it is all zeros.
                    long total = n;
                    // Counts everything left, so TrailingBytes covers the four bytes already read.
                    while (_bits.HasMore)
                    {
                        if (_bits.ReadBits(8) != 0) clean = false;
                        total++;
                    }
                    // An all-zero tail is accepted silently.
                    if (total > 0 && !clean)
                    {
                        TrailingBytes = total;
                        PackedTail.NoteTrailing(_owned?.Path, total);
                    }
                }
            }
            else
                throw new InvalidDataException("bzip2 블록 머리가 망가졌습니다");
        }
        return false;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // A non-positive count returns 0 without decoding.
        if (count <= 0) return 0;
        while (_at >= _block.Length)
        {
            // Fill returns false only once the last stream has ended. Read then reports end of
            // data with 0.
            if (!Fill()) return 0;
        }
        int n = (int)Math.Min(count, _block.Length - _at);
        Buffer.BlockCopy(_block.GetBuffer(), _at, buffer, offset, n);
        _at += n;
        return n;
    }
    public override bool CanRead  => true;
    public override bool CanSeek  => false;
    public override bool CanWrite => false;
    public override long Length   => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() {}
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
