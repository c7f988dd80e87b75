namespace DradeRa.Core.Ops;

/// <summary>그림 하나에서 읽어 낸 글자.</summary>
public sealed class OcrPage
{
    /// <summary>
    /// Text fields default to empty, so readers never see null here.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    /// <summary>읽힌 줄 수.</summary>
    public int Lines { get; set; }

    public string Language { get; set; } = string.Empty;

    public string Note { get; set; } = string.Empty;
}
