using System.Buffers.Binary;
using System.Text;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Rar;

/// <summary>
/// RAR 5.0 의 머리(header)를 읽어 항목 목록을 만들고, 눌리지 않고 담긴 항목만 직접 꺼냅니다.
/// 눌린 항목·옛 판 RAR(4 이하)·목록까지 암호가 걸린 것은 부르는 쪽이 7-Zip 에 넘깁니다.
/// </summary>
public static class Rar5Reader
{
    // 머리 갈래
    private const long HeadMain = 1, HeadFile = 2, HeadCrypt = 4, HeadEnd = 5;

    // 모든 머리에 붙는 깃발: 덧붙임 자리·자료 자리가 있다, 앞·뒤 조각에 이어진다
    private const long HasExtra = 0x01, HasData = 0x02, SplitBefore = 0x08, SplitAfter = 0x10;

    // 파일 머리의 깃발: 폴더, 유닉스 시각, CRC-32
    private const long FileDirectory = 0x01, FileTime = 0x02, FileCrc = 0x04;

    // 덧붙임 갈래: 암호, 시각
    private const long ExtraCrypt = 1, ExtraTime = 3;

    /// <summary>RAR 1.5~4.x 의 표시(Rar!\x1A\x07\x00)로 시작하는지.</summary>
    public static bool IsRar4(byte[] data) => LooksLikeRar(data) && data[6] == 0;

    /// <summary>판을 가리지 않고 RAR 표시(Rar!\x1A\x07)로 시작하는지.</summary>
    public static bool LooksLikeRar(byte[] data)
        => data is not null && data.Length >= 7 && data.AsSpan(0, 6).SequenceEqual("Rar!\x1A\x07"u8);

    public static RarArchiveInfo Read(byte[] data)
    {
        if (!LooksLikeRar(data))
            throw new InvalidDataException("RAR 파일이 아닙니다");
        if (data.Length < 8 || data[6] != 1 || data[7] != 0)
            throw new NotSupportedException("RAR 5.0 이 아닌 판이라 럭스집이 직접 읽지 못합니다");

        var info = new RarArchiveInfo();
        var pos = 8;
        while (true)
        {
            // CRC-32 4바이트 뒤에 머리 크기가 오고, CRC 는 크기부터 머리 끝까지를 잰다
            if (data.Length - pos < 5)
                throw Cut();
            var crc = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos));
            var p = pos + 4;
            var size = Vint(data, ref p, data.Length);
            if (size > data.Length - p)
                throw Cut();
            var end = p + (int)size;
            if (Crc32.Compute(data.AsSpan(pos + 4, end - pos - 4)) != crc)
                throw new InvalidDataException("RAR 머리의 CRC 가 맞지 않습니다 — 파일이 손상됐습니다");

            var type = Vint(data, ref p, end);
            var flags = Vint(data, ref p, end);
            var extraSize = (flags & HasExtra) != 0 ? Vint(data, ref p, end) : 0;
            var dataSize = (flags & HasData) != 0 ? Vint(data, ref p, end) : 0;
            if (extraSize > end - p)
                throw Broken();
            if (dataSize > data.Length - end)
                throw Cut();

            switch (type)
            {
                case HeadMain:
                    info.IsMultiVolume = (Vint(data, ref p, end) & 0x01) != 0;
                    break;
                case HeadFile:
                    var entry = ReadFile(data, p, end - (int)extraSize, end, flags);
                    entry.PackedSize = dataSize;
                    info.Entries.Add(entry);
                    if (!entry.IsDirectory && entry.Method != 0)
                        info.CompressedCount++;
                    break;
                case HeadCrypt:
                    // 이 뒤의 머리는 모두 AES 로 잠겨 있어 암호 없이는 목록도 없다
                    info.IsEncryptedHeaders = true;
                    return info;
                case HeadEnd:
                    return info;
            }

