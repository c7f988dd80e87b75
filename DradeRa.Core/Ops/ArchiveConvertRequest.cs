namespace DradeRa.Core.Ops;

/// <summary>압축파일 하나를 다른 형식으로 바꾸는 일의 옵션입니다.</summary>
public sealed class ArchiveConvertRequest
{
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>새 압축파일. 비우면 원본 옆에 겹치지 않는 이름을 짓습니다.</summary>
    public string? OutputPath { get; set; }

    /// <summary>zip · 7z · tgz · tzst · txz · tbz2 · tar.</summary>
    public string TargetFormat { get; set; } = string.Empty;

    /// <summary>원본을 여는 암호.</summary>
    public string? Password { get; set; }

    /// <summary>새 압축파일에 걸 암호 — 걸 수 있는 형식에서만.</summary>
    public string? TargetPassword { get; set; }

    /// <summary>원본 이름의 코드페이지 직접 지정 — 0이면 자동.</summary>
    public int ForcedCodePage { get; set; }

    public int Level { get; set; } = 5;
}
