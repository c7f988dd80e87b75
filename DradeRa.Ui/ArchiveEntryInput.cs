namespace DradeRa.Ui;

/// <summary>압축파일 목록의 한 줄 — 어느 형식에서 읽었든 같은 꼴입니다.</summary>
public sealed class ArchiveEntryInput
{
    /// <summary>압축파일 안의 경로.</summary>
    public string Path { get; init; } = string.Empty;

    public bool IsDirectory { get; init; }

    /// <summary>풀린 크기(바이트).</summary>
    public long Size { get; init; }

    /// <summary>눌린 크기(바이트).</summary>
    public long CompressedSize { get; init; }

    /// <summary>풀린 크기를 모릅니다 — "?" 로 보입니다.</summary>
    public bool SizeUnknown { get; init; }

    /// <summary>풀린 크기가 어림입니다 — "약 …" 으로 보입니다.</summary>
    public bool SizeApproximate { get; init; }

    /// <summary>고친 때(이 기계의 시각). 모르면 null.</summary>
    public DateTime? Modified { get; init; }
}
