/*
 * Reads the data of one ZIP entry, described by its central directory record, from a seekable
 * archive stream. It either returns the whole entry as a byte array or streams it into a target
 * stream while checking its size, its CRC and, for AES entries, the authentication code. Both
 * paths first parse the local header with ReadLocalHead and check that the name and the data lie
 * inside the file. They then undo ZipCrypto or AES encryption before decompressing. VerifyEntry
 * chooses between the in-memory and streaming paths using the StreamVerifyBytes threshold, then
 * compares the local header and any trailing data descriptor with the directory record through
 * RequireLocalAgrees.
 */
using System;
using System.IO;
using System.IO.Compression;
using DradeRa.Core.Formats.Bzip2;
using DradeRa.Core.Formats.Lzma;
using DradeRa.Core.Formats.Zstd;
using DradeRa.Core.Hashing;
using DradeRa.Core.Io;

namespace DradeRa.Core.Formats.Zip;

public static class ZipEntryReader
{
    /// <summary>
    /// The local header starts with this value, read as a little-endian uint.
    /// </summary>
    public const uint LocalHeaderSignature = 0x04034B50;
    /// <summary>
    /// This is the fixed part of a local header. The name and the extra field follow it, and their
    /// lengths sit at offsets 26 and 28.
    /// </summary>
    public const int LocalHeaderFixedLength = 30;
    /// <summary>
    /// Message used whenever a header, name, extra field or data block would run past the end of
    /// the archive. Both ReadLocalHead and RequireDataInFile use it.
    /// </summary>
    internal const string OutOfFile =
        "\uD56D\uBAA9\uC758 \uC790\uB9AC\uAC00 \uC555\uCD95\uD30C\uC77C \uBC16\uC785\uB2C8\uB2E4 (\uBAA9\uB85D\uC774 \uC190\uC0C1\uB410\uC2B5\uB2C8\uB2E4)";
    // 메모리에 푸는 숨통으로, 멤버마다 Environment 를 묻지 않도록 처음 한 번만 읽습니다
    private static long? _streamVerifyBytes;

    /// <summary>
    /// With a null password, any entry marked encrypted is rejected with NotSupportedException
    /// before anything is read.
    /// </summary>
    public static byte[] ReadEntryBytes(Stream archive, ZipEntryRaw entry, bool verifyCrc)
        => ReadEntryBytes(archive, entry, verifyCrc, null);

