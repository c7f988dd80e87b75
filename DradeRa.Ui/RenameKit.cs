namespace DradeRa.Ui;

/// <summary>이름 바꾸기 미리 정해 둔 방식 한 가지.</summary>
public sealed class RenamePreset
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Hint { get; set; } = "";
}

/// <summary>고르기 한 줄 — 값과 글.</summary>
public sealed class RenameChoice
{
    public string Value { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>
/// 이름 바꾸기 입력 — 화면의 칸과 체크 상자 값을 옮겨 담는다.
/// </summary>
public sealed class RenameInputs
{
    public string NewName { get; set; } = "";
    /// <summary>
    /// New inputs start numbering at 1 with 3 digits.
    /// </summary>
    public int StartNumber { get; set; } = 1;
    public int Digits { get; set; } = 3;
    public string Choice { get; set; } = "";
    public string Find { get; set; } = "";
    public string Replace { get; set; } = "";
    public bool KeepNoDate { get; set; }
    public bool UseRegex { get; set; }
    /// <summary>
    /// TidySpaces is the only check box that starts on.
    /// </summary>
    public bool TidySpaces { get; set; } = true;
    /// <summary>
    /// The default separator is a dash with a space on each side.
    /// </summary>
    public string Separator { get; set; } = " - ";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public bool ExtensionLower { get; set; }
    public int RemoveFirst { get; set; }
    public int RemoveLast { get; set; }
}
