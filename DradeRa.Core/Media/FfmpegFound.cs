namespace DradeRa.Core.Media;

/// <summary>ffmpeg 를 찾은 결과 — 자리와 어디서 찾았는지, 못 찾았으면 안내문.</summary>
public sealed class FfmpegFound
{
    public bool Ok => Path.Length > 0;
    public string Path { get; set; } = string.Empty;
    public string Where { get; set; } = string.Empty;
    public string Guide { get; set; } = string.Empty;
}
