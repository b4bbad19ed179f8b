using System.Numerics;
using System.Windows;
using ArchiveTools.Shared.Processing.Imaging;
using PcbTrace.Model;

namespace PcbTrace.Processing;

/// <summary>How two sides of one board fit, by whichever holes match.</summary>
public sealed record LineUpResult(Affine BottomToTop, int Matched, double ErrorMm, bool Good);

/// <summary>
/// Which way round the sides go, and how to slide one on the other: from the
/// scans' silver compared at trial turns, or from holes picked by hand, and
/// in both cases refined on the holes the two sides share.
/// </summary>
public static class LineUp
{
    /// <summary>Largest mean distance of matched holes for a fit to count as good.</summary>
    public const double WorstMm = 0.2;

    /// <summary>Nearest a pair of holes must lie for it to count as matched.</summary>
    public const double MatchMm = 0.25;

    /// <summary>Farthest a picked pair may lie from its place and still be taken as agreeing.</summary>
    public const double PairOffMm = 0.5;

    /// <summary>How many cells the front's longer edge is reduced to for the compare.</summary>
    const int CompareSide = 300;

    /// <summary>Where the sides lie on each other, compared by their silver.</summary>
    public static LineUpResult Find(Raster top, double topDpi, BoardFound topFound,
        Raster bottom, double bottomDpi, BoardFound bottomFound,
        CancellationToken cancel = default)
        => Fit(Compare(top, topDpi, topFound, bottom, bottomDpi, bottomFound, cancel),
            bottom.Width, topFound.Holes, bottomFound.Holes, topDpi);

    /// <summary>
    /// Where the sides lie on each other, read off holes picked one by one on
    /// both sides, the back mirrored over its width. Every two picks give a
    /// placement; the placement that most picks agree with, then the one that
    /// matches most holes, then the one with the least error, wins. Returns it
    /// with how far each pick lies from its counterpart, in millimetres.
    /// </summary>
    public static (LineUpResult Result, double[] PairsMm) ByHand(
        IReadOnlyList<Point> top, IReadOnlyList<Point> bottom,
        int bottomWidth, IReadOnlyList<Point> topHoles, IReadOnlyList<Point> bottomHoles, double topDpi)
    {
        double perMm = topDpi / 25.4;
        Affine mirror = Affine.Mirror(bottomWidth);
        (int Pairs, int Matched, double Mm, LineUpResult Result)? best = null;
        for (int first = 0; first < top.Count; first++)
            for (int second = first + 1; second < top.Count; second++)
            {
                // Each pair of picks fixes a placement on its own, and the picks that lie within
                // PairOffMm of it under that placement are the ones that agree with the pair.
                double[] two = Offsets(Place(new[] { first, second }));
                // These are the indices of the picks that agree with this pair, the pair itself
                // included.
                int[] agreeing = Enumerable.Range(0, top.Count).Where(k => two[k] <= PairOffMm).ToArray();
                // If fewer than two picks agree, no similarity can be fitted to them, so this pair
                // is skipped.
                if (agreeing.Length < 2) continue;
                Affine start = Place(agreeing);
                double[] offBy = Offsets(start);
                LineUpResult fitted = Fit(start, bottomWidth, topHoles, bottomHoles, topDpi);
                // The refit on holes is kept only when it is good and no agreeing pick moves
                // further than PairOffMm or its offset under the hand placement, whichever is
                // larger. Otherwise the hand placement stands, scored by how many picks agree and
                // their mean offset.
                LineUpResult result = fitted.Good && agreeing.All(k => Offsets(fitted.BottomToTop)[k] <= Math.Max(PairOffMm, offBy[k]))
                    ? fitted
                    : new LineUpResult(start, agreeing.Length, agreeing.Average(k => offBy[k]), true);
                // A hand placement counts as matching no holes, so at equal agreement any accepted
                // refit ranks above it.
                int matched = result == fitted ? fitted.Matched : 0;
                // Candidates are ranked by agreeing picks, then matched holes, then lower error.
                // An equal error loses, so the earliest pair wins a full tie.
                if (best != null && (agreeing.Length < best.Value.Pairs
                    || (agreeing.Length == best.Value.Pairs && matched < best.Value.Matched)
                    || (agreeing.Length == best.Value.Pairs && matched == best.Value.Matched && result.ErrorMm >= best.Value.Mm)))
                    continue;
                best = (agreeing.Length, matched, result.ErrorMm, result);
            }
        if (best != null) return (best.Value.Result, Offsets(best.Value.Result.BottomToTop));
        // No two picks agree with each other: place by all of them at once.
        Affine byAll = Place(Enumerable.Range(0, top.Count).ToArray());
        double[] fallback = Offsets(byAll);
        return (new LineUpResult(byAll, top.Count, fallback.Average(), true), fallback);

        // The similarity is solved between mirrored back points and front points, and the mirror
        // is put back in front. The result therefore maps raw back coordinates onto the front.
        Affine Place(IReadOnlyList<int> pairs) =>
            mirror.Then(Affine.Similarity(
                pairs.Select(i => mirror.Apply(bottom[i])).ToArray(),
                pairs.Select(i => top[i]).ToArray()));
        double[] Offsets(Affine move) => Enumerable.Range(0, top.Count)
            .Select(i => (move.Apply(bottom[i]) - top[i]).Length / perMm).ToArray();
    }

