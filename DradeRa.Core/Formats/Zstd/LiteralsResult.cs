using System;

namespace DradeRa.Core.Formats.Zstd;

/// <summary>
/// 블록 하나의 글자(literals) 구역을 푼 결과. 글자가 놓인 배열과 그 안의 자리·길이, 구역이 차지한 바이트 수를 가집니다.
/// 날 글자는 입력 배열을 그대로 가리킵니다.
/// </summary>
public sealed class LiteralsResult
{
    public byte[] Data { get; set; } = Array.Empty<byte>();

    public int Start { get; set; }

    public int Count { get; set; }

    /// <summary>글자 구역이 차지한 바이트 수. 순서열 구역은 그 뒤에서 시작합니다.</summary>
    public int Consumed { get; set; }
}
