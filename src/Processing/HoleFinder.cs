/*
 * Works out where a board's round holes are and how big they are, in board coordinates. When any
 * side has a scan, Find builds a pad map and a list of open background-coloured spots for each
 * scanned side. Round then turns pads into holes, WithOpen merges the open spots in and sizes
 * holes from them, and Ordered sorts the result. Only when no side has a scan are the holes each
 * side lists used, paired by mutual nearness. Measured sizes are the diameter of a circle with the
 * same pixel area and pass through Drilled, and positions move between scan pixels and board
 * coordinates through each side's affine mapping and its inverse.
 */
using System.Collections;
using System.Windows;
using ArchiveTools.Shared.Processing.Imaging;
using PcbTrace.Model;

namespace PcbTrace.Processing;

/// <summary>Finds a board's round holes from the pads and open spots its scans show, or from the holes each side lists where there are no scans.</summary>
public static class HoleFinder
{
    /// <summary>The size a hole gets when its opening reads narrower than <see cref="OpenMm"/>.</summary>
    public const double FilledMm = 0.8;

    /// <summary>Pads seen apart by more than this are two holes.</summary>
    public const double PairMm = 1;
    /// <summary>
    /// Radius in millimetres around a pad's place on the other scan, within which Round asks that
    /// side's pad map for a reading.
    /// </summary>
    private const double PadMm = 0.5;

    /// <summary>The narrowest opening taken as a hole's own size.</summary>
    public const double OpenMm = 0.4;

    /// <summary>The score the pads of both sides must reach together.</summary>
    public const double BothScore = 1;

    /// <summary>The score a pad needs to count as a hole on its own.</summary>
    public const double AloneScore = 0.8;
    /// <summary>
    /// Radius in millimetres that OpenSize searches, so the widest opening it can report is about
    /// twice this, 2.6 mm.
    /// </summary>
    private const double ReachMm = 1.3;

    /// <summary>
    /// Used twice: as the least other-side reading that makes a pad a hole of both sides in Round,
    /// and as the radius in millimetres of the disc that Lacquer samples.
    /// </summary>
    private const double MiddleMm = 0.3;

    /// <summary>
    /// Least share of the board colour's tint that a pixel's tint, projected onto it, must carry to
    /// read as lacquer.
    /// </summary>
    private const double TintShare = 0.75;
    /// <summary>
    /// Share of the disc's pixels that must read as lacquer; it is small, so a few pixels are
    /// enough.
    /// </summary>
    private const double LacquerShare = 0.03;

