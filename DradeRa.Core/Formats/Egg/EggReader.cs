using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DradeRa.Core.Formats.Alz;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Egg;

// egg — 알집과 가족인 압축 그릇입니다.
// 푸는 것(store·inflate)은 알집과 같습니다. 나눠 담은 조각·한 덩이로 묶은(solid) egg·암호는 받지 않습니다.
public static class EggReader
{
    const string Kind = "egg";

    const uint SigEnd = 0x08E28222;      // 22 82 e2 08
    const uint SigFile = 0x0A8590E3;     // e3 90 85 0a
    const uint SigBlock = 0x02B50C13;    // 13 0c b5 02
    const uint SigName = 0x0A8591AC;     // ac 91 85 0a
    const uint SigComment = 0x04C63672;  // 72 36 c6 04
    const uint SigWinInfo = 0x2C86950B;  // 0b 95 86 2c
    const uint SigEncrypt = 0x08D1470F;  // 0f 47 d1 08
    const uint SigSplit = 0x24F5A262;    // 62 a2 f5 24
    const uint SigSolid = 0x24E5A060;    // 60 a0 e5 24

    // 이름을 CP949 로 적은 항목에 씁니다. 949 번을 열 수 없으면 UTF-8 로 받습니다.
    static readonly Encoding Cp949;

