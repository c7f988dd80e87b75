namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 묶음 안의 풀이기 하나: 방식 번호(예: LZMA 03 01 01), 입력·출력 흐름 수, 속성 바이트.
/// </summary>
public sealed class SevenZipCoder
{
    public byte[] MethodId { get; init; } = Array.Empty<byte>();

    public int NumInStreams { get; set; }

    public int NumOutStreams { get; set; }

    public byte[] Props { get; set; } = Array.Empty<byte>();
}
