using System.Windows;
using ArchiveTools.Shared.Processing.Imaging;

namespace PcbTrace.Processing;

/// <summary>What a photo holds — the board's outline, how far it sits turned, and its holes.</summary>
public sealed record BoardFound(IReadOnlyList<Point> Outline, double Turn, IReadOnlyList<Point> Holes);

/// <summary>
/// Where the board is in a photo — its outline, how far it sits turned, and its holes
/// on the tenth-inch grid.
/// </summary>
public static class BoardFinder
{
    /// <summary>How closely a pad must match before it counts as a hole.</summary>
    public const double LineUpScore = 0.6;

    /// <summary>The hole pitch of the grid, in inches.</summary>
    public const double GridInch = 0.1;

    /// <summary>The board there is in the photo, and how far it sits turned.</summary>
    public static BoardFound Find(Raster scan, double dpi, CancellationToken cancel = default)
    {
        // The mask itself is not needed here, only the outline.
        BoardMask(scan, out IReadOnlyList<Point> outline);

        cancel.ThrowIfCancellationRequested();

        var holes = PadMap.Of(scan, dpi, outline, cancel).Pads
            .Where(static p => p.Score >= LineUpScore).Select(static p => p.At).ToList();

        cancel.ThrowIfCancellationRequested();

        // The outline's turn is a rough guess; the hole rows refine it when enough pairs are
        // found.
        double turn = OutlineTurn(outline);

        return new(outline, RowsTurn(holes, dpi, turn) ?? turn, holes);
    }

    /// <summary>
    /// The board as one piece against the backdrop: cells that differ from the edge colour,
    /// opened to drop specks, the largest piece with its holes filled in. Gives the mask at
    /// full size and the outline as the hull round the piece.
    /// </summary>
    public static bool[] BoardMask(Raster scan, out IReadOnlyList<Point> outline)
    {
        int w = scan.Width, h = scan.Height;
        Bgr background = EdgeColour(scan);
        // Cells are sized so the small grid has at most about 1000 cells a side, e.g. a 4000×3000
        // photo gives 4-pixel cells and a 1000×750 grid.
        int step = Math.Max(1, (int)Math.Ceiling(Math.Max(w, h) / 1000.0));
        // Rounded up so the last row and column cover a partial cell.
        int sw = (w + step - 1) / step, sh = (h + step - 1) / step;
        var small = new bool[sw * sh];

        // a cell is board when most of its pixels differ from the backdrop
        Parallel.For(0, sh, sy =>
        {
            for (int sx = 0; sx < sw; sx++)
            {
                int total = 0, changed = 0;

                for (int y = sy * step; y < Math.Min(h, (sy + 1) * step); y++)
                    for (int x = sx * step; x < Math.Min(w, (sx + 1) * step); x++)
                    {
                        total++;

                        if (Differs(scan[x, y], background)) changed++;
                    }

                // More than half, so a cell split evenly goes to the backdrop.
                small[sy * sw + sx] = changed * 2 > total;
            }
        });

        // an opening drops specks
        small = Dilate(Erode(small, sw, sh), sw, sh);

        // the board is the largest piece, with its holes filled in
        bool[] piece = Largest(small, sw, sh);

        Fill(piece, sw, sh);

        // with no clear board, the whole photo counts
        if (piece.Count(static p => p) < sw * sh / 10) Array.Fill(piece, true);

        // the outline is the hull round the piece's edge cells
        var corners = new List<Point>();

        for (int sy = 0; sy < sh; sy++)
            for (int sx = 0; sx < sw; sx++)
                if (piece[sy * sw + sx] && (sx == 0 || sx == sw - 1 || sy == 0 || sy == sh - 1
                    || !piece[sy * sw + sx - 1] || !piece[sy * sw + sx + 1] || !piece[(sy - 1) * sw + sx] || !piece[(sy + 1) * sw + sx]))
                {
                    double x0 = sx * step, y0 = sy * step, x1 = Math.Min(w, (sx + 1) * step), y1 = Math.Min(h, (sy + 1) * step);

                    // All four corners of each edge cell go in so the hull wraps the cell fully,
                    // not its centre.
                    corners.Add(new(x0, y0)); corners.Add(new(x1, y0));
                    corners.Add(new(x0, y1)); corners.Add(new(x1, y1));
                }

        outline = Hull(corners);

        // the mask at full size
        var mask = new bool[w * h];

        Parallel.For(0, h, y =>
        {
            // Each pixel takes the value of the cell it falls in.
            for (int x = 0; x < w; x++) mask[y * w + x] = piece[(y / step) * sw + x / step];
        });

        return mask;
    }

