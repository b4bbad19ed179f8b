using System.Windows;
using ArchiveTools.Shared.Processing.Imaging;
using PcbTrace.Model;

namespace PcbTrace.Processing;

/// <summary>
/// The copper of a scan: its colours, the mask of where it lies, strokes laid on that mask,
/// and the gaps between the edge fingers.
/// </summary>
public static class CopperFinder
{
    /// <summary>Every how many pixels the colours are sampled across and down.</summary>
    const int ColourStep = 3;

    /// <summary>How far apart, squared, two colours must be for one not to be taken for the other.</summary>
    const int ApartSquared = 40 * 40;

    /// <summary>The band along an edge, from and to this far in, that tells a finger from a gap.</summary>
    const double BandFromMm = 0.5, BandToMm = 2.5;

    /// <summary>A finger's width, and a gap's, along the edge.</summary>
    const double FingerMinMm = 0.5, FingerMaxMm = 5, GapMinMm = 0.15, GapMaxMm = 3;

    /// <summary>Gaps whose middles are closer than this are one row of fingers, as Parts bands them.</summary>
    const double BandMm = 4;

    /// <summary>How deep a finger may run into the board.</summary>
    const double ReachMaxMm = 15;

    /// <summary>
    /// One byte a scan pixel, row by row: 0 the board, 1 copper, <see cref="PadEdges.Laid"/> a pad.
    /// Inside the outline, a pixel nearer the copper or the tin than the board is copper; the fills
    /// are made copper and the cuts board, then the pads round the holes are laid.
    /// </summary>
    public static byte[] Mask(Raster scan, ScanSide side, SideColours colours,
        IEnumerable<IReadOnlyList<Point>> cuts, IEnumerable<IReadOnlyList<Point>> fills,
        IEnumerable<(Point Middle, double Size)> holes)
    {
        int w = scan.Width, h = scan.Height;
        var mask = new byte[w * h];
        Bgr copper = SideColours.Of(colours.Copper), tin = SideColours.Of(colours.Tin), board = SideColours.Of(colours.Board);
        var spans = Raster.PolygonSpans(side.Outline.Select(p => (p.X, p.Y)).ToList(), w, h, false).ToList();
        Parallel.ForEach(spans, span =>
        {
            for (int x = span.From; x < span.To; x++)
                if (IsCopper(scan[x, span.Row], copper, tin, board)) mask[span.Row * w + x] = 1;
        });
        foreach (var fill in fills) Set(mask, w, h, fill, 1);
        // The cuts go last, so neighbouring fingers part even where a fill ran over them.
        foreach (var cut in cuts) Set(mask, w, h, cut, 0);
        PadEdges.Lay(mask, scan, colours, holes, side.Dpi);
        return mask;
    }

    /// <summary>Whether a colour is nearer the copper or the tin than the board.</summary>
    static bool IsCopper(Bgr c, Bgr copper, Bgr tin, Bgr board)
    {
        int fromBoard = PadEdges.Distance(c, board);
        return PadEdges.Distance(c, copper) < fromBoard || PadEdges.Distance(c, tin) < fromBoard;
    }

    static void Set(byte[] mask, int w, int h, IReadOnlyList<Point> polygon, byte value)
    {
        foreach (var (row, from, to) in Raster.PolygonSpans(polygon.Select(p => (p.X, p.Y)).ToList(), w, h, false))
            Array.Fill(mask, value, row * w + from, to - from);
    }

