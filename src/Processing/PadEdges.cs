using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ArchiveTools.Shared.Processing.Imaging;
using PcbTrace.Model;

namespace PcbTrace.Processing;

// Pad outlines laid into a copper mask.
//
// Every hole is first fitted on its own. A hole that was missed is fitted again,
// moved by the lean its nearest finds share, or else on a looser share of rays
// as long as its size agrees with theirs. The pads are then laid into the mask.
// Copper that only touches a pad's rim is cut away from it, ties between two
// pads are kept as copper, and narrow necks between neighbours are opened.

public static class PadEdges
{
    // The value a pad's pixels get in the mask.
    public const byte Laid = 2;

    const int Rays = 64, FewestRays = 16;

    const double FromMm = 0.3, ToMm = 1.5, RingMm = 0.2, WindowMm = 0.3, OffMm = 0.1, RoundMm = 0.04;

    const double LeaveMm = 1, NeckMm = 0.15, TraceMm = 0.35, PastMm = 0.5;

    const int TiltDegrees = 45, SlantDegrees = 10;
    const double AsideMm = 0.3;

    const double HazeMm = 0.2;

    const double WholeShare = 0.875, PatchyShare = 0.65, PatchyMm = 0.15;

    // How many of the nearest finds a lean is taken from.
    const int Neighbours = 8;
    const double CutPx = 2;