    /// <summary>
    /// How two sides are lined, by the holes they carry, from where they
    /// start: refitted on the holes that lie near each other, at ever closer
    /// distances, then judged by how many match and how closely.
    /// </summary>
    public static LineUpResult Fit(Affine start, int bottomWidth,
        IReadOnlyList<Point> topHoles, IReadOnlyList<Point> bottomHoles, double topDpi)
    {
        double perMm = topDpi / 25.4;
        Affine mirror = Affine.Mirror(bottomWidth);
        // The holes are mirrored here only for the emptiness test below. The loop mirrors each
        // hole again as it fits.
        var bottomSeen = bottomHoles.Select(mirror.Apply).ToArray(); // as overlay and scans see the back
        Affine move = start;
        if (topHoles.Count == 0 || bottomSeen.Length == 0)
            return new LineUpResult(start, 0, 0, false);
        // The capture radius shrinks from 0.7 mm to MatchMm, so a rough start can still catch
        // pairs before only close ones count. MatchMm is repeated to let the pairing settle.
        foreach (double radiusMm in new[] { 0.7, 0.45, 0.35, MatchMm, MatchMm, MatchMm })
        {
            double radius = radiusMm * perMm;
            var from = new List<Point>();
            var to = new List<Point>();
            foreach (var hole in bottomHoles)
            {
                var (nearest, apart) = Nearest(move.Apply(hole), topHoles);
                // Back holes farther than the current radius from any front hole are left out of
                // this refit. Several back holes may still pair with the same front hole.
                if (apart >= radius) continue;
                from.Add(mirror.Apply(hole));
                to.Add(nearest);
            }
            // With fewer than three pairs the last placement is kept, since too few points would
            // make the fit unstable.
            if (from.Count < 3) break;
            move = mirror.Then(Affine.Similarity(from, to));
        }
        int matched = 0;
        double summed = 0;
        foreach (var hole in bottomHoles)
        {
            var (_, dots) = Nearest(move.Apply(hole), topHoles);
            // Only holes within MatchMm count toward the match and the error, so outliers do not
            // inflate the error.
            if (dots < MatchMm * perMm)
            {
                matched++;
                summed += dots;
            }
        }
        double errorMm = matched > 0 ? summed / matched / perMm : 0;
        // A good fit needs at least four matches, or half the smaller hole count if that is more.
        // For example, 30 and 20 holes need 10 matches.
        int needed = Math.Max(4, Math.Min(topHoles.Count, bottomHoles.Count) / 2);
        return new LineUpResult(move, matched, errorMm, matched >= needed && errorMm <= WorstMm);
    }

    /// <summary>The hole of a cloud nearest to a point, and how near that is.</summary>
    public static (Point Hole, double Dots) Nearest(Point p, IReadOnlyList<Point> points)
    {
        // points must not be empty; the caller checks this before calling.
        var best = points[0];
        double bestSq = double.MaxValue;
        foreach (var q in points)
        {
            double x = q.X - p.X, y = q.Y - p.Y, sq = x * x + y * y;
            if (sq < bestSq) (bestSq, best) = (sq, q);
        }
        // Callers divide by dots per millimetre themselves.
        return (best, Math.Sqrt(bestSq));
    }

