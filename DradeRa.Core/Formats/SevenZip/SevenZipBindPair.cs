namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 풀이기 입력 하나(<see cref="InIndex"/>)를 다른 풀이기의 출력(<see cref="OutIndex"/>)에 잇는 결합.
/// </summary>
public sealed class SevenZipBindPair
{
    public int InIndex { get; init; }

    public int OutIndex { get; init; }
}
