namespace DradeRa.Media;

/// <summary>
/// PDF 한 장을 읽어 본 결과.
/// </summary>
public sealed class PdfFacts
{
    /// <summary>쪽 수 (잴 수 없으면 0)</summary>
    public int PageCount { get; set; }

    /// <summary>버전 (1.7 등). 머리에 안 적혀 있으면 빔니다.</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>암호 걸림 (쪽 목록을 못 셉니다 — 비번을 안 풀어서)</summary>
    public bool IsEncrypted { get; set; }

    /// <summary>웹 보기에 고쳐짐 (쪽 목록이 맨 앞에 옴)</summary>
    public bool IsLinearized { get; set; }

    /// <summary>파일 크기 (바이트)</summary>
    public long Bytes { get; set; }

    /// <summary>없는 것·유의할 것을 사람 말로</summary>
    public string Note { get; set; } = string.Empty;
}
