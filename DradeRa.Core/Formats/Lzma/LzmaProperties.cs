namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// LZMA 속성: 리터럴 문맥 비트(lc), 리터럴 위치 비트(lp), 위치 비트(pb)와 사전 크기.
/// </summary>
public sealed class LzmaProperties
{
    public int Lc { get; set; }

    public int Lp { get; set; }

    public int Pb { get; set; }

    public int DictSize { get; set; }
}
