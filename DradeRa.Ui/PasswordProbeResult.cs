namespace DradeRa.Ui;

/// <summary>기억한 암호로 열어 본 결과.</summary>
public sealed class PasswordProbeResult
{
    /// <summary>열린 암호. 못 찾았으면 null.</summary>
    public string? Password { get; set; }

    /// <summary>시험에 쓴 손잡이 — 새로 받은 암호도 이것으로 견줄 수 있습니다. 만들지 않았으면 null.</summary>
    public Func<string, bool>? TryOpen { get; set; }

    /// <summary>이 압축파일은 암호가 맞는지 가려 볼 길이 없습니다.</summary>
    public bool CannotTell { get; set; }

    /// <summary>무엇을 해 봤는지의 한 줄(자기검사의 기록).</summary>
    public string Trace { get; set; } = string.Empty;
}
