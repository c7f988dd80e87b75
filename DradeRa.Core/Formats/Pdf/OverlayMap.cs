using System.Globalization;
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 얹기 좌표 셈과 그리기 연산자.
/// "보기" 좌표는 /Rotate 를 반영해 화면에 보이는 쪽(왼쪽 아래 0,0, 위로 +y)이고, ViewUpToUser 의 cm 행렬이 그것을 사용자공간으로 옮긴다.
/// 모양 함수는 보기 좌표의 상자(x, y, 너비, 높이)를 받아 줄바꿈으로 끝나는 연산자 글을 돌려준다.
/// </summary>
public static class OverlayMap
{
    /// <summary>/Rotate 를 0·90·180·270 가운데 하나로.</summary>
    public static int NormalizeRotate(int rotate) => (rotate % 360 + 360) % 360 / 90 * 90;

    /// <summary>화면에 보이는 쪽 크기 [너비, 높이] — 90·270 이면 가로세로가 바뀐다.</summary>
    public static double[] ViewSize(double[] box, int rot)
    {
        double w = box[2] - box[0], h = box[3] - box[1];
        return rot == 90 || rot == 270 ? new[] { h, w } : new[] { w, h };
    }

    /// <summary>쪽의 보기 크기 [너비, 높이]와 보기 좌표 → 사용자공간 cm 행렬 — 보이는 상자와 /Rotate 로 잰다.</summary>
    internal static (double[] View, double[] ToUser) PageView(PdfDocument doc, PdfObject page)
    {
        var box = PdfCropBox.VisibleBox(doc, page);
        int rot = NormalizeRotate(doc.Resolve(page.Get("Rotate"))?.AsInt(0) ?? 0);
        return (ViewSize(box, rot), ViewUpToUser(box, rot));
    }

    /// <summary>보기 좌표 → 사용자공간 cm 행렬 [a b c d e f]. 쪽은 보일 때 시계 방향으로 /Rotate 만큼 돈다.</summary>
    public static double[] ViewUpToUser(double[] box, int rot) => rot switch
    {
        90 => new[] { 0.0, 1, -1, 0, box[2], box[1] },
        180 => new[] { -1.0, 0, 0, -1, box[2], box[3] },
        270 => new[] { 0.0, -1, 1, 0, box[0], box[3] },
        _ => new[] { 1.0, 0, 0, 1, box[0], box[1] },
    };

    /// <summary>위에서 잰 상자(x, y 는 왼쪽 위)를 보기 좌표(왼쪽 아래)의 [x, y, 너비, 높이]로.</summary>
    public static double[] TopDownToViewUp(double x, double y, double w, double h, double viewH) =>
        new[] { x, viewH - y - h, w, h };

    public static string Check(double x, double y, double w, double h, double stroke) =>
        Pen(stroke) + P(x + w * 0.15, y + h * 0.5) + " m " + P(x + w * 0.4, y + h * 0.2) + " l " + P(x + w * 0.85, y + h * 0.85) + " l S\n";

    public static string Cross(double x, double y, double w, double h, double stroke) =>
        Pen(stroke) + P(x, y) + " m " + P(x + w, y + h) + " l S " + P(x, y + h) + " m " + P(x + w, y) + " l S\n";

    public static string Rect(double x, double y, double w, double h, double stroke) =>
        Pen(stroke) + P(x, y) + ' ' + P(w, h) + " re S\n";

    public static string Line(double x1, double y1, double x2, double y2, double stroke) =>
        Pen(stroke) + P(x1, y1) + " m " + P(x2, y2) + " l S\n";

    /// <summary>상자 안에 꽉 찬 동그라미(베지어 넷).</summary>
    public static string Dot(double x, double y, double w, double h)
    {
        double r = Math.Min(w, h) / 2, cx = x + w / 2, cy = y + h / 2, k = r * 0.5523;
        var sb = new StringBuilder();
        sb.Append(P(cx + r, cy)).Append(" m ")
          .Append(P(cx + r, cy + k)).Append(' ').Append(P(cx + k, cy + r)).Append(' ').Append(P(cx, cy + r)).Append(" c ")
          .Append(P(cx - k, cy + r)).Append(' ').Append(P(cx - r, cy + k)).Append(' ').Append(P(cx - r, cy)).Append(" c ")
          .Append(P(cx - r, cy - k)).Append(' ').Append(P(cx - k, cy - r)).Append(' ').Append(P(cx, cy - r)).Append(" c ")
          .Append(P(cx + k, cy - r)).Append(' ').Append(P(cx + r, cy - k)).Append(' ').Append(P(cx + r, cy)).Append(" c f\n");
        return sb.ToString();
    }

    /// <summary>PDF 에 적는 수 — 소수 셋째 자리까지, 나라 설정과 무관하게.</summary>
    public static string Num(double v) =>
        double.IsNaN(v) || double.IsInfinity(v) ? "0" : Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    private static string Pen(double stroke) => Num(stroke) + " w 1 J 1 j ";

    private static string P(double a, double b) => Num(a) + " " + Num(b);
}
