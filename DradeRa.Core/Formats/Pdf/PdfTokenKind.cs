namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 낱말(토큰)의 종류 — PdfLexer 가 돌려준다.</summary>
public enum PdfTokenKind
{
    End,
    Number,
    Name,
    StringLiteral,
    StringHex,
    ArrayOpen,
    ArrayClose,
    DictOpen,
    DictClose,
    Keyword,
}