    public static List<Hole> Find(PcbProject project, Raster? top, Raster? bottom)
    {
        var frame = BoardFrame.Of(project);
        // Without a frame there are no board coordinates to place holes in, so nothing is found.
        if (frame is null) return [];

        // Listed holes per side in board coordinates, filled only for sides without a scan, each
        // with score 0.
        var pads = new Dictionary<Side, List<(Point At, double Score)>>();
        // The second value here is an open spot's diameter in millimetres, not a score.
        var holes = new List<(Point At, double Score)>();
        // Board holds the inverse of the side's mapping and takes board points back into scan
        // pixels.
        var looks = new Dictionary<Side, (Raster Scan, Affine Board, double Dpi, Bgr Background, SideColours Colours)>();
        var maps = new Dictionary<Side, (PadMap Map, Affine FromBoard, Affine ToBoard)>();
        foreach (var (side, spec, scan) in new[] { (Side.Top, project.Top, top), (Side.Bottom, project.Bottom, bottom) })
        {
            if (spec is null || frame.ToBoard(side) is not Affine mapping) continue;
            var background = scan is null ? new Bgr() : BoardFinder.EdgeColour(scan);
            if (scan is null) pads[side] = (from h in spec.Holes select (mapping.Apply(h.ToPoint()), 0d)).ToList();
            else
            {
                looks[side] = (scan, mapping.Inverse(), spec.Dpi, background, spec.Colours ?? CopperFinder.Colours(scan, spec));
                maps[side] = (PadMap.Of(scan, spec.Dpi, spec.Outline.Select(s => s.ToPoint()).ToList(), CancellationToken.None), mapping.Inverse(), mapping);
                holes.AddRange(OpenSpots(scan, spec, background).Select(o => (mapping.Apply(o.At), o.Size)));
            }
        }
        // Once any side has a scan, the pad-map path is used, and the listed holes of a side
        // without a scan are left out.
        if (maps.Count > 0) return Ordered(WithOpen(Round(maps, looks), holes));

        var made = new List<Hole>();
        if (pads.Count == 1)
        {
            // With only one listed side, each hole is kept with no side set; its score of 0 goes
            // through Drilled and gives FilledMm.
            foreach (var (p, score) in pads.Values.Single())
                made.Add(Made(p, score, null));
            return Ordered(made);
        }
        if (pads.Count == 0) return [];

        var topPads = pads[Side.Top];
        var bottomPads = pads[Side.Bottom];
        var joined = new bool[bottomPads.Count];
        var seen = new bool[topPads.Count];
        for (int i = 0; i < topPads.Count; i++)
        {
            var j = Nearest(topPads[i].At, bottomPads);
            // A pair needs the bottom pad to be the top pad's nearest, within PairMm, and the top
            // pad to be that bottom pad's nearest in turn, so no pad joins two holes.
            if (j < 0 || (bottomPads[j].At - topPads[i].At).Length > PairMm || Nearest(bottomPads[j].At, topPads) != i) continue;
            seen[i] = joined[j] = true;
            // The hole sits at the midpoint, and the maximum of two zero scores again yields
            // FilledMm.
            made.Add(Made(new Point((topPads[i].At.X + bottomPads[j].At.X) / 2, (topPads[i].At.Y + bottomPads[j].At.Y) / 2), Math.Max(topPads[i].Score, bottomPads[j].Score), null));
        }
        // Pads left unpaired become holes of their own side only.
        for (int i = 0; i < topPads.Count; i++)
            if (!seen[i]) made.Add(Made(topPads[i].At, topPads[i].Score, Side.Top));
        for (int j = 0; j < bottomPads.Count; j++)
            if (!joined[j]) made.Add(Made(bottomPads[j].At, bottomPads[j].Score, Side.Bottom));
        return Ordered(made);
    }

    /// <summary>Turns the pads the scans found into holes, pairing a pad with the nearest free pad of the other side, and drops holes whose middle reads as lacquer on every scan or that lie within <see cref="PairMm"/> of one already kept.</summary>
    private static List<Hole> Round(Dictionary<Side, (PadMap Map, Affine FromBoard, Affine ToBoard)> maps, Dictionary<Side, (Raster Scan, Affine Board, double Dpi, Bgr Background, SideColours Colours)> looks)
    {
        // Widest opening seen at the point on any scanned side; 0 there later becomes FilledMm
        // through Drilled.
        double ViewAt(Point at) => looks.Values.Max(l => OpenSize(l.Scan, l.Board.Apply(at), l.Dpi, l.Background));

        var found = maps.ToDictionary(m => m.Key, m => m.Value.Map.Pads.Select(p => (m.Value.ToBoard.Apply(p.At), p.Score)).ToList());
        var taken = found.ToDictionary(f => f.Key, f => new bool[f.Value.Count]);
        var holes = new List<Hole>();
        // The side with more pads goes first, so its pads claim mates on the other side before
        // that side gets its own pass.
        foreach (var side in found.Keys.OrderByDescending(s => found[s].Count))
        {
            var other = side == Side.Top ? Side.Bottom : Side.Top;
            var pads = found[side];
            for (int i = 0; i < pads.Count; i++) if (!taken[side][i])
            {
                var (at, score) = pads[i];
                if (!maps.TryGetValue(other, out var back))
                {
                    // Without a second scan, a strong pad becomes a hole with no side set, and a
                    // weak one is marked taken too, so it is dropped.
                    if (score >= AloneScore) holes.Add(Made(at, ViewAt(at), null)); taken[side][i] = true;
                    continue;
                }
                var there = back.Map.Near(back.FromBoard.Apply(at), PadMm);
                // Example: a score of 0.6 with a reading of 0.5 sums to 1.1 and passes. A score of
                // 0.9 with 0.2 also sums to 1.1 but fails the MiddleMm floor and falls to the next
                // branch. A score of 0.7 with 0.2 passes neither, and the pad stays free for the
                // other side's pass.
                if (score + there >= BothScore && there >= MiddleMm)
                {
                    // Nearest other-side pad that is still free and within PairMm, or null when
                    // there is none.
                    var mate = found[other].Select((p, j) => (j, Distance: (p.Item1 - at).Length)).Where(x => !taken[other][x.j] && x.Distance <= PairMm).OrderBy(x => x.Distance).Select(x => (int?)x.j).FirstOrDefault();
                    var middle = at;
                    if (mate is { } m)
                    {
                        taken[other][m] = true;
                        var mateAt = found[other][m].Item1;
                        middle = new Point((at.X + mateAt.X) / 2, (at.Y + mateAt.Y) / 2);
                    }
                    taken[side][i] = true;
                    holes.Add(Made(middle, ViewAt(middle), null));
                }
                else if (score >= AloneScore && there < MiddleMm)
                {
                    taken[side][i] = true;
                    holes.Add(Made(at, ViewAt(at), side));
                }
            }
        }
        var result = new List<Hole>();
        // Holes are visited by their smaller coordinate, and the earlier hole wins when two lie
        // within PairMm; a hole that reads as lacquer on every scan is dropped.
        foreach (var hole in holes.OrderBy(h => Math.Round(Math.Min(h.X, h.Y), 2)))
            if (!looks.Values.All(l => Lacquer(l.Scan, l.Board.Apply(hole.At), l.Dpi, l.Colours))
                && !result.Any(k => (k.At - hole.At).Length < PairMm))
                result.Add(hole);
        return result;
    }

