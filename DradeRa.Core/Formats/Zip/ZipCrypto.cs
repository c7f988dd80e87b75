using System.Buffers.Binary;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// PKWARE 암호화(zip 2.0 ZipCrypto) 복호화기. 스트림형 암호이며 상태(key0-2)는 바이트마다
/// 계속 이어진다. 파일마다 새로 만든다.
/// </summary>
public sealed class ZipCryptoDecryptor
{
    /// <summary>각 파일 헤더의 길이 — 풀린 헤더의 마지막 바이트로 암호를 검증한다.</summary>
    public const int HeaderSize = 12;

    private uint _key0, _key1, _key2;

    public uint Key0 => _key0;
    public uint Key1 => _key1;
    public uint Key2 => _key2;

    public ZipCryptoDecryptor(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        // 키 초기값은 PKWARE의 고정 상수.
        _key0 = 0x12345678;
        _key1 = 0x23456789;
        _key2 = 0x34567890;
        // 비밀번호 바이트를 키 갱신 과정에 흘려보낸다(UTF-16 → 바이트로 잘라 넣음).
        foreach (var ch in password)
            UpdateKeys((byte)ch);
    }

    /// <summary>
    /// 바이트 비밀번호에서 만든다(오픈 후보 시도용).
    /// </summary>
    public static ZipCryptoDecryptor FromBytes(ReadOnlySpan<byte> passwordBytes)
    {
        // This starts from the fixed initial keys and feeds raw bytes with no char-to-byte
        // narrowing.
        var d = new ZipCryptoDecryptor();
        foreach (var b in passwordBytes)
            d.UpdateKeys(b);
        return d;
    }

    private ZipCryptoDecryptor()
    {
        _key0 = 0x12345678;
        _key1 = 0x23456789;
        _key2 = 0x34567890;
    }

    /// <summary>
    /// 헤더의 비밀번호 확인값으로 호환 후보를 가려낸다. 헤더 12바이트를 복사해
    /// 시작하므로 호출자의 버퍼는 건드리지 않는다.
    /// </summary>
    public static List<ZipCryptoDecryptor> OpenCandidates(
        string password, ReadOnlySpan<byte> header, byte expectedCheck)
    {
        var found = new List<ZipCryptoDecryptor>();
        // A header of the wrong length gives an empty list, not an exception.
        if (header.Length != HeaderSize)
            return found;
        Span<byte> probe = stackalloc byte[HeaderSize];
        foreach (var bytes in ZipPassword.Candidates(password, true))
        {
            // CheckHeader decrypts in place, so the original header is copied in again for every
            // candidate. Otherwise later candidates would test bytes that earlier ones already
            // decrypted.
            header.CopyTo(probe);
            var d = FromBytes(bytes);
            // Only one check byte is compared, so a wrong password can still pass, and more than
            // one candidate may be returned.
            if (d.CheckHeader(probe, expectedCheck))
                found.Add(d);
        }
        return found;
    }

    /// <summary>평문 한 바이트로 키 세 개를 한 칸씩 밀고,
    /// <c>key0 = crc32_upd(key0, b); key1 = (key1 + (key0 &amp; 0xff)) * 134775813 + 1;
    /// key2 = crc32_upd(key2, key1 &gt;&gt; 24)</c>.</summary>
    private void UpdateKeys(byte b)
    {
        _key0 = Crc32.Update(_key0, [b]);
        // The multiply must wrap modulo 2^32.
        _key1 = unchecked((_key1 + (_key0 & 0xFF)) * 134775813u + 1u);
        _key2 = Crc32.Update(_key2, [(byte)(_key1 >> 24)]);
    }

    /// <summary>다음 키 바이트 — temp = key2 | 2; ((temp * (temp ^ 1)) &gt;&gt; 8) &amp; 0xff
    /// (C의 <c>(uint16_t)(temp * (temp ^ 1))</c>는 하위 16비트와 같다).</summary>
    private byte NextKeyByte()
    {
        // temp is below 65536, so temp * (temp ^ 1) fits in a uint without overflow.
        var temp = (_key2 | 2) & 0xFFFF;
        return (byte)((temp * (temp ^ 1) >> 8) & 0xFF);
    }

    /// <summary>바이트 하나를 풀고 키를 갱신한다.</summary>
    public byte DecryptByte(byte cipher)
    {
        var plain = (byte)(cipher ^ NextKeyByte());
        // The keys advance on the plaintext byte, after the key byte for this position has been
        // taken. Swapping these steps breaks decryption.
        UpdateKeys(plain);
        return plain;
    }

    /// <summary>버퍼 전체를 제자리에서 푼다(스트리밍 상태는 버퍼 사이에도 이어진다).</summary>
    public void DecryptInPlace(Span<byte> buffer)
    {
        for (var i = 0; i < buffer.Length; i++)
            buffer[i] = DecryptByte(buffer[i]);
    }

    /// <summary>파일 헤더(12바이트)를 풀어 검증값(마지막 바이트)을 본다 — 본문을 풀기 전
    /// 암호가 맞는지 확인하는 데 쓴다. 맞지 않으면 호출자는 이 복호기를 버려야 한다(상태가
    /// 이미 어긋났으므로). <paramref name="header"/>를 제자리에서 푼다.</summary>
    public bool CheckHeader(Span<byte> header, byte expectedCheck)
    {
        if (header.Length != HeaderSize)
            return false;
        // The key state advances even when the check fails, so a failed decryptor cannot be
        // reused.
        DecryptInPlace(header);
        return header[^1] == expectedCheck;
    }
}
