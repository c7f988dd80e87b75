namespace DradeRa.Core.Io;

/// <summary>
/// 바탕 스트림을 tailStart까지 읽고, 그 뒤는 새로 짠 꼬리(tail)로 바꿔 보이는 읽기 전용 스트림.
/// 나눠 담은 ZIP의 목록·마감자리만 고쳐 쓴 흐름을 조각은 건드리지 않고 만든다.
/// </summary>
public sealed class TailReplacedStream : Stream
{
    private readonly Stream _inner;
    private readonly long _tailStart;
    private readonly byte[] _tail;
    private long _position;

    public TailReplacedStream(Stream inner, long tailStart, byte[] tail)
    {
        _inner = inner;
        _tailStart = tailStart;
        _tail = tail;
    }

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => _tailStart + _tail.Length;

    public override long Position
    {
        get => _position;
        set => Seek(value, SeekOrigin.Begin);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count <= 0 || _position >= Length) return 0;
        int got;
        if (_position < _tailStart)
        {
            _inner.Position = _position;
            got = _inner.Read(buffer, offset, (int)Math.Min(count, _tailStart - _position));
        }
        else
        {
            got = (int)Math.Min(count, Length - _position);
            Array.Copy(_tail, _position - _tailStart, buffer, offset, got);
        }
        _position += got;
        return got;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        var target = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            _ => Length + offset
        };
        if (target < 0) throw new IOException("처음 앞으로는 옮길 수 없습니다");
        return _position = target;
    }

    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
