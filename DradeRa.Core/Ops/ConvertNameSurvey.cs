namespace DradeRa.Core.Ops;

/// <summary>바꾸기 전에 원본 이름들을 훑은 결과 — 형식을 바꾸면 이름이 달라질 것들입니다.</summary>
public sealed class ConvertNameSurvey
{
    /// <summary>대소문자만 다른 이름 짝.</summary>
    public List<ExtractRename> CaseClashes { get; } = new();

    /// <summary>경로 지킴이가 다르게 적을 이름.</summary>
    public List<ExtractRename> Reshaped { get; } = new();

    /// <summary>풀어 쓴(NFD) 이름 수.</summary>
    public int Decomposed { get; set; }
}