    /// <summary>Adds each open spot that has no hole within <see cref="PairMm"/>; a spot next to a hole gives that hole its size and makes it a hole of both sides.</summary>
    private static List<Hole> WithOpen(List<Hole> holes, List<(Point At, double Score)> open)
    {
        foreach (var (at, size) in open)
        {
            // The nearest hole within PairMm, inclusive; holes added by earlier spots in this loop
            // count too.
            var hole = holes.Where(h => (h.At - at).Length <= PairMm)
                            .MinBy(h => (h.At - at).Length);
            if (hole is null) holes.Add(Made(at, size, null));
            else
            {
                // Changes the hole in place, so the change shows in the returned list.
                hole.Only = null;
                // FilledMm counts as unmeasured here and yields to the spot; otherwise the larger
                // size wins. Example: 0.8 with a 0.62 spot gives 0.6; 1.0 with a 0.6 spot stays
                // 1.0; 0.8 with a 0.3 spot gives 0.3, which the next line resets to FilledMm.
                hole.Size = Math.Max(hole.Size == FilledMm ? 0 : hole.Size, Math.Round(size * 20) / 20);
                if (hole.Size < OpenMm) hole.Size = FilledMm;
            }
        }
        return holes;
    }

    /// <summary>Whether enough of the disc of <see cref="MiddleMm"/> around the middle reads as board colour, closer to it than to copper or tin and tinted the same way.</summary>
    private static bool Lacquer(Raster scan, Point middle, double dpi, SideColours colours)
    {
        // Disc radius in pixels. At 600 dpi it is about 7.1, the disc holds about 158 pixels, and
        // 5 lacquered pixels pass the share.
        double mm = MiddleMm * dpi / 25.4;
        var board = SideColours.Of(colours.Board);
        var copper = SideColours.Of(colours.Copper);
        var tin = SideColours.Of(colours.Tin);
        var (B, G, R) = Tint(board);
        double rim = R * R + G * G + B * B;
        // A board colour with almost no tint gives nothing to project onto, so nothing reads as
        // lacquer.
        if (rim < 1) return false;
        int inDisc = 0, lacquered = 0;
        // The disc is clipped so that a one-pixel border of the scan is never sampled.
        for (int ey = Math.Max(1, (int)Math.Floor(middle.Y - mm)); ey <= Math.Min(scan.Height - 2, (int)Math.Ceiling(middle.Y + mm)); ey++)
            for (int ex = Math.Max(1, (int)Math.Floor(middle.X - mm)); ex <= Math.Min(scan.Width - 2, (int)Math.Ceiling(middle.X + mm)); ex++)
            {
                // Pixels count by their centre falling inside the disc.
                if ((ex + 0.5 - middle.X) * (ex + 0.5 - middle.X) + (ey + 0.5 - middle.Y) * (ey + 0.5 - middle.Y) > mm * mm) continue;
                inDisc++;
                var spot = CopperFinder.Around(scan, ex, ey);
                int d = Distance(spot, board);
                // A pixel counts when it lies nearer the board colour than copper or tin and its
                // tint, projected onto the board's tint and divided by the tint's squared length,
                // reaches TintShare.
                if (d < Distance(spot, copper) && d < Distance(spot, tin) && Tint(spot) is var (sb, sg, sr) && (sr * R + sg * G + sb * B) / rim >= TintShare) lacquered++;
            }
        return inDisc > 0 && lacquered >= LacquerShare * inDisc;

        // Squared colour distance; only comparisons are made, so no root is taken.
        static int Distance(Bgr p, Bgr q) => (p.B - q.B) * (p.B - q.B) + (p.G - q.G) * (p.G - q.G) + (p.R - q.R) * (p.R - q.R);
    }