            // 딸린 머리(주석·복구 기록 …)와 모르는 갈래는 자료째 건너뛴다
            pos = end + (int)dataSize;
        }
    }

    public static byte[] ExtractStored(byte[] data, RarEntry entry)
    {
        if (!entry.CanExtract)
            throw new NotSupportedException(entry.WhyNot);
        if (entry.PackedSize != entry.UnpackedSize)
            throw new InvalidDataException("RAR 항목의 크기가 적힌 것과 다릅니다: " + entry.Name);
        var output = data.AsSpan(entry.DataOffset, (int)entry.PackedSize).ToArray();
        if (entry.HasCrc && Crc32.Compute(output) != entry.Crc)
            throw new InvalidDataException("RAR 항목이 손상됐습니다 (CRC 불일치): " + entry.Name);
        return output;
    }

    /// <summary>파일 머리의 제 몫(깃발부터 이름까지)과 덧붙임 자리를 읽습니다.</summary>
    private static RarEntry ReadFile(byte[] data, int p, int extraStart, int end, long headFlags)
    {
        var fileFlags = Vint(data, ref p, extraStart);
        var entry = new RarEntry
        {
            IsDirectory = (fileFlags & FileDirectory) != 0,
            UnpackedSize = Vint(data, ref p, extraStart),
            IsSplit = (headFlags & (SplitBefore | SplitAfter)) != 0,
            HasCrc = (fileFlags & FileCrc) != 0,
            DataOffset = end,
        };
        Vint(data, ref p, extraStart); // 속성
        if ((fileFlags & FileTime) != 0)
            entry.Modified = DateTimeOffset.FromUnixTimeSeconds(U32(data, ref p, extraStart)).LocalDateTime;
        if (entry.HasCrc)
            entry.Crc = U32(data, ref p, extraStart);
        // 압축 정보: 7~9 번째 비트가 방식
        entry.Method = (int)((Vint(data, ref p, extraStart) >> 7) & 7);
        Vint(data, ref p, extraStart); // 만든 운영체제
        var nameLength = Vint(data, ref p, extraStart);
        if (nameLength > extraStart - p)
            throw Broken();
        entry.Name = Encoding.UTF8.GetString(data, p, (int)nameLength);

        p = extraStart;
        while (p < end)
        {
            // 덧붙임 하나: 크기(갈래부터 끝까지), 갈래, 내용
            var size = Vint(data, ref p, end);
            if (size > end - p)
                throw Broken();
            var next = p + (int)size;
            var type = Vint(data, ref p, next);
            if (type == ExtraCrypt)
                entry.IsEncrypted = true;
            else if (type == ExtraTime)
                entry.Modified = ReadTime(data, p, next) ?? entry.Modified;
            p = next;
        }
        return entry;
    }

    /// <summary>시각 덧붙임에서 고친 때를 꺼냅니다. 유닉스 초(4바이트) 또는 윈도우 FILETIME(8바이트).</summary>
    private static DateTime? ReadTime(byte[] data, int p, int end)
    {
        var flags = Vint(data, ref p, end);
        if ((flags & 0x02) == 0)
            return null;
        if ((flags & 0x01) != 0)
            return DateTimeOffset.FromUnixTimeSeconds(U32(data, ref p, end)).LocalDateTime;
        if (end - p < 8)
            throw Broken();
        var fileTime = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(p));
        return fileTime >= 0 && fileTime <= DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTimeUtc(fileTime).ToLocalTime() : null;
    }

    /// <summary>가변 길이 수: 바이트마다 아래 7비트가 값, 맨 윗비트가 «더 있음».</summary>
    private static long Vint(byte[] data, ref int p, int end)
    {
        long value = 0;
        for (var shift = 0; shift < 63; shift += 7)
        {
            if (p >= end)
                throw Broken();
            var b = data[p++];
            value |= (long)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
                return value;
        }
        throw Broken();
    }

    private static uint U32(byte[] data, ref int p, int end)
    {
        if (end - p < 4)
            throw Broken();
        p += 4;
        return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p - 4));
    }

    private static InvalidDataException Broken() => new("RAR 머리가 망가졌습니다");

    private static InvalidDataException Cut() => new("RAR 파일이 끊겼습니다 — 뒤가 잘렸을 수 있습니다");
}