    /// <summary>
    /// The backdrop colour — the median of each channel over a band round the photo's edge.
    /// </summary>
    public static Bgr EdgeColour(Raster scan)
    {
        // The band is a fiftieth of the shorter side, never under 3 pixels; every second pixel is
        // sampled.
        int width = scan.Width, height = scan.Height, span = Math.Max(3, Math.Min(width, height) / 50);
        var blueValues = new List<byte>();
        var greenValues = new List<byte>();
        var redValues = new List<byte>();

        for (int y = 0; y < height; y += 2)
            for (int x = 0; x < width; x += 2)
                if (x < span || y < span || x >= width - span || y >= height - span)
                {
                    Bgr colour = scan[x, y];

                    blueValues.Add(colour.B);
                    greenValues.Add(colour.G);
                    redValues.Add(colour.R);
                }

        return new(Middle(blueValues), Middle(greenValues), Middle(redValues));

        // The median keeps a few board pixels touching the edge from shifting the colour.
        byte Middle(List<byte> values) { values.Sort(); return values[values.Count / 2]; }
    }

    /// <summary>Whether a colour differs from the backdrop by at least 40 in some channel.</summary>
    public static bool Differs(Bgr colour, Bgr background) =>
        Math.Max(Math.Abs(colour.R - background.R), Math.Max(Math.Abs(colour.G - background.G), Math.Abs(colour.B - background.B))) >= 40;

    static bool[] Erode(bool[] mask, int w, int h)
    {
        var eroded = new bool[mask.Length];

        // Border cells are left false.
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;

                eroded[i] = mask[i] && mask[i - 1] && mask[i + 1] && mask[i - w] && mask[i + w];
            }

