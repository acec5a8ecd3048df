// Stand-in for the Civil 3D .NET API: the plan geometry of one span between two PI points of a feature line.
namespace Autodesk.Civil.DatabaseServices;

/// <summary>A straight or circular span in plan from (X0, Y0) to (X1, Y1); a positive bulge turns counter-clockwise.</summary>
internal readonly struct PlanSpan
{
    public readonly double X0, Y0, X1, Y1, Cx, Cy, R, A0, Sweep;

    public PlanSpan(double x0, double y0, double x1, double y1, double bulge)
    {
        X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
        double dx = x1 - x0, dy = y1 - y0, chord = Math.Sqrt(dx * dx + dy * dy);
        if (Math.Abs(bulge) < 1e-12 || chord < 1e-12)
        {
            Cx = Cy = R = A0 = Sweep = 0;
            return;
        }

        Sweep = 4 * Math.Atan(bulge);
        R = chord / (2 * Math.Abs(Math.Sin(Sweep / 2)));
        double h = R * Math.Cos(Sweep / 2) * Math.Sign(bulge);
        Cx = (x0 + x1) / 2 - dy / chord * h;
        Cy = (y0 + y1) / 2 + dx / chord * h;
        A0 = Math.Atan2(y0 - Cy, x0 - Cx);
    }

    public bool IsArc => Sweep != 0;

    public (double X, double Y) At(double t)
    {
        if (!IsArc)
        {
            return (X0 + (X1 - X0) * t, Y0 + (Y1 - Y0) * t);
        }

        double a = A0 + Sweep * t;
        return (Cx + R * Math.Cos(a), Cy + R * Math.Sin(a));
    }

    /// <summary>The fraction along the span of the span point nearest (x, y), and the plan distance to it.</summary>
    public (double T, double Distance) Project(double x, double y)
    {
        double t;
        if (!IsArc)
        {
            double dx = X1 - X0, dy = Y1 - Y0, len2 = dx * dx + dy * dy;
            t = len2 < 1e-24 ? 0 : Math.Clamp(((x - X0) * dx + (y - Y0) * dy) / len2, 0, 1);
        }
        else
        {
            double rel = (Math.Atan2(y - Cy, x - Cx) - A0) * Math.Sign(Sweep);
            rel %= 2 * Math.PI;
            if (rel < 0)
            {
                rel += 2 * Math.PI;
            }

            t = rel / Math.Abs(Sweep);
            if (t > 1)
            {
                t = Distance(At(0), x, y) <= Distance(At(1), x, y) ? 0 : 1;
            }
        }

        return (t, Distance(At(t), x, y));
    }

    /// <summary>The bulge of the part of the span between fractions t0 and t1.</summary>
    public double SubBulge(double t0, double t1) => IsArc ? Math.Tan(Sweep * (t1 - t0) / 4) : 0.0;

    private static double Distance((double X, double Y) p, double x, double y) =>
        Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
}
