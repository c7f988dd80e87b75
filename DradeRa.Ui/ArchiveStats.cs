namespace DradeRa.Ui;

/// <summary>압축파일 나무를 세어 본 것 — 파일 · 폴더 수와 크기의 합.</summary>
public sealed class ArchiveStats
{
    public int Files { get; set; }

    public int Folders { get; set; }

    /// <summary>풀린 크기의 합(바이트).</summary>
    public long TotalSize { get; set; }

    /// <summary>눌린 크기의 합(바이트).</summary>
    public long TotalCompressed { get; set; }
}