    /// <summary>Roughly round patches of background colour inside the outline and away from its edge, with their diameters in millimetres.</summary>
    public static List<(Point At, double Size)> OpenSpots(Raster scan, ScanSide side, Bgr background)
    {
        var spots = new List<(Point At, double Size)>();
        if (side.Outline.Count < 3) return spots;
        int width = scan.Width, height = scan.Height;
        double perMm = side.Dpi / 25.4;
        var poly = side.Outline.Select(p => (p.X, p.Y)).ToList();
        // Marks pixels inside the outline whose colour does not differ from the background.
        var open = new bool[width * height];
        foreach (var (y, a, b) in Raster.PolygonSpans(poly, width, height, false))
            for (int x = a; x < b; x++)
                open[y * width + x] = !BoardFinder.Differs(scan[x, y], background);
        // Area bounds in pixels for diameters of 0.5 to 3.2 mm; at 600 dpi that is about 110 to
        // 4490 pixels.
        double min = Math.PI * Math.Pow(0.25 * perMm, 2), max = Math.PI * Math.Pow(1.6 * perMm, 2);
        var seen = new bool[width * height];
        var todo = new Stack<int>();
        void Try(int i) { if (open[i] && !seen[i]) { seen[i] = true; todo.Push(i); } }
        // Each unseen open pixel starts a 4-connected flood fill that gathers the area, the
        // coordinate sums and the bounding box of its patch.
        for (int i = 0; i < open.Length; i++) if (open[i] && !seen[i])
        {
            seen[i] = true; todo.Push(i);
            long n = 0; double sx = 0, sy = 0;
            int left = int.MaxValue, top = int.MaxValue, right = 0, bottom = 0;
            while (todo.Count > 0)
            {
                var c = todo.Pop(); int x = c % width, y = c / width;
                n++; sx += x; sy += y; left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                if (x > 0) Try(c - 1);
                if (x < width - 1) Try(c + 1);
                if (y > 0) Try(c - width);
                if (y < height - 1) Try(c + width);
            }
            if (n < min || n > max) continue;
            double w = right - left + 1, h = bottom - top + 1;
            // A disc fills about 0.785 of its box, so 0.55 allows ragged edges, while the aspect
            // bounds reject elongated patches.
            if (h / w is < 0.6 or > 1.6 || n / (w * h) < 0.55) continue;
            // The centroid plus 0.5 moves from pixel index to pixel centre.
            var middle = new Point(sx / n + 0.5, sy / n + 0.5);
            // The spot must lie at least 1.5 mm from the outline, and its size is the equal-area
            // diameter; a 1 mm hole at 600 dpi covers about 438 pixels and gives back 1 mm.
            if (Inside(middle, side.Outline) >= 1.5 * perMm)
                spots.Add((middle, 2 * Math.Sqrt(n / Math.PI) / perMm));
        }
        return spots;
    }

    /// <summary>
    /// Distance from the point to the nearest outline segment, closing edge included, measured by
    /// clamping the projection onto each segment; a zero-length edge uses its start point.
    /// </summary>
    private static double Inside(Point p, IReadOnlyList<Spot> outline)
    {
        var d = double.MaxValue;
        for (int i = 0; i < outline.Count; i++)
        {
            var a = outline[i].ToPoint();
            var b = outline[(i + 1) % outline.Count].ToPoint();
            var e = b - a;
            var t = e.LengthSquared > 0 ? Math.Clamp(Vector.Multiply(p - a, e) / e.LengthSquared, 0, 1) : 0;
            d = Math.Min(d, (p - (a + t * e)).Length);
        }
        return d;
    }

