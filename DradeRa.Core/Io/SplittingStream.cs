using System.Globalization;

namespace DradeRa.Core.Io;

/// <summary>
/// 쓰는 바이트를 정한 크기마다 `이름.001`·`.002`… 조각 파일로 나눠 담는 쓰기 전용 스트림.
/// 되돌아가 고쳐 쓸 수 없으므로 CanSeek은 거짓이고, Position은 지금까지 쓴 바이트 수다.
/// </summary>
public sealed class SplittingStream : Stream
{
    private readonly string _archivePath;
    private readonly long _volumeSize;
    private readonly List<string> _volumes = new List<string>();
    private FileStream? _current;
    private long _currentLength;
    private long _position;

    public SplittingStream(string archivePath, long volumeSize)
    {
        if (volumeSize <= 0) throw new ArgumentOutOfRangeException(nameof(volumeSize), "조각 크기는 0보다 커야 합니다");
        _archivePath = archivePath;
        _volumeSize = volumeSize;
    }

    /// <summary>지금까지 만든 조각 파일, 순서대로.</summary>
    public IReadOnlyList<string> Volumes => _volumes;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _position;

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        while (count > 0)
        {
            if (_current == null || _currentLength == _volumeSize)
            {
                _current?.Dispose();
                var path = VolumePath(_archivePath, _volumes.Count + 1);
                _current = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 65_536);
                _volumes.Add(path);
                _currentLength = 0;
            }
            var take = (int)Math.Min(count, _volumeSize - _currentLength);
            _current.Write(buffer, offset, take);
            _currentLength += take; _position += take; offset += take; count -= take;
        }
    }

    public override void Flush() => _current?.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _current?.Dispose();
        _current = null;
        base.Dispose(disposing);
    }

    /// <summary>index번째(1부터) 조각의 이름: `이름.확장자.001`.</summary>
    public static string VolumePath(string archivePath, int index)
        => archivePath + "." + index.ToString("000", CultureInfo.InvariantCulture);

    /// <summary>after번째 다음 조각부터 번호가 끊길 때까지 있는 조각 명단.</summary>
    public static IReadOnlyList<string> ExistingVolumes(string archivePath, int after, Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        var found = new List<string>();
        for (var i = after + 1; exists(VolumePath(archivePath, i)); i++) found.Add(VolumePath(archivePath, i));
        return found;
    }

    /// <summary>조각 명단을 `첫 조각 ~ 마지막 조각` 이름으로 줄여 적는다.</summary>
    public static string SpanText(IReadOnlyList<string> pieces)
    {
        if (pieces == null || pieces.Count == 0) return string.Empty;
        var first = Path.GetFileName(pieces[0]);
        return pieces.Count == 1 ? first : first + " ~ " + Path.GetFileName(pieces[pieces.Count - 1]);
    }
}
