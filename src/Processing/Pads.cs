using System.Windows;
using ArchiveTools.Shared.Processing.Imaging;

namespace PcbTrace.Processing;

/// <summary>A detected pad centre and how strongly the copper around it matched a ring.</summary>
public sealed record Pad(Point At, double Score);

/// <summary>The map of detected pads among a scan's copper, with the per-pixel match score they were
/// picked from.</summary>
public sealed class PadMap
{
    /// <summary>
    /// Bounds on the hole size searched for, in millimetres; converted to pixels at the scan's dpi
    /// before voting.
    /// </summary>
    public const double SmallestMm = 0.45;
    public const double LargestMm = 1.3;

    /// <summary>Two pads closer than this are taken as one.</summary>
    private const double ApartMm = 1;
    /// <summary>The share of the strongest edges that take part in the voting.</summary>
    private const double EdgeShare = 0.15;
    /// <summary>The weakest match still reported as a pad.</summary>
    public const double Faintest = 0.3;

    private readonly float[] score;
    public int Width { get; }
    public int Height { get; }
    public double Dpi { get; }
    /// <summary>Every pad found, strongest first, each with the score it matched.</summary>
    public IReadOnlyList<Pad> Pads { get; }
    private PadMap(float[] score, int width, int height, double dpi, IReadOnlyList<Pad> pads)
    {
        this.score = score;
        Width = width;
        Height = height;
        Dpi = dpi;
        Pads = pads;
    }

    /// <summary>The best match within <paramref name="reachMm"/> of a point, 0 where there is none.</summary>
    public double Near(Point at, double reachMm)
    {
        // Reach in pixels, for example 1 mm at 600 dpi is about 23.6 px; only pixels inside that
        // circle are compared.
        double px = reachMm * Dpi / 25.4;
        double best = 0;
        for (int y = Math.Max(0, (int)(at.Y - px)); y <= Math.Min(Height - 1, (int)(at.Y + px)); y++)
        for (int x = Math.Max(0, (int)(at.X - px)); x <= Math.Min(Width - 1, (int)(at.X + px)); x++)
            if ((x - at.X) * (x - at.X) + (y - at.Y) * (y - at.Y) <= px * px)
                best = Math.Max(best, score[y * Width + x]);
        return best;
    }

    public static PadMap Of(Raster scan, double dpi, IReadOnlyList<Point>? outline, CancellationToken cancel = default)
    {
        int w = scan.Width, h = scan.Height;
        double pxPerMm = dpi / 25.4;
        bool[] findable = new bool[w * h];
        // Fewer than three points cannot enclose anything, so a short or null outline lets the
        // whole image take part.
        if (outline is { Count: >= 3 })
        {
            // Only edges inside the outline take part.
            foreach (var (row, from, to) in Raster.PolygonSpans(outline.Select(p => (p.X, p.Y)).ToList(), w, h, false))
                Array.Fill(findable, true, row * w + from, to - from);
        }
        else
            Array.Fill(findable, true);

        // Gradients over each colour channel; the strongest one at each pixel is kept.
        float[] gx = new float[w * h], gy = new float[w * h], score = new float[w * h];
        // Three passes, one per colour channel (3 blue, 5 green, 7 red); each pixel keeps the
        // gradient of whichever channel changed most, together with its direction.
        for (int pass = 3; pass <= 7; pass += 2)
        {
            float[] soft = Soften(scan, channel: pass == 7 ? 2 : pass == 5 ? 1 : 0, w, h);
            // The outer rows and columns are skipped because the central difference needs both
            // neighbours, so their score stays 0.
            Parallel.For(1, h - 1, y =>
            {
                for (int x = 1; x < w - 1; x++)
                {
                    int i = y * w + x;
                    float ex = soft[i + 1] - soft[i - 1], ey = soft[i + w] - soft[i - w];
                    float mag = MathF.Sqrt(ex * ex + ey * ey);
                    if (mag > score[i]) { gx[i] = ex; gy[i] = ey; score[i] = mag; }
                }
            });
        }
        cancel.ThrowIfCancellationRequested();
        // Only the strongest edges are kept.
        int[] hist = new int[2048];
        int total = 0;
        // Bins are 0.25 of gradient magnitude wide, and anything from 511.75 up is lumped into the
        // top bin.
        for (int i = 0; i < score.Length; i++)
            if (findable[i]) { hist[Math.Min(2047, (int)(score[i] * 4))]++; total++; }
        int cut = 2047;
        // Walks down from the top bin while the running count stays under 15% of the findable
        // pixels; cut stops at the first bin that would reach that share.
        for (int n = 0; cut > 0 && n + hist[cut] < EdgeShare * total; n += hist[cut], cut--) { }
        // Lower edge of the last bin taken. Since cut is never below 0 this is at least 0.25, so
        // later divisions by score cannot be by zero.
        float cutOff = (cut + 1) / 4f;

        // ---------------------------------------------------------------------------
        // Hough voting: find via holes by their own ring diameter.
        // ---------------------------------------------------------------------------
        double stepPx = Math.Max(1, 0.05 * pxPerMm);
        var diameters = new List<double>();
        // At 600 dpi the step is about 1.18 px and the range runs from about 10.6 to 30.7 px,
        // giving roughly 18 entries.
        for (double d = SmallestMm * pxPerMm; d < LargestMm * pxPerMm; d += stepPx)
            diameters.Add(d);

        float[] vote = new float[w * h];
        for (int y = 1; y < h - 1; y++)
        for (int x = 1; x < w - 1; x++)
        {
            int i = y * w + x;
            if (!findable[i] || score[i] <= cutOff) continue;
            // Unit gradient direction; votes are cast along it, across the edge.
            float nx = gx[i] / score[i], ny = gy[i] / score[i];
            foreach (double r in diameters)
            {
                // Dividing by the circumference keeps large rings, which gather more edge pixels,
                // from outvoting small ones.
                float weight = (float)(1.0 / (2 * Math.PI * r));
                // Both directions are voted, half a diameter away at the ring's centre, because
                // copper may be lighter or darker than the hole.
                foreach (int t in new[] { +1, -1 })
                {
                    int cx = (int)Math.Round(x + t * r / 2 * nx);
                    int cy = (int)Math.Round(y + t * r / 2 * ny);
                    if (cx >= 0 && cy >= 0 && cx < w && cy < h)
                        vote[cy * w + cx] += weight;
                }
            }
        }
        cancel.ThrowIfCancellationRequested();

        // ---------------------------------------------------------------------------
        // Normalise and sharpen.
        // ---------------------------------------------------------------------------
        int smooth = Math.Max(1, (int)(0.08 * pxPerMm));
        float[] smoothed = Box(vote, w, h, smooth);
        // Rescales the averaged votes by the window area and the number of diameters tried, so
        // peaks can be compared with Faintest whatever the dpi.
        float peakNorm = (float)((2 * smooth + 1) * (2 * smooth + 1) * 4.0 / diameters.Count);
        for (int i = 0; i < smoothed.Length; i++)
            smoothed[i] *= peakNorm;

        // At 600 dpi this is 23 px, so each pixel is compared across a 47 px square.
        int apart = (int)(ApartMm * pxPerMm);
        float[] regionalMax = MaxAround(smoothed, w, h, apart);
        var raw = new List<Pad>();
        for (int i = 0; i < smoothed.Length; i++)
            if (smoothed[i] >= Faintest && smoothed[i] >= regionalMax[i])
                raw.Add(new Pad(new Point(i % w + 0.5, i / w + 0.5), smoothed[i]));

        // Strongest first, so a weaker peak too close to a kept one is dropped.
        var pads = new List<Pad>();
        // Candidates are checked against each other pair by pair, so the cost grows with the
        // square of the candidate count.
        foreach (Pad peak in raw.OrderByDescending(p => p.Score))
            if (!pads.Any(p => (p.At - peak.At).Length < apart))
                pads.Add(peak with { Score = Math.Round(peak.Score, 3) });

        // Near later reads these smoothed scores, not the kept pads.
        return new PadMap(smoothed, w, h, dpi, pads);
    }

