namespace DradeRa.Core.Io;

/// <summary>
/// 이름(확장자 뺀 몸)에 차례로 거는 손질 — 앞뒤 자르기, 찾아 바꾸기, 빈칸 정리, 앞뒤 맞바꾸기, 대소문자, 붙이기.
/// 비워 둔 칸은 걸지 않는다.
/// </summary>
public sealed class RenameRuleSet
{
    public string Find { get; set; } = string.Empty;
    public string Replace { get; set; } = string.Empty;

    /// <summary>참이면 Find 를 정규식으로 본다.</summary>
    public bool UseRegex { get; set; }

    /// <summary>"title" · "lower" · "upper" · "sentence", 비면 그대로.</summary>
    public string CaseMode { get; set; } = string.Empty;

    /// <summary>"lower" 면 확장자를 소문자로.</summary>
    public string ExtensionCase { get; set; } = string.Empty;

    /// <summary>겹친 빈칸을 하나로 줄이고 앞뒤 빈칸을 뗀다.</summary>
    public bool TidySpaces { get; set; }

    /// <summary>비어 있지 않으면 「앞 - 뒤」를 이 구분자에서 맞바꾼다.</summary>
    public string SwapSeparator { get; set; } = string.Empty;

    public int RemoveFirst { get; set; }
    public int RemoveLast { get; set; }
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
}