    /// <summary>
    /// Validates arguments and the method, locates the data through the local header, and reads the
    /// whole compressed body. It decrypts it if needed, decompresses it to the declared size and
    /// checks the CRC if asked. Failures are thrown, never returned.
    /// </summary>
    public static byte[] ReadEntryBytes(Stream archive, ZipEntryRaw entry, bool verifyCrc, string? password)
    {
        if (archive == null) throw new ArgumentNullException(nameof(archive));
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        // Both the local header and the data are reached by setting Position, so a forward-only
        // stream cannot be used.
        if (!archive.CanSeek) throw new ArgumentException("Stream must be seekable.");
        // Directories are returned as empty without touching the stream, even if their local
        // header is damaged. DirectoryHeadProblem covers that case.
        if (entry.IsDirectory) return Array.Empty<byte>();
        if (entry.IsEncrypted && (password is null || password.Length == 0))
            throw new NotSupportedException("This entry is encrypted. A password is required.");

        ZipAesInfo? aes = null;
        // For AES entries the stored method is only a marker. The real compression method comes
        // from the AES extra field, so that method is the one checked against CanRead.
        if (entry.Method == ZipAes.MethodAes)
        {
            aes = ZipAes.TryReadInfo(entry.ExtraBytes);
            if (aes is null || !CanRead(aes.ActualMethod))
                throw new NotSupportedException("Unsupported compression method.");
        }
        else if (!CanRead(entry.Method))
        {
            throw new NotSupportedException("Unsupported compression method.");
        }

        var local = ReadLocalHead(archive, entry);
        // Throws if the declared compressed size would reach past the end of the file, before a
        // buffer of that size is allocated.
        long dataOffset = RequireDataInFile(archive, entry, local);
        archive.Position = dataOffset;
        long csLong = (long)entry.CompressedSize;
        // The whole compressed body goes into a single array, so entries of int.MaxValue bytes or
        // more are refused on this path.
        if (csLong > int.MaxValue) throw new InvalidDataException("Entry too large for this version.");

        byte[] raw;
        if (csLong == 0)
            raw = Array.Empty<byte>();
        else
        {
            raw = new byte[(int)csLong];
            int got = 0;
            // Read may return fewer bytes than asked, so the loop continues until the buffer is
            // full. A zero return means the file ended early.
            while (got < raw.Length)
            {
                int r = archive.Read(raw, got, raw.Length - got);
                if (r <= 0)
                    throw new EndOfStreamException("Unexpected end of file.");
                got += r;
            }
        }

        if (entry.IsEncrypted)
        {
            if (aes is not null)
            {
                raw = ZipAes.Decrypt(raw, password!, aes, true);
            }
            else
            {
                // The ZipCrypto header of HeaderSize bytes comes before the body and is not part
                // of the decrypted output.
                if (raw.Length < ZipCryptoDecryptor.HeaderSize) throw new InvalidDataException("Encrypted entry is too short.");
                // The check byte is the high byte of the DOS time when sizes follow in a data
                // descriptor, and otherwise the high byte of the CRC.
                byte expected = entry.HasDataDescriptor
                    ? (byte)((entry.DosTime >> 8) & 0xFF)
                    : (byte)((entry.Crc32 >> 24) & 0xFF);
                // Several keys can pass the one-byte check, so all candidates are returned. An
                // empty list means the password fails the check outright.
                var keys = ZipCryptoDecryptor.OpenCandidates(password!, raw.AsSpan(0, ZipCryptoDecryptor.HeaderSize), expected);
                if (keys.Count == 0) throw new InvalidDataException("Wrong password.");
                var body = new byte[raw.Length - ZipCryptoDecryptor.HeaderSize];
                // Each candidate decrypts a fresh copy of the body and is kept once BodyChecksOut
                // accepts it. The last candidate is kept without testing. With three keys, for
                // example, keys 0 and 1 are tried and key 2 is used if both fail.
                for (int n = 0; n < keys.Count; n++)
                {
                    Array.Copy(raw, ZipCryptoDecryptor.HeaderSize, body, 0, body.Length);
                    keys[n].DecryptInPlace(body);
                    if (n == keys.Count - 1 || BodyChecksOut(entry, body)) break;
                }
                raw = body;
            }
        }
        // The compressed body, now decrypted if it was encrypted, is decompressed with the real
        // method, which for AES comes from the extra field.
        byte[] data = Decompress(aes is not null ? aes.ActualMethod : entry.Method, raw,
            (long)entry.UncompressedSize);
        // A body that decodes to a different length than the directory declares is treated as
        // corrupt, even when the CRC check is off.
        if (data.Length != (long)entry.UncompressedSize)
            throw new InvalidDataException("Size mismatch after decompression.");
        // AE-2 entries are not CRC-checked here, because their integrity is left to the AES layer.
        bool isAe2 = aes is not null && aes.Version == 2;
        if (verifyCrc && !isAe2 && Crc32.Compute(data) != entry.Crc32)
            throw new InvalidDataException("CRC mismatch. The entry is corrupted.");
        return data;
    }

