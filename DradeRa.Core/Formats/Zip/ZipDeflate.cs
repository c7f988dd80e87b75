using System.IO.Compression;
using DradeRa.Core.Hashing;
using DradeRa.Core.Ops;

namespace DradeRa.Core.Formats.Zip;

/// <summary>압축 묶음 하나 — 그대로 저장(0)이나 raw deflate(8)로 줄인 바이트와 그 정보.</summary>
public sealed class ZipCompressedBlock
{
    public ushort Method { get; set; }
    public uint Crc32 { get; set; }
    public long UncompressedSize { get; set; }
    public long CompressedSize { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// raw deflate(-15) 껍질.
/// <para>.NET의 <see cref="DeflateStream"/>은 마크 없는 raw 스트림을 다루므로 따로 zlib를 싣지
/// 않는다.</para>
/// </summary>
public static class ZipDeflate
{
    public const ushort MethodStore = 0;     // 그대로 저장
    public const ushort MethodDeflate = 8;   // deflate
    public const ushort MethodBzip2 = 12;
    public const ushort MethodLzma = 14;
    public const ushort MethodXz = 95;
    public const ushort MethodDeflate64 = 9;
    public const ushort MethodPpmd = 98;
    public const ushort MethodZstd = 93;

    internal const string TooMuchOutput = "풀린 크기가 적힌 것보다 큽니다 — 내용이 손상됐습니다";

    /// <summary>선언된 크기를 믿고 처음 잡는 버퍼 크기의 기본 상한.</summary>
    private const int FirstGrabBytes = 16 * 1024 * 1024;

    /// <summary>압축 크기에 곱해 풀린 크기를 어림하는 비율.</summary>
    internal const int DeflateRatio = 1040;   // deflate 최대 비율(약 1032:1) + 여유
    internal const int UsualRatio = 64;

    /// <summary><paramref name="source"/>를 raw deflate(마크 없는 -15)로 줄인다.</summary>
    public static byte[] RawDeflate(ReadOnlySpan<byte> source, CompressionLevel level)
    {
        using var output = new MemoryStream();
        // The DeflateStream is disposed before ToArray so the final block is flushed. leaveOpen
        // keeps output readable after that.
        using (var deflate = new DeflateStream(output, level, leaveOpen: true))
        {
            deflate.Write(source);
        }
        return output.ToArray();
    }

    /// <summary>raw deflate 자료를 푼다(-15). 풀린 크기를 알면 출력 버퍼의 시작 용량으로 쓰고,
    /// 1MB마다 진척을 보고한다. 풀린 바이트가 알려진 크기와 압축 크기 × deflate 최대 비율 가운데
    /// 큰 값을 넘으면 손상으로 보고 예외를 던진다.</summary>
    public static byte[] RawInflate(ReadOnlySpan<byte> source, long expectedSize)
    {
        if (source.IsEmpty)
            return Array.Empty<byte>();

        // An initial capacity is used only when it fits an int. A size of 0 or below gets a
        // growable default stream.
        var output = (expectedSize is > 0 and <= int.MaxValue)
            ? new MemoryStream((int)expectedSize)
            : new MemoryStream();
        using var mem = new MemoryStream(source.ToArray(), writable: false);
        using var deflate = new DeflateStream(mem, CompressionMode.Decompress, leaveOpen: true);
        // A negative or small expectedSize falls back to the ratio bound. For example, a
        // 1,000-byte source allows 1,040,000 bytes.
        var limit = Math.Max(expectedSize, (long)source.Length * DeflateRatio);
        var chunk = new byte[81920];
        long pending = 0;
        long total = 0;
        int read;
        while ((read = deflate.Read(chunk, 0, chunk.Length)) > 0)
        {
            total += read;
            // The limit is checked before writing, so excess output is never appended.
            if (total > limit)
                throw new InvalidDataException(TooMuchOutput);
            output.Write(chunk, 0, read);
            pending += read;
            if (pending >= 1024 * 1024)
            {
                DecodeProgress.Report(pending);
                pending = 0;
            }
        }
        // This reports the remainder below 1 MiB, which may be 0.
        DecodeProgress.Report(pending);
        return output.ToArray();
    }

    /// <summary><paramref name="source"/>를 raw deflate로 풀되, 풀린 바이트 수가
    /// <paramref name="declaredSize"/>를 넘으면 손상으로 보고 예외를 던진다. 모자라면 풀린 만큼만 돌려준다.
    /// <para>널·빈 자료는 빈 바이트.</para>
    /// </summary>
    public static byte[] RawInflateExact(byte[]? source, long declaredSize)
    {
        if (source is null || source.Length == 0)
            return Array.Empty<byte>();
        using var mem = new MemoryStream(source, writable: false);
        using var deflate = new DeflateStream(mem, CompressionMode.Decompress, leaveOpen: true);
        return ReadDeclared(deflate, declaredSize, report: true, packedLength: source.Length,
            likelyRatio: ZipDeflate.DeflateRatio);
    }

    /// <summary>풀린 바이트 열을 선언된 크기까지 읽는다. 처음 버퍼는 선언된 크기, 그리고
    /// 기본 상한과 압축 크기 × 비율 어림 가운데 큰 값 중 작은 쪽으로 잡고, 찰 때마다 두 배로 키운다.
    /// 선언된 크기보다 더 나오면 손상으로 보고 예외를 던진다.</summary>
    internal static byte[] ReadDeclared(Stream decoded, long declaredSize, bool report)
        => ReadDeclared(decoded, declaredSize, report, packedLength: 0, likelyRatio: 0);

    internal static byte[] ReadDeclared(Stream decoded, long declaredSize, bool report,
        long packedLength, int likelyRatio)
    {
        // A declared size of 0 gives an empty buffer. The loop is skipped, and only the overflow
        // probe runs.
        if (declaredSize is < 0 or > int.MaxValue - 64)   // 음수는 (int) 캐스트에서 음의 칸이 된다
            throw new InvalidDataException("Entry too large for this version.");
        var want = (int)declaredSize;
        // For example, 100,000 packed bytes × 1040 gives 104,000,000. That is above the 16,777,216
        // default, so the first buffer is min(want, 104,000,000). Without a ratio, the first
        // buffer is min(want, 16 MiB).
        var likely = packedLength > 0 && likelyRatio > 0 ? packedLength * likelyRatio : 0L;
        var buffer = new byte[(int)Math.Min((long)want, Math.Max(FirstGrabBytes, likely))];
        var filled = 0;
        long pending = 0;
        while (filled < want)
        {
            // buffer.Length never exceeds want, and filled < want here, so growing always adds
            // room.
            if (filled == buffer.Length)
            {
                // 칸이 채워질 때마다 두 배로 넓힌다 — 상한은 want
                var grown = Math.Min((long)want, (long)buffer.Length * 2);
                Array.Resize(ref buffer, (int)grown);
            }
            // Each read is capped at 1 MiB so progress reports keep coming even with a large
            // buffer.
            var read = decoded.Read(buffer, filled, Math.Min(buffer.Length - filled, 1024 * 1024));
            if (read <= 0)
                break;
            filled += read;
            if (report)
            {
                pending += read;
                if (pending >= 1024 * 1024)
                {
                    DecodeProgress.Report(pending);
                    pending = 0;
                }
            }
        }

        if (report)
            DecodeProgress.Report(pending);
        if (filled < want)
        {
            // Short output is returned trimmed, without throwing. Callers must compare its length
            // themselves.
            Array.Resize(ref buffer, filled);   // 모자람 — 손상(잘림)
            return buffer;
        }
        // 선언된 크기를 다 채웠으면 한 바이트를 더 읽어 넘침을 확인한다
        var extra = new byte[1];
        // This probe consumes one byte from the stream. Any further output past the declared size
        // counts as corruption.
        if (decoded.Read(extra, 0, 1) > 0)
            throw new InvalidDataException(ZipDeflate.TooMuchOutput);
        if (buffer.Length != filled)
            Array.Resize(ref buffer, filled);
        return buffer;
    }

    /// <summary>
    /// <paramref name="source"/>를 <paramref name="method"/>로 한 묶음으로 만든다.
    /// 줄인 값이 원본보다 작지 않으면 그대로 저장(0)으로 바꾼다.
    /// </summary>
    public static ZipCompressedBlock Pack(ReadOnlySpan<byte> source, ushort method, CompressionLevel level)
    {
        var block = new ZipCompressedBlock
        {
            UncompressedSize = source.Length,
            Crc32 = Crc32.Compute(source),
        };

        switch (method)
        {
            case MethodStore:
                block.Method = MethodStore;
                block.Data = source.ToArray();
                break;
            case MethodDeflate:
                var squeezed = RawDeflate(source, level);
                // Deflate output that is equal in size or larger falls back to storing the bytes
                // as they are. Readers then need no inflate step for such entries.
                if (squeezed.Length >= source.Length)
                {
                    block.Method = MethodStore;
                    block.Data = source.ToArray();
                }
                else
                {
                    block.Method = MethodDeflate;
                    block.Data = squeezed;
                }
                break;
            default:
                throw new ArgumentException("Unsupported compression method", nameof(method));
        }

        block.CompressedSize = block.Data.Length;
        return block;
    }

    /// <summary>0–9 압축 숫자를 .NET의 <see cref="CompressionLevel"/>로 옮긴다
    /// (원본 C의 <c>Z_NO_COMPRESSION</c>/<c>Z_BEST_SPEED</c>/<c>Z_DEFAULT_COMPRESSION</c>/<c>Z_BEST_COMPRESSION</c> 네 값
    /// 에 맞춰 넷으로만 나눈다).</summary>
    public static CompressionLevel LevelFromNumber(int level)
    {
        // Negative levels map to NoCompression and levels above 9 to SmallestSize. 1–3, 4–7 and
        // 8–9 each share one level.
        if (level <= 0)
            return CompressionLevel.NoCompression;
        if (level <= 3)
            return CompressionLevel.Fastest;
        if (level <= 7)
            return CompressionLevel.Optimal;
        return CompressionLevel.SmallestSize;
    }
}
