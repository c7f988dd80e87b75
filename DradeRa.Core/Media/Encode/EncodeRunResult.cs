namespace DradeRa.Core.Media.Encode;

/// <summary>인코딩 한 번의 결과.</summary>
public sealed class EncodeRunResult
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
    /// <summary>바꾸어 한 것의 안내(오디오를 AAC 로, 톤 매핑 건너뜀 …). 없으면 빈 글.</summary>
    public string Note { get; set; } = string.Empty;
    /// <summary>쓴 ffmpeg 의 자리.</summary>
    public string Tool { get; set; } = string.Empty;
    public int PassCount { get; set; }
    public long OutputBytes { get; set; }
}
