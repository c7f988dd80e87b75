namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 값의 종류 — 숫자·이름·글자·배열·사전·스트림·참조 따위.</summary>
public enum PdfKind
{
    Null,
    Bool,
    Number,
    String,
    Name,
    Array,
    Dict,
    Stream,
    Ref,
}
