namespace DradeRa.Core.Io;

/// <summary>
/// 바탕 스트림의 [start, start + length) 구간만 보이는 읽기 전용 창.
/// 읽을 때마다 바탕의 자리를 다시 잡으므로 바탕을 다른 곳에서 옮겨도 어긋나지 않는다.
/// </summary>
public sealed class SubStream : Stream
{
    private readonly Stream _inner;
    private readonly long _start;
    private readonly long _length;
    private readonly bool _leaveOpen;
    private long _position;

    public SubStream(Stream inner, long start, long length, bool leaveOpen = false)
    {
        _inner = inner;
        _start = start;
        _length = length;
        _leaveOpen = leaveOpen;
    }

    public override bool CanRead => true;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => false;
    public override long Length => _length;

    public override long Position
    {
        get => _position;
        set => Seek(value, SeekOrigin.Begin);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var left = _length - _position;
        if (left <= 0 || count <= 0) return 0;
        if (count > left) count = (int)left;
        if (_inner.CanSeek) _inner.Position = _start + _position;
        var got = _inner.Read(buffer, offset, count);
        _position += got;
        return got;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        var target = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            _ => _length + offset
        };
        if (target < 0) throw new IOException("구간 앞으로는 옮길 수 없습니다");
        return _position = target;
    }

    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_leaveOpen) _inner.Dispose();
        base.Dispose(disposing);
    }
}
