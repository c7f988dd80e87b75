namespace DradeRa.Core.Formats.Rar;

/// <summary>
/// RAR 항목 하나. 눌리지 않고(저장 방식) 암호도 조각도 아닌 것만 럭스집이 직접 꺼냅니다.
/// </summary>
public sealed class RarEntry
{
    public string Name { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long UnpackedSize { get; set; }
    public long PackedSize { get; set; }

    /// <summary>압축 방식 번호. 0 은 눌리지 않고 담긴 것, 1~5 는 눌린 것.</summary>
    public int Method { get; set; }

    public bool IsEncrypted { get; set; }

    /// <summary>앞이나 뒤 조각에 이어지는 항목이다.</summary>
    public bool IsSplit { get; set; }

    /// <summary>고친 때(이 기계의 시각). 적혀 있지 않으면 null.</summary>
    public DateTime? Modified { get; set; }

    public bool HasCrc { get; set; }

    internal uint Crc { get; set; }

    /// <summary>자료가 파일 안에서 시작하는 자리.</summary>
    internal int DataOffset { get; set; }

    /// <summary>럭스집이 직접 꺼낼 수 있는지.</summary>
    public bool CanExtract => Method == 0 && !IsEncrypted && !IsSplit;

    /// <summary>직접 꺼내지 못하는 까닭. 꺼낼 수 있으면 빈 문자열.</summary>
    public string WhyNot
        => IsEncrypted ? "암호가 걸린 RAR 항목은 럭스집이 직접 풀지 못합니다"
            : IsSplit ? "여러 조각에 걸친 항목이라 이 조각만으로는 풀지 못합니다"
            : Method != 0 ? "눌려 있는 RAR 항목이라 럭스집이 직접 풀지 못합니다 - 7-Zip 이 있으면 풀 수 있습니다"
            : string.Empty;
}
