using System.Buffers.Binary;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>
/// 열기 전에 파일을 살짝 들여다보는 일 — 머리 바이트, 실행 파일에 붙은 압축 본문, 조각 이름의 임자,
/// 한 흐름으로 눌린 파일의 풀린 크기.
/// </summary>
public static class OpenProbe
{
    /// <summary>이보다 작은 .gz · .bz2 · .xz · .lzma · .zst 는 열 때 끝까지 풀어 보고 크기를 셉니다.</summary>
    private const long CountLimit = 64L * 1024 * 1024;

    /// <summary>zip 뒤쪽 목록(EOCD)을 찾아볼 꼬리 길이 — 목록 22바이트에 주석 최대 65535바이트.</summary>
    private const int EndSearch = 22 + 65535;

    /// <summary>파일 앞의 <paramref name="count"/> 바이트(파일이 짧으면 그만큼). 읽지 못하면 빈 배열.</summary>
    public static byte[] Head(string path, int count)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var head = new byte[count];
            Array.Resize(ref head, file.ReadAtLeast(head, count, throwOnEndOfStream: false));
            return head;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>머리 바이트가 우리가 읽는 압축 형식의 것인지 — 열 때 길잡이가 내용대로 읽게 돌립니다.</summary>
    public static bool HeadSaysArchive(byte[] head) =>
        FormatRoute.KindOf(head) is not (ArchiveContent.Unknown or ArchiveContent.EmptyFile);

    /// <summary>
    /// .z01 꼴 이름인데 우리 zip 조각이 아닌 것 — 옆에 마지막 조각(.zip)이 없고, 머리도 zip 조각의 것이 아닙니다.
    /// </summary>
    public static bool IsForeignZipPartName(string path)
    {
        if (!ArchiveBytes.LooksLikeZipPartName(path) || File.Exists(Path.ChangeExtension(path, ".zip"))) return false;
        byte[] head = Head(path, 4);
        bool zipPart = head.Length == 4 && head[0] == 'P' && head[1] == 'K' && ((head[2] == 7 && head[3] == 8) || (head[2] == 3 && head[3] == 4));
        return !zipPart;
    }

    /// <summary>
    /// 실행 파일(.exe)에 붙은 압축 본문. 우리가 만든 스스로 풀리는 ZIP 이면 그 ZIP 의 자리와 길이를,
    /// 7z 를 붙인 것이면 SevenZip, 끝에 ZIP 목록이 있는 남의 것이면 Zip 을 냅니다.
    /// </summary>
    public static ExePayload ExePayloadOf(string path, out long zipAt, out long zipLength)
    {
        if (SfxBuilder.TryFindInnerZip(path, out zipAt, out zipLength)) return ExePayload.OurZip;
        zipAt = 0;
        zipLength = 0;
        if (SevenZipReader.IsSfx(path)) return ExePayload.SevenZip;
        return EndsWithZipDirectory(path) ? ExePayload.Zip : ExePayload.None;
    }

    /// <summary>
    /// 한 흐름으로 눌린 파일의 풀린 크기. 작은 파일은 끝까지 풀어 세고, 큰 gzip 은 끝 4바이트(4GB 로 돌아 어림)에서,
    /// 그 밖의 큰 파일은 모른다고 둡니다.
    /// </summary>
    public static PackedSizeGuess SinglePackedSize(string path, CancellationToken token)
    {
        long length = ArchiveBytes.TotalLength(path);
        if (length <= CountLimit)
        {
            long plain = PackedStream.CanStream(path)
                ? PackedStream.CopyStreaming(path, null, null, token)
                : PackedStream.Unpack(path).Length;
            return new PackedSizeGuess { Bytes = plain, Known = true };
        }

        if (PackedStream.PackingOf(path) != PackedStream.Packing.Gzip || length < 18) return new PackedSizeGuess();
        using Stream file = ArchiveBytes.OpenRead(path);
        var tail = new byte[4];
        file.Seek(-4, SeekOrigin.End);
        file.ReadExactly(tail);
        return new PackedSizeGuess { Bytes = BinaryPrimitives.ReadUInt32LittleEndian(tail), Known = true, Approximate = true };
    }

    /// <summary>파일 끝 가까이에 ZIP 의 끝 목록(PK 5 6)이 있는지.</summary>
    private static bool EndsWithZipDirectory(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            int count = (int)Math.Min(file.Length, EndSearch);
            var tail = new byte[count];
            file.Seek(-count, SeekOrigin.End);
            file.ReadExactly(tail);
            for (int i = count - 22; i >= 0; i--)
            {
                if (tail[i] == 'P' && tail[i + 1] == 'K' && tail[i + 2] == 5 && tail[i + 3] == 6) return true;
            }

            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
