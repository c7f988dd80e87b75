using System;
using System.Buffers.Binary;
using System.IO;

namespace DradeRa.Core.Formats.Zstd;

/// <summary>
/// zstd 프레임 머리 (RFC 8878 3.1.1). 창 크기, 풀린 크기(모르면 -1), 사전 번호, 검사값 유무를 읽습니다.
/// </summary>
public sealed class ZstdFrame
{
    internal const uint Magic = 0xFD2FB528;

    /// <summary>건너뛰는 프레임의 표지. 아래 4비트는 아무 값이나 됩니다.</summary>
    internal const uint SkippableMagic = 0x184D2A50;

    public long WindowSize { get; private set; }

    public long ContentSize { get; private set; } = -1;

    public uint DictionaryId { get; private set; }

    public bool HasChecksum { get; private set; }

    public static bool LooksLikeZstd(byte[] data)
    {
        return data != null && data.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(data) == Magic;
    }

    /// <summary>표지부터 센 머리 길이. 머리 첫 바이트(descriptor)만 보고 정해집니다.</summary>
    internal static int HeaderSize(byte descriptor)
    {
        bool single = (descriptor & 0x20) != 0;
        int fcsFlag = descriptor >> 6;
        int dictFlag = descriptor & 3;
        int fcs = fcsFlag == 0 ? (single ? 1 : 0) : 1 << fcsFlag;
        return 4 + 1 + (single ? 0 : 1) + (dictFlag == 3 ? 4 : dictFlag) + fcs;
    }

    /// <summary>at 자리(표지)부터 머리를 읽습니다. 머리 전체가 배열에 있어야 합니다.</summary>
    internal static ZstdFrame Read(byte[] data, int at)
    {
        byte descriptor = data[at + 4];
        if ((descriptor & 0x08) != 0)
        {
            throw new InvalidDataException("zstd: 내용이 손상됐습니다 (프레임 머리의 예약 비트가 켜져 있습니다)");
        }

        bool single = (descriptor & 0x20) != 0;
        int p = at + 5;
        var frame = new ZstdFrame { HasChecksum = (descriptor & 0x04) != 0 };
        if (!single)
        {
            int exponent = data[p] >> 3;
            long windowBase = 1L << (10 + exponent);
            frame.WindowSize = windowBase + (windowBase >> 3) * (data[p] & 7);
            p++;
        }

        int dictSize = (descriptor & 3) == 3 ? 4 : descriptor & 3;
        for (int i = 0; i < dictSize; i++)
        {
            frame.DictionaryId |= (uint)data[p++] << (8 * i);
        }

        int fcsFlag = descriptor >> 6;
        int fcsSize = fcsFlag == 0 ? (single ? 1 : 0) : 1 << fcsFlag;
        if (fcsSize > 0)
        {
            ulong size = 0;
            for (int i = 0; i < fcsSize; i++)
            {
                size |= (ulong)data[p++] << (8 * i);
            }

            if (fcsSize == 2)
            {
                size += 256;
            }

            if (size > long.MaxValue)
            {
                throw new InvalidDataException("zstd: 내용이 손상됐습니다 (프레임 머리의 풀린 크기가 이상합니다)");
            }

            frame.ContentSize = (long)size;
        }

        if (single)
        {
            frame.WindowSize = frame.ContentSize;
        }

        return frame;
    }
}