    // 후보 열쇠로 푼 몸이 적힌 크기와 CRC 에 맞는지 봅니다
    private static bool BodyChecksOut(ZipEntryRaw entry, byte[] body)
    {
        // Uses entry.Method directly, which only fits the ZipCrypto path that calls it. Any
        // exception during decompression counts as a mismatch, so the caller simply moves on to
        // the next key.
        try
        {
            byte[] data = Decompress(entry.Method, body, (long)entry.UncompressedSize);
            return data.Length == (long)entry.UncompressedSize && Crc32.Compute(data) == entry.Crc32;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Holds the fields of a local header that later checks need, plus the absolute offset where
    /// the entry's data begins.
    /// </summary>
    internal sealed class LocalHead
    {
        public long DataOffset;
        public ushort Flags;
        public uint Crc32;
        /// <summary>
        /// These are the raw 32-bit sizes. A value of uint.MaxValue sends RequireLocalAgrees to the
        /// Zip64 extra field for the real size.
        /// </summary>
        public uint CompressedSize32;
        public uint UncompressedSize32;
        public byte[] Extra = Array.Empty<byte>();
    }

    /// <summary>
    /// Reads the fixed header, the name and the extra field in file order. Each read continues from
    /// the position the previous one left, so their order matters.
    /// </summary>
    internal static LocalHead ReadLocalHead(Stream archive, ZipEntryRaw entry)
    {
        long fileLength = archive.Length;
        // The file length is tested first so that the subtraction cannot go negative. The offset
        // is then compared as a ulong, which also rejects huge directory offsets.
        if (fileLength < LocalHeaderFixedLength ||
            entry.LocalHeaderOffset > (ulong)(fileLength - LocalHeaderFixedLength))
            throw new InvalidDataException(OutOfFile);
        long headerOffset = (long)entry.LocalHeaderOffset;
        archive.Position = headerOffset;
        byte[] header = ReadExact(archive, LocalHeaderFixedLength);
        uint signature = LittleEndian.ReadUInt32(header, 0);
        if (signature != LocalHeaderSignature)
            throw new InvalidDataException("Invalid local file header.");
        int nameLength = LittleEndian.ReadUInt16(header, 26);
        int extraLength = LittleEndian.ReadUInt16(header, 28);
        // The name and extra lengths are checked against the file length before any bytes are
        // allocated or read for them.
        if (headerOffset + LocalHeaderFixedLength + nameLength + extraLength > fileLength)
            throw new InvalidDataException(OutOfFile);
        var nameFromLocal = ReadExact(archive, nameLength);
        // A name differing from the directory's name stops the read. A null directory name skips
        // this check.
        RequireSameName(entry.NameBytes, nameFromLocal);
        return new LocalHead
        {
            Flags = LittleEndian.ReadUInt16(header, 6),
            Crc32 = LittleEndian.ReadUInt32(header, 14),
            CompressedSize32 = LittleEndian.ReadUInt32(header, 18),
            UncompressedSize32 = LittleEndian.ReadUInt32(header, 22),
            Extra = ReadExact(archive, extraLength),
            DataOffset = headerOffset + LocalHeaderFixedLength + nameLength + extraLength,
        };
    }

    /// <summary>
    /// The compressed size must fit between the start of the data and the end of the file. On
    /// success this returns the data offset unchanged.
    /// </summary>
    internal static long RequireDataInFile(Stream archive, ZipEntryRaw entry, LocalHead local)
    {
        if (entry.CompressedSize > (ulong)(archive.Length - local.DataOffset))
            throw new InvalidDataException(OutOfFile);
        return local.DataOffset;
    }

    /// <summary>
    /// Loops until exactly count bytes are read. A count of zero returns an empty array without
    /// touching the stream.
    /// </summary>
    private static byte[] ReadExact(Stream archive, int count)
    {
        if (count == 0) return Array.Empty<byte>();
        var buf = new byte[count];
        int got = 0;
        while (got < count)
        {
            int r = archive.Read(buf, got, count - got);
            if (r <= 0) throw new EndOfStreamException("Unexpected end of file.");
            got += r;
        }
        return buf;
    }

    /// <summary>
    /// Returns null when the entry is not a directory, when the stream cannot seek, or when the
    /// directory's local header parses. Otherwise it returns the exception message instead of
    /// throwing.
    /// </summary>
    public static string? DirectoryHeadProblem(Stream archive, ZipEntryRaw entry)
    {
        if (archive == null || entry == null || !entry.IsDirectory || !archive.CanSeek) return null;
        try { ReadLocalHead(archive, entry); return null; }
        catch (InvalidDataException ex) { return ex.Message; }
        catch (EndOfStreamException ex) { return ex.Message; }
    }

    /// <summary>
    /// Size threshold above which VerifyEntry streams the entry instead of holding it in memory.
    /// The default is 4 MiB. The environment value is read on first use and cached in the static
    /// field from then on.
    /// </summary>
    internal static long StreamVerifyBytes
    {
        get
        {
            if (_streamVerifyBytes is null)
            {
                long n = 4L * 1024 * 1024;
                var v = Environment.GetEnvironmentVariable("DRADERA_VERIFY_STREAM_BYTES");
                // Empty, unparsable or negative values keep the default. A value of 0 makes every
                // streamable entry with a nonzero size go through the streaming path.
                if (!string.IsNullOrEmpty(v) && long.TryParse(v, out var parsed) && parsed >= 0) n = parsed;
                _streamVerifyBytes = n;
            }
            return _streamVerifyBytes.Value;
        }
    }

    /// <summary>
    /// Lists the methods CopyEntryWith can decode as a stream. For AES entries only store and
    /// deflate are allowed inside the encryption.
    /// </summary>
    internal static bool CanStream(ZipEntryRaw entry)
    {
        if (entry.Method == ZipAes.MethodAes)
        {
            var aes = ZipAes.TryReadInfo(entry.ExtraBytes);
            return aes is not null && (aes.ActualMethod == ZipDeflate.MethodStore || aes.ActualMethod == ZipDeflate.MethodDeflate);
        }
        return entry.Method == ZipDeflate.MethodStore || entry.Method == ZipDeflate.MethodDeflate || entry.Method == ZipDeflate.MethodDeflate64
            || entry.Method == ZipDeflate.MethodBzip2 || entry.Method == ZipDeflate.MethodXz || entry.Method == ZipDeflate.MethodZstd;
    }

    /// <summary>
    /// Decodes the entry fully to prove it is readable, discarding the output. For directories,
    /// only the local header is checked.
    /// </summary>
    public static void VerifyEntry(Stream archive, ZipEntryRaw entry, string password)
    {
        if (archive == null) throw new ArgumentNullException(nameof(archive));
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (entry.IsDirectory)
        {
            var problem = DirectoryHeadProblem(archive, entry);
            if (problem != null) throw new InvalidDataException(problem);
            return;
        }
        // Either size going over the threshold selects streaming. With the 4 MiB default, a 3 MiB
        // entry that compresses to 1 MiB is decoded in memory instead.
        if ((entry.UncompressedSize > (ulong)StreamVerifyBytes || entry.CompressedSize > (ulong)StreamVerifyBytes)
            && CanStream(entry))
        {
            CopyEntry(archive, entry, Stream.Null, null, System.Threading.CancellationToken.None, password);
        }
        else ReadEntryBytes(archive, entry, true, password);
        // Runs after decoding, so a damaged body is reported before any disagreement between the
        // header and the directory.
        RequireLocalAgrees(archive, entry);
    }

    /// <summary>
    /// Compares the CRC and sizes in the local header, or in the trailing data descriptor, with the
    /// directory record and throws on any difference.
    /// </summary>
    internal static void RequireLocalAgrees(Stream archive, ZipEntryRaw entry)
    {
        var local = ReadLocalHead(archive, entry);
        // When the headers are marked as encrypted, the local values are not compared.
        if (((local.Flags | entry.Flags) & 0x2000 /* EncryptedHeaders */) != 0) return;
        bool hasDataDescriptor = (local.Flags & ZipArchiveWriter.FlagSizesFollow) != 0;
        ulong? lu = local.UncompressedSize32, lc = local.CompressedSize32;
        // In the Zip64 extra field, the uncompressed size comes first and the compressed size
        // second. Each is present only if its 32-bit field is uint.MaxValue.
        if (local.UncompressedSize32 == uint.MaxValue || local.CompressedSize32 == uint.MaxValue)
        {
            var x64 = ZipExtraField.Find(local.Extra, ZipExtraField.Zip64HeaderId).Span;
            int p = 0;
            // The offset moves past the uncompressed size only when that size is present. If only
            // the compressed size is uint.MaxValue, it is read at offset 0. A field that is too
            // short leaves the value null, and a null value is not compared.
            if (local.UncompressedSize32 == uint.MaxValue) { lu = x64.Length - p < 8 ? (ulong?)null : LittleEndian.ReadUInt64(x64, p); p += 8; }
            if (local.CompressedSize32 == uint.MaxValue) lc = x64.Length - p < 8 ? (ulong?)null : LittleEndian.ReadUInt64(x64, p);
        }

        // With a data descriptor, the local header may hold zeros. Only nonzero local values have
        // to match the directory.
        if (hasDataDescriptor)
        {
            if (((local.Crc32 != 0 && local.Crc32 != entry.Crc32)
                || (lc is not null && lc.Value != 0 && lc.Value != entry.CompressedSize)
                || (lu is not null && lu.Value != 0 && lu.Value != entry.UncompressedSize)))
                throw new InvalidDataException("ZIP: 파일 머리에 적힌 검사값 · 크기가 목록과 다릅니다 (압축파일이 손상됐거나 손댄 것입니다)");
            // If the local header already carries the full, matching values, the descriptor is not
            // read.
            if (local.Crc32 == entry.Crc32 && lc is not null && lc.Value == entry.CompressedSize
                && lu is not null && lu.Value == entry.UncompressedSize) return;
            long after = local.DataOffset + (long)entry.CompressedSize;
            long left = archive.Length - after;
            // At least 12 bytes must follow the data for a descriptor in its shortest form.
            if (left < 12) throw new InvalidDataException("ZIP: 자료 꼬리표에 적힌 검사값 · 크기가 목록과 다릅니다 (압축파일이 손상됐거나 손댄 것입니다)");
            archive.Position = after;
            // Up to 24 bytes are read, which covers a descriptor with a signature and 64-bit sizes
            // (4 + 4 + 8 + 8).
            var tail = ReadExact(archive, (int)Math.Min(24, left));
            // The descriptor is accepted either without a signature at offset 0 or with its
            // signature, the value in DescriptorMatches, followed by fields from offset 4.
            if (!DescriptorMatches(tail, 0, entry) && !DescriptorMatches(tail, 4, entry))
                throw new InvalidDataException("ZIP: 자료 꼬리표에 적힌 검사값 · 크기가 목록과 다릅니다 (압축파일이 손상됐거나 손댄 것입니다)");
            return;
        }
        // Without a data descriptor, the local CRC and any sizes present must equal the directory
        // values exactly.
        if (local.Crc32 != entry.Crc32
            || (lc is not null && lc.Value != entry.CompressedSize)
            || (lu is not null && lu.Value != entry.UncompressedSize))
            throw new InvalidDataException("ZIP: 파일 머리에 적힌 검사값 · 크기가 목록과 다릅니다 (압축파일이 손상됐거나 손댄 것입니다)");
    }

    /// <summary>
    /// Takes the CRC at the given offset, then accepts either 32-bit sizes or 64-bit sizes after
    /// it.
    /// </summary>
    private static bool DescriptorMatches(byte[] tail, int at, ZipEntryRaw entry)
    {
        if (at == 4 && LittleEndian.ReadUInt32(tail, 0) != 0x08074B50u) return false;
        if (tail.Length - at < 12 || LittleEndian.ReadUInt32(tail, at) != entry.Crc32) return false;
        // The 32-bit form is possible only when both directory sizes fit in a uint.
        bool p = entry.CompressedSize <= uint.MaxValue && entry.UncompressedSize <= uint.MaxValue
            && LittleEndian.ReadUInt32(tail, at + 4) == (uint)entry.CompressedSize
            && LittleEndian.ReadUInt32(tail, at + 8) == (uint)entry.UncompressedSize;
        // The 64-bit form needs 20 bytes from the given offset.
        bool z = tail.Length - at >= 20 && LittleEndian.ReadUInt64(tail, at + 4) == entry.CompressedSize
            && LittleEndian.ReadUInt64(tail, at + 12) == entry.UncompressedSize;
        return p || z;
    }

    /// <summary>
    /// Streams the entry into target and reports each written chunk's byte count to onBytes. The -1
    /// means a ZipCrypto key is not forced and is chosen by trial.
    /// </summary>
    internal static void CopyEntry(Stream fs, ZipEntryRaw raw, Stream target, Action<int>? onBytes,
        System.Threading.CancellationToken token, string? password)
        => CopyEntryWith(fs, raw, target, onBytes, token, password, -1);

    // 후보 열쇠마다 몸 전체를 풀어 보고, 끝까지 맞는 첫 것을 고릅니다. 모두 틀리면 마지막 것입니다
    private static int PickOldKey(Stream fs, ZipEntryRaw raw, System.Threading.CancellationToken token,
        string? password, int passed)
    {
        // Each candidate except the last is tried by decoding the whole entry into Stream.Null
        // with that index forced. The first one that completes is chosen, and cancellation is
        // rethrown rather than treated as a failure.
        for (int i = 0; i < passed - 1; i++)
        {
            try
            {
                // Each trial call reopens its own candidate list, so keys used during trials are
                // never reused by the outer call.
                CopyEntryWith(fs, raw, Stream.Null, null, token, password, i);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { continue; }
            return i;
        }
        return passed - 1;
    }

    // oldKeyPick 이 0 이상이면 그 자리의 후보로 강제합니다
    private static void CopyEntryWith(Stream fs, ZipEntryRaw raw, Stream target, Action<int>? onBytes,
        System.Threading.CancellationToken token, string? password, int oldKeyPick)
    {
        LocalHead local;
        // Only the bad-signature message is replaced. Out-of-file and name-mismatch errors pass
        // through unchanged.
        try { local = ReadLocalHead(fs, raw); }
        catch (InvalidDataException ex) when (ex.Message == "Invalid local file header.")
        {
            throw new InvalidDataException("\uD56D\uBAA9\uC758 \uBA38\uB9AC\uAC00 \uC774\uC0C1\uD569\uB2C8\uB2E4");
        }
        long dataOffset = RequireDataInFile(fs, raw, local);
        long csRemain = (long)raw.CompressedSize;
        long uncSize = (long)raw.UncompressedSize;
        // The declared size must fit in a long, because uncSize and the counters below are longs.
        if (raw.UncompressedSize > long.MaxValue)
            throw new InvalidDataException("\uD56D\uBAA9\uC758 \uD06C\uAE30\uAC00 \uB9D0\uC774 \uC548 \uB418\uAC8C \uC801\uD600 \uC788\uC2B5\uB2C8\uB2E4 (\uBAA9\uB85D\uC774 \uC190\uC0C1\uB410\uC2B5\uB2C8\uB2E4)");
        long uncDone = 0;
        uint crcAcc = Crc32.Begin();
        // The same 1 MiB buffer serves every read, for decompression, counting, the CRC and
        // writing.
        byte[] buf = new byte[1 << 20];

        ushort method = raw.Method;
        ZipAesInfo? aesInfo = null;
        ZipAes.Keys? aesKeys = null;
        long bodyStart = dataOffset;
        long bodyLen = csRemain;

        if (raw.Method == ZipAes.MethodAes)
        {
            aesInfo = ZipAes.TryReadInfo(raw.ExtraBytes)
                ?? throw new NotSupportedException("Unsupported compression method.");
            if (string.IsNullOrEmpty(password))
                throw new NotSupportedException("This entry is encrypted. A password is required.");
            int saltLen = aesInfo.SaltLength;
            // An AES body is laid out as salt, a 2-byte verifier, the ciphertext and a 10-byte
            // authentication code. With an 8-byte salt and a compressed size of 100, the
            // ciphertext starts at offset 10, is 80 bytes long, and is followed by the code at
            // offset 90.
            int prefix = saltLen + 2;
            if (csRemain < prefix + 10) throw new InvalidDataException("Encrypted entry is too short.");
            var ph = ReadAt(fs, dataOffset, prefix);
            // The verifier bytes are used to reject a wrong password before any decryption takes
            // place.
            aesKeys = ZipAes.DeriveKeysMatching(password, ph[..saltLen], aesInfo.Strength, ph.AsSpan(saltLen, 2))
                ?? throw new InvalidDataException("Wrong password.");
            method = aesInfo.ActualMethod;
            bodyStart = dataOffset + prefix;
            bodyLen = csRemain - prefix - 10;
        }

        ZipCryptoDecryptor? legacyKey = null;
        if (aesInfo is null && raw.IsEncrypted)
        {
            if (string.IsNullOrEmpty(password))
                throw new NotSupportedException("This entry is encrypted. A password is required.");
            if (csRemain < ZipCryptoDecryptor.HeaderSize) throw new InvalidDataException("Encrypted entry is too short.");
            var header = ReadAt(fs, dataOffset, ZipCryptoDecryptor.HeaderSize);
            byte expected = raw.HasDataDescriptor
                ? (byte)((raw.DosTime >> 8) & 0xFF)
                : (byte)((raw.Crc32 >> 24) & 0xFF);
            var keys = ZipCryptoDecryptor.OpenCandidates(password, header, expected);
            if (keys.Count == 0) throw new InvalidDataException("Wrong password.");
            int pick = 0;
            // A forced index is clamped to the last candidate. A single candidate is used without
            // any trial.
            if (keys.Count > 1) pick = oldKeyPick >= 0
                ? Math.Min(oldKeyPick, keys.Count - 1) : PickOldKey(fs, raw, token, password, keys.Count);
            legacyKey = keys[pick];
            bodyStart = dataOffset + ZipCryptoDecryptor.HeaderSize;
            bodyLen = csRemain - ZipCryptoDecryptor.HeaderSize;
        }

        // Limits reads to the body, so decoders cannot run into the following headers.
        var bounded = new SubStream(fs, bodyStart, bodyLen, true);
        try
        {
            Stream src = bounded;
            if (legacyKey is not null) src = new OldCryptoRead(bounded, legacyKey);
            // When the entry is AES, the decrypting stream replaces the plain SubStream as the
            // source.
            ZipAes.DecryptStream? aesTrack = aesKeys is not null ? new ZipAes.DecryptStream(bounded, aesKeys) : null;
            if (aesTrack is not null) src = aesTrack;

            Stream decStream;
            // Store passes the source through unchanged. Bzip2, XZ and Zstd are refused inside
            // AES, matching CanStream.
            if (method == ZipDeflate.MethodStore)
                decStream = src;
            else if (method == ZipDeflate.MethodDeflate)
                decStream = new DeflateStream(src, CompressionMode.Decompress, leaveOpen: true);
            else if (method == ZipDeflate.MethodDeflate64)
                decStream = new Deflate64ReadStream(PackedSource.FromStream(src));
            else if (method == ZipDeflate.MethodBzip2 && aesInfo is null)
                decStream = new Bzip2ReadStream(PackedSource.FromStream(src));
            else if (method == ZipDeflate.MethodXz && aesInfo is null)
                decStream = new XzReadStream(PackedSource.FromStream(src));
            else if (method == ZipDeflate.MethodZstd && aesInfo is null)
                decStream = new ZstdReadStream(PackedSource.FromStream(src));
            else
                throw new NotSupportedException("Unsupported compression method.");

            // Cancellation is checked after each chunk. The running count stops oversized output
            // as soon as it passes the declared size. The finally block disposes the decoder only
            // when it wraps src, so the store case is left alone.
            try
            {
                int r;
                while ((r = decStream.Read(buf, 0, buf.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    uncDone += r;
                    if (uncDone > uncSize) throw new InvalidDataException("풀린 크기가 적힌 것보다 큽니다 — 내용이 손상됐습니다");
                    crcAcc = Crc32.Update(crcAcc, new ReadOnlySpan<byte>(buf, 0, r));
                    target.Write(buf, 0, r);
                    onBytes?.Invoke(r);
                }
            }
            finally { if (!ReferenceEquals(decStream, src)) decStream.Dispose(); }

            // Reads whatever the decompressor left unread, so the whole ciphertext passes through
            // aesTrack before its code is compared with the 10 stored bytes.
            if (aesTrack is not null)
            {
                var drain = new byte[65536];
                while (aesTrack.Read(drain, 0, drain.Length) > 0) { }
                byte[] tag = ReadAt(fs, dataOffset + csRemain - 10, 10);
                bool tagOk = aesTrack.AuthCodeMatches(tag);
                aesTrack.Dispose();
                if (!tagOk)
                    throw new InvalidDataException("Authentication failed. The entry is corrupted or the password is wrong.");
            }

            // A shortfall is found only after the stream ends, while an overrun was already caught
            // inside the loop.
            if (uncDone != uncSize) throw new InvalidDataException("풀린 크기가 적힌 것보다 작습니다 — 내용이 손상됐습니다");

            // The CRC is skipped for AE-2 and for AES entries whose stored CRC is zero. Every
            // other entry must match.
            if (!(aesInfo is not null && (aesInfo.Version == 2 || raw.Crc32 == 0))
                && Crc32.Finish(crcAcc) != raw.Crc32)
                throw new InvalidDataException("CRC 가 맞지 않습니다 — 내용이 손상됐습니다");
        }
        finally { bounded.Dispose(); }
    }

    /// <summary>
    /// Moves the stream position as a side effect, so callers must not rely on the previous
    /// position afterwards.
    /// </summary>
    private static byte[] ReadAt(Stream fs, long offset, int count)
    {
        fs.Position = offset;
        return ReadExact(fs, count);
    }

    /// <summary>
    /// Compares raw name bytes, so a difference in encoding alone still counts as a mismatch.
    /// </summary>
    internal static void RequireSameName(byte[]? fromDirectory, byte[] fromLocalHeader)
    {
        if (fromDirectory is null) return;
        if (!fromDirectory.AsSpan().SequenceEqual(fromLocalHeader))
            throw new InvalidDataException("ZIP: 목록의 이름과 파일 머리의 이름이 다릅니다 (목록이 손상됐을 수 있습니다)");
    }

    /// <summary>
    /// Method numbers accepted by ReadEntryBytes, which match the branches of Decompress.
    /// </summary>
    public static bool CanRead(ushort method)
        => method is 0 or 8 or 9 or 12 or 14 or 95 or 98 or 93;

    /// <summary>
    /// Decodes the whole body in memory. Each branch is given the declared size, and the result
    /// length is checked again by the caller.
    /// </summary>
    private static byte[] Decompress(ushort method, byte[] raw, long expectedSize)
    {
        if (method == ZipDeflate.MethodStore) return raw;
        if (method == ZipDeflate.MethodDeflate) return ZipDeflate.RawInflateExact(raw, expectedSize);
        if (method == ZipDeflate.MethodDeflate64)
        {
            // An empty Deflate64 body decodes to nothing without creating a decoder.
            if (raw.Length == 0) return Array.Empty<byte>();
            using var d64 = new Deflate64ReadStream(PackedSource.FromArray(raw));
            return ZipDeflate.ReadDeclared(d64, expectedSize, true, raw.Length, 1040);
        }
        if (method == ZipDeflate.MethodBzip2)
        {
            using var bz = new Bzip2ReadStream(raw);
            return ZipDeflate.ReadDeclared(bz, expectedSize, true, raw.Length, 64);
        }
        if (method == ZipDeflate.MethodLzma) return DecodeZipLzma(raw, expectedSize);
        if (method == ZipDeflate.MethodXz)
        {
            using var xz = new XzReadStream(raw);
            return ZipDeflate.ReadDeclared(xz, expectedSize, false, raw.Length, 64);
        }
        if (method == ZipDeflate.MethodZstd)
        {
            using var zs = new ZstdReadStream(raw);
            return ZipDeflate.ReadDeclared(zs, expectedSize, true, raw.Length, 64);
        }
        if (method == ZipDeflate.MethodPpmd) return Ppmd.PpmdZipDecoder.Decode(raw, expectedSize);
        throw new NotSupportedException("Unsupported compression method.");
    }

    /// <summary>
    /// The body starts with a 4-byte prefix whose bytes 2 and 3 give the length of the properties
    /// block. The LZMA stream starts right after that block.
    /// </summary>
    private static byte[] DecodeZipLzma(byte[] raw, long expectedSize)
    {
        if (raw.Length < 4) throw new InvalidDataException("ZIP 안의 LZMA 머리가 너무 짧습니다");
        int propsLength = raw[2] | (raw[3] << 8);
        if (propsLength < 5 || 4 + propsLength > raw.Length)
            throw new InvalidDataException("ZIP 안의 LZMA 속성 길이가 이상합니다: " + propsLength.ToString());
        byte lclppb = raw[4];
        // lc, lp and pb are packed as (pb * 5 + lp) * 9 + lc, so the value is always below 225.
        // For example, 93 gives lc = 3, lp = 0 and pb = 2.
        if (lclppb >= 225) throw new InvalidDataException("ZIP 안의 LZMA 속성이 이상합니다");
        var props = new LzmaProperties();
        props.Lc = lclppb % 9;
        props.Lp = lclppb / 9 % 5;
        props.Pb = lclppb / 45;
        props.DictSize = raw[5] | (raw[6] << 8) | (raw[7] << 16) | (raw[8] << 24);
        // A dictionary size read as zero or negative, for example when the high bit is set, is
        // replaced by 16 MiB.
        if (props.DictSize <= 0) props.DictSize = 16 * 1024 * 1024;
        return LzmaDecoder.Decode(raw, 4 + propsLength, props, expectedSize);
    }

    // ZipCrypto 로 잠긴 몸을 읽는 대로 풉니다
    private sealed class OldCryptoRead : Stream
    {
        private readonly Stream _inner;
        private readonly ZipCryptoDecryptor _key;

        /// <summary>
        /// Decrypts ZipCrypto data as it is read. The same key object handles every chunk in order,
        /// so bytes must be read once, front to back. This stream also does not dispose the inner
        /// stream.
        /// </summary>
        public OldCryptoRead(Stream inner, ZipCryptoDecryptor key)
        {
            _inner = inner;
            _key = key;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Only the bytes actually returned are decrypted, so short reads keep the key in step with
        /// the data.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _inner.Read(buffer, offset, count);
            if (n > 0) _key.DecryptInPlace(new Span<byte>(buffer, offset, n));
            return n;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
