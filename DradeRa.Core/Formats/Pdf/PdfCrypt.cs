using System.Security.Cryptography;
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 표준 보안 처리기 R6(AESV3, AES-256)의 열쇠 도출·암호화·암호 해독 도우미예요. BCL 의 `System.Security.Cryptography` 를 써요.</summary>
public static class PdfCrypt
{
    /// <summary>R6 암호 해시(ISO 32000-2, Algorithm 2.B). K = SHA-256(암호 + 솔트 + 덧붙임)에서 시작해 64회 이상 돌려요. 32바이트를 돌려줘요.</summary>
    public static byte[] HashR6(byte[] password, byte[] salt, byte[] extra)
    {
        password ??= Array.Empty<byte>();
        extra ??= Array.Empty<byte>();
        var k = SHA256.HashData(Concat(password, salt, extra));
        var round = 0;
        while (true)
        {
            var k1 = RepeatConcat(password, k, extra, 64);
            var e = AesNoPadding(k.AsSpan(0, 16).ToArray(), k.AsSpan(16, 16).ToArray(), k1, encrypt: true);
            // 첫 16바이트의 합을 3으로 나눈 나머지로 다음 해시를 골라요.
            var rem = 0;
            for (var i = 0; i < 16; i++) rem += e[i];
            rem %= 3;
            if (rem == 0) k = SHA256.HashData(e);
            else if (rem == 1) k = SHA384.HashData(e);
            else k = SHA512.HashData(e);
            round++;
            var last = e[e.Length - 1];
            if (round >= 64 && last <= (byte)(round - 32)) break;
        }
        return k.AsSpan(0, 32).ToArray();
    }

    /// <summary>AES CBC 를 채움 없이 한 번 돌려요. 열쇠 길이로 AES 크기를 정하고, iv 가 없으면 0 으로 채운 16바이트를 써요. 데이터 길이는 16의 배수여야 해요.</summary>
    public static byte[] AesNoPadding(byte[] key, byte[] iv, byte[] data, bool encrypt)
    {
        iv ??= new byte[16];
        using var aes = Aes.Create();
        aes.KeySize = key.Length * 8;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        aes.IV = iv;
        using var tx = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        return tx.TransformFinalBlock(data, 0, data.Length);
    }

    /// <summary>R6 암호화 사전 값(/O, /U, /OE, /UE, /Perms)을 사용자·소유자 암호, 32바이트 파일 열쇠, 허가 값으로 만들어요. randomBytes 는 부르는 쪽이 만든 무작위 36바이트 이상이에요((0..7) 사용자 검증 솔트, (8..15) 사용자 열쇠 솔트, (16..23) 소유자 검증 솔트, (24..31) 소유자 열쇠 솔트, (32..35) /Perms 채움).</summary>
    public static PdfEncryptInfo Create(string userPassword, string ownerPassword, int permissions, byte[] fileKey, byte[] randomBytes)
    {
        if (fileKey.Length != 32)
            throw new ArgumentException("열쇠는 32바이트여야 합니다");
        if (randomBytes.Length < 36)
            throw new ArgumentException("무작위 바이트는 36개 이상이어야 합니다");
        var valIvU = randomBytes.AsSpan(0, 8).ToArray();
        var keyIvU = randomBytes.AsSpan(8, 8).ToArray();
        var valIvO = randomBytes.AsSpan(16, 8).ToArray();
        var keyIvO = randomBytes.AsSpan(24, 8).ToArray();
        var permIv = randomBytes.AsSpan(32, 4).ToArray();

        var u = userPassword == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(userPassword);
        var o = ownerPassword == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(ownerPassword);

        var uDigest = HashR6(u, valIvU, Array.Empty<byte>());
        var u48 = Concat(Concat(uDigest, valIvU), keyIvU);
        var uKey = HashR6(u, keyIvU, Array.Empty<byte>());
        var ue = AesNoPadding(uKey, null, fileKey, encrypt: true);

        var oDigest = HashR6(o, valIvO, u48);
        var o48 = Concat(Concat(oDigest, valIvO), keyIvO);
        var oKey = HashR6(o, keyIvO, u48);
        var oe = AesNoPadding(oKey, null, fileKey, encrypt: true);

        // /Perms 는 파일 열쇠로 AES-256 ECB, 채움 없이 한 블록을 암호화해요.
        var p = new byte[16];
        p[0] = (byte)(permissions & 0xFF);
        p[1] = (byte)((permissions >> 8) & 0xFF);
        p[2] = (byte)((permissions >> 16) & 0xFF);
        p[3] = (byte)((permissions >> 24) & 0xFF);
        p[4] = 0xFF; p[5] = 0xFF; p[6] = 0xFF; p[7] = 0xFF;
        p[8] = (byte)'T'; p[9] = (byte)'a'; p[10] = (byte)'d'; p[11] = (byte)'b';
        p[12] = permIv[0]; p[13] = permIv[1]; p[14] = permIv[2]; p[15] = permIv[3];
        byte[] perms;
        using (var permsAes = Aes.Create())
        {
            permsAes.KeySize = 256;
            permsAes.Mode = CipherMode.ECB;
            permsAes.Padding = PaddingMode.None;
            permsAes.Key = fileKey;
            using var tx = permsAes.CreateEncryptor();
            perms = tx.TransformFinalBlock(p, 0, p.Length);
        }

        return new PdfEncryptInfo
        {
            FileKey = fileKey,
            O = o48,
            U = u48,
            OE = oe,
            UE = ue,
            Perms = perms,
            Permissions = permissions,
        };
    }