    // The pad edges in a finished mask, one byte a pixel: 0 the board, 1 copper,
    // 2 a pad.
    public static List<PadOutline> Lay(
        byte[] mask, Raster scan, SideColours colours,
        IEnumerable<(Point Middle, double Size)> holes, double dpi)
    {
        int w = scan.Width, h = scan.Height;
        double perMm = dpi / 25.4;
        Bgr copperColour = SideColours.Of(colours.Copper);
        Bgr tin = SideColours.Of(colours.Tin);
        Bgr board = SideColours.Of(colours.Board);
        int ab = copperColour.B - board.B, ag = copperColour.G - board.G, ar = copperColour.R - board.R;
        double axis = Math.Max(1, ab * ab + ag * ag + ar * ar);
        var half = new Bgr((byte)((board.B + tin.B) / 2), (byte)((board.G + tin.G) / 2), (byte)((board.R + tin.R) / 2));
        byte[] before = [];
        bool[] pad = [];

        // Every hole on its own first.
        List<PadOutline> laid = [];
        List<(Point Middle, double Size)> missed = [];
        foreach (var (middle, size) in holes)
        {
            var alone = outline(middle, size, WholeShare);
            if (alone != null)
                laid.Add(alone);
            else
                missed.Add((middle, size));
        }

        // A missed hole is tried again, moved by the lean of its nearest finds,
        // and then on a looser share where its size agrees with theirs.
        var sure = laid.ToList();
        foreach (var (middle, size) in missed)
        {
            PadOutline? again = null;
            if (sure.Count > 0)
            {
                var near = sure.OrderBy(o => (o.Middle - middle).LengthSquared).Take(Neighbours).ToList();
                // The lean is the median offset (B, C) of up to Neighbours nearest finds, so one
                // odd neighbour cannot move the retry; a lean under one pixel is not worth a
                // second try.
                var lean = new Vector(Median(near.Select(o => o.B)), Median(near.Select(o => o.C)));
                if (lean.Length >= 1)
                    again = outline(middle + lean, size, WholeShare);
            }
            if (again == null && sure.Count > 0)
            {
                var patchy = outline(middle, size, PatchyShare);
                if (patchy != null)
                {
                    double typical = Median(sure.Select(o => o.A));
                    double slack = PatchyMm * perMm;
                    // A patchy fit is taken only when its radius is within PatchyMm of the median
                    // found radius and its widest reach stands no more than PatchyMm past that
                    // radius, so a loose share cannot pass off a stray blob as a pad.
                    if (Math.Abs(patchy.A - typical) <= slack && patchy.Reach - patchy.A <= slack)
                        again = patchy;
                }
            }
            if (again != null)
                laid.Add(again);
        }

        var ties = Tie(laid);
        // The mask is copied before any pad is laid, so that restoring a tie later brings back
        // only pixels that were copper or pad, never board.
        before = (byte[])mask.Clone();
        pad = new bool[w * h];
        foreach (var o in laid)
            foreach (var (x, y, length, angle) in Searched(o, o.Reach + 1))
                if (length <= o.At(angle) - 1) { mask[y * w + x] = Laid; pad[y * w + x] = true; }

        // For every pad, which steps round its rim carry copper that is to be
        // cut off it, and which are to be kept.
        List<(PadOutline O, bool[] Cut, bool[] Keep)> cuts = [];
        foreach (var target in laid)
        {
            // Twice the circumference two pixels out, so neighbouring steps sit about half a pixel
            // apart on the rim; a radius of 10 px gives ceil(2π·12·2) = 151 steps.
            int steps = (int)Math.Ceiling(2 * Math.PI * (target.A + 2) * 2);
            bool[] touching = new bool[steps], worn = new bool[steps], leave = new bool[steps], slant = new bool[steps];
            double[] outward = new double[steps];
            bool[] ends = new bool[steps];
            double span = target.A;

            bool clings(int k) => touching[k] && outward[k] < LeaveMm * perMm && !slant[k];
            bool closed(int k) => ends[k];
            bool open(int k) => !closed(k);

            // Copper running along a line for the pad's radius, outside the pad,
            // with no more than three misses in a row.
            bool Clear(Point line, Vector along)
            {
                int misses = 0;
                for (double c = 1; c <= span; c += .5)
                {
                    Point d = line + along * c;
                    Vector e = d - target.Middle;
                    misses = padded(d) && e.Length > target.At(Math.Atan2(e.Y, e.X)) ? 0 : misses + 1;
                    if (misses > 3)
                        return false;
                }
                return true;
            }

            bool Sideways(int sign, double angle, Point line)
            {
                for (int tilt = -TiltDegrees; tilt <= TiltDegrees; tilt += 3)
                    if (Clear(line, Unit(angle + sign * Math.PI / 2 + tilt * Math.PI / 180)))
                        return true;
                return false;
            }

            // Copper just outside the rim that also runs along it to both sides
            // is a trace passing the pad.
            bool Leaves(int k)
            {
                double angle = 2 * Math.PI * k / steps;
                Vector u = Unit(angle);
                double reach = target.At(angle);
                for (double e = 0; e <= Math.Min(outward[k], TraceMm * perMm); e++)
                {
                    Point line = target.Middle + u * (reach + 1 + e);
                    if (Sideways(1, angle, line) && Sideways(-1, angle, line))
                        return true;
                }
                return false;
            }

            for (int k = 0; k < steps; k++)
            {
                double angle = 2 * Math.PI * k / steps;
                Vector u = Unit(angle);
                double reach = target.At(angle);
                // Read one and a half pixels past the rim, clear of the pad just laid but still on
                // any copper that touches it.
                touching[k] = padded(target.Middle + u * (reach + 1.5))
                    && !onPad(target.Middle + u * (reach + 1.5));
                if (touching[k])
                {
                    double stretch = copper(target.Middle + u * (reach + 1), u, LeaveMm * perMm);
                    outward[k] = stretch;
                    // Copper that ends on another pad within LeaveMm is kept
                    // where at least half its reads are tin.
                    if (stretch < LeaveMm * perMm && onPad(target.Middle + u * (reach + 1 + stretch)))
                    {
                        int inks = 0, probes = 0;
                        for (double d = 0; d < stretch; probes++, d += .5)
                            if (inked(target.Middle + u * (reach + 1 + d))) inks++;
                        // With no probes, as when the copper ends at once, the run is not kept.
                        leave[k] = probes > 0 && 2 * inks >= probes;
                    }
                    // Copper that carries on for LeaveMm at a slight slant is
                    // not counted as clinging to the rim.
                    for (int degrees = -SlantDegrees; degrees <= SlantDegrees && !slant[k] && stretch < LeaveMm * perMm; degrees += 5)
                    {
                        // The straight ray is already measured as outward; only the tilted ones
                        // can mark a slant.
                        if (degrees == 0) continue;
                        Vector skew = Unit(angle + degrees * Math.PI / 180);
                        var from = target.Middle + u * (reach + 1);
                        slant[k] = copper(from, skew, LeaveMm * perMm) >= LeaveMm * perMm;
                    }
                    // A short run onto another pad is cut where a read between
                    // the rims is weak.
                    if (stretch <= TraceMm * perMm && onPad(target.Middle + u * (reach + 1 + stretch)))
                    {
                        // The reads start half a pixel inside the rim, so a weak ring at the pad's
                        // own edge also marks the step as worn.
                        for (double d = reach - .5; d <= reach + 1 + stretch && !worn[k]; d += .5)
                            worn[k] = weak(target.Middle + u * d) < .5;
                    }
                }
            }

            for (int k = 0; k < steps; k++)
                ends[k] = clings(k) || !touching[k] && Enumerable.Range(1, 2).Any(i => clings((k - i + steps) % steps))
                    && Enumerable.Range(1, 2).Any(i => clings((k + i) % steps));

            var left = new bool[steps];
            // Walking starts at an open step so no closed run is split across the wrap from the
            // last step to the first; with every step closed, FindIndex gives -1 and the walk
            // starts at 0.
            int start = Math.Max(0, Array.FindIndex(Enumerable.Range(0, steps).ToArray(), open));
            for (int scanned = 0; scanned < steps;)
            {
                int rim = (start + scanned) % steps;
                if (!closed(rim)) { scanned++; continue; }
                int run = 0;
                while (scanned + run < steps && closed((start + scanned + run) % steps)) run++;
                scanned += run;
                // A run is cut where copper along its length passes the pad.
                bool passes = false;
                // Every fourth step of a run is tried, and the last step too, so a short run is
                // never passed over.
                for (int push = 0; push < run && !passes; push += 4) passes = Leaves((rim + push) % steps);
                if (!passes) passes = Leaves((rim + run - 1) % steps);
                if (passes)
                    for (int push = -4; push < run + 4; push++)
                    {
                        int k = ((rim + push) % steps + steps) % steps;
                        // Four steps either side are also marked, but only where they touch no
                        // copper, so the cut ends cleanly without reaching copper the run did not
                        // cover.
                        if (push >= 0 && push < run || !touching[k]) left[k] = true;
                    }
            }
            // Worn steps are cut whether or not a trace passes them.
            for (int k = 0; k < steps; k++) if (worn[k]) left[k] = true;
            cuts.Add((target, left, leave));
        }

        // The cut runs are cleared in a band just outside each rim.
        foreach (var (o, cut, keep) in cuts)
        {
            foreach (var (x, y, length, angle) in Searched(o, o.Reach + CutPx + 2))
            {
                double rim = o.At(angle);
                // The band runs from half a pixel inside the rim to CutPx beyond that, and never
                // touches a pixel that was laid as pad.
                if (length < rim - .5 || length > rim - .5 + CutPx || pad[y * w + x])
                    continue;
                // The angle from Searched lies in [0, 2π), and the modulo folds an angle that
                // rounds up to 2π back onto step 0.
                int k = (int)Math.Round(angle / (2 * Math.PI) * cut.Length) % cut.Length;
                // A step kept as a tie to another pad is never cut, even where its run was.
                if (!keep[k] && cut[k])
                    mask[y * w + x] = 0;
            }
        }

        // A tie between two pads is copper again along its length, and free of
        // stray copper just past both its ends.
        foreach (var (first, second, along, side, from, to, across, past) in ties)
        {
            for (double t = -past; t <= past; t += .5)
                for (double s = from; s <= to; s += .5)
                    restore(first.Middle + along * s + side * (across + t));
            for (double t = -past; t <= past; t += .5)
                for (double shift = 1; shift <= 2; shift += .5)
                {
                    clear(first.Middle + along * (from - shift) + side * (across + t), first);
                    clear(first.Middle + along * (to + shift) + side * (across + t), second);
                }
        }

        // A neck between two pads that only a few lines of copper cross is
        // opened in its middle.
        foreach (var first in laid)
        {
            foreach (var second in laid)
            {
                // Each unordered pair is seen once: the first pad is the one further left, or
                // higher up where both share a column.
                if (first.Middle.X > second.Middle.X
                    || first.Middle.X == second.Middle.X && first.Middle.Y >= second.Middle.Y)
                    continue;
                Vector gap = second.Middle - first.Middle;
                double distance = gap.Length;
                if (distance > first.Reach + second.Reach + TraceMm * perMm)
                    continue;
                Vector along = gap / distance;
                Vector side = new(-along.Y, along.X);
                // Parallel lines are tried up to 70% of the smaller pad's radius either side of
                // the line joining the middles.
                int spread = (int)(Math.Min(first.A, second.A) * 0.7);
                List<(int Offset, double From, double To)> bridges = [];
                for (int offset = -spread; offset <= spread; offset++)
                {
                    double from = -1, to = -1;
                    bool solid = true;
                    for (double q = 0; q <= distance; q += .5)
                    {
                        Point p = first.Middle + side * offset + along * q;
                        if (Inside(first, p))
                            continue;
                        if (Inside(second, p))
                        {
                            to = q;
                            break;
                        }
                        if (from < 0)
                            from = q;
                        if (!padded(p))
                        {
                            solid = false;
                            break;
                        }
                    }
                    if (solid && from >= 0 && to > from)
                        bridges.Add((offset, from, to));
                }
                // Only a neck crossed by at least one but fewer than NeckMm of lines is opened; a
                // wider join is left as it is.
                if (bridges.Count == 0 || bridges.Count >= NeckMm * perMm)
                    continue;
                foreach (var (offset, from, to) in bridges)
                {
                    // Each bridging line is cleared three pixels wide and two pixels long about
                    // its middle, never into a pad.
                    for (double across = offset - 1; across <= offset + 1; across += .5)
                        for (double q = (from + to) / 2 - 1; q <= (from + to) / 2 + 1; q += .5)
                        {
                            Point p = first.Middle + side * across + along * q;
                            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
                            if (x >= 0 && y >= 0 && x < w && y < h && !pad[y * w + x])
                                mask[y * w + x] = 0;
                        }
                }
            }
        }
        return laid;

        PadOutline? outline(Point middle, double size, double share = WholeShare)
        {
            // The search starts outside the hole plus a ring, and at least FromMm out; a hole so
            // large that under 0.6 mm of search remains is given up.
            double from = Math.Max(FromMm, size / 2 + RingMm) * perMm;
            double to = ToMm * perMm;
            if (to - from < 0.6 * perMm)
                return null;
            int steps = (int)((to - from) / 0.5) + 1;
            int[] counts = new int[steps];
            bool[,] ring = new bool[Rays, steps];
            for (int r = 0; r < Rays; r++)
            {
                Vector u = Unit(2 * Math.PI * r / Rays);
                for (int k = 0; k < steps; k++)
                {
                    ring[r, k] = padded(middle + u * (from + 0.5 * k));
                    if (ring[r, k]) counts[k]++;
                }
            }
            // The last step that most rays still read as copper, and the
            // steepest drop in that share shortly after it, is the rim.
            int first = (int)Math.Round(AsideMm * perMm / 0.5);
            // The rim is sought after the last step at which at least the given share of rays
            // still reads copper; with share 0.875 and 64 rays that is 56 rays.
            int at = Array.FindLastIndex(counts, n => n >= Rays * share);
            int next = -1;
            if (at >= 0)
            {
                int drop = 0;
                for (int k = Math.Max(1, at); k <= Math.Min(steps - 2, at + first); k++)
                {
                    int fall = counts[k - 1] - counts[k + 1];
                    if (fall > drop)
                    {
                        next = k;
                        drop = fall;
                    }
                }
                // A drop of fewer than 12 rays over the following AsideMm counts as no edge at
                // all.
                if (next >= 0 && counts[at] - counts[Math.Min(steps - 1, next + first)] < 12) next = -1;
            }
            if (next < 0) return null;
            // A ray reaches the rim at the first step after its inside is copper.
            List<(double Angle, double Radius)> found = [];
            for (int i = 0; i < Rays; i++)
            {
                for (int k = Math.Max(1, next - first); k <= Math.Min(steps - 1, next + first); k++)
                {
                    // A ray counts only where it steps from copper to not copper, so a ray that
                    // starts outside the copper gives no rim.
                    if (ring[i, k] || !ring[i, k - 1]) continue;
                    found.Add((2 * Math.PI * i / Rays, from + 0.5 * k));
                    break;
                }
            }
            if (found.Count < FewestRays) return null;
            // Three passes keep the rays within OffMm of the circle fitted to
            // the last ones, or at least the closest two thirds of them.
            double off = OffMm * perMm;
            double around = FromMm * perMm;
            var detail = found;
            for (int pass = 0; pass < 3; pass++)
            {
                double[] circle = FitCircle(detail, around);
                // Every ray found is ranked again against each new circle, so a ray dropped in one
                // pass can return in the next.
                var ordered = found.OrderBy(f => Math.Abs(f.Radius - Evaluate(circle, f.Angle))).ToList();
                int kept = ordered.TakeWhile(f => Math.Abs(f.Radius - Evaluate(circle, f.Angle)) <= off).Count();
                // At least two thirds are always kept, so one bad circle cannot reduce the set to
                // a few rays.
                detail = ordered.Take(Math.Max(kept, found.Count * 2 / 3)).ToList();
            }
            if (detail.Count < FewestRays) return null;
            // A rim that bends from the circle by at least RoundMm takes the
            // bent fit, as long as its middle stays within reach.
            double[] fit = FitCircle(detail, around);
            var bend = found.Where(f => Math.Abs(f.Radius - Evaluate(fit, f.Angle)) <= 2 * off).ToList();
            if (bend.Count >= FewestRays)
            {
                double[] shape = Fit(bend);
                // The bend terms must reach RoundMm, and the offset middle must stay within
                // FromMm, before the oval replaces the circle.
                if (Math.Sqrt(shape[3] * shape[3] + shape[4] * shape[4]) >= RoundMm * perMm
                    && Math.Sqrt(shape[1] * shape[1] + shape[2] * shape[2]) <= around)
                    fit = shape;
            }
            // A fitted radius outside the searched range is taken as no pad.
            if (fit[0] < from || fit[0] > to) return null;
            return new PadOutline(middle, fit[0], fit[1], fit[2], fit[3], fit[4], detail.Count);
        }

        double Median(IEnumerable<double> values)
        {
            var sorted = values.OrderBy(v => v).ToList();
            // For an even count this takes the upper of the two middle values; the callers always
            // pass at least one value.
            return sorted[sorted.Count / 2];
        }

        bool Inside(PadOutline o, Point p) { var d = p - o.Middle; return d.Length <= o.At(Math.Atan2(d.Y, d.X)) - 1; }

        bool padded(Point p)
        {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            return x >= 0 && y >= 0 && x < w && y < h && mask[y * w + x] != 0;
        }

        bool inked(Point p)
        {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            if (x < 0 || y < 0 || x >= w || y >= h)
                return false;
            Bgr c = scan[x, y];
            return Distance(c, tin) < Distance(c, board) && Distance(c, tin) <= Distance(c, copperColour);
        }

        // How far a pixel lies from the board towards copper; tin reads 1.
        double weak(Point p)
        {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            if (x < 0 || y < 0 || x >= w || y >= h)
                return 0;
            Bgr c = scan[x, y];
            if (Distance(c, tin) < Distance(c, board) && Distance(c, tin) <= Distance(c, copperColour))
                return 1;
            // The colour is projected onto the board-to-copper line, so board reads 0 and copper
            // 1; values may fall below 0 or above 1.
            return ((c.B - board.B) * ab + (c.G - board.G) * ag + (c.R - board.R) * ar) / axis;
        }

        // A pixel whose surroundings read halfway between board and tin.
        bool haze(Point p)
        {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            if (x < 0 || y < 0 || x >= w || y >= h)
                return false;
            Bgr c = CopperFinder.Around(scan, x, y);
            int d = Distance(c, half);
            return d < Distance(c, board) && d < Distance(c, tin) && d < Distance(c, copperColour);
        }

        // How far copper runs from a point before it ends, reaches a pad or
        // turns to haze for HazeMm.
        double copper(Point from, Vector dir, double length)
        {
            double a = 0, hazy = 0;
            for (; a < length && padded(from + dir * a) && !onPad(from + dir * a); a += .5)
            {
                hazy = haze(from + dir * a) ? hazy + .5 : 0;
                if (hazy >= HazeMm * perMm)
                    return a - hazy + .5;
            }
            return a;
        }

        bool onPad(Point p)
        {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            return x >= 0 && y >= 0 && x < w && y < h && pad[y * w + x];
        }

        void restore(Point p)
        {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            if (x >= 0 && y >= 0 && x < w && y < h && (pad[y * w + x] || before[y * w + x] != 0))
                mask[y * w + x] = 1;
        }

        void clear(Point p, PadOutline o)
        {
            int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
            Vector d = p - o.Middle;
            if (x >= 0 && y >= 0 && x < w && y < h && !pad[y * w + x] && d.Length <= o.At(Math.Atan2(d.Y, d.X)) + 4 + 2)
                mask[y * w + x] = 0;
        }

        // The narrow copper ties between two close pads: the narrowest run of
        // copper across the line joining them, found on both sides beyond the
        // larger pad.
        List<(PadOutline First, PadOutline Second, Vector Along, Vector Side, double From, double To, double Across, double Past)> Tie(List<PadOutline> all)
        {
            List<(PadOutline First, PadOutline Second, Vector Along, Vector Side, double From, double To, double Across, double Past)> ties = [];
            for (int i = 0; i < all.Count; i++)
            {
                for (int j = i + 1; j < all.Count; j++)
                {
                    PadOutline first = all[i], second = all[j];
                    Vector gap = second.Middle - first.Middle;
                    double distance = gap.Length;
                    // Pads closer than one pixel are skipped, since no direction joins them.
                    if (distance < 1 || distance > first.Reach + second.Reach + TraceMm * perMm)
                        continue;
                    Vector along = gap / distance;
                    Vector side = new(-along.Y, along.X);
                    double near = first.At(Math.Atan2(along.Y, along.X));
                    double far = second.At(Math.Atan2(-along.Y, -along.X));
                    // The centre lies midway between the two rims on the line joining the middles.
                    Point centre = first.Middle + along * ((near + distance - far) / 2);
                    double past = Math.Max(first.Reach, second.Reach) + 2;
                    List<(double From, double To)> sides = [];
                    bool bounded = true;
                    foreach (int s in new[] { -1, 1 })
                    {
                        double low = 0, high = double.MaxValue / 2;
                        // Each side is read from just past the larger pad outward for PastMm, and
                        // the shortest run of copper along the joining line is kept.
                        for (double v = past; v <= past + PastMm * perMm; v++)
                        {
                            Point start = centre + side * (s * v);
                            // The reads alternate about the start, 0, −0.5, +0.5, −1, and so on,
                            // out to about 0.35 mm either way, so the nearest copper is found
                            // first.
                            var hits = Enumerable.Range(0, (int)(0.7 * perMm) + 1)
                                .Select(k => (k + 1) / 2 * (k % 2 == 0 ? 1 : -1) * 0.5)
                                .Select(t => start + along * t)
                                .Where(padded)
                                .Take(1)
                                .ToList();
                            if (hits.Count == 0)
                                continue;
                            Point p = hits[0];
                            double back = 0, ahead = 0;
                            while (back > -distance && padded(p + along * (back - .5))) back -= .5;
                            while (ahead < distance && padded(p + along * (ahead + .5))) ahead += .5;
                            double at = (p - first.Middle) * along;
                            if (ahead - back < high - low)
                            {
                                low = at + back;
                                high = at + ahead;
                            }
                        }
                        // A side where no copper was read, or where copper runs the whole
                        // distance, leaves high past the distance, and the pair is no tie.
                        if (high > distance)
                        {
                            bounded = false;
                            break;
                        }
                        sides.Add((low, high));
                    }
                    if (!bounded)
                        continue;
                    var narrowest = sides.MinBy(run => run.To - run.From);
                    double from = narrowest.From, to = narrowest.To;
                    // Both sides must overlap the narrowest run, which must stay under 0.7 mm and
                    // lie wholly between the middles.
                    if (sides.Any(run => run.To <= from || run.From >= to)
                        || to - from > 0.7 * perMm || from <= 0 || to >= distance)
                        continue;
                    // A run that stands clear of both rims by more than the cut band would not be
                    // harmed by a cut and needs no tie.
                    if (from - CutPx - 1 >= near && to + CutPx + 1 <= distance - far)
                        continue;
                    double across = (centre - first.Middle) * side;
                    bool bridged = false;
                    for (double q = from; q <= to && !bridged; q += .5)
                        bridged = Spans(first.Middle + along * q, side, across, past);
                    if (bridged)
                        ties.Add((first, second, along, side, from, to, across, past));
                }
            }
            return ties;
        }

        // Copper across a tie's full width, with no more than three misses in
        // a row.
        bool Spans(Point line, Vector side, double across, double past)
        {
            int misses = 0;
            for (double c = -past; c <= past; c += .5)
            {
                misses = padded(line + side * (across + c)) ? 0 : misses + 1;
                if (misses > 3)
                    return false;
            }
            return true;
        }

        // The pixels within reach of a pad's middle, with their distance and
        // angle from it.
        IEnumerable<(int X, int Y, double Length, double Angle)> Searched(PadOutline o, double reach)
        {
            int r = (int)Math.Ceiling(reach);
            for (int y = Math.Max(0, (int)o.Middle.Y - r); y <= Math.Min(h - 1, (int)o.Middle.Y + r); y++)
            {
                for (int x = Math.Max(0, (int)o.Middle.X - r); x <= Math.Min(w - 1, (int)o.Middle.X + r); x++)
                {
                    Vector d = new(x + .5 - o.Middle.X, y + .5 - o.Middle.Y);
                    double angle = Math.Atan2(d.Y, d.X);
                    yield return (x, y, d.Length, angle < 0 ? angle + 2 * Math.PI : angle);
                }
            }
        }
    }

