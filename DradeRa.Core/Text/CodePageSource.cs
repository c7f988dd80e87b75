namespace DradeRa.Core.Text;

/// <summary>
/// 이름 글자표를 어떻게 정했는지. 두 판의 호출부가 같은 갈래를 다르게 부르므로
/// 뒤의 이름들은 앞의 것과 같은 값입니다.
/// </summary>
public enum CodePageSource
{
    /// <summary>가릴 것이 없어 기본 글자표(CP949)를 썼습니다.</summary>
    Fallback,

    /// <summary>압축파일이 이름을 UTF-8 이라고 밝혔습니다.</summary>
    Utf8Flag,

    /// <summary>표시는 없지만 이름이 모두 올바른 UTF-8 입니다.</summary>
    Utf8Decoded,

    /// <summary>쓰는 사람이 직접 정했습니다.</summary>
    Forced,

    /// <summary>글자표마다 풀어 보고 점수가 가장 높은 것을 골랐습니다.</summary>
    Scored,

    /// <summary>이름이 모두 영문·숫자라 글자표가 상관없습니다.</summary>
    AllAscii,

    ArchiveDeclared = Utf8Flag,
    UnicodeFile = Utf8Decoded,
    UserChosen = Forced,
    Guessed = Scored,
    Default = Fallback,
}
