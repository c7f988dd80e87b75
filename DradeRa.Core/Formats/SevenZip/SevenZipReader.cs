using System.Buffers.Binary;
using System.IO.Compression;
using DradeRa.Core.Formats.Bzip2;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Hashing;
using DradeRa.Core.Io;
using SharpCompress.Compressors.PPMd;

namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 7z 를 읽는다. 시작 머리에서 머리(목록)를 찾아 — 눌러 두었거나 암호를 건 머리는 먼저 풀어 — <see cref="SevenZipHeader"/> 로 읽고,
/// 묶음마다 풀이기를 결합대로 엮어 자료를 푼다. 풀이기는 복사·LZMA·LZMA2·PPMd·BZip2·Deflate·Deflate64·7zAES 와
/// 거름기 BCJ·BCJ2·Delta·ARM64(7-Zip 이 실행 파일과 소리 자료에 스스로 거는 것)를 안다.
/// </summary>
public static class SevenZipReader
{
    internal const string WrongPassword = "암호가 맞지 않거나 내용이 손상됐습니다";
    internal const string NeedPassword = "암호가 걸린 7z 입니다. 암호를 넣어 주세요";

    private static readonly byte[] Signature = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };
    private const int StartHeaderSize = 32;

    // 스스로 풀리는 파일에서 7z 가 붙은 자리를 찾아볼 앞부분의 길이(7-Zip 의 풀이 프로그램은 수백 KB)
    private const int SfxSearchLimit = 4 << 20;

    // 방식 번호 → 이름. 여기 있는 것만 풀 수 있다
    private static readonly Dictionary<string, string> Methods = new()
    {
        ["00"] = "복사", ["030101"] = "LZMA", ["21"] = "LZMA2", ["030401"] = "PPMd", ["040202"] = "BZip2",
        ["040108"] = "Deflate", ["040109"] = "Deflate64", ["06F10701"] = "7zAES", ["03030103"] = "BCJ", ["0303011B"] = "BCJ2",
        ["03"] = "Delta", ["0A"] = "ARM64",
    };

    /// <summary>7z 표식(37 7A BC AF 27 1C)으로 시작하는가.</summary>
    public static bool LooksLike7z(byte[] data) =>
        data != null && data.Length >= Signature.Length && data.AsSpan(0, Signature.Length).SequenceEqual(Signature);

    /// <summary>풀이 프로그램 뒤에 7z 가 붙은 스스로 풀리는 파일(.exe)인가.</summary>
    public static bool IsSfx(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            return FindStart(fs) > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// 목록을 읽는다. 머리가 눌려 있으면 풀고, 목록까지 암호가 걸렸으면 <paramref name="password"/> 로 푼다.
    /// 나눠 담은 조각(.001 …)은 이어 읽고, 스스로 풀리는 파일은 붙은 7z 를 읽는다.
    /// </summary>
    public static SevenZipArchiveInfo ReadInfo(string path, string? password)
    {
        using var file = ArchiveBytes.OpenRead(path);
        long start = FindStart(file);
        if (start < 0) throw new InvalidDataException("7z 파일이 아닙니다");
        byte[] head = ReadAt(file, start, StartHeaderSize);
        if (Crc32.Compute(head.AsSpan(12, 20)) != BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8)))
            throw new InvalidDataException("7z 시작 머리가 손상됐습니다");
        ulong nextOffset = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(12));
        ulong nextSize = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(20));
        long baseAt = start + StartHeaderSize;
        if (nextSize == 0) return new SevenZipArchiveInfo(); // 항목이 없는 보관고

        ulong room = (ulong)Math.Max(file.Length - baseAt, 0);
        if (nextOffset > room || nextSize > room - nextOffset)
            throw new InvalidDataException("7z 파일이 끊겼습니다 (목록이 파일 끝 너머에 있습니다)");
        if (nextSize > int.MaxValue) throw new InvalidDataException("7z 목록이 너무 큽니다");
        byte[] header = ReadAt(file, baseAt + (long)nextOffset, (int)nextSize);
        if (Crc32.Compute(header) != BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(28)))
            throw new InvalidDataException("7z 목록이 손상됐습니다 (검사값이 맞지 않습니다)");

        while (header.Length > 0 && header[0] == SevenZipIds.EncodedHeader)
            header = DecodeHeader(file, baseAt, header, password);

        var info = SevenZipHeader.Parse(new SevenZipReaderBase(header, 0, header.Length));
        info.PackPosition += (ulong)baseAt;
        return info;
    }

    /// <summary>묶음을 흘려 풀 수 있는가(모든 풀이기를 아는가).</summary>
    public static bool CanStreamFolder(SevenZipArchiveInfo info, int folderIndex) =>
        info.Folders[folderIndex].Coders.TrueForAll(c => Methods.ContainsKey(Convert.ToHexString(c.MethodId)));

    /// <summary>묶음 안 항목 자료 번호 → 풀린 묶음에서 그 자료가 시작하는 자리.</summary>
    public static Dictionary<int, long> EntryStartsInFolder(SevenZipArchiveInfo info, int folderIndex) =>
        info.EntryStarts.TryGetValue(folderIndex, out var starts) ? starts : new Dictionary<int, long>();

    /// <summary>묶음이 읽는 자료 흐름들을 통째로 읽는다. <paramref name="shift"/> 는 그 첫 바이트의 파일 안 자리.</summary>
    public static byte[] LoadFolderPack(string path, SevenZipArchiveInfo info, int folderIndex, out long shift)
    {
        using var file = ArchiveBytes.OpenRead(path);
        return ReadPack(file, info, folderIndex, out shift);
    }

    /// <summary>묶음을 앞에서부터 풀어 읽는 흐름을 연다. 모르는 풀이기가 있으면 null.</summary>
    public static Stream? OpenFolderStream(string path, SevenZipArchiveInfo info, int folderIndex, string? password)
    {
        if (!CanStreamFolder(info, folderIndex)) return null;
        return OpenFolder(info, folderIndex, password, k =>
        {
            var fs = ArchiveBytes.OpenRead(path);
            fs.Position = PackOffset(info, k);
            return new SevenZipSizedStream(fs, (long)info.PackSizes[k], false);
        });
    }

    /// <summary>
    /// <see cref="LoadFolderPack"/> 로 읽은 덩이(<see cref="SevenZipArchiveInfo.DataShift"/> 에 그 자리)에서 항목 하나를 풀어 CRC 를 맞춰 본다.
    /// 풀린 묶음은 <paramref name="memo"/> 에 두어, 같은 묶음의 다음 항목은 다시 풀지 않는다.
    /// </summary>
    public static byte[] ReadEntryBytes(byte[] block, SevenZipArchiveInfo info, SevenZipEntry entry, string? password, SevenZipFolderMemo memo)
    {
        if (!entry.HasStream) return Array.Empty<byte>();
        int f = entry.FolderIndex;
        if (memo.FolderIndex != f || !ReferenceEquals(memo.Whole, block))
        {
            memo.FolderIndex = f;
            memo.Whole = block;
            memo.Data = null;
            memo.Error = null;
            memo.Starts = EntryStartsInFolder(info, f);
            try
            {
                memo.Data = DecodeFolder(block, info.DataShift, info, f, password);
            }
            catch (InvalidDataException ex)
            {
                memo.Error = ex.Message; // 망가진 묶음은 항목마다 다시 풀지 않는다
            }
            catch
            {
                memo.FolderIndex = -1;
                throw;
            }
        }
        if (memo.Error != null) throw new InvalidDataException(memo.Error);

        long start = memo.Starts!.TryGetValue(entry.IndexInFolder, out long s) ? s : 0;
        if (start + (long)entry.Size > memo.Data!.Length) throw new InvalidDataException("7z 항목 크기가 맞지 않습니다");
        byte[] bytes = memo.Data.AsSpan((int)start, (int)entry.Size).ToArray();
        if (entry.HasCrc && Crc32.Compute(bytes) != entry.Crc)
            throw new InvalidDataException(Locked(info.Folders[f]) ? WrongPassword : "7z: 내용이 손상됐습니다 (검사값이 맞지 않습니다)");
        return bytes;
    }

    /// <summary>
    /// 풀다 난 오류를 이 판의 말로 바꾼다: 암호가 걸린 묶음이면 암호 탓일 수 있다고, 아니면 손상으로.
    /// 그대로 올려 보낼 오류(취소, 파일을 읽지 못함, 이미 바꾼 말, 우리 풀이기가 적은 말)는 null.
    /// </summary>
    internal static Exception? Broken(Exception ex, bool locked)
    {
        if (ex is OperationCanceledException or NotSupportedException || (ex is IOException && ex is not EndOfStreamException)
            || ex.Message is WrongPassword or NeedPassword)
            return null;
        if (locked) return new InvalidDataException(WrongPassword, ex);
        // BCL·SharpCompress 의 영어 오류는 손상으로 바꾼다
        return ex is InvalidDataException && ex.Source == OwnSource ? null : new InvalidDataException("7z: 내용이 손상됐습니다 (묶음을 끝까지 풀지 못했습니다)", ex);
    }

    private static readonly string? OwnSource = typeof(SevenZipReader).Assembly.GetName().Name;

    // 눌린 머리: 흐름 정보가 가리키는 묶음을 풀면 진짜 머리(또는 다시 눌린 머리)가 나온다
    private static byte[] DecodeHeader(Stream file, long baseAt, byte[] header, string? password)
    {
        var packed = new SevenZipArchiveInfo();
        SevenZipHeader.ParseStreamsInfo(new SevenZipReaderBase(header, 1, header.Length - 1), packed);
        packed.PackPosition += (ulong)baseAt;
        if (packed.Folders.Count != 1) throw new InvalidDataException("7z 목록이 손상됐습니다 (눌린 목록의 묶음이 하나가 아닙니다)");
        packed.FolderFirstPackStream.Add(0);
        bool locked = Locked(packed.Folders[0]);
        if (locked && string.IsNullOrEmpty(password)) throw new InvalidDataException("목록까지 " + NeedPassword);

        byte[] block = ReadPack(file, packed, 0, out long shift);
        byte[] plain = DecodeFolder(block, shift, packed, 0, password);
        if (packed.FolderCrcs.Count > 0 && packed.FolderCrcs[0] is uint crc && Crc32.Compute(plain) != crc)
            throw new InvalidDataException(locked ? WrongPassword : "7z 목록이 손상됐습니다 (검사값이 맞지 않습니다)");
        return plain;
    }

    // 7z 가 파일 머리에 있으면 0, 풀이 프로그램(MZ) 뒤에 붙었으면 그 자리, 못 찾으면 -1
    private static long FindStart(Stream file)
    {
        var head = new byte[Signature.Length];
        file.Position = 0;
        file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (LooksLike7z(head)) return 0;
        if (head[0] != 'M' || head[1] != 'Z') return -1;
        byte[] buf = ReadAt(file, 0, (int)Math.Min(file.Length, SfxSearchLimit + StartHeaderSize));
        for (int at = 1; at + StartHeaderSize <= buf.Length; at++)
        {
            int hit = buf.AsSpan(at, buf.Length - at).IndexOf(Signature);
            if (hit < 0) break;
            at += hit;
            // 시작 머리의 CRC 가 맞아야 붙은 7z 로 본다(풀이 프로그램 안에 표식만 있는 것을 거른다)
            if (at + StartHeaderSize <= buf.Length
                && Crc32.Compute(buf.AsSpan(at + 12, 20)) == BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(at + 8)))
                return at;
        }
        return -1;
    }

    private static byte[] ReadAt(Stream file, long at, int count)
    {
        var buf = new byte[count];
        file.Position = at;
        if (file.ReadAtLeast(buf, count, throwOnEndOfStream: false) < count)
            throw new InvalidDataException("7z 파일이 끊겼습니다");
        return buf;
    }

    // 자료 흐름 k 의 파일 안 자리
    private static long PackOffset(SevenZipArchiveInfo info, int k) => (long)info.PackPosition + info.PackStarts[k];

    private static bool Locked(SevenZipFolder folder) => folder.Coders.Exists(c => SevenZipAes.IsAesCoder(c.MethodId));

    private static byte[] ReadPack(Stream file, SevenZipArchiveInfo info, int folderIndex, out long shift)
    {
        int first = info.FolderFirstPackStream[folderIndex];
        shift = PackOffset(info, first);
        ulong total = 0;
        for (int i = 0; i < info.Folders[folderIndex].NumPackedStreams; i++) total += info.PackSizes[first + i];
        if (total > (ulong)Array.MaxLength) throw new InvalidDataException("7z 묶음이 너무 커서 메모리에 담지 못합니다");
        if (shift + (long)total > file.Length) throw new InvalidDataException("7z 파일이 끊겼습니다 (묶음 자료가 파일 끝 너머에 있습니다)");
        return ReadAt(file, shift, (int)total);
    }

    // 덩이에 담긴 묶음 하나를 통째로 푼다
    private static byte[] DecodeFolder(byte[] block, long shift, SevenZipArchiveInfo info, int folderIndex, string? password)
    {
        ulong size = info.Folders[folderIndex].UnpackSize;
        if (size > (ulong)Array.MaxLength) throw new InvalidDataException("7z 묶음이 너무 커서 메모리에 담지 못합니다");
        var data = new byte[size];
        using var s = OpenFolder(info, folderIndex, password, k =>
            new MemoryStream(block, checked((int)(PackOffset(info, k) - shift)), checked((int)info.PackSizes[k]), false));
        s.ReadExactly(data);
        return data;
    }

    // 묶음의 마지막 출력(어느 결합에도 쓰이지 않은 출력)을 연다. pack 은 자료 흐름 번호로 그 흐름을 연다
    private static Stream OpenFolder(SevenZipArchiveInfo info, int folderIndex, string? password, Func<int, Stream> pack)
    {
        var folder = info.Folders[folderIndex];
        bool locked = Locked(folder);
        if (locked && string.IsNullOrEmpty(password)) throw new InvalidDataException(NeedPassword);
        int outputs = 0;
        foreach (var c in folder.Coders) outputs += c.NumOutStreams;
        int main = Enumerable.Range(0, outputs).FirstOrDefault(o => !folder.BindPairs.Exists(p => p.OutIndex == o));
        try
        {
            return OpenOutput(info, folderIndex, main, password, locked, pack, 0);
        }
        catch (Exception ex) when (Broken(ex, locked) is { } said)
        {
            throw said;
        }
    }

    // 출력 하나를 연다: 그 출력을 내는 풀이기의 입력마다, 결합된 출력이면 거슬러 열고 아니면 자료 흐름을 연다
    private static Stream OpenOutput(SevenZipArchiveInfo info, int folderIndex, int outIndex, string? password, bool locked,
        Func<int, Stream> pack, int depth)
    {
        var folder = info.Folders[folderIndex];
        if (depth > folder.Coders.Count) throw new InvalidDataException("7z 묶음이 이상합니다 (결합이 돌고 돕니다)");
        int coderIndex = 0, inBase = 0, outBase = 0;
        while (outBase + folder.Coders[coderIndex].NumOutStreams <= outIndex)
        {
            inBase += folder.Coders[coderIndex].NumInStreams;
            outBase += folder.Coders[coderIndex].NumOutStreams;
            coderIndex++;
        }
        var coder = folder.Coders[coderIndex];
        string id = Convert.ToHexString(coder.MethodId);
        if (!Methods.TryGetValue(id, out string? method) || coder.NumOutStreams != 1)
            throw new NotSupportedException("이 판은 7z 의 " + (method ?? id) + " 방식을 못 풉니다");

        var inputs = new Stream[coder.NumInStreams];
        var lengths = new long[coder.NumInStreams];
        for (int j = 0; j < inputs.Length; j++)
        {
            int inIndex = inBase + j;
            var bound = folder.BindPairs.Find(p => p.InIndex == inIndex);
            if (bound != null)
            {
                inputs[j] = OpenOutput(info, folderIndex, bound.OutIndex, password, locked, pack, depth + 1);
                lengths[j] = (long)folder.UnpackSizes[bound.OutIndex];
                continue;
            }
            int p = folder.PackedIndices.IndexOf(inIndex);
            if (p < 0) throw new InvalidDataException("7z 묶음이 이상합니다 (풀이기 입력이 이어져 있지 않습니다)");
            int k = info.FolderFirstPackStream[folderIndex] + p;
            inputs[j] = pack(k);
            lengths[j] = (long)info.PackSizes[k];
        }

        long size = (long)folder.UnpackSizes[outIndex];
        byte[] props = coder.Props;
        Stream output = method switch
        {
            "복사" => inputs[0],
            "LZMA" => new SevenZipLzmaStream(PackedSource.FromStream(inputs[0]), props, false, size),
            "LZMA2" => new SevenZipLzmaStream(PackedSource.FromStream(inputs[0]), props, true, size),
            "PPMd" => new PpmdStream(new PpmdProperties(props), inputs[0], false),
            "BZip2" => new Bzip2ReadStream(PackedSource.FromStream(inputs[0])),
            "Deflate" => new DeflateStream(inputs[0], CompressionMode.Decompress),
            "Deflate64" => new Deflate64ReadStream(PackedSource.FromStream(inputs[0])),
            "7zAES" => SevenZipAes.OpenDecryptStream(inputs[0], lengths[0], props, password),
            "BCJ" => new SevenZipFilterReadStream(inputs[0], new SevenZipBcj().Decode),
            "Delta" => new SevenZipFilterReadStream(inputs[0], new SevenZipDelta(props).Decode),
            "ARM64" => new SevenZipFilterReadStream(inputs[0], new SevenZipArm64(props).Decode),
            _ => inputs.Length == 4
                ? new Bcj2ReadStream(inputs[0], inputs[1], inputs[2], inputs[3], size)
                : throw new InvalidDataException("7z 묶음이 이상합니다 (BCJ2 의 입력이 넷이 아닙니다)"),
        };
        return new SevenZipSizedStream(output, size, locked, inputs);
    }
}
