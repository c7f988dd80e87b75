/*
 * Implements AES encryption for ZIP entries. It reads and writes the AES extra field, derives keys
 * with PBKDF2-SHA1, and encrypts with AES in counter mode using an HMAC-SHA1 code cut to 10 bytes.
 * Whole entries go through Decrypt and Encrypt, laid out as salt, 2-byte verifier, ciphertext and
 * auth code. Streaming callers instead get Keys from DeriveKeys or DeriveKeysMatching and hand
 * them to EncryptStream or DecryptStream, which pair a Ctr keystream with an incremental HMAC.
 * Those streams must pass all data before the auth code is requested, because that call resets the
 * MAC.
 */
using System.Security.Cryptography;

namespace DradeRa.Core.Formats.Zip;

public static class ZipAes
{
    /// <summary>
    /// The HMAC-SHA1 result is cut to this many bytes both when it is written and when it is
    /// compared.
    /// </summary>
    public const int AuthCodeLength = 10;
    public const int PasswordVerifyLength = 2;
    /// <summary>
    /// Shared PBKDF2 iteration count for every key derivation here, so encrypt and decrypt derive
    /// identical keys.
    /// </summary>
    public const int Iterations = 1000;
    public const ushort MethodAes = 99;

    public static ZipAesInfo? TryReadInfo(ReadOnlyMemory<byte> extraBytes)
    {
        var extra = ZipExtraField.Find(extraBytes, ZipExtraField.AesHeaderId);
        // Seven data bytes are needed: version at 0-1, the 'A','E' marker at 2-3, strength at 4
        // and the real compression method at 5-6. These match the data BuildExtraField writes
        // after its four-byte header.
        if (extra.Length < 7) return null;
        var span = extra.Span;
        if (span[2] != (byte)'A' || span[3] != (byte)'E') return null;
        var strength = span[4];
        // Only strengths 1 to 3 pass, so the KeyLengthOf and SaltLengthOf calls below cannot
        // throw.
        if (strength is < 1 or > 3) return null;
        return new ZipAesInfo
        {
            Version = DradeRa.Core.Io.LittleEndian.ReadUInt16(span, 0),
            Strength = strength,
            ActualMethod = DradeRa.Core.Io.LittleEndian.ReadUInt16(span, 5),
            KeyLength = KeyLengthOf(strength),
            SaltLength = SaltLengthOf(strength),
        };
    }

    /// <summary>
    /// Strengths 1, 2 and 3 give 16, 24 and 32 byte keys (AES-128, -192, -256); any other value
    /// throws.
    /// </summary>
    public static int KeyLengthOf(byte strength) => strength switch
    {
        0x01 => 16,
        0x02 => 24,
        0x03 => 32,
        _ => throw new ArgumentOutOfRangeException(nameof(strength), strength, "Invalid AES strength."),
    };

    /// <summary>
    /// The salt is always half the key length for the same strength.
    /// </summary>
    public static int SaltLengthOf(byte strength) => strength switch
    {
        0x01 => 8,
        0x02 => 12,
        0x03 => 16,
        _ => throw new ArgumentOutOfRangeException(nameof(strength), strength, "Invalid AES strength."),
    };

    public static byte[] Decrypt(ReadOnlySpan<byte> stored, string password, ZipAesInfo info, bool verifyAuth)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.");
        ArgumentNullException.ThrowIfNull(info);

        var salt = info.SaltLength;
        var keyLength = info.KeyLength;
        // Example: strength 1 needs 8 + 2 + 10 = 20 bytes, and a 25-byte input leaves 5 bytes of
        // ciphertext. An empty entry is exactly the minimum.
        var minimum = salt + PasswordVerifyLength + AuthCodeLength;
        if (stored.Length < minimum) throw new InvalidDataException("Encrypted entry is too short.");

        var saltBytes = stored[..salt].ToArray();
        var verify = stored.Slice(salt, PasswordVerifyLength);
        var cipherLength = stored.Length - salt - PasswordVerifyLength - AuthCodeLength;
        var cipher = stored.Slice(salt + PasswordVerifyLength, cipherLength).ToArray();
        var storedAuth = stored[^AuthCodeLength..].ToArray();

