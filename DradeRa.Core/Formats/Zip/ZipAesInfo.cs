namespace DradeRa.Core.Formats.Zip;

/// <summary>WinZip AES 추가 칸(0x9901)에서 읽은 값 — AE-1/AE-2, 세기, 속에 쓴 압축 방식, 키·소금 길이.</summary>
public sealed class ZipAesInfo
{
    public ushort Version { get; init; }
    public byte Strength { get; init; }
    public ushort ActualMethod { get; init; }
    public int KeyLength { get; init; }
    public int SaltLength { get; init; }
}