    /// <summary>
    /// The bottom scan placed on the top scan: the bottom mirrored, brought to
    /// the top's scale, turned by the best of the trial turns and moved by the
    /// strongest lag of the silver's cross-correlation.
    /// </summary>
    static Affine Compare(Raster top, double topDpi, BoardFound topFound,
        Raster bottom, double bottomDpi, BoardFound bottomFound, CancellationToken cancel)
    {
        // The bottom is reduced by the same physical step as the top, since it may be scanned at another DPI.
        double step = Math.Max(1, Math.Ceiling(Math.Max(top.Width, top.Height) / (double)CompareSide));
        // For example, a 600 dpi front at step 4 and a 300 dpi back give the back a step of 2.
        double bottomStep = step * bottomDpi / topDpi;
        Plane front = Silver(top, step, mirror: false);
        // The back is mirrored while it is reduced, so its silver reads as seen from the front.
        Plane rear = Silver(bottom, bottomStep, mirror: true);

        // A power of two large enough for the front and the back turned any way.
        int n = 1;
        // The size is padded by the back's diagonal so that every turned back fits inside the
        // grid. This keeps the circular correlation from wrapping lags onto each other.
        while (n < Math.Max(front.Width, front.Height) + Math.Ceiling(Math.Sqrt(rear.Width * (double)rear.Width + rear.Height * (double)rear.Height)))
            n *= 2;
        var topSpectrum = Spectrum(front, n);

        // Coarse turns around each quarter, then finer around the best.
        double t = Math.Abs(topFound.Turn) + Math.Abs(bottomFound.Turn) + 2;
        var coarse = new List<double>();
        for (int quarter = 0; quarter < 360; quarter += 90)
            for (double d = -t; d <= t + 1e-9; d += 0.25)
                coarse.Add(quarter + d);
        var (turn, quality, ox, oy) = Best(coarse);
        var fine = new List<double>();
        // The finer pass searches within a quarter degree of the best turn, in 0.05 degree steps.
        for (double d = turn - 0.25; d <= turn + 0.25 + 1e-9; d += 0.05)
            fine.Add(d);
        (turn, quality, ox, oy) = Best(fine);
        var (rw, rh) = TurnedSize(rear.Width, rear.Height, turn);
        Affine fit = Affine.Mirror(bottom.Width);
        // The chain of steps must run in this order: mirror, reduce to the compare grid, turn
        // about the back's centre, move by the corrected size and the lag, then scale back to
        // front dots.
        fit = fit.Then(Affine.Scaled(1 / bottomStep));
        fit = fit.Then(Affine.Move(-rear.Width / 2.0, -rear.Height / 2.0));
        fit = fit.Then(Affine.Turned(turn));
        fit = fit.Then(Affine.Move(rw / 2.0 + ox, rh / 2.0 + oy));
        fit = fit.Then(Affine.Scaled(step));
        return fit;

        // The candidate turn whose correlation peak is highest, priced in parallel.
        (double Turn, double Quality, int Ox, int Oy) Best(List<double> candidates)
        {
            var priced = new (double degrees, double quality, int ox, int oy)[candidates.Count];
            var workers = Math.Min(4, Environment.ProcessorCount);
            Parallel.For(0, candidates.Count, new ParallelOptions
            {
                MaxDegreeOfParallelism = workers,
                CancellationToken = cancel,
            }, i =>
            {
                var turned = Turn(rear, candidates[i]);
                var spectrum = Spectrum(turned, n);
                var (peakQuality, peakX, peakY) = Peak(topSpectrum, spectrum, n);
                priced[i] = (candidates[i], peakQuality, peakX, peakY);
            });
            // Scores compare raw correlation heights, so a turn whose plane carries more silver
            // can score higher.
            return priced.MaxBy(r => r.quality);
        }
    }

    /// <summary>The share of silver per cell of a reduced plane, the mean taken off.</summary>
    static Plane Silver(Raster scan, double step, bool mirror)
    {
        int w = (int)Math.Ceiling(scan.Width / step), h = (int)Math.Ceiling(scan.Height / step);
        var silver = new float[w * h];
        var all = new float[w * h];
        for (int y = 0; y < scan.Height; y++)
        {
            // The last row and column may take fewer dots than step. Dividing by each cell's count
            // keeps their share comparable.
            int row = Math.Min(h - 1, (int)(y / step)) * w;
            for (int x = 0; x < scan.Width; x++)
            {
                int sx = mirror ? scan.Width - 1 - x : x;
                int i = row + Math.Min(w - 1, (int)(sx / step));
                all[i]++;
                if (BoardFinder.IsSilver(scan[x, y])) silver[i]++;
            }
        }
        double mean = 0;
        for (int i = 0; i < silver.Length; i++) { silver[i] = all[i] > 0 ? silver[i] / all[i] : 0; mean += silver[i]; }
        mean /= silver.Length;
        // Subtracting the mean keeps the background from making every lag correlate. Cells with no
        // dots get the negative mean too.
        for (int i = 0; i < silver.Length; i++) silver[i] -= (float)mean;
        return new Plane(w, h, silver);
    }

