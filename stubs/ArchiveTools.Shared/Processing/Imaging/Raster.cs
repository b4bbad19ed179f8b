// Stands in for the maker's shared library ArchiveTools.Shared (not served by any registry):
// decoded pixels, and the rows of pixels a polygon covers.
namespace ArchiveTools.Shared.Processing.Imaging;

/// <summary>One colour, blue first as the pixels lie in memory.</summary>
public readonly record struct Bgr(byte B, byte G, byte R);

/// <summary>Decoded pixels, row by row without padding, <see cref="Channels"/> bytes each (1 grey, 3 BGR, 4 BGRA).</summary>
public sealed class Raster(int width, int height, int channels, byte[] pixels)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Channels { get; } = channels;
    public byte[] Pixels { get; } = pixels;

    /// <summary>The colour at a pixel; grey gives the same value in all three.</summary>
    public Bgr this[int x, int y]
    {
        get
        {
            int i = (y * Width + x) * Channels;
            return Channels < 3 ? new Bgr(Pixels[i], Pixels[i], Pixels[i]) : new Bgr(Pixels[i], Pixels[i + 1], Pixels[i + 2]);
        }
    }

    /// <summary>
    /// The pixels whose centres lie inside a polygon, row by row: each run is its row and the
    /// columns from <c>From</c> up to but not including <c>To</c>, within the picture.
    /// The inside is what a line crosses the edges an odd number of times to reach, or, with
    /// <paramref name="nonZero"/>, where the edges wind round it.
    /// </summary>
    public static IEnumerable<(int Row, int From, int To)> PolygonSpans(IReadOnlyList<(double X, double Y)> polygon, int width, int height, bool nonZero)
    {
        if (polygon.Count < 3) yield break;
        double top = polygon.Min(p => p.Y), bottom = polygon.Max(p => p.Y);
        int first = Math.Max(0, (int)Math.Floor(top)), last = Math.Min(height - 1, (int)Math.Ceiling(bottom));
        var crossings = new List<(double X, int Winding)>();
        for (int row = first; row <= last; row++)
        {
            double y = row + 0.5;
            crossings.Clear();
            for (int k = 0; k < polygon.Count; k++)
            {
                var (a, b) = (polygon[k], polygon[(k + 1) % polygon.Count]);
                // Half-open in y, so a vertex on the line is crossed once.
                if ((a.Y <= y) == (b.Y <= y)) continue;
                crossings.Add((a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y), b.Y > a.Y ? 1 : -1));
            }
            crossings.Sort((p, q) => p.X.CompareTo(q.X));
            int winding = 0;
            for (int k = 0; k < crossings.Count - 1; k++)
            {
                winding += nonZero ? crossings[k].Winding : 1;
                bool inside = nonZero ? winding != 0 : winding % 2 == 1;
                if (!inside) continue;
                // Pixel x is inside where its centre x + 0.5 lies between the two crossings.
                int from = Math.Max(0, (int)Math.Ceiling(crossings[k].X - 0.5));
                int to = Math.Min(width, (int)Math.Ceiling(crossings[k + 1].X - 0.5));
                if (to > from) yield return (row, from, to);
            }
        }
    }
}
