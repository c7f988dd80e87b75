namespace DradeRa.Core.Io;

/// <summary>
/// 나눠 담은 조각 파일들을 차례대로 이어 하나의 읽기 전용 스트림으로 보인다.
/// 조각은 읽을 차례가 올 때 하나씩만 열어 둔다.
/// </summary>
public sealed class SegmentedStream : Stream
{
    private readonly IReadOnlyList<string> _volumes;
    private readonly long[] _starts;
    private FileStream? _open;
    private int _openIndex = -1;
    private long _position;

    public SegmentedStream(IReadOnlyList<string> volumes)
    {
        _volumes = volumes;
        _starts = new long[volumes.Count + 1];
        for (var i = 0; i < volumes.Count; i++) _starts[i + 1] = _starts[i] + new FileInfo(volumes[i]).Length;
    }

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => _starts[_volumes.Count];

    public override long Position
    {
        get => _position;
        set => Seek(value, SeekOrigin.Begin);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var total = 0;
        while (count > 0 && _position < Length)
        {
            // 지금 자리를 품은 조각: 시작이 자리 이하인 마지막 조각(빈 조각은 건너뛴다)
            var i = Array.BinarySearch(_starts, 0, _volumes.Count, _position);
            if (i < 0) i = ~i - 1;
            while (_starts[i + 1] <= _position) i++;
            if (i != _openIndex)
            {
                _open?.Dispose();
                _open = new FileStream(_volumes[i], FileMode.Open, FileAccess.Read, FileShare.Read, 65_536);
                _openIndex = i;
            }
            _open!.Position = _position - _starts[i];
            var got = _open.Read(buffer, offset, (int)Math.Min(count, _starts[i + 1] - _position));
            if (got <= 0) throw new EndOfStreamException("조각 " + Path.GetFileName(_volumes[i]) + " 이(가) 읽는 사이 줄었습니다");
            _position += got; offset += got; count -= got; total += got;
        }
        return total;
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
        if (disposing) _open?.Dispose();
        base.Dispose(disposing);
    }
}
