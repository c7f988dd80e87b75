/*
 * Derives AES-256 keys for 7z coders and uses them to encrypt or decrypt CBC data without padding.
 * The props array carries the cycle power, salt and IV; ReadProps unpacks it for every public
 * entry point and BuildProps packs it. Every public method that needs a key gets it from
 * DeriveKey. When a KeyScope is ambient in the current async flow, DeriveKey caches keys by power,
 * salt and password; otherwise it hashes again on each call. Decrypt, OpenDecryptStream and
 * Encrypt handle the IV the same way, zero-filling a shorter IV to 16 bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 7z 의 AES-256 CBC 암호. 키는 salt 와 UTF-16 암호를 2^numCyclesPower 번 SHA-256 에 넣어 얻는다.
///
/// 파생이 무거우므로 <see cref="KeyScope"/> 가 열려 있으면 같은 속성·암호의 키는 한 번만 파생하고
/// 그 뒤로는 보관한 값의 사본을 돌려준다. 범위 밖에서는 부를 때마다 파생한다.
/// </summary>
public static class SevenZipAes
{
    /// <summary>
    /// IsAesCoder compares a coder id against these four bytes exactly.
    /// </summary>
    public static readonly byte[] MethodId = { 0x06, 0xF1, 0x07, 0x01 };

    /// <summary>
    /// Holds the current scope per async flow, so a scope made by BeginKeyScope is seen by later
    /// calls in the same flow and by tasks it starts, but not by unrelated threads.
    /// </summary>
    private static readonly AsyncLocal<KeyScope?> Ambient = new AsyncLocal<KeyScope?>();
    /// <summary>
    /// When a caller sets an int array here, slot 0 is incremented atomically on each real
    /// derivation, so cache hits and misses can be counted from outside.
    /// </summary>
    internal static readonly AsyncLocal<int[]?> DeriveProbe = new AsyncLocal<int[]?>();

    public static bool IsAesCoder(byte[] methodId)
    {
        // A null id or one of the wrong length yields false instead of throwing.
        if (methodId == null || methodId.Length != 4) return false;
        for (int i = 0; i < 4; i++)
        {
            if (methodId[i] != MethodId[i]) return false;
        }
        return true;
    }

    // 이미 열린 범위가 있으면 그 범위를 함께 쓰며, 이때 돌려받은 범위를 닫아도 바깥 범위는 남는다.
    public static KeyScope BeginKeyScope()
    {
        KeyScope? outer = Ambient.Value;
        // The returned wrapper is not the owner, so its Dispose does nothing and derivations keep
        // going to the outer scope's dictionary.
        if (outer != null) return new KeyScope(outer, false);
        var scope = new KeyScope(null, true);
        // The owner becomes ambient; its Dispose puts the previous value back.
        Ambient.Value = scope;
        return scope;
    }

    public static byte[] DeriveKey(byte[] props, string? password)
    {
        if (props == null) throw new ArgumentNullException(nameof(props));
        if (props.Length < 1) throw new InvalidDataException("7z 암호 속성이 이상합니다");
        // Null and empty passwords therefore produce the same key and share one cache entry.
        password ??= string.Empty;
        KeyScope? scope = Ambient.Value;
        if (scope == null) return DeriveKeyCore(props, password);
        ReadProps(props, out int numCyclesPower, out byte[] salt, out _);
        // The cache id leaves the IV out because the key does not depend on it; for example, power
        // 19 and salt bytes AB CD give "19:ABCD:" followed by the password.
        string id = numCyclesPower.ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToHexString(salt) + ":" + password;
        return scope.GetOrDerive(id, () => DeriveKeyCore(props, password));
    }

    private static byte[] DeriveKeyCore(byte[] props, string password)
    {
        int[]? probe = DeriveProbe.Value;
        if (probe != null) Interlocked.Increment(ref probe[0]);

        ReadProps(props, out int numCyclesPower, out byte[] salt, out _);
        // With power 0x3F nothing is hashed. The key is the salt followed by the UTF-16 password,
        // cut to 32 bytes and zero-filled: an 8-byte salt and password "ab" (4 bytes) give 8 + 4
        // bytes, then 20 zeros.
        if (numCyclesPower == 0x3F)
        {
            var raw = new byte[32];
            int saltLen = Math.Min(salt.Length, 32);
            Array.Copy(salt, 0, raw, 0, saltLen);
            byte[] pw = Encoding.Unicode.GetBytes(password);
            int pwLen = Math.Min(pw.Length, 32 - saltLen);
            Array.Copy(pw, 0, raw, saltLen, pwLen);
            return raw;
        }

        // The key takes 2^power rounds; power 19 gives 524288 hashes of the buffer.
        int rounds = 1 << numCyclesPower;
        byte[] pwBytes = Encoding.Unicode.GetBytes(password);
        const int counterSize = 8;
        // Buffer layout is salt, then UTF-16LE password, then an 8-byte round counter that changes
        // in every round.
        var buf = new byte[salt.Length + pwBytes.Length + counterSize];
        Array.Copy(salt, 0, buf, 0, salt.Length);
        Array.Copy(pwBytes, 0, buf, salt.Length, pwBytes.Length);
        using (SHA256 sha = SHA256.Create())
        {
            for (int i = 0; i < rounds; i++)
            {
                // The counter is written little-endian; the upper four bytes stay zero because i
                // is an int.
                int c = buf.Length - counterSize;
                buf[c] = (byte)(i & 0xFF);
                buf[c + 1] = (byte)((i >> 8) & 0xFF);
                buf[c + 2] = (byte)((i >> 16) & 0xFF);
                buf[c + 3] = (byte)((i >> 24) & 0xFF);
                buf[c + 4] = 0;
                buf[c + 5] = 0;
                buf[c + 6] = 0;
                buf[c + 7] = 0;
                // Each call adds the whole buffer to the running hash. The copy goes back into buf
                // with the same bytes, so only the counter changes between rounds.
                sha.TransformBlock(buf, 0, buf.Length, buf, 0);
            }
            // Closing with an empty block makes Hash the SHA-256 of all rounds concatenated, which
            // is 32 bytes and therefore an AES-256 key.
            sha.TransformFinalBlock(buf, 0, 0);
            return sha.Hash!;
        }
    }

    public static Stream OpenDecryptStream(Stream packed, long length, byte[] props, string? password)
    {
        // With no padding, CBC needs whole 16-byte blocks: 48 bytes pass, 50 throw.
        if (length % 16 != 0) throw new InvalidDataException("암호가 걸린 7z 자료 크기가 이상합니다");
        ReadProps(props, out _, out _, out byte[] iv);
        var fullIv = new byte[16];
        // A shorter IV is zero-filled to 16 bytes; a longer one is cut.
        Array.Copy(iv, 0, fullIv, 0, Math.Min(iv.Length, 16));
        Aes aes = Aes.Create();
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        aes.Key = DeriveKey(props, password);
        aes.IV = fullIv;
        return new CryptoStream(packed, aes.CreateDecryptor(), CryptoStreamMode.Read);
    }

    public static byte[] Decrypt(byte[] data, int offset, int length, byte[] props, string? password)
    {
        if (length % 16 != 0) throw new InvalidDataException("암호가 걸린 7z 자료 크기가 이상합니다");
        ReadProps(props, out _, out _, out byte[] iv);
        var fullIv = new byte[16];
        Array.Copy(iv, 0, fullIv, 0, Math.Min(iv.Length, 16));
        byte[] key = DeriveKey(props, password);
        using (Aes aes = Aes.Create())
        {
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            aes.IV = fullIv;
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                var output = new byte[length];
                // One TransformBlock over the whole range is enough because the length is
                // block-aligned and padding is off.
                decryptor.TransformBlock(data, offset, length, output, 0);
                return output;
            }
        }
    }

    public static byte[] BuildProps(int numCyclesPower, out byte[] salt, out byte[] iv)
    {
        // Only 0 to 62 are accepted, so built props never select the unhashed 0x3F form.
        if (numCyclesPower < 0 || numCyclesPower > 62) throw new ArgumentOutOfRangeException(nameof(numCyclesPower));
        salt = new byte[8];
        iv = new byte[16];
        RandomNumberGenerator.Fill(salt);
        RandomNumberGenerator.Fill(iv);
        int saltSize = salt.Length;
        int ivSize = iv.Length;
        int b0 = numCyclesPower & 0x3F;
        int b1 = 0;
        // The top two bits of byte 0 each add one to the salt and IV sizes, and byte 1 holds each
        // size minus one in a nibble. With salt 8 and IV 16, byte 1 is 0x7F and byte 0 is power |
        // 0xC0.
        b0 |= 0x80;
        b1 |= ((saltSize - 1) & 0x0F) << 4;
        b0 |= 0x40;
        b1 |= (ivSize - 1) & 0x0F;
        var props = new byte[2 + saltSize + ivSize];
        props[0] = (byte)b0;
        props[1] = (byte)b1;
        Array.Copy(salt, 0, props, 2, saltSize);
        Array.Copy(iv, 0, props, 2 + saltSize, ivSize);
        // Reading the props back makes sure the packing agrees with ReadProps before anything is
        // encrypted with them.
        ReadProps(props, out int checkPower, out byte[] checkSalt, out byte[] checkIv);
        if (checkPower != numCyclesPower || checkSalt.Length != saltSize || checkIv.Length != ivSize)
            throw new InvalidDataException("7z 암호 속성을 잘못 지었습니다");
        return props;
    }

    public static byte[] Encrypt(byte[] plain, byte[] props, string? password)
    {
        if (plain == null) throw new ArgumentNullException(nameof(plain));
        if (props == null) throw new ArgumentNullException(nameof(props));
        ReadProps(props, out _, out _, out byte[] iv);
        var fullIv = new byte[16];
        Array.Copy(iv, 0, fullIv, 0, Math.Min(iv.Length, 16));
        byte[] key = DeriveKey(props, password);
        // The plaintext is zero-padded up to whole blocks: 20 bytes become 32 and 32 stay 32. The
        // output keeps the padded length.
        int padded = (plain.Length + 15) / 16 * 16;
        var input = new byte[padded];
        Array.Copy(plain, 0, input, 0, plain.Length);
        using (Aes aes = Aes.Create())
        {
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            aes.IV = fullIv;
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                var output = new byte[padded];
                // Empty input skips the transform and returns an empty array.
                if (padded > 0) encryptor.TransformBlock(input, 0, padded, output, 0);
                return output;
            }
        }
    }

    private static void ReadProps(byte[] props, out int numCyclesPower, out byte[] salt, out byte[] iv)
    {
        int b0 = props[0];
        numCyclesPower = b0 & 0x3F;
        // If neither top bit is set, salt and IV are empty and a single byte is enough.
        bool extended = (b0 & 0xC0) != 0;
        int saltSize = 0, ivSize = 0;
        int pos = 1;
        if (extended)
        {
            if (props.Length < 2) throw new InvalidDataException("7z 암호 속성이 이상합니다");
            int b1 = props[1];
            // Each size is at most 1 + 15 = 16 bytes.
            saltSize = ((b0 >> 7) & 1) + (b1 >> 4);
            ivSize = ((b0 >> 6) & 1) + (b1 & 0x0F);
            pos = 2;
        }
        salt = new byte[saltSize];
        // Array.Copy throws ArgumentException when props is shorter than the sizes claim.
        Array.Copy(props, pos, salt, 0, saltSize);
        pos += saltSize;
        iv = new byte[ivSize];
        Array.Copy(props, pos, iv, 0, ivSize);
    }

    /// <summary>
    /// Caches derived keys by id under a lock. Only the scope created first owns the dictionary's
    /// lifetime.
    /// </summary>
    public sealed class KeyScope : IDisposable
    {
        private readonly KeyScope? _outer;
        private readonly bool _owner;
        private bool _disposed;
        private readonly Dictionary<string, byte[]> _keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        internal KeyScope(KeyScope? outer, bool owner)
        {
            _outer = outer;
            _owner = owner;
        }

        /// <summary>
        /// Counts cache misses, meaning the keys actually derived while the scope was open.
        /// </summary>
        public int Derived { get; private set; }

        internal byte[] GetOrDerive(string id, Func<byte[]> derive)
        {
            lock (_keys)
            {
                // After the owner is disposed, each call derives again without caching or
                // counting.
                if (_disposed) return derive();
                if (!_keys.TryGetValue(id, out byte[]? key))
                {
                    key = derive();
                    Derived++;
                    _keys[id] = key;
                }
                // Handing out a clone means a caller can change or zero its copy without touching
                // the cache, and zeroing at Dispose does not reach copies already given out.
                return (byte[])key.Clone();
            }
        }

        public void Dispose()
        {
            // Wrappers that share an outer scope leave it intact.
            if (!_owner) return;
            lock (_keys)
            {
                if (_disposed) return;
                _disposed = true;
                // Keys are zeroed before the dictionary drops them, so the cached key bytes are
                // overwritten rather than just released.
                foreach (byte[] key in _keys.Values)
                    CryptographicOperations.ZeroMemory(key);
                _keys.Clear();
            }
            // The ambient value is restored only when this scope is still the one set in the
            // calling flow.
            if (ReferenceEquals(Ambient.Value, this)) Ambient.Value = _outer;
        }
    }
}
