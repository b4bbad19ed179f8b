using System.Windows;

namespace PcbTrace.Processing;

/// <summary>
/// A plane affine transform: x' = M11·x + M12·y + DX, y' = M21·x + M22·y + DY.
/// </summary>
public readonly record struct Affine(double M11, double M12, double M21, double M22, double DX, double DY)
{
    /// <summary>The transform that leaves every point where it is.</summary>
    public static readonly Affine Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>Where a point lands once turned, blown up and moved along.</summary>
    public Point Apply(Point p) => new(M11 * p.X + M12 * p.Y + DX, M21 * p.X + M22 * p.Y + DY);
    /// <summary>
    /// Zero means the transform flattens the plane and cannot be undone.
    /// </summary>
    public double Determinant => M11 * M22 - M12 * M21;

    /// <summary>The mean scale — the square root of the area factor.</summary>
    public double Scale => Math.Sqrt(Math.Abs(Determinant));
    /// <summary>
    /// Read off the first column, so it holds for a turn with even scale; a shear or mirror gives a
    /// mixed angle.
    /// </summary>
    public double TurnDegrees => Math.Atan2(M21, M11) * 180.0 / Math.PI;

    /// <summary>The transform that undoes this one.</summary>
    public Affine Inverse()
    {
        // A zero determinant divides by zero here and gives infinities or NaN.
        double d = Determinant, a = M22 / d, b = -M12 / d, c = -M21 / d, e = M11 / d;

        // The move is the old move taken back through the inverted matrix and negated.
        return new(a, b, c, e, -(a * DX + b * DY), -(c * DX + e * DY));
    }

    /// <summary>This transform followed by <paramref name="next"/>.</summary>
    public Affine Then(Affine next) => new(
        next.M11 * M11 + next.M12 * M21,
        next.M11 * M12 + next.M12 * M22,
        next.M21 * M11 + next.M22 * M21,
        next.M21 * M12 + next.M22 * M22,
        next.M11 * DX + next.M12 * DY + next.DX,
        next.M21 * DX + next.M22 * DY + next.DY);

    /// <summary>
    /// Built this way so a chain of Then calls reads left to right in order of use.
    /// </summary>
    public static Affine Move(double dx, double dy) => new(1, 0, 0, 1, dx, dy);
    public static Affine Scaled(double s) => new(s, 0, 0, s, 0, 0);
    public static Affine Turned(double degrees)
    {
        double r = degrees * Math.PI / 180.0, u = Math.Cos(r), v = Math.Sin(r);

        // Positive degrees turn from +X toward +Y, which is clockwise on screen where Y points
        // down.
        return new(u, -v, v, u, 0, 0);
    }

    /// <summary>A flip across a vertical line, gone through with a move down the width.</summary>
    public static Affine Mirror(double width) => new(-1, 0, 0, 1, width, 0);

    /// <summary>Six doubles, M11 M12 M21 M22 DX DY.</summary>
    public double[] ToArray() => [M11, M12, M21, M22, DX, DY];
    /// <summary>
    /// Takes the first six values, in the order ToArray writes them; a shorter array throws.
    /// </summary>
    public static Affine FromArray(double[] v) => new(v[0], v[1], v[2], v[3], v[4], v[5]);

    /// <summary>
    /// Least-squares similarity — turn, even scale and move — taking one set of points
    /// onto another: X' = sX·x - sY·y + tx, Y' = sY·x + sX·y + ty. With no spread, only a move.
    /// </summary>
    public static Affine Similarity(IReadOnlyList<Point> from, IReadOnlyList<Point> to)
    {
        // The two lists must be the same length and pair up by index; an empty list divides by
        // zero below.
        int taken = from.Count;
        double fx = 0, fy = 0, tx = 0, ty = 0;

        for (int i = 0; i < taken; i++)
        {
            fx += from[i].X;
            fy += from[i].Y;
            tx += to[i].X;
            ty += to[i].Y;
        }

        fx /= taken;
        fy /= taken;
        tx /= taken;
        ty /= taken;

        double a = 0, b = 0, spread = 0;

        for (int i = 0; i < taken; i++)
        {
            double x = from[i].X - fx, y = from[i].Y - fy, X = to[i].X - tx, Y = to[i].Y - ty;

            // a sums the dot products and b the cross products of the centred pairs, giving the
            // cosine and sine parts of the best turn times scale.
            a += x * X + y * Y;
            b += x * Y - y * X;
            spread += x * x + y * y;
        }

        // All source points coincide, so no turn or scale can be fitted; the centroids are simply
        // moved onto each other.
        if (spread <= 0) return Move(tx - fx, ty - fy);

        double sX = a / spread, sY = b / spread;

        // The move takes the source centroid, turned and scaled, onto the target centroid.
        return new(sX, -sY, sY, sX, tx - (sX * fx - sY * fy), ty - (sY * fx + sX * fy));
    }
}
