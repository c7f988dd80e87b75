namespace DradeRa.Core.Ops;

/// <summary>형식 바꾸기의 결과 — 만든 파일과 크기, 또는 바꾸지 않은 까닭입니다. 바꾸지 못하면 원본은 그대로입니다.</summary>
public sealed class ArchiveConvertResult
{
    /// <summary>원본의 파일 이름.</summary>
    public string SourceName { get; set; } = string.Empty;

    public long SourceBytes { get; set; }

    public string OutputPath { get; set; } = string.Empty;

    public long OutputBytes { get; set; }

    /// <summary>바꾸지 못한 까닭. null이면 바꿨습니다.</summary>
    public string? Error { get; set; }

    /// <summary>원본을 풀다가 멈춘 까닭 그대로 — 따로 보여 줄 때 씁니다.</summary>
    public string? SourceError { get; set; }

    public bool Cancelled { get; set; }

    /// <summary>암호가 없어 다 풀지 못했습니다.</summary>
    public bool NeedsPassword { get; set; }

    public List<ExtractFailure> Failures { get; set; } = new();

    /// <summary>대소문자만 다른 이름 짝.</summary>
    public List<ExtractRename> CaseClashes { get; set; } = new();

    /// <summary>바뀐 채 담길 이름(윈도우에 그대로 둘 수 없거나 서로 겹치는 이름).</summary>
    public List<ExtractRename> NameBlocks { get; set; } = new();

    /// <summary>맥에서 만든 풀어 쓴 이름을 모아 쓴 꼴로 담은 수.</summary>
    public int ComposedNames { get; set; }

    /// <summary>링크를 복사본으로 담은 수.</summary>
    public int LinksCopied { get; set; }

    public List<string> Notices { get; set; } = new();

    /// <summary>옮기지 않은 7z 지움 표시 항목.</summary>
    public List<string> SkippedAntiItems { get; set; } = new();

    public int Written { get; set; }
}
