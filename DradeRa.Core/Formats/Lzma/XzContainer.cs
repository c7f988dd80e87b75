using System;
using System.IO;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// .xz 컨테이너: 흐름 머리, LZMA2 블록 하나(CRC64 검사), 색인, 흐름 꼬리.
/// </summary>
public static class XzContainer
{
    /// <summary>흐름 머리의 표식.</summary>
    internal static readonly byte[] HeaderMagic = { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 };

    /// <summary>흐름 꼬리의 표식("YZ").</summary>
    internal static readonly byte[] FooterMagic = { 0x59, 0x5A };

    internal const byte CheckCrc64 = 4;
    internal const byte FilterLzma2 = 0x21;

    /// <summary>
    /// LZMA2 자료를 .xz 흐름 하나로 감싼다. 검사값은 <paramref name="plain"/>의 CRC64.
    /// </summary>
    public static byte[] Wrap(byte[] lzma2, byte[] plain, byte dictByte)
    {
        if (lzma2 == null) throw new ArgumentNullException(nameof(lzma2));
        if (plain == null) throw new ArgumentNullException(nameof(plain));
        var o = new MemoryStream(lzma2.Length + 64);

        // 흐름 머리: 표식, 흐름 플래그(검사 방식), 플래그의 CRC32
        byte[] flags = { 0, CheckCrc64 };
        o.Write(HeaderMagic);
        o.Write(flags);
        WriteUInt32(o, Crc32.Compute(flags));

        // 블록 머리: 크기/4-1, 블록 플래그(필터 하나, 크기 없음), LZMA2 필터(사전 크기 바이트), 0 채움, CRC32
        var head = new byte[12];
        head[0] = (byte)(head.Length / 4 - 1);
        head[2] = FilterLzma2;
        head[3] = 1;
        head[4] = dictByte;
        o.Write(head, 0, 8);
        WriteUInt32(o, Crc32.Compute(head.AsSpan(0, 8)));

        o.Write(lzma2);
        Pad(o, lzma2.Length);
        WriteUInt64(o, Crc64.Compute(plain));

        // 색인: 0 표시, 기록 수, (채움 뺀 블록 크기, 풀린 크기), 0 채움, CRC32
        var index = new MemoryStream();
        index.WriteByte(0);
        WriteVli(index, 1);
        WriteVli(index, (ulong)(head.Length + lzma2.Length + 8));
        WriteVli(index, (ulong)plain.Length);
        Pad(index, (int)index.Length);
        WriteUInt32(index, Crc32.Compute(index.GetBuffer().AsSpan(0, (int)index.Length)));
        index.WriteTo(o);

        // 흐름 꼬리: CRC32, 색인 크기/4-1, 흐름 플래그, "YZ"
        var tail = new byte[6];
        uint backward = (uint)(index.Length / 4 - 1);
        tail[0] = (byte)backward; tail[1] = (byte)(backward >> 8); tail[2] = (byte)(backward >> 16); tail[3] = (byte)(backward >> 24);
        tail[5] = CheckCrc64;
        WriteUInt32(o, Crc32.Compute(tail));
        o.Write(tail);
        o.Write(FooterMagic);
        return o.ToArray();
    }

    /// <summary>LZMA2 사전 크기 바이트를 바이트 수로 푼다(40은 4GiB-1, int에 맞게 자른다).</summary>
    internal static int DictSizeOf(byte b)
    {
        if (b > 40) throw new InvalidDataException("xz: LZMA2 사전 크기가 이상합니다");
        if (b >= 38) return int.MaxValue;
        return (2 | (b & 1)) << (b / 2 + 11);
    }

    private static void Pad(Stream o, int written)
    {
        for (int i = written; (i & 3) != 0; i++) o.WriteByte(0);
    }

    private static void WriteVli(Stream o, ulong v)
    {
        while (v >= 0x80)
        {
            o.WriteByte((byte)(v | 0x80));
            v >>= 7;
        }
        o.WriteByte((byte)v);
    }

    private static void WriteUInt32(Stream o, uint v)
    {
        Span<byte> b = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        o.Write(b);
    }

    private static void WriteUInt64(Stream o, ulong v)
    {
        Span<byte> b = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(b, v);
        o.Write(b);
    }
}
