namespace DradeRa.Core.Io;

/// <summary>
/// 새 이름을 짓는 방법 한 벌 — 이름의 바탕(찍은 날짜·노래 정보·새 이름·원래 이름), 손질(Rules), 번호.
/// 확장자는 그대로 둔다.
/// </summary>
public sealed class RenameRecipe
{
    /// <summary>참이면 이름 뒤에 _001 처럼 번호를 붙인다.</summary>
    public bool Numbering { get; set; }
    public int StartNumber { get; set; } = 1;
    public int NumberDigits { get; set; } = 3;

    /// <summary>번호를 붙일 때 원래 이름 대신 쓸 이름. 비면 원래 이름.</summary>
    public string NewName { get; set; } = string.Empty;

    /// <summary>찍은 날짜로 지을 때의 날짜 꼴(예: yyyy-MM-dd_HHmmss). 비면 날짜를 쓰지 않는다.</summary>
    public string DatePattern { get; set; } = string.Empty;

    /// <summary>찍은 날짜가 없는 파일을 못 바꾸는 것으로 둘지 — 거짓이면 원래 이름 그대로 둔다.</summary>
    public bool SkipWhenNoDate { get; set; } = true;

    /// <summary>새 이름이 겹치면 " (2)" 처럼 번호를 달아 비켜 준다.</summary>
    public bool AutoNumberCollisions { get; set; }

    /// <summary>노래 정보로 지을 때의 꼴: {artist} {title} {album} {track} {year}. 비면 쓰지 않는다.</summary>
    public string TagPattern { get; set; } = string.Empty;

    public RenameRuleSet Rules { get; set; } = new();
}
