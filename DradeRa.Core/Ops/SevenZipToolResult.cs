namespace DradeRa.Core.Ops;

/// <summary>7-Zip 한 번 시킨 결과·Ok 면 풀었거나 묶은 것.</summary>
public sealed class SevenZipToolResult
{
    public bool Ok { get; set; }

    /// <summary>
    /// Error starts empty, so an unset message is never null.
    /// </summary>
    public string Error { get; set; } = string.Empty;

    /// <summary>어느 도구가 낸 결과인지 적습니다.</summary>
    public string Tool { get; set; } = string.Empty;

    /// <summary>풀거나 묶은 파일 수.</summary>
    public int FileCount { get; set; }
}