        return eroded;
    }

    static bool[] Dilate(bool[] mask, int w, int h)
    {
        var grown = new bool[mask.Length];

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;

                grown[i] = mask[i] || (x > 0 && mask[i - 1]) || (x < w - 1 && mask[i + 1]) || (y > 0 && mask[i - w]) || (y < h - 1 && mask[i + w]);
            }

        return grown;
    }

    static bool[] Largest(bool[] mask, int w, int h)
    {
        var label = new int[mask.Length];
        var stack = new Stack<int>();
        int found = 0, size = 0, next = 0;

        // Labels here with the outer counter, which equals the current piece's id.
        void Try(int n) { if (mask[n] && label[n] == 0) { label[n] = next; stack.Push(n); } }

        for (int start = 0; start < mask.Length; start++)
        {
            if (!mask[start] || label[start] != 0) continue;

            int count = 0, id = ++next;

            label[start] = id;
            stack.Push(start);

            while (stack.Count > 0)
            {
                int i = stack.Pop(), x = i % w, y = i / w;

                count++;

                if (x > 0) Try(i - 1);
                if (x < w - 1) Try(i + 1);
                if (y > 0) Try(i - w);
                if (y < h - 1) Try(i + w);
            }

            if (count > size) { size = count; found = id; }
        }

        var best = new bool[mask.Length];

        // With no true cell at all, found stays 0 and the result is all false.
        for (int i = 0; i < mask.Length; i++) best[i] = found != 0 && label[i] == found;

        return best;
    }

    static void Fill(bool[] piece, int w, int h)
    {
        var outside = new bool[piece.Length];
        var stack = new Stack<int>();

        // Backdrop cells reached from the border are outside; false cells closed in by the piece
        // are not, so they become board.
        void Seed(int i) { if (!piece[i] && !outside[i]) { outside[i] = true; stack.Push(i); } }

        for (int x = 0; x < w; x++) { Seed(x); Seed((h - 1) * w + x); }
        for (int y = 0; y < h; y++) { Seed(y * w); Seed(y * w + w - 1); }

        while (stack.Count > 0)
        {
            int i = stack.Pop(), x = i % w, y = i / w;

            if (x > 0) Seed(i - 1);
            if (x < w - 1) Seed(i + 1);
            if (y > 0) Seed(i - w);
            if (y < h - 1) Seed(i + w);
        }

        for (int i = 0; i < piece.Length; i++) piece[i] = !outside[i];
    }

    /// <summary>The convex hull of the points, in order round them.</summary>
    public static IReadOnlyList<Point> Hull(IEnumerable<Point> points)
    {
        // Sorted by X then Y, as the monotone chain needs.
        var p = points.Distinct().OrderBy(static q => q.X).ThenBy(static q => q.Y).ToList();

        double Cross(Point o, Point g, Point h) => (g.X - o.X) * (h.Y - o.Y) - (g.Y - o.Y) * (h.X - o.X);

        // Fewer than three distinct points are returned as they stand.
        if (p.Count < 3) return p;

        var hull = new List<Point>();

        foreach (var q in p)
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], q) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(q);
        }

        // The lower chain is kept while the upper chain is built from right to left.
        int floor = hull.Count + 1;

        for (int i = p.Count - 2; i >= 0; i--)
        {
            while (hull.Count >= floor && Cross(hull[^2], hull[^1], p[i]) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(p[i]);
        }

        // The last point added is the first point again.
        hull.RemoveAt(hull.Count - 1);

        return hull;
    }

    /// <summary>The turn of the least-area rectangle round the hull, folded into ±45 degrees.</summary>
    public static double OutlineTurn(IReadOnlyList<Point> hull)
    {
        if (hull.Count < 3) return 0;

        double least = double.MaxValue, turn = 0;

        for (int i = 0; i < hull.Count; i++)
        {
            var o = hull[i];
            var g = hull[(i + 1) % hull.Count];
            // The least-area rectangle has one side along a hull edge, so only hull edge
            // directions are tried.
            double edge = Math.Atan2(g.Y - o.Y, g.X - o.X);
            double cos = Math.Cos(-edge), sin = Math.Sin(-edge);
            double xMin = double.MaxValue, xMax = double.MinValue, yMin = double.MaxValue, yMax = double.MinValue;

            foreach (var q in hull)
            {
                double x = q.X * cos - q.Y * sin, y = q.X * sin + q.Y * cos;

                xMin = Math.Min(xMin, x); xMax = Math.Max(xMax, x);
                yMin = Math.Min(yMin, y); yMax = Math.Max(yMax, y);
            }

            double area = (xMax - xMin) * (yMax - yMin);

            if (area < least) { least = area; turn = edge * 180.0 / Math.PI; }
        }

        // A rectangle looks the same after a quarter turn, so only the turn within ±45 degrees
        // matters.
        return Fold(turn);
    }

    /// <summary>The degrees folded by quarter turns into (-45, 45].</summary>
    public static double Fold(double degrees)
    {
        while (degrees > 45) degrees -= 90;
        while (degrees <= -45) degrees += 90;

        return degrees;
    }

    /// <summary>
    /// The median turn of hole pairs one pitch apart and within 3 degrees of
    /// <paramref name="near"/>; null with fewer than eight such pairs.
    /// </summary>
    public static double? RowsTurn(IReadOnlyList<Point> holes, double dpi, double near)
    {
        // e.g. at 300 dpi the pitch is 30 pixels, and pairs from 26.4 to 33.6 pixels apart are
        // counted.
        double pitch = GridInch * dpi;
        var turns = new List<double>();

        // Every pair is tried, so the time grows with the square of the hole count.
        for (int i = 0; i < holes.Count; i++)
            for (int j = i + 1; j < holes.Count; j++)
            {
                double dx = holes[j].X - holes[i].X, dy = holes[j].Y - holes[i].Y;

                if (Math.Abs(Math.Sqrt(dx * dx + dy * dy) - pitch) > pitch * 0.12) continue;

                double turn = Fold(Math.Atan2(dy, dx) * 180.0 / Math.PI);

                // Folding the difference keeps pairs near ±45 degrees from being read a quarter
                // turn out.
                if (Math.Abs(Fold(turn - near)) > 3) continue;

                // Each turn is brought next to near so the median is not split across the fold.
                turns.Add(near + Fold(turn - near));
            }

        // With fewer than eight pairs, the caller keeps the outline turn.
        if (turns.Count < 8) return null;

        turns.Sort();

        return turns[turns.Count / 2];
    }

    /// <summary>A silver colour — light, with little saturation.</summary>
    public static bool IsSilver(Bgr c)
    {
        byte hi = Math.Max(c.R, Math.Max(c.G, c.B)), lo = Math.Min(c.R, Math.Min(c.G, c.B));

        // At least 121 in every channel, with under 70 between the highest and lowest channel.
        return lo > 120 && hi - lo < 70;
    }
}
