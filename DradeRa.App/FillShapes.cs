/*
 * Builds small geometries for a w-by-h box, with every coordinate given as a fraction of the width
 * or height. Each geometry is frozen before it is returned, so it is read-only and can be shared
 * across threads. Line is the exception: it draws between corners of a box given by a signed
 * offset.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DradeRa.App;

/// <summary>체크·가위표·점·대각선 도형을 만들어 얼린 채 돌려준다.</summary>
public static class FillShapes
{
    public static Geometry Check(double w, double h)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // The figure is neither filled nor closed, so the check is an open two-segment stroke.
            c.BeginFigure(new Point(0.15 * w, 0.5 * h), false, false);
            c.LineTo(new Point(0.4 * w, 0.8 * h), true, true);
            c.LineTo(new Point(0.88 * w, 0.18 * h), true, true);
        }
        g.Freeze();
        return g;
    }

    public static Geometry Cross(double w, double h)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // Two separate figures give the two crossing strokes of the X.
            c.BeginFigure(new Point(0.18 * w, 0.18 * h), false, false);
            c.LineTo(new Point(0.82 * w, 0.82 * h), true, false);
            c.BeginFigure(new Point(0.18 * w, 0.82 * h), false, false);
            c.LineTo(new Point(0.82 * w, 0.18 * h), true, false);
        }
        g.Freeze();
        return g;
    }

    public static Geometry Dot(double w, double h)
    {
        // The radius is 0.3 of the shorter side. For example, a 20x10 box gives r = 3, centred at
        // (10, 5).
        var r = 0.3 * Math.Min(w, h);
        var g = new EllipseGeometry(new Point(w / 2, h / 2), r, r);
        g.Freeze();
        return g;
    }

    /// <summary>대각선 하나 — dx·dy 의 부호에 따라 두 모서리를 잇는다.</summary>
    public static Geometry Line(double dx, double dy)
    {
        // Negative offsets are flipped so both points stay non-negative. For example, dx = -10 and
        // dy = 5 give a line from (10, 0) to (0, 5).
        double x0 = dx < 0 ? -dx : 0, x1 = dx < 0 ? 0 : dx;
        double y0 = dy < 0 ? -dy : 0, y1 = dy < 0 ? 0 : dy;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(x0, y0), false, false);
            c.LineTo(new Point(x1, y1), true, false);
        }
        g.Freeze();
        return g;
    }
}
