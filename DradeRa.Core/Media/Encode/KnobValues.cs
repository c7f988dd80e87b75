using System;
using System.Collections.Generic;

namespace DradeRa.Core.Media.Encode;

/// <summary>인코더 설정 손잡이들의 실제 값.</summary>
public sealed class KnobValues
{
    /// <summary>빠르기(preset) 값.</summary>
    public string Speed { get; init; } = "";

    /// <summary>프로파일 값.</summary>
    public string Profile { get; init; } = "";

    /// <summary>레벨 값.</summary>
    public string Level { get; init; } = "";

    /// <summary>tune 값.</summary>
    public string Tune { get; init; } = "";

    /// <summary>바뀐 손잡이들의 이름.</summary>
    public IReadOnlyList<string> Changes { get; init; } = Array.Empty<string>();
}