        // Records whether any candidate passed the 2-byte check, so the final error can tell a
        // wrong password from a failed auth code.
        var verifyMatched = false;
        foreach (var candidate in ZipPassword.Candidates(password, includeLowByte: false))
        {
            using var kdf = new Rfc2898DeriveBytes(candidate, saltBytes, Iterations, HashAlgorithmName.SHA1);
            // For strength 3 this derives 66 bytes: 0-31 encryption key, 32-63 HMAC key, 64-65
            // verifier.
            var keys = kdf.GetBytes(keyLength * 2 + PasswordVerifyLength);
            var encryptionKey = keys[..keyLength];
            var authKey = keys[keyLength..(keyLength * 2)];
            var passwordVerify = keys[(keyLength * 2)..];

            // The 2-byte check drops most wrong candidates cheaply, but a wrong one passes about
            // once in 65536 tries. That is why a failed auth check moves on to the next candidate
            // rather than throwing.
            if (!CryptographicOperations.FixedTimeEquals(verify, passwordVerify)) continue;
            verifyMatched = true;

            if (verifyAuth)
            {
                using var hmac = new HMACSHA1(authKey);
                // The HMAC covers the ciphertext, so it must be computed before the in-place
                // decryption below.
                var authCode = hmac.ComputeHash(cipher)[..AuthCodeLength];
                if (!CryptographicOperations.FixedTimeEquals(authCode, storedAuth)) continue;
            }

            // Decrypts the copied ciphertext in place, so the returned array is the plaintext.
            // With verifyAuth false, corrupted data comes back without error.
            CtrTransform(encryptionKey, cipher);
            return cipher;
        }

