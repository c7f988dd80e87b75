namespace DradeRa.Core.Formats.Pdf;

/// <summary>콘텐츠 스트림에서 찾은 글자 그림 조각 하나 — 쓴 바이트, 그때의 글꼴·크기·자리, 스트림 안의 위치.</summary>
public sealed class PdfTextChunk
{
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    public bool WasHex { get; init; }

    /// <summary>스트림 안에서 문자열 토큰(괄호·꺾쇠 포함)이 시작하는 자리와 길이.</summary>
    public int ByteOffset { get; init; }
    public int ByteLength { get; init; }

    public string FontName { get; set; } = string.Empty;
    public double FontSize { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}
