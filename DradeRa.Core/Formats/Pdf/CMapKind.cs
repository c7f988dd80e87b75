namespace DradeRa.Core.Formats.Pdf;

/// <summary>글씨체의 /Encoding 이름으로 알아낸 글자 읽는 법 — 표(ToUnicode)가 없을 때 쓴다.</summary>
public enum CMapKind
{
    None,
    Utf16Be,
    Cp949,
}
