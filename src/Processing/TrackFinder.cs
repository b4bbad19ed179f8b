using System.Windows;
using PcbTrace.Model;

namespace PcbTrace.Processing;

/// <summary>
/// One side's copper as the board file draws it: the thin copper of a net as tracks along its
/// middle, the wider copper of a net as zones, and copper on no net as filled shapes. Copper
/// under a pad is left to the pad.
/// </summary>
public static class TrackFinder
{
    /// <summary>Copper of a net no wider than this anywhere is drawn as tracks.</summary>
    const double TrackMostMm = 2;

    /// <summary>The narrowest track written.</summary>
    const double TrackLeastMm = 0.1;

    /// <summary>How far off a pixel may lie from the straightened outline or track, in pixels.</summary>
    const double StraightPx = 0.7;

    static readonly (int X, int Y)[] Around8 = [(1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1)];

    public static SideTracks Find(SideNets nets, Affine toBoard, double dpi, IReadOnlyList<PadShape> pads, CancellationToken cancel)
    {
        int w = nets.Width, h = nets.Height;
        double perMm = dpi / 25.4;
        // The copper left once the pads have taken theirs.
        var copper = new bool[w * h];
        for (int i = 0; i < copper.Length; i++) copper[i] = nets.Pieces[i] != 0;
        Affine toScan = toBoard.Inverse();
        foreach (PadShape pad in pads)
        {
            cancel.ThrowIfCancellationRequested();
            IReadOnlyList<Point> corners = pad.Corners ?? [.. new[] { new Vector(-1, -1), new(1, -1), new(1, 1), new(-1, 1) }.Select(v => pad.At + v * pad.Radius)];
            List<Point> onScan = [.. corners.Select(toScan.Apply)];
            int left = Math.Max(0, (int)Math.Floor(onScan.Min(p => p.X))), right = Math.Min(w - 1, (int)Math.Ceiling(onScan.Max(p => p.X)));
            int top = Math.Max(0, (int)Math.Floor(onScan.Min(p => p.Y))), bottom = Math.Min(h - 1, (int)Math.Ceiling(onScan.Max(p => p.Y)));
            for (int y = top; y <= bottom; y++)
                for (int x = left; x <= right; x++)
                {
                    Point at = toBoard.Apply(new Point(x + 0.5, y + 0.5));
                    if (Near(pad, at, 0)) copper[y * w + x] = false;
                }
        }
        int[] depth = Depth(copper, w, h);

        List<Track> tracks = [];
        List<CopperArea> zones = [], shapes = [];
        var label = new int[w * h];
        var stack = new Stack<int>();
        int count = 0;
        for (int start = 0; start < copper.Length; start++)
        {
            if (!copper[start] || label[start] != 0) continue;
            cancel.ThrowIfCancellationRequested();
            // One piece of copper, eight ways joined, in the order the scan first meets it.
            count++;
            List<int> pixels = [];
            label[start] = count;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                pixels.Add(i);
                int px = i % w, py = i / w;
                foreach (var (dx, dy) in Around8)
                {
                    int nx = px + dx, ny = py + dy;
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                    int n = ny * w + nx;
                    if (copper[n] && label[n] == 0) { label[n] = count; stack.Push(n); }
                }
            }
            int net = nets.NetOf[nets.Pieces[start]];
            Point ToBoard(double x, double y) => toBoard.Apply(new Point(x, y));
            // What is left round a pad's rim, two pixels out at most, is the pad's own.
            double rim = 2 / perMm;
            if (pads.Any(p => p.Net == net && pixels.All(i => Near(p, ToBoard(i % w + 0.5, i / w + 0.5), rim)))) continue;
            List<Point> Ring() => [.. Outline(label, count, start, w, h).Select(p => ToBoard(p.X, p.Y))];
            if (net < 0)
            {
                if (Ring() is { Count: >= 3 } ring) shapes.Add(new CopperArea(ring, ring, net));
                continue;
            }
            // The chamfer depth counts three a pixel; a track is under twice its depth wide.
            bool thin = pixels.Max(i => depth[i]) * 2 / 3.0 <= TrackMostMm * perMm;
            List<Track> found = thin ? Tracks(pixels, depth, w, net, perMm, ToBoard, pads) : [];
            if (found.Count > 0) tracks.AddRange(found);
            else if (Ring() is { Count: >= 3 } ring) zones.Add(new CopperArea(ring, ring, net));
        }
        return new SideTracks(tracks, zones, shapes);
    }

    /// <summary>How deep in the copper each pixel lies: three a pixel straight, four aslant, to the nearest pixel that is not copper.</summary>
    static int[] Depth(bool[] copper, int w, int h)
    {
        var d = new int[w * h];
        const int far = int.MaxValue / 2;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (!copper[i]) continue;
                int best = far;
                if (x > 0) best = Math.Min(best, d[i - 1] + 3); else best = 3;
                if (y > 0) best = Math.Min(best, d[i - w] + 3); else best = 3;
                best = Math.Min(best, x > 0 && y > 0 ? d[i - w - 1] + 4 : 3);
                best = Math.Min(best, x < w - 1 && y > 0 ? d[i - w + 1] + 4 : 3);
                d[i] = best;
            }
        for (int y = h - 1; y >= 0; y--)
            for (int x = w - 1; x >= 0; x--)
            {
                int i = y * w + x;
                if (!copper[i]) continue;
                int best = d[i];
                best = Math.Min(best, x < w - 1 ? d[i + 1] + 3 : 3);
                best = Math.Min(best, y < h - 1 ? d[i + w] + 3 : 3);
                best = Math.Min(best, x < w - 1 && y < h - 1 ? d[i + w + 1] + 4 : 3);
                best = Math.Min(best, x > 0 && y < h - 1 ? d[i + w - 1] + 4 : 3);
                d[i] = best;
            }
        return d;
    }

    /// <summary>
    /// The outer edge of one labelled piece, along the pixels' sides with the piece on the right,
    /// from the top left corner of its first pixel; straightened, in scan pixels.
    /// </summary>
    static List<Point> Outline(int[] label, int piece, int start, int w, int h)
    {
        bool In(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && label[y * w + x] == piece;
        // East, south, west, north; and for each, the pixels ahead on the left and the right of a corner.
        (int X, int Y)[] ways = [(1, 0), (0, 1), (-1, 0), (0, -1)];
        (int X, int Y)[] aheadLeft = [(0, -1), (0, 0), (-1, 0), (-1, -1)], aheadRight = [(0, 0), (-1, 0), (-1, -1), (0, -1)];
        int sx = start % w, sy = start / w, cx = sx, cy = sy, way = 0;
        List<Point> corners = [];
        do
        {
            int next = In(cx + aheadLeft[way].X, cy + aheadLeft[way].Y) ? (way + 3) % 4
                : In(cx + aheadRight[way].X, cy + aheadRight[way].Y) ? way : (way + 1) % 4;
            if (next != way || corners.Count == 0) corners.Add(new Point(cx, cy));
            way = next;
            cx += ways[way].X;
            cy += ways[way].Y;
        // No other pixel of the piece meets the first one's top left corner, so the walk passes it once.
        } while (cx != sx || cy != sy);
        return Straight(corners, closed: true);
    }

    /// <summary>The points that keep a line within <see cref="StraightPx"/> of all it went through (Douglas and Peucker).</summary>
    static List<Point> Straight(List<Point> points, bool closed)
    {
        if (points.Count < 3) return points;
        var keep = new bool[points.Count];
        keep[0] = keep[^1] = true;
        // A ring is split at its point farthest from the first, so both halves have two ends.
        int far = closed ? Enumerable.Range(0, points.Count).MaxBy(k => (points[k] - points[0]).LengthSquared) : points.Count - 1;
        keep[far] = true;
        var spans = new Stack<(int, int)>([(0, far), (far, points.Count - 1)]);
        while (spans.Count > 0)
        {
            var (a, b) = spans.Pop();
            if (b - a < 2) continue;
            Vector along = points[b] - points[a];
            double length = along.Length, worst = -1;
            int at = -1;
            for (int k = a + 1; k < b; k++)
            {
                double off = length == 0 ? (points[k] - points[a]).Length : Math.Abs(Vector.CrossProduct(along, points[k] - points[a])) / length;
                if (off > worst) (worst, at) = (off, k);
            }
            if (worst <= StraightPx) continue;
            keep[at] = true;
            spans.Push((a, at));
            spans.Push((at, b));
        }
        return [.. points.Where((_, k) => keep[k])];
    }

    /// <summary>
    /// One thin piece of a net as tracks: its middle line, thinned to a pixel and followed from end
    /// to end or to where lines meet, each as wide as the copper round it. An end on a pad of the
    /// same net runs on to the pad's middle.
    /// </summary>
    static List<Track> Tracks(List<int> pixels, int[] depth, int w, int net, double perMm,
        Func<double, double, Point> toBoard, IReadOnlyList<PadShape> pads)
    {
        int left = pixels.Min(i => i % w) - 1, top = pixels.Min(i => i / w) - 1;
        int bw = pixels.Max(i => i % w) - left + 2, bh = pixels.Max(i => i / w) - top + 2;
        // The piece in a frame of its own with a blank border, so no neighbour falls outside it.
        var on = new bool[bw * bh];
        foreach (int i in pixels) on[(i / w - top) * bw + i % w - left] = true;
        Thin(on, bw);
        bool At(int x, int y) => x >= 0 && y >= 0 && x < bw && y < bh && on[y * bw + x];
        int Ways(int k) => Around8.Count(d => At(k % bw + d.X, k / bw + d.Y));
        List<int> middle = [.. Enumerable.Range(0, on.Length).Where(k => on[k])];
        var walked = new HashSet<(int, int)>();
        List<List<int>> lines = [];
        // From every end and meeting first; then round any loop that has neither.
        foreach (int from in middle.Where(k => Ways(k) != 2).Concat(middle))
            foreach (var (dx, dy) in Around8)
            {
                int first = from + dy * bw + dx;
                if (!At(from % bw + dx, from / bw + dy) || walked.Contains((from, first))) continue;
                List<int> line = [from];
                int before = from, now = first;
                // A line is never longer than the middle it runs along.
                while (line.Count <= middle.Count)
                {
                    walked.Add((before, now));
                    walked.Add((now, before));
                    line.Add(now);
                    if (Ways(now) != 2 || now == from) break;
                    int again = before;
                    int next = Around8.Select(d => now + d.Y * bw + d.X).First(n => n != again && on[n]);
                    (before, now) = (now, next);
                }
                lines.Add(line);
            }

        // Where lines meet, the pixels of three ways or more that touch are one meeting, at their middle.
        var meeting = new Dictionary<int, int>();
        var meetings = new List<Point>();
        foreach (int k in middle.Where(k => Ways(k) > 2 && !meeting.ContainsKey(k)))
        {
            List<int> group = [k];
            meeting[k] = meetings.Count;
            for (int g = 0; g < group.Count; g++)
                foreach (var (dx, dy) in Around8)
                {
                    int n = group[g] + dy * bw + dx;
                    if (on[n] && Ways(n) > 2 && meeting.TryAdd(n, meetings.Count)) group.Add(n);
                }
            meetings.Add(new Point(group.Average(n => n % bw) + left + 0.5, group.Average(n => n / bw) + top + 0.5));
        }
        Point Centre(int k) => meeting.TryGetValue(k, out int m) ? meetings[m] : new Point(k % bw + left + 0.5, k / bw + top + 0.5);

        double Width(List<int> line)
        {
            var depths = line.Select(k => depth[(k / bw + top) * w + k % bw + left]).Order().ToList();
            double across = Math.Max(1, 2 * depths[depths.Count / 2] / 3.0 - 0.5) / perMm;
            return Math.Round(Math.Max(TrackLeastMm, across), 2);
        }
        bool Hugs(PadShape pad, Point at, double reach) => pad.Net == net && Near(pad, at, reach);
        PadShape? Pad(Point end, double reach) => pads.FirstOrDefault(p => Hugs(p, end, reach));
        List<Track> found = [];
        foreach (List<int> line in lines)
        {
            // A line within one meeting joins nothing.
            if (meeting.TryGetValue(line[0], out int from) && meeting.TryGetValue(line[^1], out int to) && from == to) continue;
            double width = Width(line), reach = width + 2 / perMm;
            List<Point> points = Straight([.. line.Select(Centre)], closed: false);
            List<Point> mm = [.. points.Select(p => toBoard(p.X, p.Y))];
            PadShape? first = Pad(mm[0], reach), last = Pad(mm[^1], reach);
            // A spur: a short line from a meeting to a free end.
            bool free(int k) => Ways(k) == 1;
            double length = mm.Zip(mm.Skip(1), (a, b) => (b - a).Length).Sum();
            if (length < width && (free(line[0]) && first is null && !free(line[^1]) || free(line[^1]) && last is null && !free(line[0]))) continue;
            // A line that leaves a pad only to come back to it, or that hugs its rim, is the pad's own copper.
            if (first is not null && ReferenceEquals(first, last)) continue;
            if (pads.Any(p => mm.All(at => Hugs(p, at, reach)))) continue;
            if (first is not null && mm[0] != first.At) mm.Insert(0, first.At);
            if (last is not null && mm[^1] != last.At) mm.Add(last.At);
            if (mm.Count >= 2) found.Add(new Track(mm, width, net));
        }
        return found;
    }

    /// <summary>Whether a point lies on a pad or no farther than <paramref name="reach"/> from it.</summary>
    static bool Near(PadShape pad, Point at, double reach) =>
        pad.Corners is null ? (at - pad.At).Length <= pad.Radius + reach : Parts.Near(pad.Corners, at, reach);

    /// <summary>
    /// Thins a piece to lines one pixel wide (Zhang and Suen), then takes away each pixel that
    /// only stands in the bend between two neighbours already touching.
    /// </summary>
    static void Thin(bool[] on, int w)
    {
        // The neighbours clockwise from north: N, NE, E, SE, S, SW, W, NW.
        (int X, int Y)[] round = [(0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1)];
        var p = new bool[8];
        var gone = new List<int>();
        // Only the pixels still on are looked at again, in the frame's order; none is on its border.
        List<int> alive = [.. Enumerable.Range(0, on.Length).Where(k => on[k])];
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int pass = 0; pass < 2; pass++)
            {
                gone.Clear();
                foreach (int at in alive)
                {
                    int set = 0, rises = 0;
                    for (int k = 0; k < 8; k++) { p[k] = on[at + round[k].Y * w + round[k].X]; if (p[k]) set++; }
                    for (int k = 0; k < 8; k++) if (!p[k] && p[(k + 1) % 8]) rises++;
                    if (set < 2 || set > 6 || rises != 1) continue;
                    bool keep = pass == 0 ? p[0] && p[2] && p[4] || p[2] && p[4] && p[6] : p[0] && p[2] && p[6] || p[0] && p[4] && p[6];
                    if (!keep) gone.Add(at);
                }
                foreach (int k in gone) on[k] = false;
                alive.RemoveAll(k => !on[k]);
                changed |= gone.Count > 0;
            }
        }
        foreach (int at in alive)
        {
            bool Is(int dx, int dy) => on[at + dy * w + dx];
            // Two neighbours square to each other, with nothing on the far side to hold on to.
            if (Is(0, -1) && Is(1, 0) && !Is(0, 1) && !Is(-1, 0) && !Is(-1, 1)
                || Is(1, 0) && Is(0, 1) && !Is(-1, 0) && !Is(0, -1) && !Is(-1, -1)
                || Is(0, 1) && Is(-1, 0) && !Is(0, -1) && !Is(1, 0) && !Is(1, -1)
                || Is(-1, 0) && Is(0, -1) && !Is(1, 0) && !Is(0, 1) && !Is(1, 1))
                on[at] = false;
        }
    }
}
