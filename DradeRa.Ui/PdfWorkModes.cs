namespace DradeRa.Ui;

/// <summary>PDF 작업 칸의 모드마다 무엇을 하는 자리인지 한 줄로 알려 줍니다.</summary>
public static class PdfWorkModes
{
    public static string Guide(PdfWorkMode mode) => mode switch
    {
        PdfWorkMode.Organize => "쪽을 끌어 차례를 바꾸고, 고른 쪽을 돌리거나 지웁니다",
        PdfWorkMode.Fill => "도구를 고른 뒤 쪽을 눌러 글 · 날짜 · 체크를 채웁니다",
        PdfWorkMode.Text => "쪽의 글자를 골라 옮기거나 찾습니다",
        _ => string.Empty,
    };
}
