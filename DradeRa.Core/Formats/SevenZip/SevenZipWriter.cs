/*
 * Builds a complete 7z archive in memory and writes it to a stream in one pass. Create gathers
 * each item's bytes, from Data or else from SourcePath, and reports items it cannot read through
 * the two parallel failure lists. It joins every non-empty file into one buffer, LZMA-compresses
 * that buffer as a single folder and, when a password is given, AES-encrypts the result.
 * BuildHeader describes that folder, the per-file sizes and CRCs, and the file properties, using
 * SevenZipWriterBase for the byte encoding. The output is the start header, then the packed data,
 * then the header it points to.
 */
using DradeRa.Core.Formats.Lzma;
using System.Security.Cryptography;
using System.Text;

namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// Data is used when it is not null; otherwise the bytes are read from SourcePath when the archive
/// is written.
/// </summary>
public sealed class SevenZipSourceItem
{
    public string SourcePath { get; set; }
    public string EntryName { get; set; } = string.Empty;
    public byte[]? Data { get; set; }

    public bool IsDirectory { get; set; }
    /// <summary>
    /// Defaults to the local time at which the item object was created, and is stored as a UTC file
    /// time.
    /// </summary>
    public DateTime LastModified { get; set; } = DateTime.Now;

    /// <summary>Win32 FILE_ATTRIBUTE_* 속성</summary>
    public uint? WinAttributes { get; set; }
}

/// <summary>
/// 7z 보관고를 만듭니다: [시작 머리][묶음][머리]
/// </summary>
public static class SevenZipWriter
{
    // 7z 머리(Header)의 값들
    private const byte KEnd = 0x00;
    private const byte KHeader = 0x01;
    private const byte KMainStreamsInfo = 0x04;
    private const byte KFilesInfo = 0x05;
    private const byte KPackInfo = 0x06;
    private const byte KUnpackInfo = 0x07;
    private const byte KSubStreamsInfo = 0x08;
    private const byte KSize = 0x09;
    private const byte KCrc = 0x0A;
    private const byte KFolder = 0x0B;
    private const byte KCodersUnpackSize = 0x0C;
    private const byte KNumUnpackStream = 0x0D;
    private const byte KEmptyStream = 0x0E;
    private const byte KEmptyFile = 0x0F;
    private const byte KName = 0x11;
    private const byte KMTime = 0x14;
    private const byte KWinAttributes = 0x15;
    private const uint AttrDirectory = 0x10;   // FILE_ATTRIBUTE_DIRECTORY
    private const uint AttrArchive = 0x20;     // FILE_ATTRIBUTE_ARCHIVE

