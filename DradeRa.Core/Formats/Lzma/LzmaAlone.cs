using System;
using System.Buffers.Binary;
using System.IO;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// .lzma(LZMA_Alone) 파일: 13바이트 머리(속성 바이트, 사전 크기 4바이트, 풀린 크기 8바이트; 모르면 -1) 뒤에 LZMA 자료.
/// 검사값이 없는 형식이라 흘려 읽을 때는 "검사하지 않음"으로 적어 둔다.
/// </summary>
public static class LzmaAlone
{
    private const int HeaderSize = 13;

    /// <summary>
    /// .lzma 머리처럼 보이는지: 속성 바이트가 맞고, 사전 크기가 2^n 또는 2^n+2^(n-1)이고,
    /// 풀린 크기가 -1이거나 256GiB 아래이고, 구간 부호가 0으로 시작한다.
    /// </summary>
    public static bool LooksLikeAlone(byte[] data)
    {
        if (data == null || data.Length < HeaderSize + 1 || data[0] >= 9 * 5 * 5 || data[HeaderSize] != 0) return false;
        uint dict = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(1));
        if (dict == 0) return false;
        while ((dict & 1) == 0) dict >>= 1;
        ulong size = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(5));
        return (dict == 1 || dict == 3) && (size == ulong.MaxValue || size < 1UL << 38);
    }

    /// <summary>.lzma 바이트를 통째로 푼다.</summary>
    public static byte[] Decode(byte[] data)
    {
        var props = ReadHeader(data ?? throw new ArgumentNullException(nameof(data)), 0, out long size);
        return LzmaDecoder.Decode(data, HeaderSize, props, size);
    }

    /// <summary>.lzma 파일을 앞에서부터 풀어 읽는 흐름을 연다.</summary>
    public static Stream OpenStream(PackedSource source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        return new AloneStream(source);
    }

    private static LzmaProperties ReadHeader(byte[] b, int pos, out long size)
    {
        if (b.Length - pos < HeaderSize) throw new InvalidDataException("lzma 파일이 아닙니다 (머리가 너무 짧습니다)");
        if (b[pos] >= 9 * 5 * 5) throw new InvalidDataException("lzma 파일이 아닙니다 (속성 바이트가 이상합니다)");
        var props = LzmaDecoder.ParseProperties(b[pos], (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos + 1)), int.MaxValue));
        size = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(pos + 5));
        if (size < -1) throw new InvalidDataException("lzma 파일의 풀린 크기가 이상합니다");
        return props;
    }

    /// <summary>LZMA 자료를 조금씩 풀어 내주는 흐름. 다 읽어 간 앞부분은 사전 크기만 남기고 버린다.</summary>
    private sealed class AloneStream : Stream
    {
        private const int Margin = 64; // 기호 하나가 읽을 수 있는 입력보다 넉넉한 여유

        private readonly PackedSource _src;
        private readonly LzmaState _state;
        private readonly LzmaWindow _window = new(1 << 16);
        private readonly int _keep;
        private int _pos;
        private long _left; // 남은 풀린 크기(모르면 -1)
        private int _served;
        private bool _done;

        public AloneStream(PackedSource source)
        {
            _src = source;
            _pos = _src.Need(0, HeaderSize + 5);
            var props = ReadHeader(_src.Buffer, _pos, out _left);
            _state = new LzmaState(props);
            _keep = Math.Max(props.DictSize, 1 << 12);
            _pos += HeaderSize;
            PackedTail.NoteUnverified(_src.Path);
            if (_left == 0) _done = true;
            else LzmaDecoder.InitRange(_src.Buffer, ref _pos, _src.Buffer.Length, _state);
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
                if (_done) return 0;

                if (_window.Position - _keep >= Math.Max(_keep, 1 << 22))
                {
                    _window.Slide(_keep);
                    _served = _window.Position;
                }
                _pos = _src.Need(_pos, 1 << 16);
                var b = _src.Buffer;
                int softEnd = b.Length - _pos < 1 << 16 ? int.MaxValue : b.Length - Margin;
                int before = _window.Position;
                int outEnd = before + (int)(_left >= 0 ? Math.Min(_left, 1 << 20) : 1 << 20);
                _window.EnsureRoom(outEnd, before);
                bool ended = LzmaDecoder.Run(b, ref _pos, b.Length, softEnd, _state, _window, outEnd);
                if (_left >= 0) _left -= _window.Position - before;
                if (ended && _left > 0) throw new InvalidDataException("LZMA 자료가 적힌 크기보다 일찍 끝났습니다");
                _done = ended || _left == 0;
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
}
