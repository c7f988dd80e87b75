namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 화면(그림) 좌표의 사각형. 왼쪽 위가 원점, y가 아래로 증가(PNG 픽셀 순서).
/// ──────────────────────────────────────────────
/// RedactMap.ToPdf — 화면→PDF 좌표
///   PDF: 왼쪽 아래가 원점, y가 위로 증가. 그래서 y를 뒤집어서(H - screenY) 잇는다.
///   거기에 그림 픽셀과 페이지 pt의 비율을 곱하고 페이지 박스 오프셋을 더하면 저장 좌표가 나온다.
/// </summary>
public sealed class ScreenRect
{
    public double Left { get; set; }
    public double Top { get; set; }
    public double Right { get; set; }
    public double Bottom { get; set; }
}

public sealed class PdfRect
{
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
}

public static class RedactMap
{
    /// <summary>
    /// 그림 상자(좌상단 원점·그림 픽셀)를 PDF 사용자공간(좌하단 원점·pt)으로 바꾼다.
    /// imageWidth/Height는 그림 픽셀, pageWidth/Height는 그 그림이 나온 페이지 크기(pt)다.
    /// </summary>
    public static PdfRect? ToPdf(ScreenRect box, double imageWidth, double imageHeight, double pageWidth, double pageHeight)
    {
        if (box == null) return null;
        if (imageWidth <= 0 || imageHeight <= 0 || pageWidth <= 0 || pageHeight <= 0) return null;

        // Corners may arrive in either order, so they are sorted before clamping.
        double left = System.Math.Min(box.Left, box.Right);
        double right = System.Math.Max(box.Left, box.Right);
        double top = System.Math.Min(box.Top, box.Bottom);
        double bottom = System.Math.Max(box.Top, box.Bottom);

        // 그림 밖으로 나간 좌표는 잘라낸다(PDF에 범위 밖 사각형을 넣지 않는다).
        left = System.Math.Clamp(left, 0, imageWidth);
        right = System.Math.Clamp(right, 0, imageWidth);
        top = System.Math.Clamp(top, 0, imageHeight);
        bottom = System.Math.Clamp(bottom, 0, imageHeight);

        // A box narrower or shorter than 2 image pixels after clamping gives null.
        if (right - left < 2 || bottom - top < 2) return null;

        double scaleX = pageWidth / imageWidth;
        double scaleY = pageHeight / imageHeight;

        // For example, a 1000×2000 image on a 500×1000 pt page scales by 0.5. A box
        // (100,200)-(300,400) then becomes X 50–150 and Y 800–900.
        return new PdfRect
        {
            X0 = left * scaleX,
            X1 = right * scaleX,
            // y 뒤집기: 화면 아래(bottom)가 PDF에서는 더 아래(y가 작다).
            Y0 = (imageHeight - bottom) * scaleY,
            Y1 = (imageHeight - top) * scaleY,
        };
    }

    /// <summary>
    /// 그림이 나온 페이지 박스를 배열 [x0,y0,x1,y1]로 받는다. 박스의 원점만큼 결과를 옮긴다.
    /// </summary>
    public static PdfRect? ToPdf(ScreenRect box, double imageWidth, double imageHeight, double[] pageBox)
    {
        if (pageBox == null || pageBox.Length != 4) return null;
        // A reversed page box gives a negative size, so the inner call returns null.
        double width = pageBox[2] - pageBox[0];
        double height = pageBox[3] - pageBox[1];
        var mapped = ToPdf(box, imageWidth, imageHeight, width, height);
        if (mapped == null) return null;
        // This moves the result by the box origin. For example, a page box starting at (0, 50)
        // adds 50 to both Y values.
        return new PdfRect
        {
            X0 = mapped.X0 + pageBox[0],
            Y0 = mapped.Y0 + pageBox[1],
            X1 = mapped.X1 + pageBox[0],
            Y1 = mapped.Y1 + pageBox[1],
        };
    }
}
