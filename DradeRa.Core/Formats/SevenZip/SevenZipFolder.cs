namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 7z 묶음(folder): 풀이기(coder)들과 그 사이의 결합, 묶음이 읽는 자료 흐름, 풀이기 출력마다의 풀린 크기.
/// </summary>
public sealed class SevenZipFolder
{
    public List<SevenZipCoder> Coders { get; } = new List<SevenZipCoder>();

    public List<SevenZipBindPair> BindPairs { get; } = new List<SevenZipBindPair>();

    /// <summary>자료 흐름이 들어가는 풀이기 입력의 번호(자료 흐름 차례대로).</summary>
    public List<int> PackedIndices { get; } = new List<int>();

    public int NumPackedStreams { get; set; }

    /// <summary>풀이기 출력마다의 풀린 크기.</summary>
    public List<ulong> UnpackSizes { get; } = new List<ulong>();

    /// <summary>묶음 전체의 풀린 크기.</summary>
    public ulong UnpackSize { get; set; }
}
