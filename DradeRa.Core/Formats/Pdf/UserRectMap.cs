using System;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 사용자공간 좌표를 /Rotate를 반영한 최상단 원점 좌표로 바꾼다.
/// </summary>
public static class UserRectMap
{
    /// <summary>
    /// 사용자공간 (x1,y1)-(x2,y2)를 최상단 원점 좌표로 바꾼다.
    /// <paramref name="box"/> = {x0,y0,x1,y1}. 순서가 뒤집혀 있어도 된다.
    /// 반환 {x, y, width, height}(최상단 원점). 회전 페이지는 평행이동이 아니라 축을 돌려 옮긴다.
    /// </summary>
    public static double[] ToTopDown(double[] box, int rotate, double x1, double y1, double x2, double y2)
    {
        // 두 점은 사각형의 어느 모서리일 수 있으니 양 끝을 다 받는다. 대각선 두 점이 들어와도 된다.
        if (box == null || box.Length < 4) return new double[] { 0, 0, 0, 0 };

        // The page box may be given in either order. Only its extent on each axis is used.
        double minX = Math.Min(box[0], box[2]);
        double maxX = Math.Max(box[0], box[2]);
        double minY = Math.Min(box[1], box[3]);
        double maxY = Math.Max(box[1], box[3]);

        // (x,y)를 /Rotate에 맞추어 돌린 평면의 (x', y')로 바꾸는 식.
        (double X, double Y) Map(double x, double y)
        {
            // Any rotate other than 90, 180 or 270 is treated as 0, including -90 and 450.
            return rotate switch
            {
                0 => (x - minX, y - minY),
                90 => (y - minY, maxX - x),
                180 => (maxX - x, maxY - y),
                270 => (maxY - y, x - minX),
                _ => (x - minX, y - minY),
            };
        }

        // 돌린 평면의 높이.
        double planeHeight = rotate == 90 || rotate == 270 ? maxX - minX : maxY - minY;

        var (ax, ay) = Map(x1, y1);
        var (bx, by) = Map(x2, y2);

        double left = Math.Min(ax, bx);
        double right = Math.Max(ax, bx);
        double top = Math.Min(ay, by);
        double bottom = Math.Max(ay, by);

        // Subtracting from planeHeight turns a y measured from the bottom into one measured from
        // the top. For example, box 0 0 600 800, rotate 0, points (100,700)-(200,750) give {100,
        // 50, 100, 50}.
        return new double[] { left, planeHeight - bottom, right - left, bottom - top };
    }
}