        if (verifyMatched) throw new InvalidDataException("Authentication failed. The entry is corrupted or the password is wrong.");
        throw new InvalidDataException("Wrong password.");
    }

    public static byte[] Encrypt(ReadOnlySpan<byte> plain, string password, byte strength, byte[] salt)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.");
        // A null salt or one whose length differs from SaltLengthOf(strength) is rejected; an
        // invalid strength throws from SaltLengthOf itself.
        if (salt == null || salt.Length != SaltLengthOf(strength)) throw new ArgumentException("Salt length does not match the strength.");

        var keyLength = KeyLengthOf(strength);

        // Derives from the password's UTF-8 bytes directly, without going through ZipPassword.
        using var kdf = new Rfc2898DeriveBytes(System.Text.Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA1);
        var keys = kdf.GetBytes(keyLength * 2 + PasswordVerifyLength);
        var encryptionKey = keys[..keyLength];
        var authKey = keys[keyLength..(keyLength * 2)];
        var passwordVerify = keys[(keyLength * 2)..];

        var cipher = plain.ToArray();
        // Encrypt first, then compute the MAC over the ciphertext, matching the order Decrypt
        // checks it.
        CtrTransform(encryptionKey, cipher);

        using var hmac = new HMACSHA1(authKey);
        var authCode = hmac.ComputeHash(cipher)[..AuthCodeLength];

        // Same layout Decrypt slices apart: salt, verifier, ciphertext, then the 10-byte auth
        // code.
        var result = new byte[salt.Length + PasswordVerifyLength + cipher.Length + AuthCodeLength];
        var position = 0;
        salt.CopyTo(result.AsSpan(position, salt.Length));
        position += salt.Length;
        passwordVerify.CopyTo(result.AsSpan(position, PasswordVerifyLength));
        position += PasswordVerifyLength;
        cipher.CopyTo(result.AsSpan(position, cipher.Length));
        position += cipher.Length;
        authCode.CopyTo(result.AsSpan(position, AuthCodeLength));

        return result;
    }

    /// <summary>
    /// Returns the whole 11-byte field, all little-endian: header id, data size 7, then version 2,
    /// the 'AE' marker, strength and the real compression method.
    /// </summary>
    public static byte[] BuildExtraField(byte strength, ushort actualMethod)
    {
        var data = new byte[11];
        DradeRa.Core.Io.LittleEndian.WriteUInt16(data, 0, ZipExtraField.AesHeaderId);
        DradeRa.Core.Io.LittleEndian.WriteUInt16(data, 2, 7);
        DradeRa.Core.Io.LittleEndian.WriteUInt16(data, 4, 0x0002);
        data[6] = (byte)'A';
        data[7] = (byte)'E';
        data[8] = strength;
        DradeRa.Core.Io.LittleEndian.WriteUInt16(data, 9, actualMethod);
        return data;
    }

    /// <summary>
    /// XORs data in place with encrypted counters from AES-ECB, so the same call both encrypts and
    /// decrypts.
    /// </summary>
    private static void CtrTransform(byte[] key, Span<byte> data)
    {
        if (data.IsEmpty) return;

        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        using var encryptor = aes.CreateEncryptor();

        var counter = new byte[16];
        var keystream = new byte[16];
        // The counter starts at 1, not 0, and goes little-endian into the first four bytes; the
        // other 12 stay zero. Example: block 300 uses 2C 01 00 00 followed by zeros.
        var blockNumber = 1;
        var total = data.Length;
        var offset = 0;
        while (offset < total)
        {
            counter[0] = (byte)(blockNumber & 0xFF);
            counter[1] = (byte)((blockNumber >> 8) & 0xFF);
            counter[2] = (byte)((blockNumber >> 16) & 0xFF);
            counter[3] = (byte)((blockNumber >> 24) & 0xFF);
            encryptor.TransformBlock(counter, 0, 16, keystream, 0);
            // A short final block uses only the first bytes of its keystream, so no padding is
            // needed and the output length equals the input length.
            var take = Math.Min(16, total - offset);
            for (var i = 0; i < take; i++) data[offset + i] ^= keystream[i];
            offset += take;
            blockNumber++;
        }
    }

    /// <summary>
    /// Returns a warning text when any character falls outside printable ASCII (space through
    /// tilde), control characters such as tab included. Otherwise, and for an empty password, it
    /// returns an empty string.
    /// </summary>
    public static string InteropWarning(string password)
    {
        if (string.IsNullOrEmpty(password)) return string.Empty;
        foreach (var c in password)
        {
            if (c is < ' ' or > '~')
                return "⚠ 암호에 영문 · 숫자 · 기호가 아닌 글자가 있습니다 — 7-Zip · 반디집은 이런 암호의 ZIP 을 열지 못합니다. 받는 분이 럭스집이 아니면 영문 암호를 쓰세요";
        }
        return string.Empty;
    }

    public static Keys DeriveKeys(string password, byte[] salt, byte strength)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.");
        // Turns the password into bytes through ZipPassword.ForCreate, for entries being written.
        return DeriveKeys(ZipPassword.ForCreate(password), salt, strength);
    }

    /// <summary>기존 엔트리 — 저장된 검증값과 맞는 암호 후보를 찾아 키 유도.</summary>
    public static Keys? DeriveKeysMatching(string password, byte[] salt, byte strength, ReadOnlySpan<byte> storedVerify)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.");
        // Returns keys for the first candidate whose verifier matches, or null if none does. A
        // match only means the two bytes agree, so the auth code is still needed to confirm the
        // password.
        foreach (var candidate in ZipPassword.Candidates(password, includeLowByte: false))
        {
            var keys = DeriveKeys(candidate, salt, strength);
            if (CryptographicOperations.FixedTimeEquals(storedVerify, keys.Verify)) return keys;
        }
        return null;
    }

    public static Keys DeriveKeys(byte[] passwordBytes, byte[] salt, byte strength)
    {
        if (passwordBytes == null || passwordBytes.Length == 0) throw new ArgumentException("Password is required.");
        var keyLength = KeyLengthOf(strength);
        if (salt == null || salt.Length != SaltLengthOf(strength)) throw new ArgumentException("Salt length does not match the strength.");

        // Output is split like Decrypt's: key, equal-length HMAC key, then the 2-byte verifier.
        using var kdf = new Rfc2898DeriveBytes(passwordBytes, salt, Iterations, HashAlgorithmName.SHA1);
        var derived = kdf.GetBytes(keyLength * 2 + PasswordVerifyLength);
        return new Keys
        {
            Encryption = derived[..keyLength],
            Auth = derived[keyLength..(keyLength * 2)],
            Verify = derived[(keyLength * 2)..],
        };
    }

    /// <summary>
    /// Holds the three parts of one derivation; the fields start as empty arrays until DeriveKeys
    /// fills them.
    /// </summary>
    public sealed class Keys
    {
        public byte[] Encryption = Array.Empty<byte>();
        public byte[] Auth = Array.Empty<byte>();
        public byte[] Verify = Array.Empty<byte>();
    }

    /// <summary>
    /// Streaming form of CtrTransform that keeps its place between calls, so feeding data in any
    /// chunk sizes gives the same bytes as one pass.
    /// </summary>
    public sealed class Ctr : IDisposable
    {
        private const int BlocksAtOnce = 4096; // 키스트림 64KiB 덩어리

        private readonly Aes _aes;
        private readonly ICryptoTransform _enc;
        private readonly byte[] _counters = new byte[16 * BlocksAtOnce];
        private readonly byte[] _stream = new byte[16 * BlocksAtOnce];
        /// <summary>
        /// Block number of the next counter to generate; it advances by BlocksAtOnce per refill.
        /// </summary>
        private long _next = 1;
        private int _have;
        /// <summary>
        /// Bytes of the current keystream batch already consumed; when it equals _have, the batch
        /// is spent.
        /// </summary>
        private int _used;

        public Ctr(byte[] key)
        {
            _aes = Aes.Create();
            _aes.Mode = CipherMode.ECB;
            _aes.Padding = PaddingMode.None;
            _aes.Key = key;
            _enc = _aes.CreateEncryptor();
        }

        public void Transform(Span<byte> data)
        {
            var offset = 0;
            while (offset < data.Length)
            {
                // Also runs on the first call, since both counts start at zero.
                if (_used == _have) Refill();
                var take = Math.Min(data.Length - offset, _have - _used);
                for (var i = 0; i < take; i++) data[offset + i] ^= _stream[_used + i];
                offset += take;
                _used += take;
            }
        }

        private void Refill()
        {
            for (var b = 0; b < BlocksAtOnce; b++)
            {
                var n = _next + b;
                var o = b * 16;
                // Writes the block number as 8 little-endian bytes. The upper 8 bytes are never
                // written and stay zero, so below 2^31 blocks the counters equal those of
                // CtrTransform.
                for (var i = 0; i < 8; i++) _counters[o + i] = (byte)(n >> (8 * i));
                // 상위 8바이트 = 0
            }
            // One ECB call encrypts all 4096 counters at once.
            _enc.TransformBlock(_counters, 0, _counters.Length, _stream, 0);
            _next += BlocksAtOnce;
            _have = _stream.Length;
            _used = 0;
        }

        public void Dispose()
        {
            _enc.Dispose();
            _aes.Dispose();
            // Zeroes the keystream buffer after the transform is released.
            Array.Clear(_stream);
        }
    }

    /// <summary>
    /// Write-only stream that encrypts and MACs data on its way to the inner stream. FinishAuthCode
    /// must be called after the last write.
    /// </summary>
    public sealed class EncryptStream : Stream
    {
        private readonly Stream _inner;
        private readonly Ctr _ctr;
        private readonly IncrementalHash _mac;

        public EncryptStream(Stream inner, Keys keys)
        {
            _inner = inner;
            _ctr = new Ctr(keys.Encryption);
            _mac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA1, keys.Auth);
        }

        /// <summary>
        /// Data is copied here before encryption so the caller's buffer is left unchanged; writes
        /// larger than 64 KiB are handled in pieces.
        /// </summary>
        private readonly byte[] _scratch = new byte[1 << 16];

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var take = Math.Min(count, _scratch.Length);
                Buffer.BlockCopy(buffer, offset, _scratch, 0, take);
                _ctr.Transform(_scratch.AsSpan(0, take));
                // The MAC covers ciphertext, so it is fed after the transform.
                _mac.AppendData(_scratch, 0, take);
                _inner.Write(_scratch, 0, take);
                offset += take;
                count -= take;
            }
        }

        /// <summary>
        /// Resets the MAC, so call it once, after all data is written.
        /// </summary>
        public byte[] FinishAuthCode() => _mac.GetHashAndReset()[..ZipAes.AuthCodeLength];

        public override void Flush() => _inner.Flush();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// The inner stream is not disposed here; its owner must close it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _ctr.Dispose();
                _mac.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Read-only stream that decrypts in place into the caller's buffer while feeding the
    /// ciphertext to the HMAC.
    /// </summary>
    public sealed class DecryptStream : Stream
    {
        private readonly Stream _cipher;
        private readonly Ctr _ctr;
        private readonly IncrementalHash _mac;

        public DecryptStream(Stream cipher, Keys keys)
        {
            _cipher = cipher;
            _ctr = new Ctr(keys.Encryption);
            _mac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA1, keys.Auth);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = _cipher.Read(buffer, offset, count);
            if (read > 0)
            {
                // Must come before the transform, since the transform overwrites the ciphertext in
                // the same buffer.
                _mac.AppendData(buffer, offset, read);
                _ctr.Transform(buffer.AsSpan(offset, read));
            }
            return read;
        }

        /// <summary>
        /// Compares the MAC of everything read so far, so call it only after reading to the end. It
        /// returns false for any stored length other than 10, and a second call compares against
        /// the MAC of no data.
        /// </summary>
        public bool AuthCodeMatches(ReadOnlySpan<byte> stored)
        {
            var full = _mac.GetHashAndReset();
            return stored.Length == ZipAes.AuthCodeLength &&
                CryptographicOperations.FixedTimeEquals(full.AsSpan(0, ZipAes.AuthCodeLength), stored);
        }

        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _ctr.Dispose();
                _mac.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