    /// <summary>The size a plane of the given size takes up once turned by the given degrees.</summary>
    static (int Width, int Height) TurnedSize(int width, int height, double degrees)
    {
        double radians = degrees * Math.PI / 180;
        double c = Math.Abs(Math.Cos(radians)), s = Math.Abs(Math.Sin(radians));
        // The small epsilon keeps floating-point error from rounding an exact size up by one. For
        // example, 100 by 50 at 0 degrees stays 100 by 50.
        return ((int)Math.Ceiling(width * c + height * s - 1e-6),
            (int)Math.Ceiling(width * s + height * c - 1e-6));
    }

    /// <summary>The plane rotated by a turn around its centre, bilinearly sampled, zero where it reaches nothing.</summary>
    static Plane Turn(Plane plane, double degrees)
    {
        // The angle is negated because each output cell is sampled back from the source.
        double radians = -degrees * Math.PI / 180;
        double co = Math.Cos(radians), si = Math.Sin(radians);
        double cx = plane.Width / 2.0, cy = plane.Height / 2.0;
        var (w, h) = TurnedSize(plane.Width, plane.Height, degrees);
        var values = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double ox = x + 0.5 - w / 2.0, oy = y + 0.5 - h / 2.0;
                double sx = co * ox - si * oy + cx - 0.5, sy = si * ox + co * oy + cy - 0.5;
                int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                // The last row and column are skipped too, since bilinear sampling reads one cell
                // to the right and one below.
                if (x0 < 0 || y0 < 0 || x0 >= plane.Width - 1 || y0 >= plane.Height - 1) continue;
                float fx = (float)(sx - x0), fy = (float)(sy - y0);
                int i = y0 * plane.Width + x0;
                values[y * w + x] = (plane.Values[i] * (1 - fx) + plane.Values[i + 1] * fx) * (1 - fy)
                    + (plane.Values[i + plane.Width] * (1 - fx) + plane.Values[i + plane.Width + 1] * fx) * fy;
            }
        return new Plane(w, h, values);
    }

    static Complex[] Spectrum(Plane plane, int n)
    {
        // Padding with zeros up to n by n leaves room for the correlation lags.
        var values = new Complex[n * n];
        for (int y = 0; y < plane.Height; y++)
            for (int x = 0; x < plane.Width; x++)
                values[y * n + x] = plane.Values[y * plane.Width + x];
        Fourier2(values, n, false);
        return values;
    }

    /// <summary>The lag with the strongest cross-correlation, and its strength.</summary>
    static (double Quality, int Ox, int Oy) Peak(Complex[] top, Complex[] bottom, int n)
    {
        var product = new Complex[top.Length];
        // Multiplying by the conjugate gives cross-correlation, not convolution.
        for (int i = 0; i < product.Length; i++) product[i] = top[i] * Complex.Conjugate(bottom[i]);
        // The inverse transform is not divided by n squared. This scales every peak equally, so
        // the ranking is unchanged.
        Fourier2(product, n, true);
        double best = double.MinValue;
        int bx = 0, by = 0;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                double q = product[y * n + x].Real;
                if (q > best) { best = q; bx = x; by = y; }
            }
        // Indices past n/2 are wrapped to negative lags.
        return (best, bx > n / 2 ? bx - n : bx, by > n / 2 ? by - n : by);
    }

    /// <summary>The two-dimensional fast Fourier transform, row by row and column by column.</summary>
    static void Fourier2(Complex[] a, int n, bool inverse)
    {
        var line = new Complex[n];
        for (int y = 0; y < n; y++)
        {
            Array.Copy(a, y * n, line, 0, n);
            Fourier(line, inverse);
            Array.Copy(line, 0, a, y * n, n);
        }
        for (int x = 0; x < n; x++)
        {
            for (int y = 0; y < n; y++) line[y] = a[y * n + x];
            Fourier(line, inverse);
            for (int y = 0; y < n; y++) a[y * n + x] = line[y];
        }
    }

    /// <summary>An in-place radix-2 Cooley-Tukey transform.</summary>
    static void Fourier(Complex[] a, bool inverse)
    {
        int n = a.Length;
        // Swapping elements into bit-reversed order lets the butterflies below run in place. n
        // must be a power of two.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (int length = 2; length <= n; length <<= 1)
        {
            double angle = 2 * Math.PI / length * (inverse ? 1 : -1);
            var step = new Complex(Math.Cos(angle), Math.Sin(angle));
            for (int i = 0; i < n; i += length)
            {
                Complex w = Complex.One;
                for (int k = 0; k < length / 2; k++)
                {
                    var u = a[i + k];
                    var v = a[i + k + length / 2] * w;
                    a[i + k] = u + v;
                    a[i + k + length / 2] = u - v;
                    w *= step;
                }
            }
        }
    }

    sealed record Plane(int Width, int Height, float[] Values);
}
