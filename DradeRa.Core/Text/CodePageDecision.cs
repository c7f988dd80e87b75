namespace DradeRa.Core.Text;

/// <summary>압축파일 하나의 이름들을 풀 글자표와, 그렇게 정한 까닭.</summary>
public sealed class CodePageDecision
{
    public int CodePage { get; init; }

    public CodePageSource Source { get; init; }

    /// <summary>짐작했을 때 고른 글자표의 글자당 점수. 짐작하지 않았으면 0.</summary>
    public double Score { get; init; }
}
