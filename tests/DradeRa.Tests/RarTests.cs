using System.IO.Hashing;
using System.Text;
using DradeRa.Core.Formats.Rar;

namespace DradeRa.Tests;

public class RarTests
{
    private static readonly DateTime Stamp = new(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    private static void Vint(List<byte> b, long v)
    {
        for (; v > 0x7F; v >>= 7)
            b.Add((byte)(v | 0x80));
        b.Add((byte)v);
    }

    // 머리 하나: CRC-32, 크기(vint), 몸, 그 뒤에 자료
    private static void Head(List<byte> rar, List<byte> body, byte[]? data = null)
    {
        var size = new List<byte>();
        Vint(size, body.Count);
        rar.AddRange(BitConverter.GetBytes(Crc32.HashToUInt32([.. size, .. body])));
        rar.AddRange(size);
        rar.AddRange(body);
        rar.AddRange(data ?? []);
    }

    private static List<byte> Vints(params long[] values)
    {
        var b = new List<byte>();
        foreach (var v in values)
            Vint(b, v);
        return b;
    }

    /// <summary>RAR 5.0 을 손으로 짓는다. data 가 null 이면 폴더, method 가 0 이 아니면 눌린 척한 항목.</summary>
    internal static byte[] Rar5(bool lockedHeaders, params (string Name, byte[]? Data, int Method)[] files)
    {
        var rar = new List<byte>("Rar!\x1A\x07\x01\x00"u8.ToArray());
        Head(rar, Vints(1, 0, 0));
        if (lockedHeaders)
            Head(rar, Vints(4, 0, 0, 0, 15, 0));
        foreach (var (name, data, method) in files)
        {
            var content = data ?? [];
            var body = Vints(2, 3, 11, content.Length, data is null ? 5 : 4, content.Length, 0x20);
            body.AddRange(BitConverter.GetBytes(Crc32.HashToUInt32(content)));
            body.AddRange(Vints(method << 7, 0, Encoding.UTF8.GetByteCount(name)));
            body.AddRange(Encoding.UTF8.GetBytes(name));
            body.AddRange(Vints(10, 3, 2)); // 시각 덧붙임: 고친 때를 FILETIME 으로
            body.AddRange(BitConverter.GetBytes(Stamp.ToFileTimeUtc()));
            Head(rar, body, content);
        }
        Head(rar, Vints(5, 0, 0));
        return [.. rar];
    }

    [Fact]
    public void Rar5HeadersReadAndStoredEntriesExtracted()
    {
        var text = Encoding.UTF8.GetBytes("안녕 RAR");
        var bytes = Rar5(false, ("가", null, 0), ("가/나.txt", text, 0), ("big.bin", [1, 2, 3], 3));
        Assert.True(Rar5Reader.LooksLikeRar(bytes));
        Assert.False(Rar5Reader.IsRar4(bytes));
        Assert.True(Rar5Reader.IsRar4("Rar!\x1A\x07\x00\x00"u8.ToArray()));

        var info = Rar5Reader.Read(bytes);
        Assert.Equal(new[] { "가", "가/나.txt", "big.bin" }, info.Entries.Select(e => e.Name));
        Assert.Equal(1, info.CompressedCount);
        Assert.False(info.IsEncryptedHeaders || info.IsMultiVolume);
        Assert.True(info.Entries[0].IsDirectory);

        var stored = info.Entries[1];
        Assert.True(stored.CanExtract && stored.HasCrc);
        Assert.Equal(Stamp.ToLocalTime(), stored.Modified);
        Assert.Equal(text, Rar5Reader.ExtractStored(bytes, stored));

        var packed = info.Entries[2];
        Assert.False(packed.CanExtract);
        Assert.NotEmpty(packed.WhyNot);
        Assert.Throws<NotSupportedException>(() => Rar5Reader.ExtractStored(bytes, packed));

        Assert.True(Rar5Reader.Read(Rar5(true, ("a.txt", text, 0))).IsEncryptedHeaders);
    }

    [Fact]
    public void DamagedRar5FailsWithOwnError()
    {
        var text = Encoding.UTF8.GetBytes("내용이 상하면 CRC 가 잡는다");
        var bytes = Rar5(false, ("a.txt", text, 0));
        var nameAt = bytes.AsSpan().IndexOf("a.txt"u8);

        var badHead = (byte[])bytes.Clone();
        badHead[nameAt] ^= 1;
        Assert.Contains("CRC", Assert.Throws<InvalidDataException>(() => Rar5Reader.Read(badHead)).Message);
        Assert.Throws<InvalidDataException>(() => Rar5Reader.Read(bytes[..(bytes.Length - 10)]));
        Assert.Throws<InvalidDataException>(() => Rar5Reader.Read(bytes[..(nameAt + 3)]));

        var badData = (byte[])bytes.Clone();
        badData[bytes.AsSpan().IndexOf(text)] ^= 1;
        var entry = Rar5Reader.Read(badData).Entries[0];
        Assert.Throws<InvalidDataException>(() => Rar5Reader.ExtractStored(badData, entry));
    }
}