    static Vector Unit(double angle) => new(Math.Cos(angle), Math.Sin(angle));

    static double Evaluate(double[] f, double angle) =>
        f[0] + f[1] * Math.Cos(angle) + f[2] * Math.Sin(angle) + f[3] * Math.Cos(2 * angle) + f[4] * Math.Sin(2 * angle);

    // A radius with an offset middle and an oval bend.
    static double[] Fit(List<(double Angle, double Radius)> found) =>
        Solve(found, f => [1, Math.Cos(f.Angle), Math.Sin(f.Angle), Math.Cos(2 * f.Angle), Math.Sin(2 * f.Angle)], 5);

    // A radius with an offset middle; one whose middle moves further than
    // aside is the plain mean radius instead.
    static double[] FitCircle(List<(double Angle, double Radius)> found, double aside)
    {
        double[] circle = Solve(found, f => [1, Math.Cos(f.Angle), Math.Sin(f.Angle)], 3);
        // An offset larger than aside falls back to the mean radius centred on the middle.
        if (Math.Sqrt(circle[1] * circle[1] + circle[2] * circle[2]) > aside)
            return [found.Average(f => f.Radius), 0, 0, 0, 0];
        return [circle[0], circle[1], circle[2], 0, 0];
    }

    // Least squares by the normal equations, solved with partial pivoting.
    static double[] Solve(List<(double Angle, double Radius)> found, Func<(double Angle, double Radius), double[]> terms, int n)
    {
        double[,] m = new double[n, n + 1];
        foreach (var f in found)
        {
            double[] t = terms(f);
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                    m[i, j] += t[i] * t[j];
                m[i, n] += t[i] * f.Radius;
            }
        }
        for (int c = 0; c < n; c++)
        {
            int pivot = Enumerable.Range(c, n - c).MaxBy(r => Math.Abs(m[r, c]));
            for (int j = 0; j <= n; j++)
                (m[c, j], m[pivot, j]) = (m[pivot, j], m[c, j]);
            // A near-singular system, as with too few or clustered rays, gives all zeros, which
            // the radius range check then turns away.
            if (Math.Abs(m[c, c]) < 1e-12)
                return new double[n];
            for (int r = 0; r < n; r++)
            {
                if (r == c) continue;
                double factor = m[r, c] / m[c, c];
                for (int j = c; j <= n; j++)
                    m[r, j] -= factor * m[c, j];
            }
        }
        return Enumerable.Range(0, n).Select(i => m[i, n] / m[i, i]).ToArray();
    }

    internal static int Distance(Bgr a, Bgr b) =>
        (a.B - b.B) * (a.B - b.B) + (a.G - b.G) * (a.G - b.G) + (a.R - b.R) * (a.R - b.R);
}
