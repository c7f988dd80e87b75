namespace DradeRa.Core.Ops;

/// <summary>만든 일의 결과 — 무엇을 담았고, 무엇이 빠졌고, 왜 빠졌는지입니다.</summary>
public sealed class CompressResult
{
    public string ArchivePath { get; set; } = string.Empty;

    /// <summary>아예 만들지 못한 까닭. null이면 만들었습니다.</summary>
    public string? Error { get; set; }

    public bool Cancelled { get; set; }

    /// <summary>담을 것이 하나도 없어 만들지 않았습니다.</summary>
    public bool NothingToPack { get; set; }

    /// <summary>담은 항목 수(폴더 포함).</summary>
    public int Written { get; set; }

    /// <summary>담지 못한 항목과 그 까닭.</summary>
    public List<ExtractFailure> Failures { get; set; } = new();

    /// <summary>주셨지만 찾지 못한 것.</summary>
    public List<string> NotFound { get; set; } = new();

    /// <summary>이름이 겹쳐 바꿔 담은 것 — 「보고서 → 보고서 (2)」.</summary>
    public List<string> Adjusted { get; set; } = new();

    public List<string> Notices { get; set; } = new();

    /// <summary>조각으로 나눴으면 그 조각들, 차례대로.</summary>
    public List<string> Volumes { get; set; } = new();

    public long TotalUncompressed { get; set; }

    /// <summary>만든 압축파일(조각이면 조각 모두)의 크기.</summary>
    public long TotalCompressed { get; set; }
}
