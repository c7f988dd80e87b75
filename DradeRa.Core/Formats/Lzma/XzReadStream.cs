using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// .xz 파일을 앞에서부터 풀어 읽는 흐름. 블록마다 LZMA2를 상자 단위로 풀고, 블록 검사값(CRC32/CRC64/SHA-256),
/// 색인과 흐름 꼬리를 맞춰 본다. 이어 붙은 흐름도 잇달아 읽는다.
/// </summary>
public sealed class XzReadStream : Stream
{
    private readonly PackedSource _src;
    private int _pos;                    // 읽기 버퍼 안 위치(블록을 푸는 동안은 _reader가 들고 있다)
    private byte[] _flags = new byte[2]; // 흐름 플래그
    private readonly List<(long Unpadded, long Unpacked)> _records = new();

    private readonly LzmaWindow _window = new(1 << 16);
    private Lzma2Reader? _reader;
    private int _served;
    private int _keep;
    private bool _done;

    // 블록 하나의 머리 크기, 적힌 크기들, 풀린 크기와 검사값 누적
    private int _headerSize;
    private long _declaredPacked, _declaredUnpacked;
    private long _unpacked;
    private uint _crc32;
    private ulong _crc64;
    private IncrementalHash? _sha256;

    public XzReadStream(PackedSource source)
    {
        _src = source ?? throw new ArgumentNullException(nameof(source));
        ReadStreamHeader();
    }

    public XzReadStream(byte[] data) : this(PackedSource.FromArray(data ?? throw new ArgumentNullException(nameof(data)))) { }

    private byte Check => (byte)(_flags[1] & 0x0F);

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
            if (_reader == null)
            {
                NextBlock();
                continue;
            }

