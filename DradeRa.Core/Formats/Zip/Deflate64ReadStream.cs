using SharpCompress.Compressors;
using SharpCompress.Compressors.Deflate64;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// Deflate64(zip 방식 9, 7z 방식 04 01 09)로 눌린 자료를 풀어 읽는 흐름. 푸는 일은 SharpCompress 의 Deflate64 해독기가 맡고,
/// 이 흐름은 <see cref="PackedSource"/> 를 그 해독기에 대 주며 망가진 자료의 오류를 이 판의 말로 바꾼다.
/// </summary>
public sealed class Deflate64ReadStream : Stream
{
    private readonly PackedSource _src;
    private readonly Deflate64Stream _inflate;

    public Deflate64ReadStream(PackedSource source)
    {
        _src = source ?? throw new ArgumentNullException(nameof(source));
        _inflate = new Deflate64Stream(new Feed(source), CompressionMode.Decompress);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        try
        {
            return _inflate.Read(buffer, offset, count);
        }
        catch (Exception ex) when (ex is not (IOException or OperationCanceledException) || ex is EndOfStreamException)
        {
            throw new InvalidDataException("Deflate64 자료가 망가졌습니다", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _src.Dispose();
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

    // PackedSource 를 앞에서부터 내주는 흐름(해독기가 읽는 쪽)
    private sealed class Feed : Stream
    {
        private readonly PackedSource _src;
        private int _pos;

        public Feed(PackedSource source) => _src = source;

        public override int Read(byte[] buffer, int offset, int count)
        {
            _pos = _src.Need(_pos, 1);
            int n = Math.Min(count, _src.Buffer.Length - _pos);
            if (n <= 0) return 0;
            System.Buffer.BlockCopy(_src.Buffer, _pos, buffer, offset, n);
            _pos += n;
            return n;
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
}
