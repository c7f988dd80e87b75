using System;
using System.Collections.Generic;
using System.IO.Compression;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// FlateDecode(zlib) 껍질. raw deflate에 zlib 머리(0x78 0x9C)를 씌우고 Adler32로 마무리한다.
/// </summary>
public static class PdfZlib
{
    /// <summary>raw deflate를 zlib 껍질로 감싼다. 빈 입력은 빈 바이트 배열.</summary>
    public static byte[] Pack(byte[] raw)
    {
        // An empty input gives no zlib stream at all. Squeeze tests for a zero length before using
        // the result.
        if (raw == null || raw.Length == 0) return Array.Empty<byte>();

        var deflated = ZipDeflate.RawDeflate(raw, CompressionLevel.Optimal);
        var output = new byte[2 + deflated.Length + 4];
        // CMF 0x78 and FLG 0x9C give 0x789C = 30,876 = 31 × 996, which passes the zlib header
        // check.
        output[0] = 0x78;
        output[1] = 0x9C;
        Buffer.BlockCopy(deflated, 0, output, 2, deflated.Length);

        // The Adler32 is taken over the uncompressed bytes and stored big-endian after the deflate
        // data.
        uint adler = Adler32(raw);
        int tail = 2 + deflated.Length;
        output[tail] = (byte)((adler >> 24) & 0xFF);
        output[tail + 1] = (byte)((adler >> 16) & 0xFF);
        output[tail + 2] = (byte)((adler >> 8) & 0xFF);
        output[tail + 3] = (byte)(adler & 0xFF);
        return output;
    }

    /// <summary>스트림 본문을 FlateDecode로 눌러 새 스트림을 만든다(사전을 복사해 /Filter와 /Length를 바꾼다). 원본은 보존.</summary>
    public static PdfObject Squeeze(PdfObject stream)
    {
        if (stream == null) return PdfObject.MakeNull();
        if (stream.Kind != PdfKind.Stream || stream.StreamRaw.Length == 0) return stream;
        if (PdfCompress.AlreadySqueezed(stream)) return stream; // 이중 무손실 압축으로 키우지 않음

        var packed = Pack(stream.StreamRaw);
        // For example, 1,000 raw bytes that pack to 1,010 leave the stream unchanged.
        if (packed.Length == 0 || packed.Length >= stream.StreamRaw.Length) return stream; // 안 줄면 원본 유지

        // The map is copied, so the input stream's dictionary keeps its own /Filter and /Length.
        var map = new Dictionary<string, PdfObject>(stream.Map)
        {
            ["Filter"] = PdfObject.MakeName("FlateDecode"),
            ["Length"] = PdfObject.MakeNumber(packed.Length),
        };
        return PdfObject.MakeStream(map, packed);
    }

    /// <summary>zlib 껍질 끝에 붙는 Adler32 체크섬(RFC 1950). 구현은 Hashing.Adler32로 묶는다.</summary>
    public static uint Adler32(byte[] data) => DradeRa.Core.Hashing.Adler32.Compute(data ?? Array.Empty<byte>());
}