    /// <summary>
    /// Coordinates are rounded to three decimals, and the size goes through Drilled.
    /// </summary>
    private static Hole Made(Point at, double size, Side? only)
        => new() { X = Math.Round(at.X, 3), Y = Math.Round(at.Y, 3), Size = Drilled(size), Only = only };

    /// <summary>A measured opening as a hole's size: <see cref="FilledMm"/> under <see cref="OpenMm"/>,
    /// rounded to 0.05 mm.</summary>
    public static double Drilled(double size) => Math.Round((size >= OpenMm ? size : FilledMm) * 20) / 20;

    /// <summary>
    /// Holes whose Y rounds to the same tenth form a row and are sorted by X.
    /// </summary>
    private static List<Hole> Ordered(List<Hole> holes)
        => [.. holes.OrderBy(h => Math.Round(h.Y, 1)).ThenBy(h => h.X)];

    /// <summary>
    /// Index of the closest entry by squared distance; returns -1 for an empty list, and the first
    /// of equal distances wins.
    /// </summary>
    private static int Nearest(Point p, List<(Point At, double Score)> from)
    {
        int best = -1;
        var bestDistance = double.MaxValue;
        for (int i = 0; i < from.Count; i++)
        {
            var d = (from[i].At - p).LengthSquared;
            if (d < bestDistance) { bestDistance = d; best = i; }
        }
        return best;
    }

    /// <summary>The diameter in millimetres of the background-coloured area that reaches within <see cref="OpenMm"/> of the middle, counted no further than <see cref="ReachMm"/> from it; 0 when there is none.</summary>
    public static double OpenSize(Raster scan, Point middle, double dpi, Bgr background)
    {
        double perMm = dpi / 25.4;
        double reach = ReachMm * perMm, threshold = OpenMm * perMm;
        int left = Math.Max(0, (int)Math.Floor(middle.X - reach));
        int top = Math.Max(0, (int)Math.Floor(middle.Y - reach));
        int right = Math.Min(scan.Width - 1, (int)Math.Ceiling(middle.X + reach));
        int bottom = Math.Min(scan.Height - 1, (int)Math.Ceiling(middle.Y + reach));
        // A middle far enough outside the scan leaves an empty box.
        if (right < left || bottom < top) return 0;
        int w = right - left + 1, tall = bottom - top + 1;
        var open = new bool[w * tall];
        var seen = new bool[w * tall];
        var todo = new Stack<int>();
        double Distance(int x, int y) => Math.Sqrt(Math.Pow(x + 0.5 - middle.X, 2) + Math.Pow(y + 0.5 - middle.Y, 2));
        void Try(int q) { if (open[q] && !seen[q]) { seen[q] = true; todo.Push(q); } }
        for (int y = top; y <= bottom; y++)
            for (int x = left; x <= right; x++)
            {
                var i = (y - top) * w + (x - left);
                var d = Distance(x, y);
                // Only background-coloured pixels within the reach circle can be part of the
                // patch.
                open[i] = d <= reach && !BoardFinder.Differs(scan[x, y], background);
                // Seeds are the open pixels within OpenMm of the middle, so a patch that only
                // touches the reach circle further out is not counted.
                if (open[i] && d <= threshold) { seen[i] = true; todo.Push(i); }
            }
        int reached = 0;
        while (todo.Count > 0)
        {
            var i = todo.Pop();
            reached++;
            int x = i % w, y = i / w;
            if (x > 0) Try(i - 1);
            if (x < w - 1) Try(i + 1);
            if (y > 0) Try(i - w);
            if (y < tall - 1) Try(i + w);
        }
        // Equal-area diameter of every pixel reached from the seeds.
        return reached > 0 ? 2 * Math.Sqrt(reached / Math.PI) / perMm : 0;
    }

    /// <summary>How far each channel (blue, green, red) stands from the colour's grey level.</summary>
    internal static (double, double, double) Tint(Bgr c)
    {
        // Example: blue 40, green 100 and red 70 have a mean of 70 and give (-30, 30, 0).
        var mean = (c.B + c.G + c.R) / 3d;
        return (c.B - mean, c.G - mean, c.R - mean);
    }
}
