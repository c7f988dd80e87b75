namespace DradeRa.Core.Documents;

/// <summary>
/// 묶음 문서의 종류. 두 갈래의 이름이 함께 쓰인다 — DocText 는 Word·Hangul 처럼,
/// 명령줄은 WordprocessingML·Hwpx 처럼 부른다. 뒤의 것은 앞의 것의 다른 이름이다.
/// </summary>
public enum DocKind
{
    Unknown,
    Word,
    Excel,
    PowerPoint,
    Hangul,
    OpenDocument,
    Epub,

    WordprocessingML = Word,
    SpreadsheetML = Excel,
    PresentationML = PowerPoint,
    Hwpx = Hangul,
    ODF = OpenDocument,
}
