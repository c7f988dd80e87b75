using System;
using System.IO;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// LZMA2 자료(제어 바이트로 나뉜 상자들)를 푼다.
/// </summary>
public static class Lzma2Decoder
{
    /// <summary>LZMA2 자료(제어 바이트 스트림)를 푼다.</summary>
    public static byte[] Decode(byte[] data, int start, int length, int dictSize)
        => Decode(data, start, length, dictSize, out _);

    /// <summary>LZMA2 자료를 풀고, 소비한 입력 바이트 수도 같이 돌려준다.</summary>
    public static byte[] Decode(byte[] data, int start, int length, int dictSize, out int consumed)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (start < 0 || length < 0 || start + length > data.Length) throw new ArgumentOutOfRangeException(nameof(start));

        var window = new LzmaWindow(1 << 16);
        var reader = new Lzma2Reader(data, start, length, dictSize, window);
        // NextChunk returns false at the 0x00 end marker, or when the input ends without one.
        while (reader.NextChunk()) { }

        // When the end marker was read it counts as consumed, because _pos moves past it before
        // the check.
        consumed = (int)reader.Consumed;
        return window.ToArray();
    }
}

/// <summary>
/// LZMA2 자료를 상자 하나씩 읽어 <see cref="LzmaWindow"/>에 풀어 적는다.
/// </summary>
public sealed class Lzma2Reader
{
    private readonly PackedSource _src;
    private readonly long _startAbs;
    private readonly long _endAbs;
    private int _end; // 끝 위치 (_src.Buffer 기준)

    private readonly int _dictSize;
    private readonly LzmaWindow _window;

    private int _pos;
    private LzmaState? _state;
    private bool _needProps;
    private bool _done;

    // 현재 읽기 버퍼.
    private byte[] _data => _src.Buffer;

    /// <summary>
    /// 바이트 배열의 [start, start+length) 구간을 읽어 <paramref name="window"/>에 이어 적는다.
    /// </summary>
    public Lzma2Reader(byte[] data, int start, int length, int dictSize, LzmaWindow window)
    {
        _src = PackedSource.FromArray(data ?? throw new ArgumentNullException(nameof(data)));
        _window = window ?? throw new ArgumentNullException(nameof(window));
        if (start < 0 || length < 0 || start + length > data.Length) throw new ArgumentOutOfRangeException(nameof(start));
        _startAbs = start;
        _pos = start;
        _endAbs = (long)start + length;
        _dictSize = dictSize;
    }

    /// <summary>
    /// <paramref name="source"/>에서 읽어 <paramref name="window"/>에 이어 적는다.
    /// <paramref name="length"/>가 음수면 끝을 정하지 않고 끝 표지까지 읽는다.
    /// </summary>
    public Lzma2Reader(PackedSource source, int start, long length, int dictSize, LzmaWindow window)
    {
        _src = source ?? throw new ArgumentNullException(nameof(source));
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _startAbs = source.Offset(start);
        _pos = start;
        // A negative length leaves the end open, so only the end marker or the buffer end stops
        // reading.
        _endAbs = length < 0 ? long.MaxValue : _startAbs + length;
        _dictSize = dictSize;
    }

    /// <summary>읽기 버퍼 안의 현재 위치.</summary>
    public int Position => _pos;

    /// <summary>풀어낸 바이트가 쌓이는 창.</summary>
    public LzmaWindow Window => _window;

    /// <summary>LZMA2 끝까지 실제로 소비한 입력 바이트.</summary>
    public long Consumed => _src.Offset(_pos) - _startAbs;