    /// <summary>
    /// A stroke laid on the mask, in scan pixels: every pixel whose middle lies within
    /// <paramref name="radius"/> of the line through the points (round ends and bends; a dot for
    /// one point). Paint makes board copper and leaves a pad a pad; erasing makes it all board.
    /// </summary>
    public static void Lay(byte[] copper, int width, int height, bool paint, List<Point> points, double radius)
    {
        if (points.Count == 0) return;
        for (int k = 0; k < Math.Max(1, points.Count - 1); k++)
        {
            Point a = points[k], b = points[Math.Min(k + 1, points.Count - 1)];
            int left = Math.Max(0, (int)Math.Floor(Math.Min(a.X, b.X) - radius)), right = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(a.X, b.X) + radius));
            int top = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, b.Y) - radius)), bottom = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(a.Y, b.Y) + radius));
            for (int y = top; y <= bottom; y++)
                for (int x = left; x <= right; x++)
                {
                    if (Parts.Distance(new Point(x + 0.5, y + 0.5), a, b) > radius) continue;
                    int i = y * width + x;
                    if (!paint) copper[i] = 0;
                    else if (copper[i] == 0) copper[i] = 1;
                }
        }
    }

    /// <summary>
    /// The copper, tin and board colours of the board inside its outline. Tin is the light,
    /// unsaturated silver; the board the commonest tinted colour of the rest; the copper the
    /// commonest copper-coloured one of what differs from the board, or of all that does.
    /// </summary>
    public static SideColours Colours(Raster scan, ScanSide side)
    {
        // Colours in bins of 16 levels a channel; each bin keeps its count and sums.
        var count = new int[4096];
        var sums = new long[4096 * 3];
        var silver = new List<Bgr>();
        int w = scan.Width, h = scan.Height;
        foreach (var (row, from, to) in Raster.PolygonSpans(side.Outline.Select(p => (p.X, p.Y)).ToList(), w, h, false))
        {
            if (row % ColourStep != 0) continue;
            for (int x = from + (ColourStep - from % ColourStep) % ColourStep; x < to; x += ColourStep)
            {
                Bgr c = scan[x, row];
                if (BoardFinder.IsSilver(c)) { silver.Add(c); continue; }
                int bin = (c.B >> 4) << 8 | (c.G >> 4) << 4 | c.R >> 4;
                count[bin]++;
                sums[bin * 3] += c.B; sums[bin * 3 + 1] += c.G; sums[bin * 3 + 2] += c.R;
            }
        }
        Bgr Mean(int bin) => new((byte)(sums[bin * 3] / count[bin]), (byte)(sums[bin * 3 + 1] / count[bin]), (byte)(sums[bin * 3 + 2] / count[bin]));
        // The commonest bin that passes, the lowest bin first among equals; -1 where none does.
        int Commonest(Func<Bgr, bool> passes)
        {
            int best = -1;
            for (int bin = 0; bin < count.Length; bin++)
                if (count[bin] > 0 && (best < 0 || count[bin] > count[best]) && passes(Mean(bin))) best = bin;
            return best;
        }
        static bool Tinted(Bgr c) => HoleFinder.Tint(c) is var (b, g, r) && b * b + g * g + r * r >= 100;

        int boardBin = Commonest(Tinted) is var tinted and >= 0 ? tinted : Commonest(_ => true);
        Bgr board = boardBin >= 0 ? Mean(boardBin) : BoardFinder.EdgeColour(scan);
        bool Apart(Bgr c) => PadEdges.Distance(c, board) >= ApartSquared;
        int copperBin = Commonest(c => Apart(c) && c.R > c.G && c.G >= c.B) is var coppery and >= 0 ? coppery : Commonest(Apart);
        Bgr tin = silver.Count == 0 ? new Bgr(192, 192, 192) : Median(silver);
        // With nothing apart from the board, the copper is taken halfway to the tin.
        Bgr copper = copperBin >= 0 ? Mean(copperBin)
            : new((byte)((board.B + tin.B) / 2), (byte)((board.G + tin.G) / 2), (byte)((board.R + tin.R) / 2));
        return new SideColours { Copper = SideColours.Hex(copper), Tin = SideColours.Hex(tin), Board = SideColours.Hex(board) };

        static Bgr Median(List<Bgr> colours)
        {
            byte Middle(Func<Bgr, byte> channel) { var v = colours.Select(channel).Order().ToList(); return v[v.Count / 2]; }
            return new(Middle(c => c.B), Middle(c => c.G), Middle(c => c.R));
        }
    }

    /// <summary>The mean colour of the 3 × 3 pixels round a point, those past an edge read at the edge.</summary>
    public static Bgr Around(Raster scan, int x, int y)
    {
        int b = 0, g = 0, r = 0;
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                Bgr c = scan[Math.Clamp(x + dx, 0, scan.Width - 1), Math.Clamp(y + dy, 0, scan.Height - 1)];
                b += c.B; g += c.G; r += c.R;
            }
        return new((byte)(b / 9), (byte)(g / 9), (byte)(r / 9));
    }

    /// <summary>
    /// The bare gaps between neighbouring edge fingers along the edges of the outline's box, in
    /// board millimetres rounded to the thousandth: each as wide as the space between two fingers
    /// and as deep as the shallower of them reaches in. Only rows of two gaps or more are fingers.
    /// </summary>
    public static IEnumerable<Gap> Fingers(Raster scan, Affine boardToScan, Rect outlineMm, Side side, SideColours? colours)
    {
        if (colours is null || outlineMm.IsEmpty) yield break;
        Bgr copper = SideColours.Of(colours.Copper), tin = SideColours.Of(colours.Tin), board = SideColours.Of(colours.Board);
        // One step a scan pixel.
        double step = 1 / Math.Max(boardToScan.Scale, 1e-6);
        bool CopperAt(Point mm)
        {
            Point at = boardToScan.Apply(mm);
            int x = (int)Math.Floor(at.X), y = (int)Math.Floor(at.Y);
            return x >= 0 && y >= 0 && x < scan.Width && y < scan.Height && IsCopper(scan[x, y], copper, tin, board);
        }
        // Each edge: where it starts, along it, and inward; with its length.
        var edges = new (Point Start, Vector Along, Vector In, double Length)[]
        {
            (outlineMm.TopLeft, new(1, 0), new(0, 1), outlineMm.Width),
            (outlineMm.BottomLeft, new(1, 0), new(0, -1), outlineMm.Width),
            (outlineMm.TopLeft, new(0, 1), new(1, 0), outlineMm.Height),
            (outlineMm.TopRight, new(0, 1), new(-1, 0), outlineMm.Height),
        };
        foreach (var (start, along, inward, length) in edges)
        {
            // Whether each step along the edge is copper across most of the band.
            int n = (int)(length / step);
            var covered = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int hits = 0, all = 0;
                for (double d = BandFromMm; d <= BandToMm; d += step, all++)
                    if (CopperAt(start + along * (i + 0.5) * step + inward * d)) hits++;
                covered[i] = hits * 2 > all;
            }
            // Runs of one kind: from, to (not included) and whether copper.
            var runs = new List<(int From, int To, bool Copper)>();
            for (int i = 0; i < n; i++)
                if (runs.Count > 0 && runs[^1].Copper == covered[i]) runs[^1] = (runs[^1].From, i + 1, covered[i]);
                else runs.Add((i, i + 1, covered[i]));
            bool Finger((int From, int To, bool Copper) run) => run.Copper && (run.To - run.From) * step is >= FingerMinMm and <= FingerMaxMm;
            // How far the copper at a point along the edge runs in from the band.
            double Reach(double at)
            {
                double d = BandFromMm;
                while (d < ReachMaxMm && CopperAt(start + along * at + inward * (d + step))) d += step;
                return d;
            }
            var gaps = new List<(double From, double To, double Reach)>();
            for (int k = 1; k + 1 < runs.Count; k++)
            {
                var (from, to, bare) = (runs[k].From * step, runs[k].To * step, !runs[k].Copper);
                if (!bare || to - from is < GapMinMm or > GapMaxMm || !Finger(runs[k - 1]) || !Finger(runs[k + 1])) continue;
                double reach = Math.Min(Reach((runs[k - 1].From + runs[k - 1].To) / 2.0 * step), Reach((runs[k + 1].From + runs[k + 1].To) / 2.0 * step));
                gaps.Add((from, to, reach));
            }
            // A gap with no neighbour in reach stands between no row of fingers.
            for (int k = 0; k < gaps.Count; k++)
            {
                double middle = (gaps[k].From + gaps[k].To) / 2;
                bool Near(int j) => j >= 0 && j < gaps.Count && Math.Abs((gaps[j].From + gaps[j].To) / 2 - middle) < BandMm;
                if (!Near(k - 1) && !Near(k + 1)) continue;
                Point a = start + along * gaps[k].From, b = start + along * gaps[k].To + inward * gaps[k].Reach;
                yield return new Gap
                {
                    Side = side,
                    X = Math.Round(Math.Min(a.X, b.X), 3),
                    Y = Math.Round(Math.Min(a.Y, b.Y), 3),
                    Width = Math.Round(Math.Abs(b.X - a.X), 3),
                    Height = Math.Round(Math.Abs(b.Y - a.Y), 3),
                };
            }
        }
    }
}