    /// <summary>
    /// The six signature bytes that open the archive; Create follows them with the two version
    /// bytes.
    /// </summary>
    private static readonly byte[] Signature = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };

    public static int Create(Stream output, List<SevenZipSourceItem> items,
        List<string> failedNames, List<string> failedReasons)
    {
        return Create(output, items, failedNames, failedReasons, null);
    }

    /// <summary>
    /// Returns how many entries went into the archive, directories and empty files included. Items
    /// that fail are left out and listed by name and reason at the same index of the two failure
    /// lists.
    /// </summary>
    public static int Create(Stream output, List<SevenZipSourceItem> items,
        List<string> failedNames, List<string> failedReasons,
        string? password)
    {
        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }
        if (items == null)
        {
            throw new ArgumentNullException(nameof(items));
        }
        if (failedNames == null || failedReasons == null)
        {
            throw new ArgumentNullException(nameof(failedNames));
        }

        // kept holds the archive entries in input order; contents holds only the non-empty file
        // data in that same order. The n-th content therefore belongs to the n-th kept entry that
        // is neither a directory nor empty.
        var kept = new List<SevenZipSourceItem>();
        var contents = new List<byte[]>();
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (it.IsDirectory)
            {
                kept.Add(it);
                continue;
            }
            byte[]? data = it.Data;
            if (data == null)
            {
                if (string.IsNullOrEmpty(it.SourcePath) || !File.Exists(it.SourcePath))
                {
                    failedNames.Add(it.EntryName);
                    failedReasons.Add("존재하지 않음");
                    continue;
                }
                try
                {
                    data = File.ReadAllBytes(it.SourcePath);
                }
                catch (Exception ex)
                {
                    failedNames.Add(it.EntryName);
                    failedReasons.Add(ex.Message);
                    continue;
                }
            }
            kept.Add(it);
            // Zero-length files get no stream; the header marks them through the empty-stream and
            // empty-file vectors instead.
            if (data.Length > 0)
            {
                contents.Add(data);
            }
        }

        long total = 0;
        for (int i = 0; i < contents.Count; i++)
        {
            total += contents[i].Length;
        }
        var plain = new byte[total];
        int at = 0;
        for (int i = 0; i < contents.Count; i++)
        {
            Array.Copy(contents[i], 0, plain, at, contents[i].Length);
            at += contents[i].Length;
        }

        var packed = Array.Empty<byte>();
        var lzmaProps = Array.Empty<byte>();
        var aesProps = Array.Empty<byte>();

        bool encrypt = !string.IsNullOrEmpty(password);

        long lzmaOutSize = 0;

        // With no file data at all, packed and both property arrays stay empty, and the header
        // leaves out the streams section.
        if (plain.Length > 0)
        {
            // Input up to 8 MiB uses an 8 MiB dictionary and anything larger uses 16 MiB; a 3 MB
            // input gets 8 MiB and a 10 MB input gets 16 MiB.
            uint dictionarySize = (uint)(plain.Length <= 8 * 1024 * 1024 ? 8 * 1024 * 1024 : 16 * 1024 * 1024);
            var lzma = new LzmaEncoder(0x5D);   // lc3 lp0 pb2
            packed = lzma.Encode(plain, 0, 0, plain.Length, (int)dictionarySize);
            // The compressed size is kept before encryption because the header records the AES
            // output size and the LZMA output size separately.
            lzmaOutSize = packed.Length;
            if (encrypt)
            {
                // The returned property bytes are passed to Encrypt and are later written into the
                // AES coder entry of the header.
                aesProps = SevenZipAes.BuildProps(19, out _, out _);
                packed = SevenZipAes.Encrypt(packed, aesProps, password!);
            }

            lzmaProps = new byte[5];
            lzmaProps[0] = 0x5D;     // lc3 lp0 pb2
            // Bytes 1 to 4 hold the dictionary size little-endian, so 8 MiB (0x00800000) becomes
            // 00 00 80 00.
            lzmaProps[1] = (byte)(dictionarySize & 0xFF);
            lzmaProps[2] = (byte)((dictionarySize >> 8) & 0xFF);
            lzmaProps[3] = (byte)((dictionarySize >> 16) & 0xFF);
            lzmaProps[4] = (byte)((dictionarySize >> 24) & 0xFF);
        }

        byte[] header = BuildHeader(kept, contents, packed, plain, lzmaProps, aesProps, lzmaOutSize);

        // The 20-byte pointer holds the header offset, its size and its CRC. The offset is
        // packed.Length because it counts from the end of the 32-byte start header, and the packed
        // data sits between the two.
        var nextHeader = new byte[20];
        var offset = (ulong)packed.Length;
        var size = (ulong)header.Length;
        uint crc = Hashing.Crc32.Compute(header);
        PutUInt64(nextHeader, 0, offset);
        PutUInt64(nextHeader, 8, size);
        PutUInt32(nextHeader, 16, crc);

        output.Write(Signature, 0, Signature.Length);
        output.WriteByte(0);     // version major
        output.WriteByte(4);     // version minor
        // 시작 머리의 CRC는 nextHeader에 대한 것입니다
        var startCrcBuf = new byte[4];
        PutUInt32(startCrcBuf, 0, Hashing.Crc32.Compute(nextHeader));
        output.Write(startCrcBuf, 0, 4);
        output.Write(nextHeader, 0, nextHeader.Length);
        output.Write(packed, 0, packed.Length);
        output.Write(header, 0, header.Length);

        return kept.Count;
    }

    /// <summary>
    /// Emits the header as a sequence of property IDs, each section closed by KEnd; the streams
    /// section appears only when plain is not empty.
    /// </summary>
    private static byte[] BuildHeader(List<SevenZipSourceItem> kept, List<byte[]> contents,
        byte[] packed, byte[] plain, byte[] lzmaProps, byte[] aesProps, long lzmaOutSize)
    {
        var s = new SevenZipWriterBase();
        s.WriteByte(KHeader);

        if (plain.Length > 0)
        {
            s.WriteByte(KMainStreamsInfo);

            // --- PackInfo ---
            s.WriteByte(KPackInfo);
            // Pack data starts at position 0, right after the start header, in one pack stream of
            // packed.Length bytes; the 0 written after the size closes the list as KEnd.
            s.WriteNumber(0);
            s.WriteNumber(1);
            s.WriteByte(KSize);
            s.WriteNumber((ulong)packed.Length);
            s.WriteByte(0);

            bool encrypt = aesProps.Length != 0;

            // --- UnpackInfo ---
            s.WriteByte(KUnpackInfo);
            s.WriteByte(KFolder);
            // One folder, stored inline rather than external, with two coders when encrypting and
            // one otherwise.
            s.WriteNumber(1);
            s.WriteByte(0);                        // external
            s.WriteNumber(encrypt ? 2UL : 1UL);

            if (encrypt)
            {
                // The low four bits of the coder flag give the method ID length, and the 0x20 bit
                // says properties follow. So 0x24 means a 4-byte ID with properties, and 0x23
                // below means a 3-byte ID with properties.
                s.WriteByte(0x24);
                s.WriteBytes(SevenZipAes.MethodId);
                s.WriteNumber((ulong)aesProps.Length);
                s.WriteBytes(aesProps);
            }

            // LZMA
            s.WriteByte(0x23);
            s.WriteByte(0x03);
            s.WriteByte(0x01);
            s.WriteByte(0x01);
            s.WriteNumber((ulong)lzmaProps.Length);
            s.WriteBytes(lzmaProps);

            if (encrypt)
            {
                // With two coders, this bind pair feeds the output of coder 0 (AES) into input 1
                // (LZMA). That leaves the AES input as the folder's only pack stream, so data is
                // decrypted before it is decompressed.
                s.WriteNumber(1);
                s.WriteNumber(0);
            }

            // One unpack size per coder output, in coder order: first the AES output, which equals
            // the LZMA compressed size, then the LZMA output, which is the full plain length.
            s.WriteByte(KCodersUnpackSize);
            if (encrypt)
            {
                s.WriteNumber((ulong)lzmaOutSize);
            }
            s.WriteNumber((ulong)plain.Length);

            s.WriteByte(KEnd);

            // --- SubStreamsInfo ---
            s.WriteByte(KSubStreamsInfo);
            s.WriteByte(KNumUnpackStream);
            // Sizes are written for all substreams but the last, whose size follows from the
            // folder's unpack size. For files of 10, 20 and 5 bytes, the code writes 10 and 20,
            // and the reader derives 5 from the total of 35.
            s.WriteNumber((ulong)contents.Count);
            if (contents.Count > 1)
            {
                s.WriteByte(KSize);
                for (int i = 0; i < contents.Count - 1; i++)
                {
                    s.WriteNumber((ulong)contents[i].Length);
                }
            }
            s.WriteByte(KCrc);
            // The 1 means all CRCs are defined; it is followed by one CRC for each non-empty file,
            // in order.
            s.WriteByte(1);
            for (int i = 0; i < contents.Count; i++)
            {
                s.WriteUInt32(Hashing.Crc32.Compute(contents[i]));
            }
            // The first KEnd closes SubStreamsInfo and the second closes MainStreamsInfo.
            s.WriteByte(KEnd);
            s.WriteByte(KEnd);
        }

        // --- FilesInfo ---
       s.WriteByte(KFilesInfo);
        s.WriteNumber((ulong)kept.Count);

        var emptyStream = new bool[kept.Count];
        int emptyCount = 0;
        for (int i = 0; i < kept.Count; i++)
        {
            // This must agree with the length check in Create so that non-empty entries line up
            // with contents; IsEmpty checks the file on disk again.
            bool empty = kept[i].IsDirectory || IsEmpty(kept[i]);
            emptyStream[i] = empty;
            if (empty)
            {
                emptyCount++;
            }
        }
        if (emptyCount > 0)
        {
            WriteProperty(s, KEmptyStream, sub => sub.WriteBitVector(emptyStream));

            // emptyFile has a slot only for each empty-stream entry: true for an empty file, false
            // for a directory. Example: directory, empty file, file gives emptyStream bits 0xC0
            // and emptyFile bits 0x40.
            var emptyFile = new bool[emptyCount];
            int k = 0;
            bool anyEmptyFile = false;
            for (int i = 0; i < kept.Count; i++)
            {
                if (emptyStream[i])
                {
                    emptyFile[k] = !kept[i].IsDirectory;
                    if (emptyFile[k])
                    {
                        anyEmptyFile = true;
                    }
                    k++;
                }
            }
            if (anyEmptyFile)
            {
                WriteProperty(s, KEmptyFile, sub => sub.WriteBitVector(emptyFile));
            }
        }

        // Names are stored as UTF-16LE with backslashes turned into slashes, each followed by a
        // two-byte zero terminator.
        WriteProperty(s, KName, sub =>
        {
            sub.WriteByte(0);     // no external
            for (int i = 0; i < kept.Count; i++)
            {
                var name = kept[i].EntryName.Replace('\\', '/');
                var nameBytes = Encoding.Unicode.GetBytes(name);
                sub.WriteBytes(nameBytes);
                sub.WriteByte(0);
                sub.WriteByte(0);
            }
        });

        WriteProperty(s, KMTime, sub =>
        {
            sub.WriteByte(1);     // allAreDefined
            sub.WriteByte(0);     // no external
            for (int i = 0; i < kept.Count; i++)
            {
                sub.WriteUInt64((ulong)kept[i].LastModified.ToFileTimeUtc());
            }
        });

        WriteProperty(s, KWinAttributes, sub =>
        {
            sub.WriteByte(1);     // allAreDefined
            sub.WriteByte(0);     // no external
            for (int i = 0; i < kept.Count; i++)
            {
                uint attr = AttributesOf(kept[i]);
                sub.WriteUInt32(attr);
            }
        });

        s.WriteByte(KEnd);        // Files 종료
        s.WriteByte(KEnd);        // Header 종료

        return s.ToArray();
    }

    /// <summary>
    /// Without explicit attributes, a directory gets the directory bit and a file gets the archive
    /// bit. Given attributes keep only the bits in 0x27, and the directory bit follows IsDirectory.
    /// So 0x31 on a file becomes 0x21, and 0x21 on a directory becomes 0x31.
    /// </summary>
    private static uint AttributesOf(SevenZipSourceItem item)
    {
        uint dirBit = item.IsDirectory ? AttrDirectory : 0u;
        if (item.WinAttributes == null)
        {
            return item.IsDirectory ? AttrDirectory : AttrArchive;
        }
        return (item.WinAttributes.Value & 0x27u) | dirBit;
    }

    /// <summary>
    /// The body is written to its own buffer first because the property's byte length must come
    /// before its contents.
    /// </summary>
    private static void WriteProperty(SevenZipWriterBase w, byte id, Action<SevenZipWriterBase> body)
    {
        var sub = new SevenZipWriterBase();
        body(sub);
        var bytes = sub.ToArray();
        w.WriteByte(id);
        w.WriteNumber((ulong)bytes.Length);
        w.WriteBytes(bytes);
    }

    /// <summary>
    /// Data decides when it is present; otherwise a missing path, a missing file or a zero-length
    /// file counts as empty.
    /// </summary>
    private static bool IsEmpty(SevenZipSourceItem it)
    {
        if (it.Data != null)
        {
            return it.Data.Length == 0;
        }
        return string.IsNullOrEmpty(it.SourcePath) || !File.Exists(it.SourcePath) ||
               new FileInfo(it.SourcePath).Length == 0;
    }

    /// <summary>
    /// Little-endian, low byte first, the same order the header reader uses.
    /// </summary>
    private static void PutUInt32(byte[] buf, int at, uint v)
    {
        buf[at] = (byte)(v & 0xFF);
        buf[at + 1] = (byte)((v >> 8) & 0xFF);
        buf[at + 2] = (byte)((v >> 16) & 0xFF);
        buf[at + 3] = (byte)((v >> 24) & 0xFF);
    }

    private static void PutUInt64(byte[] buf, int at, ulong v)
    {
        for (int i = 0; i < 8; i++)
        {
            buf[at + i] = (byte)((v >> (8 * i)) & 0xFF);
        }
    }
}

