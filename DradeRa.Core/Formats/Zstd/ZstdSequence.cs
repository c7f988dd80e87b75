namespace DradeRa.Core.Formats.Zstd;

/// <summary>
/// 순서열 하나: 글자를 몇 개 옮기고, 몇 바이트 앞에서 몇 바이트를 베낄지.
/// </summary>
public struct ZstdSequence
{
    public int LiteralLength;

    public int MatchLength;

    public int Offset;
}