    public bool NextChunk()
    {
        if (_done) return false;

        // 다음 상자의 머리와 본문을 읽을 만큼 버퍼에 확보한다.
        _pos = _src.Need(_pos, 65544);

        // _end is measured from the buffer's current start, Offset(0), and is recomputed after
        // Need for each chunk. For example, _endAbs 1000 with Offset(0) 400 and a 700-byte buffer
        // gives 600.
        _end = (int)Math.Min(_endAbs == long.MaxValue ? long.MaxValue : _endAbs - _src.Offset(0), _data.Length);
        // Running out of input without an end marker also ends decoding, without an error.
        if (_pos >= _end) { _done = true; return false; }

        byte c = _data[_pos++];
        if (c == 0) { _done = true; return false; }

        if (c == 1 || c == 2)
        {
            // 무압축 상자: [1바이트 제어][2바이트(크기-1)][자료]
            if (_pos + 2 > _end) throw new InvalidDataException("LZMA2 자료가 끊겼습니다");
            // The stored value is size - 1, so an uncompressed chunk holds 1 to 65,536 bytes.
            int size = ((_data[_pos] << 8) | _data[_pos + 1]) + 1;
            _pos += 2;
            if (_pos + size > _end) throw new InvalidDataException("LZMA2 자료가 끊겼습니다");

            if (c == 1) _window.ResetDictionary(); // 1은 사전 초기화를 함께 뜻한다.
            _window.EnsureRoom(_window.Position + size, _window.Position);

            // 자료를 그대로 창에 복사한다.
            Array.Copy(_data, _pos, _window.Buffer, _window.Position, size);
            _window.Position += size;
            DradeRa.Core.Ops.DecodeProgress.Report(size);
            _pos += size;
            // After control 1, the next LZMA chunk must bring a properties byte, meaning mode 2 or
            // 3. Control 2 leaves _needProps as it is.
            if (c == 1) _needProps = true;
            return true;
        }

        // Controls 3 to 127 are not valid LZMA2 chunk types.
        if (c < 128) throw new InvalidDataException("LZMA2 제어 바이트가 망가졌습니다");

        // LZMA 상자: [제어][풀린 크기 2바이트][누른 크기 2바이트]
        if (_pos + 4 > _end) throw new InvalidDataException("LZMA2 자료가 끊겼습니다");

        // The low 5 control bits are the top bits of the unpacked size. For example, c = 0x9F with
        // FF FF gives 0x1FFFFF + 1 = 2,097,152 bytes. The packed size goes up to 65,536.
        int unpackSize = ((c & 0x1F) << 16) + (_data[_pos] << 8) + _data[_pos + 1] + 1;
        int packSize = (_data[_pos + 2] << 8) + _data[_pos + 3] + 1;
        _pos += 4;

        // Mode 0 continues the state, 1 resets it, 2 also reads new properties, and 3 also resets
        // the dictionary.
        int mode = (c >> 5) & 3;
        if (mode >= 2)
        {
            // 속성 갱신: props 바이트 하나가 뒤따른다.
            if (_pos >= _end) throw new InvalidDataException("LZMA2 자료가 끊겼습니다");
            var props = LzmaDecoder.ParseProperties(_data[_pos], _dictSize);
            _pos++;
            if (_state == null) _state = new LzmaState(props);
            else _state.SetProperties(props);
        }

        // A mode 0 or 1 chunk before any properties have been seen cannot be decoded.
        if (_state == null) throw new InvalidDataException("LZMA2 속성이 없습니다");

        if (mode >= 2) _needProps = false;
        else if (_needProps) throw new InvalidDataException("LZMA2 덩어리가 속성을 빠뜨렸습니다");

        // The state is reset after any new properties are applied, so the reset uses the new
        // lc/lp/pb.
        if (mode >= 1) _state.ResetState(); // 상자별 확률 상태 초기화.

        // 3은 사전 초기화를 함께 뜻한다.
        if (mode >= 3) _window.ResetDictionary();

        if (_pos + packSize > _end) throw new InvalidDataException("LZMA2 자료가 끊겼습니다");

        // chunkStart is read after any dictionary reset, so the size check below measures only
        // this chunk's output.
        long chunkStart = _window.Position;
        _window.EnsureRoom(chunkStart + unpackSize, chunkStart);

        LzmaDecoder.DecodeChunk(_data, _pos, _state, _window, unpackSize, out int consumed, out bool finished);

        if (_window.Position - chunkStart != unpackSize)
            throw new InvalidDataException("LZMA2 덩어리 크기가 맞지 않습니다");
        // The chunk must use exactly packSize bytes and end cleanly. Otherwise the next control
        // byte would be read from inside this chunk's data.
        if (consumed != packSize || !finished)
            throw new InvalidDataException("LZMA2 자료가 망가졌습니다 (덩어리가 깨끗이 끝나지 않습니다)");

        _pos += packSize;
        return true;
    }
}