            // 다 내준 앞부분은 사전 크기만 남기고 버린다.
            if (_window.Position - _keep >= Math.Max(_keep, 1 << 22))
            {
                _window.Slide(_keep);
                _served = _window.Position;
            }
            int before = _window.Position;
            if (_reader.NextChunk()) Hash(before, _window.Position - before);
            else EndBlock();
        }
    }

    private void ReadStreamHeader()
    {
        _pos = _src.Need(_pos, 12);
        var b = _src.Buffer;
        if (b.Length - _pos < 12 || !b.AsSpan(_pos, 6).SequenceEqual(XzContainer.HeaderMagic))
            throw new InvalidDataException("xz 파일이 아닙니다");
        _flags = b.AsSpan(_pos + 6, 2).ToArray();
        if (Crc32.Compute(_flags) != BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(_pos + 8)))
            throw Damaged("흐름 머리가");
        if (_flags[0] != 0 || (_flags[1] & 0xF0) != 0) throw new NotSupportedException("xz: 모르는 흐름 플래그입니다");
        if (Check is not (0 or 1 or 4 or 10)) throw new NotSupportedException("xz: 지원하지 않는 검사 방식입니다 (" + Check + ")");
        if (Check == 0) PackedTail.NoteUnverified(_src.Path);
        _pos += 12;
        _records.Clear();
    }

    private void NextBlock()
    {
        _pos = _src.Need(_pos, 1024);
        var b = _src.Buffer;
        if (_pos >= b.Length) throw Truncated();
        if (b[_pos] == 0)
        {
            ReadIndexAndFooter();
            return;
        }

        int size = (b[_pos] + 1) * 4;
        if (b.Length - _pos < size) throw Truncated();
        if (Crc32.Compute(b.AsSpan(_pos, size - 4)) != BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(_pos + size - 4)))
            throw Damaged("블록 머리가");
        byte flags = b[_pos + 1];
        if ((flags & 0x3C) != 0) throw new NotSupportedException("xz: 모르는 블록 플래그입니다");
        int at = _pos + 2, end = _pos + size - 4;
        _declaredPacked = (flags & 0x40) != 0 ? (long)ReadVli(b, ref at, end) : -1;
        _declaredUnpacked = (flags & 0x80) != 0 ? (long)ReadVli(b, ref at, end) : -1;
        ulong filter = ReadVli(b, ref at, end);
        ulong propsSize = ReadVli(b, ref at, end);
        if ((flags & 3) != 0 || filter != XzContainer.FilterLzma2 || propsSize != 1)
            throw new NotSupportedException("xz: LZMA2 하나만 쓴 블록만 풀 수 있습니다 (필터 " + filter + ")");
        if (at >= end) throw Damaged("블록 머리가");
        int dict = XzContainer.DictSizeOf(b[at++]);
        while (at < end)
            if (b[at++] != 0) throw Damaged("블록 머리가");

        _headerSize = size;
        _pos += size;
        _unpacked = 0;
        _crc32 = Crc32.Begin();
        _crc64 = Crc64.Begin();
        _sha256?.Dispose();
        _sha256 = Check == 10 ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;

        _window.Position = 0;
        _window.ResetDictionary();
        _served = 0;
        _keep = Math.Max(dict, 1 << 16);
        _reader = new Lzma2Reader(_src, _pos, _declaredPacked, dict, _window);
    }

    private void Hash(int from, int count)
    {
        var span = _window.Buffer.AsSpan(from, count);
        _unpacked += count;
        if (Check == 1) _crc32 = Crc32.Update(_crc32, span);
        else if (Check == 4) _crc64 = Crc64.Update(_crc64, span);
        else _sha256?.AppendData(span);
    }

    private void EndBlock()
    {
        var reader = _reader!;
        _reader = null;
        _pos = reader.Position;
        long packed = reader.Consumed;
        if ((_declaredPacked >= 0 && packed != _declaredPacked) || (_declaredUnpacked >= 0 && _unpacked != _declaredUnpacked))
            throw Damaged("블록 크기가");

        int pad = (int)(-packed & 3);
        int checkSize = Check switch { 0 => 0, 1 => 4, 4 => 8, _ => 32 };
        _pos = _src.Need(_pos, pad + checkSize);
        var b = _src.Buffer;
        if (b.Length - _pos < pad + checkSize) throw Truncated();
        for (int i = 0; i < pad; i++)
            if (b[_pos++] != 0) throw Damaged("블록 채움이");
        var stored = b.AsSpan(_pos, checkSize);
        bool ok = Check switch
        {
            1 => Crc32.Finish(_crc32) == BinaryPrimitives.ReadUInt32LittleEndian(stored),
            4 => Crc64.Finish(_crc64) == BinaryPrimitives.ReadUInt64LittleEndian(stored),
            10 => stored.SequenceEqual(_sha256!.GetHashAndReset()),
            _ => true,
        };
        if (!ok) throw new InvalidDataException("xz: 내용이 손상됐습니다 (검사값이 맞지 않습니다)");
        _pos += checkSize;
        _records.Add((_headerSize + packed + checkSize, _unpacked));
    }

    private void ReadIndexAndFooter()
    {
        // 색인: 0, 기록 수, 기록들(채움 뺀 크기, 풀린 크기), 0 채움, CRC32
        uint crc = Crc32.Begin();
        long start = _src.Offset(_pos);
        NextByte(ref crc);
        if (ReadVli(ref crc) != (ulong)_records.Count) throw Damaged("색인이");
        foreach (var r in _records)
            if (ReadVli(ref crc) != (ulong)r.Unpadded || ReadVli(ref crc) != (ulong)r.Unpacked) throw Damaged("색인이");
        while (((_src.Offset(_pos) - start) & 3) != 0)
            if (NextByte(ref crc) != 0) throw Damaged("색인이");
        _pos = _src.Need(_pos, 16);
        var b = _src.Buffer;
        if (b.Length - _pos < 16) throw Truncated();
        if (Crc32.Finish(crc) != BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(_pos))) throw Damaged("색인이");
        _pos += 4;
        long indexSize = _src.Offset(_pos) - start;

        // 흐름 꼬리: CRC32, 색인 크기/4-1, 흐름 플래그, "YZ"
        if (Crc32.Compute(b.AsSpan(_pos + 4, 6)) != BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(_pos))
            || BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(_pos + 4)) != indexSize / 4 - 1
            || !b.AsSpan(_pos + 8, 2).SequenceEqual(_flags)
            || !b.AsSpan(_pos + 10, 2).SequenceEqual(XzContainer.FooterMagic))
            throw Damaged("흐름 꼬리가");
        _pos += 12;

        // 흐름 채움(0) 뒤에 다른 흐름이 이어질 수 있다. 그 밖의 것은 꼬리 자료로 적어 둔다.
        while (true)
        {
            _pos = _src.Need(_pos, 12);
            b = _src.Buffer;
            if (_pos >= b.Length) { _done = true; return; }
            if (b[_pos] != 0) break;
            _pos++;
        }
        if (b.Length - _pos >= 12 && b.AsSpan(_pos, 6).SequenceEqual(XzContainer.HeaderMagic))
        {
            ReadStreamHeader();
            return;
        }
        PackedTail.NoteTrailing(_src.Path, PackedTail.Measure(_src, _pos, out _));
        _done = true;
    }

    private byte NextByte(ref uint crc)
    {
        _pos = _src.Need(_pos, 1);
        var b = _src.Buffer;
        if (_pos >= b.Length) throw Truncated();
        crc = Crc32.Update(crc, b.AsSpan(_pos, 1));
        return b[_pos++];
    }

    private ulong ReadVli(ref uint crc)
    {
        ulong v = 0;
        for (int i = 0; i < 9; i++)
        {
            byte x = NextByte(ref crc);
            v |= (ulong)(x & 0x7F) << (7 * i);
            if ((x & 0x80) == 0) return v;
        }
        throw Damaged("색인이");
    }

    private static ulong ReadVli(byte[] b, ref int at, int end)
    {
        ulong v = 0;
        for (int i = 0; i < 9 && at < end; i++)
        {
            byte x = b[at++];
            v |= (ulong)(x & 0x7F) << (7 * i);
            if ((x & 0x80) == 0) return v;
        }
        throw Damaged("블록 머리가");
    }

    private static InvalidDataException Damaged(string what) => new("xz: " + what + " 망가졌습니다");

    private static InvalidDataException Truncated() => new("xz 파일이 끊겼습니다");

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _src.Dispose();
            _sha256?.Dispose();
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