/// <summary>
/// 7z 머리를 메모리에 쓰는 도우미입니다.
/// </summary>
internal sealed class SevenZipWriterBase
{
    private readonly MemoryStream _out = new MemoryStream();

    public long Length => _out.Length;

    public byte[] ToArray() => _out.ToArray();

    public void WriteByte(byte b)
    {
        _out.WriteByte(b);
    }

    public void WriteBytes(byte[] data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        _out.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Inverse of the reader's number format: one high flag bit per extra byte, then the remaining
    /// low bytes little-endian. Example: 300 fails the 128 test and sets 0x80, then fits below
    /// 16384, so 300 &gt;&gt; 8 = 1 is ORed in to make 0x81, followed by 0x2C. Values of 2^56 and
    /// above write 0xFF and then all eight bytes.
    /// </summary>
    public void WriteNumber(ulong value)
    {
        byte firstByte = 0;
        byte mask = 0x80;
        int i;

        for (i = 0; i < 8; i++)
        {
            if (value < (1UL << (7 * (i + 1))))
            {
                firstByte |= (byte)(value >> (8 * i));
                break;
            }
            firstByte |= mask;
            mask >>= 1;
        }
        WriteByte(firstByte);

        for (; i > 0; i--)
        {
            WriteByte((byte)value);
            value >>= 8;
        }
    }

    /// <summary>
    /// Packs eight flags per byte from the high bit down, padding the last byte with zero bits.
    /// </summary>
    public void WriteBitVector(bool[] bits)
    {
        if (bits == null)
        {
            throw new ArgumentNullException(nameof(bits));
        }
        for (int i = 0; i < bits.Length; i += 8)
        {
            byte b = 0;
            for (int j = 0; j < 8; j++)
            {
                if (i + j < bits.Length && bits[i + j])
                {
                    b |= (byte)(0x80 >> j);
                }
            }
            WriteByte(b);
        }
    }

    public void WriteUInt32(uint value)
    {
        WriteByte((byte)(value & 0xFF));
        WriteByte((byte)((value >> 8) & 0xFF));
        WriteByte((byte)((value >> 16) & 0xFF));
        WriteByte((byte)((value >> 24) & 0xFF));
    }

    public void WriteUInt64(ulong value)
    {
        WriteByte((byte)(value & 0xFF));
        WriteByte((byte)((value >> 8) & 0xFF));
        WriteByte((byte)((value >> 16) & 0xFF));
        WriteByte((byte)((value >> 24) & 0xFF));
        WriteByte((byte)((value >> 32) & 0xFF));
        WriteByte((byte)((value >> 40) & 0xFF));
        WriteByte((byte)((value >> 48) & 0xFF));
        WriteByte((byte)((value >> 56) & 0xFF));
    }
}
