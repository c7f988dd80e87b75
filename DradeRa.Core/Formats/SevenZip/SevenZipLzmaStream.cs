using System.Buffers.Binary;
using DradeRa.Core.Formats.Lzma;

namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 7z 의 LZMA·LZMA2 풀이기를 흘려 읽는다. 속성은 머리에 있다(LZMA 는 속성 바이트와 사전 크기 4바이트, LZMA2 는 사전 바이트 하나).
/// 다 내준 앞부분은 사전만큼만 남기고 버리므로 큰 묶음도 메모리에 다 담지 않는다.
/// </summary>
internal sealed class SevenZipLzmaStream : Stream
{
    private const int Margin = 64; // 기호 하나가 읽을 수 있는 입력보다 넉넉한 여유

    private readonly PackedSource _src;
    private readonly LzmaWindow _window = new(1 << 16);
    private readonly LzmaState? _state;   // LZMA
    private readonly Lzma2Reader? _lzma2; // LZMA2
    private readonly int _keep;
    private int _pos;
    private long _left; // 남은 풀린 크기
    private int _served;
    private bool _started;
    private bool _done;

    public SevenZipLzmaStream(PackedSource source, byte[] props, bool lzma2, long outSize)
    {
        _src = source;
        _left = outSize;
        int dict;
        if (lzma2)
        {
            if (props.Length < 1) throw new InvalidDataException("7z 의 LZMA2 속성이 없습니다");
            dict = XzContainer.DictSizeOf(props[0]);
            _lzma2 = new Lzma2Reader(source, 0, -1, dict, _window);
        }
        else
        {
            if (props.Length < 5) throw new InvalidDataException("7z 의 LZMA 속성이 이상합니다");
            var p = LzmaDecoder.ParseProperties(props[0], (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(props.AsSpan(1)), int.MaxValue));
            _state = new LzmaState(p);
            dict = p.DictSize;
        }
        // 풀린 크기보다 큰 사전은 남길 것이 없다
        _keep = (int)Math.Min(Math.Max(dict, 1 << 12), Math.Max(outSize, 1 << 12));
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count <= 0) return 0;
        while (true)
        {
            if (_served < _window.Position)
            {
                int n = Math.Min(count, _window.Position - _served);
                Buffer.BlockCopy(_window.Buffer, _served, buffer, offset, n);
                _served += n;
                return n;
            }
            if (_done || _left <= 0) return 0;

            if (_window.Position - _keep >= Math.Max(_keep, 1 << 22))
            {
                _window.Slide(_keep);
                _served = _window.Position;
            }
            int before = _window.Position;
            if (_lzma2 != null)
            {
                _done = !_lzma2.NextChunk();
            }
            else
            {
                // 구간 복호기는 처음 읽을 때 연다(암호가 틀려 망가진 자료도 읽기에서 드러나게)
                if (!_started)
                {
                    _started = true;
                    _pos = _src.Need(0, 5);
                    LzmaDecoder.InitRange(_src.Buffer, ref _pos, _src.Buffer.Length, _state!);
                }
                _pos = _src.Need(_pos, 1 << 16);
                var b = _src.Buffer;
                int softEnd = b.Length - _pos < 1 << 16 ? int.MaxValue : b.Length - Margin;
                int outEnd = before + (int)Math.Min(_left, 1 << 20);
                _window.EnsureRoom(outEnd, before);
                _done = LzmaDecoder.Run(b, ref _pos, b.Length, softEnd, _state!, _window, outEnd);
            }
            _left -= _window.Position - before;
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
}
