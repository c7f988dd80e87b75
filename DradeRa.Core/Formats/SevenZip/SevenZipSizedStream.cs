namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 머리에 적힌 크기만큼만 내주는 흐름. 자료 흐름(파일의 한 구간)과 풀이기 출력을 모두 이것으로 감싼다:
/// 안쪽이 일찍 끝나면 끊긴 것으로, 풀다가 난 오류는 <see cref="SevenZipReader"/> 의 말로 바꿔 알린다.
/// </summary>
internal sealed class SevenZipSizedStream : Stream
{
    private readonly Stream _inner;
    private readonly Stream[] _inputs;
    private readonly bool _locked;
    private long _left;

    /// <param name="inputs">안쪽 흐름이 읽는 흐름들. 닫을 때 함께 닫는다.</param>
    /// <param name="locked">묶음에 암호가 걸렸는가(풀다 난 오류를 암호 탓일 수 있다고 알린다).</param>
    public SevenZipSizedStream(Stream inner, long size, bool locked, params Stream[] inputs)
    {
        _inner = inner;
        _left = size;
        _locked = locked;
        _inputs = inputs;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count <= 0 || _left <= 0) return 0;
        int got;
        try
        {
            got = _inner.Read(buffer, offset, (int)Math.Min(count, _left));
        }
        catch (Exception ex) when (SevenZipReader.Broken(ex, _locked) is { } said)
        {
            throw said;
        }
        if (got <= 0)
            throw new InvalidDataException(_locked ? SevenZipReader.WrongPassword : "7z 자료가 끊겼습니다 (적힌 크기보다 짧습니다)");
        _left -= got;
        return got;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _inner.Dispose();
            foreach (var s in _inputs) s.Dispose();
        }
        base.Dispose(disposing);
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
