namespace DradeRa.Core.Formats.Bzip2;

/// <summary>bzip2 흐름의 고정 값. 비트 쓰개에 그대로 넘기므로 모두 int다.</summary>
public static class Bzip2Constants
{
    /// <summary>크기 숫자(1~9) 하나가 뜻하는 블록 바이트 수.</summary>
    public const int BlockSizeBytes = 100000;
    public const int MaxBlockSizeDigit = 9;

    /// <summary>허프만 표를 바꿔 쓰는 기호 묶음의 크기와 표의 최대 수.</summary>
    public const int GroupSize = 50;
    public const int MaxTables = 6;

    /// <summary>블록 머리 0x314159265359(π), 흐름 끝 0x177245385090(√π) — 24비트씩 둘.</summary>
    public const int BlockMagicHi = 0x314159;
    public const int BlockMagicLo = 0x265359;
    public const int StreamEndHi = 0x177245;
    public const int StreamEndLo = 0x385090;
}