    /// <summary>One channel as floats, softened by a small box filter.</summary>
    static float[] Soften(Raster scan, int channel, int w, int h)
    {
        float[] v = new float[w * h];

        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                Bgr p = scan[x, y];
                v[y * w + x] = channel switch { 0 => p.B, 1 => p.G, _ => p.R };
            }
        });

        // Radius 1 is a 3×3 average that damps scan noise before differencing.
        return Box(v, w, h, radius: 1);
    }

    /// <summary>Separable box filter: one pass over the rows and one over the columns, holding a running
    /// sum across the window, with the edges clamped.</summary>
    static float[] Box(float[] v, int w, int h, int radius)
    {
        float[] across = new float[w * h], sum = new float[w * h];
        // Edge pixels are repeated, so every output is divided by the full window size n.
        int n = 2 * radius + 1;
        Parallel.For(0, h, y =>
        {
            double acc = 0;
            for (int u = -radius; u <= radius; u++)
                acc += v[y * w + Math.Clamp(u, 0, w - 1)];
            for (int x = 0; x < w; x++)
            {
                across[y * w + x] = (float)(acc / n);
                // Slides the window one step: adds the entering pixel and drops the leaving one,
                // both clamped to the row.
                acc += v[y * w + Math.Min(w - 1, x + radius + 1)] - v[y * w + Math.Max(0, x - radius)];
            }
        });
        Parallel.For(0, w, x =>
        {
            double acc = 0;
            for (int u = -radius; u <= radius; u++)
                acc += across[Math.Clamp(u, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                sum[y * w + x] = (float)(acc / n);
                acc += across[Math.Min(h - 1, y + radius + 1) * w + x] - across[Math.Max(0, y - radius) * w + x];
            }
        });
        return sum;
    }

    /// <summary>Separable sliding max over a square window.</summary>
    static float[] MaxAround(float[] v, int w, int h, int radius)
    {
        float[] across = new float[w * h], maxed = new float[w * h];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                // The window always holds at least the pixel itself, so this starting value is
                // always replaced.
                float m = float.MinValue;
                for (int u = Math.Max(0, x - radius); u <= Math.Min(w - 1, x + radius); u++)
                    m = Math.Max(m, v[y * w + u]);
                across[y * w + x] = m;
            }
        });
        Parallel.For(0, w, x =>
        {
            for (int y = 0; y < h; y++)
            {
                float m = float.MinValue;
                for (int u = Math.Max(0, y - radius); u <= Math.Min(h - 1, y + radius); u++)
                    m = Math.Max(m, across[u * w + x]);
                maxed[y * w + x] = m;
            }
        });
        return maxed;
    }
}
