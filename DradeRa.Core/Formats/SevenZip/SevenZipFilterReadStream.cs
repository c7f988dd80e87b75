/*
 * Wraps a source stream so its bytes come out only after a caller-supplied step has converted them
 * in place inside a 64 KiB buffer. Read serves bytes from the converted window and calls Fill when
 * that window is spent. Fill keeps the unconverted tail, tops the buffer up from the source and
 * runs the step again. Disposing this stream also disposes the source.
 */
namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 안쪽 시냇물에서 읽은 바이트를 거름기로 돌려 내보내는 읽기 전용 시내입니다. 되돌리기(seek)는 못 합니다.
/// </summary>
internal sealed class SevenZipFilterReadStream : Stream
{
    private readonly Stream _inner;
    private readonly Func<byte[], int, int, int> _step;
    private readonly byte[] _buf = new byte[65536];
    private int _ready;    // 거름기가 돌리고 아직 내보내지 않은 [_at, _ready)
    /// <summary>
    /// Read cursor inside the converted window; Read copies from here and Fill resets it to 0.
    /// </summary>
    private int _at;
    private int _have;     // 안쪽에서 읽어 아직 거름기에 넘기지 않은 [_ready, _have) + 끝 판단용
    /// <summary>
    /// Set once the source returns zero or fewer bytes and never cleared, so later Fill calls stop
    /// reading from it.
    /// </summary>
    private bool _ended;

    public SevenZipFilterReadStream(Stream inner, Func<byte[], int, int, int> step)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _step = step ?? throw new ArgumentNullException(nameof(step));
    }

    private bool Fill()
    {
        // Bytes the step left unconverted last time move to the front, so the step sees them again
        // with fresh data behind them.
        int left = _have - _ready;
        if (left > 0 && _ready > 0)
        {
            Buffer.BlockCopy(_buf, _ready, _buf, 0, left);
        }
        _have = left;
        _ready = 0;
        _at = 0;

        while (true)
        {
            while (!_ended && _have < _buf.Length)
            {
                int got = _inner.Read(_buf, _have, _buf.Length - _have);
                if (got <= 0)
                {
                    _ended = true;
                    break;
                }
                _have += got;
            }
            if (_have == 0)
            {
                return false;
            }

            // The step must convert in place and return how many leading bytes are final; anything
            // past that is kept for the next round.
            int produced = _step(_buf, 0, _have);
            if (produced < 0 || produced > _have)
            {
                throw new InvalidDataException("7z 거름망이 이상하게 돌았습니다");
            }
            // At end of input every buffered byte is released, including a tail the step did not
            // convert, since no more data can complete it.
            if (_ended)
            {
                _ready = _have;
                return true;
            }
            if (produced > 0)
            {
                _ready = produced;
                return true;
            }
            // A full buffer that still yields nothing can never make progress, so this throws
            // instead of looping.
            if (_have >= _buf.Length)
            {
                throw new InvalidDataException("7z 거름망이 이상하게 돌았습니다");
            }
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count <= 0)
        {
            return 0;
        }
        if (_at >= _ready)
        {
            // End is reported only when the source is finished and no leftover bytes remain for
            // another Fill.
            if (_ended && _have == _ready)
            {
                _have = 0;
                _ready = 0;
                _at = 0;
                return 0;
            }
            if (!Fill())
            {
                return 0;
            }
        }

        int n = Math.Min(count, _ready - _at);
        Buffer.BlockCopy(_buf, _at, buffer, offset, n);
        _at += n;
        return n;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