    /// <summary>이 암호가 사용자 암호인지 /U(48바이트)로 확인해요.</summary>
    public static bool IsUserPassword(string? password, byte[] u)
    {
        if (u.Length != 48) return false;
        var p = password == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(password);
        return HashR6(p, u.AsSpan(32, 8).ToArray(), Array.Empty<byte>()).AsSpan(0, 32).SequenceEqual(u.AsSpan(0, 32));
    }

    /// <summary>이 암호가 소유자 암호인지 /O(48바이트)와 /U(48바이트)로 확인해요.</summary>
    public static bool IsOwnerPassword(string? password, byte[] o, byte[] u)
    {
        if (o.Length != 48 || u.Length != 48) return false;
        var p = password == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(password);
        return HashR6(p, o.AsSpan(32, 8).ToArray(), u).AsSpan(0, 32).SequenceEqual(o.AsSpan(0, 32));
    }

    /// <summary>사용자 또는 소유자 암호로 /UE 나 /OE 에서 32바이트 파일 열쇠를 풀어내요 -- 어느 쪽과도 맞지 않으면 null 이에요.</summary>
    public static byte[]? RecoverFileKey(string? password, byte[] u, byte[] ue, byte[] o, byte[] oe)
    {
        var p = password == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(password);
        var pStr = password ?? string.Empty;
        if (IsUserPassword(pStr, u))
        {
            // /U 의 40~47 바이트가 열쇠 솔트예요. /UE 를 풀어요.
            var key = HashR6(p, u.AsSpan(40, 8).ToArray(), Array.Empty<byte>());
            return AesNoPadding(key, null, ue, encrypt: false);
        }
        if (IsOwnerPassword(pStr, o, u))
        {
            // /O 의 40~47 바이트가 열쇠 솔트이고, /U 48바이트를 덧붙여요. /OE 를 풀어요.
            var key = HashR6(p, o.AsSpan(40, 8).ToArray(), u);
            return AesNoPadding(key, null, oe, encrypt: false);
        }
        return null;
    }

