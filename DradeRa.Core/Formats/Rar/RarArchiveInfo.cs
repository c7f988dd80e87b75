namespace DradeRa.Core.Formats.Rar;

/// <summary>
/// RAR 하나를 읽은 결과: 항목 목록과, 목록만 보고 알 수 있는 사정(목록 암호·눌린 항목 수·여러 조각).
/// </summary>
public sealed class RarArchiveInfo
{
    public List<RarEntry> Entries { get; } = [];

    /// <summary>목록(머리)까지 암호가 걸려 항목을 읽지 못했다.</summary>
    public bool IsEncryptedHeaders { get; set; }

    /// <summary>눌러 담겨 럭스집이 직접 풀지 못하는 파일 수.</summary>
    public int CompressedCount { get; set; }

    /// <summary>여러 조각(.part1.rar …)으로 나뉜 묶음의 한 조각이다.</summary>
    public bool IsMultiVolume { get; set; }
}