    static EggReader()
    {
        // .NET 에서 949 번을 열려면 코드 페이지 공급자를 등록해야 합니다.
        Encoding encoding = Encoding.UTF8;
        try
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            encoding = System.Text.Encoding.GetEncoding(949);
        }
        catch { }
        Cp949 = encoding;
    }

    public static bool LooksLikeEgg(byte[] data)
        => data != null && data.Length >= 16
        && data[0] == 'E' && data[1] == 'G' && data[2] == 'G' && data[3] == 'A';

    public static List<EggEntry> ReadEntries(byte[] data)
    {
        if (!LooksLikeEgg(data)) throw new InvalidDataException(Kind + " 파일이 아닙니다");

        int pos = 14; // "EGGA" 4 + 시그 10
        uint first = ReadSig(data, ref pos);
        if (first != SigEnd)
        {
            if (first == SigSplit) throw new NotSupportedException("나눠 담은 egg 의 조각입니다 — 나눠 담은 egg 는 아직 이어 읽지 못합니다");
            if (first == SigSolid) throw new NotSupportedException("한 덩이로 묶은(solid) egg 는 아직 읽지 못합니다");
            throw new InvalidDataException(Kind + " 파일이 망가졌습니다");
        }

        var entries = new List<EggEntry>();
        EggEntry current = null;
        bool closed = false;

        while (pos < data.Length)
        {
            uint sig = ReadSig(data, ref pos);
            if (sig == SigEnd) { closed = true; break; }

            if (sig == SigFile)
            {
                if (entries.Count >= 2000000)
                    throw new NotSupportedException("항목이 너무 많은 egg 는 아직 읽지 못합니다");
                current = ReadFileHeader(data, ref pos);
                entries.Add(current);
            }
            else if (sig == SigBlock)
            {
                if (current == null) throw new InvalidDataException(Kind + " 파일이 망가졌습니다");
                ReadBlock(data, ref pos, current);
            }
            else if (sig == SigComment)
            {
                SkipExtra(data, ref pos);
            }
            else
            {
                throw new InvalidDataException(Kind + " 파일이 망가졌습니다");
            }
        }

        if (!closed) throw new InvalidDataException(Kind + " 의 끝 표시가 없습니다 — 뒤가 잘렸을 수 있습니다");
        return entries;
    }

    // 시그니처 4 바이트를 읽습니다.
    static uint ReadSig(byte[] data, ref int pos)
    {
        KoreanArchiveBytes.Need(data, pos, 4, Kind);
        uint sig = KoreanArchiveBytes.U32(data, pos);
        pos += 4;
        return sig;
    }

    // 추가 영역은 플래그 1 바이트+크기(플래그의 1 비트에 따라 4·2 바이트)+내용입니다.
    // 내용의 처음을 돌려줍니다.
    static int SkipExtra(byte[] data, ref int pos) => ReadExtra(data, ref pos, out _, out _);

    static int ReadExtra(byte[] data, ref int pos, out byte flag, out int size)
    {
        KoreanArchiveBytes.Need(data, pos, 1, Kind);
        flag = data[pos]; pos++;
        long s;
        if ((flag & 1) != 0) { KoreanArchiveBytes.Need(data, pos, 4, Kind); s = KoreanArchiveBytes.U32(data, pos); pos += 4; }
        else { KoreanArchiveBytes.Need(data, pos, 2, Kind); s = KoreanArchiveBytes.U16(data, pos); pos += 2; }
        KoreanArchiveBytes.Need(data, pos, s, Kind);
        int start = pos;
        size = (int)s;
        pos += size;
        return start;
    }

    static EggEntry ReadFileHeader(byte[] data, ref int pos)
    {
        KoreanArchiveBytes.Need(data, pos, 12, Kind); // 앞 4 바이트 + 원래 크기 8 바이트
        var e = new EggEntry { Size = KoreanArchiveBytes.UN(data, pos + 4, 8, Kind) };
        pos += 12;
        var named = false;

        while (true)
        {
            uint sig = ReadSig(data, ref pos);
            if (sig == SigEnd) break;
            if (sig == SigFile || sig == SigBlock) throw new InvalidDataException(Kind + " 파일이 망가졌습니다");
            int start = ReadExtra(data, ref pos, out byte flag, out int size);

            if (sig == SigName)
            {
                if ((flag & 4) != 0) throw new NotSupportedException("이름까지 암호가 걸린 egg 는 아직 못 읽습니다");
                int at = start;
                int left = size;
                Encoding enc = Encoding.UTF8;
                if ((flag & 8) != 0) { if (left < 2) throw new InvalidDataException(Kind + " 파일이 망가졌습니다"); enc = Cp949; at += 2; left -= 2; }
                if ((flag & 16) != 0) { if (left < 4) throw new InvalidDataException(Kind + " 파일이 망가졌습니다"); at += 4; left -= 4; }
                e.Name = enc.GetString(data, at, left).Replace('\\', '/');
                named = true;
            }
            else if (sig == SigWinInfo)
            {
                // 고친 때(8)+파일 특성(1). 특성의 0x80 비트가 폴더입니다.
                if (size >= 9 && (data[start + 8] & 0x80) != 0) e.IsDirectory = true;
            }
            else if (sig == SigEncrypt)
            {
                e.IsEncrypted = true;
            }
            // 그 밖의 것은 크기만큼 건너뜁니다.
        }

        if (!named || e.Name.Length == 0) throw new InvalidDataException(Kind + " 파일이 망가졌습니다");
        if (e.Name.EndsWith("/", StringComparison.Ordinal)) e.IsDirectory = true;
        return e;
    }

    static void ReadBlock(byte[] data, ref int pos, EggEntry current)
    {
        KoreanArchiveBytes.Need(data, pos, 18, Kind);
        var b = new EggBlock
        {
            Method = data[pos],
            Size = KoreanArchiveBytes.U32(data, pos + 2),
            CompressedSize = KoreanArchiveBytes.U32(data, pos + 6),
            Crc = KoreanArchiveBytes.U32(data, pos + 10),
        };
        // 블록 머리는 끝 표시로 닫혀야 합니다.
        if (KoreanArchiveBytes.U32(data, pos + 14) != SigEnd) throw new InvalidDataException(Kind + " 파일이 망가졌습니다");
        pos += 18;
        KoreanArchiveBytes.Need(data, pos, b.CompressedSize, Kind);
        b.DataOffset = pos;
        pos += (int)b.CompressedSize;

        if (current.Blocks.Count == 0) { current.Method = b.Method; current.DataOffset = b.DataOffset; }
        current.Blocks.Add(b);
        current.CompressedSize += b.CompressedSize;
    }

    // 항목 안의 덩어리를 차례대로 풀어 모읍니다. 한 항목이 2GB 를 넘으면 받지 않습니다.
    public static byte[] ReadEntryBytes(byte[] data, EggEntry entry)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (entry.IsEncrypted) throw new NotSupportedException("암호가 걸린 egg 는 아직 못 풉니다");
        if (entry.IsDirectory) return System.Array.Empty<byte>();
        if (entry.Size < 0) throw new InvalidDataException(Kind + " 파일이 망가졌습니다");
        if (entry.Size > 2147483591L)
            throw new NotSupportedException(Kind + " 안의 항목이 2GB 를 넘어 럭스집이 메모리에 풀지 못합니다: " + entry.Name);

        using var output = new MemoryStream((int)Math.Min(entry.Size, 1 << 20));
        long total = 0;

        for (int i = 0; i < entry.Blocks.Count; i++)
        {
            var b = entry.Blocks[i];
            if (b.DataOffset < 0 || b.CompressedSize < 0 || b.Size < 0
                || (long)b.DataOffset > data.Length || b.CompressedSize > data.Length - (long)b.DataOffset)
                throw new InvalidDataException(Kind + " 파일이 끊겼습니다");
            if (b.Size > entry.Size - total)
                throw new InvalidDataException(Kind + " 항목의 크기가 적힌 것과 다릅니다: " + entry.Name);

            byte[] outBytes;
            if (b.Method == 0) // store
            {
                if (b.CompressedSize != b.Size)
                    throw new InvalidDataException(Kind + " 항목의 크기가 적힌 것과 다릅니다: " + entry.Name);
                outBytes = new byte[(int)b.CompressedSize];
                System.Array.Copy(data, b.DataOffset, outBytes, 0, outBytes.Length);
            }
            else if (b.Method == 1) // inflate
            {
                outBytes = KoreanArchiveBytes.Inflate(data, b.DataOffset, (int)b.CompressedSize, b.Size, Kind, entry.Name);
            }
            else
            {
                throw new NotSupportedException("이 판은 " + Kind + " 의 압축 방식 " + b.Method.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " 번을 못 풉니다 (0·1 번만 풉니다). 이 번호를 알려 주시면 붙이겠습니다");
            }

            if (outBytes.Length != b.Size)
                throw new InvalidDataException(Kind + " 항목의 크기가 적힌 것과 다릅니다: " + entry.Name);
            if (Crc32.Compute(outBytes) != b.Crc)
                throw new InvalidDataException(Kind + " 항목이 손상됐습니다 (지문 불일치): " + entry.Name);

            output.Write(outBytes, 0, outBytes.Length);
            total += outBytes.Length;
        }

        if (total != entry.Size) throw new InvalidDataException(Kind + " 항목의 크기가 적힌 것과 다릅니다: " + entry.Name);
        return output.ToArray();
    }
}