    /// <summary>문자열·스트림 데이터(앞 16바이트 IV + 암호문)를 AES-256 CBC 로 풀고 PKCS#7 채움을 떼요. 길이나 채움이 맞지 않으면 null 이에요.</summary>
    public static byte[]? DecryptStringOrStream(byte[] fileKey, byte[] data)
    {
        if (data.Length < 32 || ((data.Length - 16) % 16) != 0) return null;
        var iv = data.AsSpan(0, 16).ToArray();
        var cipher = data.AsSpan(16).ToArray();
        try
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            aes.Key = fileKey;
            aes.IV = iv;
            using var tx = aes.CreateDecryptor();
            var plain = tx.TransformFinalBlock(cipher, 0, cipher.Length);
            // 끝 바이트 값만큼의 채움을 확인하고 떼요. 맞지 않으면 null 이에요.
            var pad = plain[plain.Length - 1];
            if (pad == 0 || pad > 16) return null;
            for (var i = plain.Length - pad; i < plain.Length; i++)
                if (plain[i] != pad) return null;
            return plain.AsSpan(0, plain.Length - pad).ToArray();
        }
        catch (CryptographicException)
        {
            return null; // 손상된 데이터예요.
        }
    }

    // -------------------- 작은 도우미들 --------------------

    /// <summary>배열을 이어 붙여요.</summary>
    private static byte[] Concat(byte[] a, byte[] b)
    {
        var buf = new byte[a.Length + b.Length];
        Array.Copy(a, buf, a.Length);
        Array.Copy(b, 0, buf, a.Length, b.Length);
        return buf;
    }

    private static byte[] Concat(byte[] a, byte[] b, byte[] c) => Concat(Concat(a, b), c);

    /// <summary>(암호 + K + 덧붙임)을 count 번 이어 붙여요.</summary>
    private static byte[] RepeatConcat(byte[] password, byte[] k, byte[] extra, int count)
    {
        var buf = new byte[(password.Length + k.Length + extra.Length) * count];
        var pos = 0;
        for (var i = 0; i < count; i++)
        {
            Array.Copy(password, 0, buf, pos, password.Length); pos += password.Length;
            Array.Copy(k, 0, buf, pos, k.Length); pos += k.Length;
            Array.Copy(extra, 0, buf, pos, extra.Length); pos += extra.Length;
        }
        return buf;
    }

    private static Span<byte> AsSpan(byte[] array, int start, int length) => array.AsSpan(start, length);

    // -------------------- R6 암호화 사전 값 --------------------

    /// <summary>R6 암호화 사전 값(/O, /U, /OE, /UE, /Perms)과 파일 열쇠, 허가 값(/P)을 모아 둬요.</summary>
    public sealed class PdfEncryptInfo
    {
        public byte[] FileKey { get; set; } = Array.Empty<byte>();
        public byte[] O { get; set; } = Array.Empty<byte>();
        public byte[] U { get; set; } = Array.Empty<byte>();
        public byte[] OE { get; set; } = Array.Empty<byte>();
        public byte[] UE { get; set; } = Array.Empty<byte>();
        public byte[] Perms { get; set; } = Array.Empty<byte>();
        public int Permissions { get; set; }
    }

    /// <summary>문자열·스트림 데이터를 AES-256 CBC 로 암호화해요. PKCS#7 로 채우고, 앞에 IV 16바이트를 붙여 돌려줘요.</summary>
    public static byte[] EncryptStringOrStream(byte[] fileKey, byte[] plain, byte[] iv)
    {
        if (iv.Length != 16)
            throw new ArgumentException("IV 는 16바이트여야 합니다");
        // PKCS#7 채움 -- 늘 1~16 바이트를 붙여요.
        int prePadding = ((plain.Length / 16) + 1) * 16;
        var padded = new byte[prePadding];
        Array.Copy(plain, padded, plain.Length);
        int padValue = prePadding - plain.Length;
        for (int i = plain.Length; i < prePadding; i++)
            padded[i] = (byte)padValue;

        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        aes.Key = fileKey;
        aes.IV = iv;
        using var tx = aes.CreateEncryptor();
        var enc = tx.TransformFinalBlock(padded, 0, padded.Length);
        var result = new byte[16 + enc.Length];
        Array.Copy(iv, result, 16);
        Array.Copy(enc, 0, result, 16, enc.Length);
        return result;
    }
}
