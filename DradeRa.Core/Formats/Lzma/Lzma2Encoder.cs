using System;
using System.IO;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// 바이트 배열을 LZMA2 상자 스트림으로 누른다. 최대 2MiB씩 잘라 누르고, 누른 결과가 64KiB를 넘거나
/// 줄지 않으면 무압축 상자로 적는다.
/// </summary>
public static class Lzma2Encoder
{
    private const int MaxUncompressedChunk = 2 * 1024 * 1024; // LZMA2 상자의 풀린 크기 상한
    private const int MaxPackedChunk = 1 << 16; // 누른 크기·무압축 상자 크기 상한
    /// <summary>
    /// This stops 256 bytes short of the 64KiB limit on packed size. If the output still goes over
    /// MaxPackedChunk, the chunk is written uncompressed.
    /// </summary>
    private const int PackedStop = 65280;       // 누른 크기가 이만큼 차면 상자를 끊는다.

    /// <summary>LZMA2 사전 크기 바이트(16MiB).</summary>
    public const byte DictSizeByte = 24;

    /// <summary>LZMA 일치 거리 상한(16MiB 사전).</summary>
    private const int MaxDistance = (1 << 24) - 1;

    /// <summary>기본 속성(lc=3, lp=0, pb=2)으로 누른다.</summary>
    public static byte[] Encode(byte[] data) => Encode(data, (byte)93);

    /// <summary>LZMA 속성 바이트(lc/lp/pb)를 지정해 누른다.</summary>
    public static byte[] Encode(byte[] data, byte propByte) => Encode(data, propByte, out _);

    /// <summary>누르고, match finder가 사슬에 넣은 위치 수도 돌려준다.</summary>
    internal static byte[] Encode(byte[] data, byte propByte, out long inserted)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        var outp = new MemoryStream();
        inserted = 0;

        // 빈 입력은 끝 표지(0x00) 하나다.
        if (data.Length == 0)
        {
            outp.WriteByte(0);
            return outp.ToArray();
        }

        var enc = new LzmaEncoder(propByte);
        // One match finder serves every chunk, so matches can reach back into earlier chunks up to
        // MaxDistance.
        var mf = LzmaEncoder.NewMatchFinder(data, MaxDistance, 0);

        int pos = 0;

        bool firstChunk = true;   // 첫 상자는 사전 초기화를 함께 알린다.
        bool needProps = true;    // 다음 LZMA 상자가 상태 초기화와 속성 바이트를 적어야 한다.

        while (pos < data.Length)
        {
            int take = Math.Min(MaxUncompressedChunk, data.Length - pos);
            // The encoder resets its state exactly when the control byte will be mode 2 or 3,
            // because the decoder resets its own state then.
            if (needProps) enc.ResetState();

            // consumed can be less than take, because encoding stops once PackedStop is reached.
            var packed = enc.EncodeCore(data, 0, pos, take, mf, PackedStop, out int consumed);

            // packed.Length >= consumed means compression gave no gain.
            if (packed.Length > MaxPackedChunk || packed.Length >= consumed)
            {
                // 누른 결과가 한계를 넘거나 줄지 않으면 무압축 상자(최대 64KiB씩)로 적는다.
                int u = pos;
                int left = consumed;
                while (left > 0)
                {
                    int take2 = Math.Min(MaxPackedChunk, left);
                    // Only the very first chunk of the stream gets control 1, so the dictionary is
                    // reset once.
                    WriteUncompressed(outp, data, u, take2, firstChunk);
                    firstChunk = false;
                    u += take2;
                    left -= take2;
                }
                needProps = true;   // 무압축 상자 뒤의 LZMA 상자는 상태를 초기화하고 속성을 다시 적는다.
                pos += consumed;
            }
            else
            {
                // LZMA 상자: [제어 1바이트][풀린 크기 2바이트][누른 크기 2바이트][속성 1바이트(선택)][누른 자료]
                int ctrl = 128 | ((firstChunk ? 3 : (needProps ? 2 : 0)) << 5) | (((consumed - 1) >> 16) & 31);
                outp.WriteByte((byte)ctrl);
                outp.WriteByte((byte)(((consumed - 1) >> 8) & 0xFF));
                outp.WriteByte((byte)((consumed - 1) & 0xFF));
                outp.WriteByte((byte)(((packed.Length - 1) >> 8) & 0xFF));
                outp.WriteByte((byte)((packed.Length - 1) & 0xFF));
                if (firstChunk || needProps) outp.WriteByte(propByte);
                outp.Write(packed, 0, packed.Length);
                firstChunk = false;
                needProps = false;
                pos += consumed;
            }
        }

        inserted = mf.Inserted;
        outp.WriteByte(0); // 끝 표지
        return outp.ToArray();
    }

    private static void WriteUncompressed(Stream outp, byte[] data, int pos, int take, bool first)
    {
        if (take > MaxPackedChunk) throw new InvalidDataException("안 누른 덩어리가 너무 큽니다");
        outp.WriteByte(first ? (byte)1 : (byte)2); // 0x01=사전 초기화 포함, 0x02=사전 유지
        outp.WriteByte((byte)((take - 1) >> 8));
        outp.WriteByte((byte)((take - 1) & 0xFF));
        outp.Write(data, pos, take);
    }

    /// <summary>LZMA2 상자의 풀린 크기 상한.</summary>
    internal static int MaxUncompressedChunkSize => MaxUncompressedChunk;
}
