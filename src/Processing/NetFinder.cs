using System.Windows;
using PcbTrace.Model;

namespace PcbTrace.Processing;

/// <summary>
/// Finds the copper nets joining holes and probe points. Each side's copper
/// is labelled into pieces, every hole that does not sit on a pad is widened
/// onto the copper within <see cref="RingMm"/> of its rim, and the pieces are
/// unioned through the holes across sides.
/// </summary>
public static class NetFinder
{
    /// <summary>
    /// Holes that do not sit on a pad are widened onto copper within this far
    /// of their rim.
    /// </summary>
    public const double RingMm = 0.3;

    /// <summary>A piece seen over less than this arc of the ring, and lying
    /// further than <see cref="DeepMm"/> past the hole's rim, is kept apart
    /// from the widened deposit.</summary>
    private const int GrazeDegrees = 45;
    private const double DeepMm = 0.15;

    /// <summary>The angular bands searched around the rim - seventy-two is a
    /// 5 degree resolution.</summary>
    private const int GrazeSteps = 72;

    /// <summary>How far from a finger the nearest copper piece is searched.</summary>
    private const double FingerReachMm = 0.5;


    /// <summary>
    /// Find every net. Each hole not on a pad is widened onto the copper
    /// around it, the copper is labelled per side, and labels are unioned
    /// through holes; fingers join the piece nearest to them.
    /// </summary>
    /// <param name="holes">Holes to measure</param>
    /// <param name="sides">The copper of each side; nets are per copper layer
    /// and union only through holes</param>
    /// <param name="fingers">Probe points, each on the side it is made on</param>
    public static NetsFound Find(IReadOnlyList<Hole> holes,
                                 IReadOnlyDictionary<Side, SideCopper> sides,
                                 IReadOnlyList<(Side side, Point at)>? fingers = null)
    {
        fingers ??= Array.Empty<(Side, Point)>();
        // Pieces: the copper of each side, labelled once as is and once after
        // the holes have been widened; labels of later sides are offset past
        // those of earlier ones.
        var label = new Dictionary<Side, (int[] pieces, int count, int offset)>();
        // Node 0 is never a piece, so 0 can mean "no net" in netOfHole and netOfFinger. Each
        // side's label k becomes node offset + k. For example, a first side with 3 islands uses
        // nodes 1..3, and label 1 of the next side becomes node 4.
        int nodes = 1;
        foreach (var (side, copper) in sides)
        {
            byte[] deposit = (byte[])copper.Mask.Clone();
            // Pieces are labelled from the unwidened mask. They decide which pieces only graze a
            // hole and are what each side reports. The unions themselves use the islands of the
            // widened deposit.
            int[] pieces = Label(copper.Mask, copper.Width, copper.Height).labels;

            foreach (Hole h in holes.Where(h => !h.Only.HasValue))
            {
                var p = copper.ToScan.Apply(h.At);
                int px = (int)p.X, py = (int)p.Y;

                // A mask value of Laid marks pad copper. A hole whose centre lands on it is already
                // joined by the pad and is not widened.
                if (px >= 0 && py >= 0 && px < copper.Width && py < copper.Height
                    && copper.Mask[py * copper.Width + px] == PadEdges.Laid)
                    continue; // pad: cleared

                // Widen the hole out to the ring, keeping clear of the pieces
                // that only graze it.
                double reach = (h.Size / 2.0 + RingMm) * copper.Dpi / 25.4;
                // A grazing piece that comes within this distance of the hole's centre counts as
                // touching it and is not held apart.
                double footprint = (h.Size / 2.0 + DeepMm) * copper.Dpi / 25.4;
                var blind = Grazing(pieces, copper, p, reach, footprint);
                // Without grazing pieces, null labels make Disc fill the whole ring with no
                // exclusions.
                Disc(deposit, copper, p, reach, blind.Count == 0 ? null : pieces, blind);
            }

            var (islands, count) = Label(deposit, copper.Width, copper.Height);
            // The offset is nodes - 1 so that label 1 lands on the first unused node.
            label[side] = (islands, count, nodes - 1);
            nodes += count;
        }

        int[] parent = Enumerable.Range(0, nodes).ToArray();
        int Find(int n)
        {
            while (parent[n] != n) parent[n] = n = parent[parent[n]];
            return n;
        }

        // Holes: which island each lies on, unioning the nets it joins
        var netOfHole = new int[holes.Count];
        for (int i = 0; i < holes.Count; i++)
        {
            // Holes with Only set are never unioned and end with net -1.
            if (holes[i].Only.HasValue) continue;
            foreach (var (side, copper) in sides)
            {
                var s = copper.ToScan.Apply(holes[i].At);
                var (islands, _, offset) = label[side];
                int x = (int)s.X, y = (int)s.Y;
                if (x >= 0 && y >= 0 && x < copper.Width && y < copper.Height
                    && islands[y * copper.Width + x] != 0)
                {
                    int k = offset + islands[y * copper.Width + x];
                    // The first island found claims the hole. Islands on later sides are unioned
                    // into it, which is how nets cross between sides.
                    if (netOfHole[i] == 0) netOfHole[i] = k;
                    else parent[Find(k)] = Find(netOfHole[i]);
                }
            }
        }

        // Fingers: a finger's island is the one nearest its point; a finger
        // with no copper in reach carries no net.
        var netOfFinger = new int[fingers.Count];
        for (int f = 0; f < fingers.Count; f++)
        {
            // A finger on a side with no copper keeps 0 and is reported as -1.
            if (!sides.TryGetValue(fingers[f].side, out var copper)) continue;
            var (islands, _, offset) = label[fingers[f].side];
            var s = copper.ToScan.Apply(fingers[f].at);
            double reach = FingerReachMm * copper.Dpi / 25.4;
            // A finger off copper still joins a piece within FingerReachMm of it. Beyond that it
            // carries no net.
            int near = LabelNear(islands, copper, s, reach);
            if (near > 0)
                netOfFinger[f] = offset + near;
        }

        // The holes and fingers lying on each net
        var byRoot = new Dictionary<int, (List<int> holes, List<int> fingers)>();
        for (int i = 0; i < holes.Count; i++)
            if (netOfHole[i] != 0) Net(netOfHole[i]).holes.Add(i);
        for (int f = 0; f < fingers.Count; f++)
            if (netOfFinger[f] != 0) Net(netOfFinger[f]).fingers.Add(f);
        (List<int> holes, List<int> fingers) Net(int node)
        {
            int r = Find(node);
            // Members are grouped by union root, so every node of one net shares a single entry.
            return byRoot.TryGetValue(r, out var n) ? n : byRoot[r] = (new(), new());
        }
        // A net's position is its topmost member, with ties broken leftmost. It orders the nets
        // after the single-member split.
        Point At((List<int> holes, List<int> fingers) net) =>
            net.holes.Select(i => holes[i].At).Concat(net.fingers.Select(f => fingers[f].at))
               .OrderBy(p => p.Y).ThenBy(p => p.X).First();
        var groups = byRoot
            .Select(pair => (root: pair.Key,
                             holes: pair.Value.holes.OrderBy(i => holes[i].Y).ThenBy(i => holes[i].X).ToList(),
                             fingers: pair.Value.fingers.OrderBy(f => fingers[f].at.Y).ThenBy(f => fingers[f].at.X).ToList(),
                             at: At(pair.Value)))
            .OrderBy(n => n.holes.Count + n.fingers.Count == 1 ? 0 : 1) // single-member nets sort first
            .ThenBy(n => n.at.Y).ThenBy(n => n.at.X)
            .ToList();

        // netOf turns each side's label into its net - labels start
        // at 1, 0 is off copper.
        var netOfRoot = new Dictionary<int, int>();
        for (int id = 0; id < groups.Count; id++)
            netOfRoot[Find(groups[id].root)] = id;
        var sidesOut = new Dictionary<Side, SideNets>();
        foreach (var (side, copper) in sides)
        {
            var (pieces, count, off) = label[side];
            var netOf = new int[count + 1];
            for (int k = 1; k <= count; k++)
                netOf[k] = netOfRoot.TryGetValue(Find(off + k), out int id) ? id : -1;
            // Index 0 is off-copper background.
            netOf[0] = -1;
            sidesOut[side] = new SideNets
            {
                Width = copper.Width, Height = copper.Height,
                Pieces = pieces, NetOf = netOf,
            };
        }

        var byLocation = groups.Select(net => new Net(net.holes, net.fingers)).ToList();
        var ofHole = new int[holes.Count];
        for (int i = 0; i < holes.Count; i++)
            ofHole[i] = netOfHole[i] == 0 ? -1 : netOfRoot[Find(netOfHole[i])];

        return new NetsFound
        {
            List = byLocation,
            Sides = sidesOut,
            NetOfHole = ofHole,
            Fingers = fingers,
            NetOfFinger = netOfFinger.Select(n => n == 0 ? -1 : netOfRoot[Find(n)]).ToArray(),
        };
    }

    /// <summary>
    /// The pieces within <paramref name="radius"/> of the hole that cover
    /// less than <see cref="GrazeDegrees"/> of the angular bands around it
    /// and come no nearer than <paramref name="deep"/>.
    /// </summary>
    private static HashSet<int> Grazing(int[] labels, SideCopper copper,
                                        Point at, double radius,
                                        double deep)
    {
        var bands = new Dictionary<int, (HashSet<int> bands, double reach)>();
        for (int y = Math.Max(0, (int)(at.Y - radius));
                 y <= Math.Min(copper.Height - 1, (int)(at.Y + radius)); y++)
            for (int x = Math.Max(0, (int)(at.X - radius));
                     x <= Math.Min(copper.Width - 1, (int)(at.X + radius)); x++)
            {
                int net = labels[y * copper.Width + x];
                if (net == 0) continue;

                double dx = x + 0.5 - at.X, dy = y + 0.5 - at.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                // Only pixel centres inside the circle count. The square loop also visits its
                // corners.
                if (d > radius) continue;

                // Atan2 spans -π..π, and adding π shifts it to 0..2π before scaling to 0..72
                // bands. The modulo folds an angle of exactly 2π back into band 0.
                int s = (int)((Math.Atan2(dy, dx) + Math.PI) / (2 * Math.PI)
                              * GrazeSteps) % GrazeSteps;
                var got = bands.TryGetValue(net, out var g) ? g
                                                            : (bands: new HashSet<int>(), reach: double.MaxValue);
                got.bands.Add(s);
                bands[net] = (got.bands, Math.Min(got.reach, d));
            }

        return bands
            .Where(p => p.Value.bands.Count * 360.0 / GrazeSteps < GrazeDegrees
                     && p.Value.reach > deep)
            .Select(p => p.Key).ToHashSet();
    }

    /// <summary>
    /// The label of the copper pixel nearest the point, within
    /// <paramref name="reach"/>; 0 when there is none.
    /// </summary>
    private static int LabelNear(int[] labels, SideCopper copper,
                                 Point at, double reach)
    {
        int ax = (int)at.X, ay = (int)at.Y;
        int best = 0;
        double bestD = double.MaxValue;
        int r = (int)Math.Ceiling(reach);
        for (int y = Math.Max(0, ay - r); y <= Math.Min(copper.Height - 1, ay + r); y++)
            for (int x = Math.Max(0, ax - r); x <= Math.Min(copper.Width - 1, ax + r); x++)
            {
                // This is a squared distance measured from pixel corners, compared against reach
                // squared. With strict <, a tie keeps the first pixel in row-major order.
                double d = (x - ax) * (x - ax) + (y - ay) * (y - ay);
                if (labels[y * copper.Width + x] != 0 && d <= reach * reach && d < bestD)
                {
                    bestD = d;
                    best = labels[y * copper.Width + x];
                }
            }
        return best;
    }

    /// <summary>
    /// Fills the empty pixels of a circle into the deposit; pixels already
    /// set are left as they are.
    /// With <paramref name="labels"/> and <paramref name="apart"/>, a pixel
    /// next to any piece in <paramref name="apart"/> is not filled, so the
    /// deposit does not join those pieces.
    /// </summary>
    private static void Disc(byte[] mask, SideCopper copper, Point at, double radius,
                             int[]? labels = null, HashSet<int>? apart = null)
    {
        bool Beside(int x, int y)
        {
            for (int j = Math.Max(0, y - 1); j <= Math.Min(copper.Height - 1, y + 1); j++)
                for (int i = Math.Max(0, x - 1); i <= Math.Min(copper.Width - 1, x + 1); i++)
                    if (apart.Contains(labels[j * copper.Width + i]))
                        return true;
            return false;
        }

        double r = radius * radius;
        for (int y = Math.Max(0, (int)(at.Y - radius));
                 y <= Math.Min(copper.Height - 1, (int)(at.Y + radius)); y++)
            for (int x = Math.Max(0, (int)(at.X - radius));
                     x <= Math.Min(copper.Width - 1, (int)(at.X + radius)); x++)
            {
                double dx = x + 0.5 - at.X, dy = y + 0.5 - at.Y;
                if (dx * dx + dy * dy > r) continue;
                // Copper already present is never overwritten, so pad values of 2 survive
                // widening.
                if (mask[y * copper.Width + x] != 0) continue;
                // A pixel next to a held-apart piece stays empty. Any deposit pixel beside it
                // would join that piece to the widened hole.
                if (labels != null && apart != null && Beside(x, y))
                    continue;
                mask[y * copper.Width + x] = 1;
            }
    }

    /// <summary>4-connected components</summary>
    private static (int[] labels, int count) Label(byte[] mask, int w, int h)
    {
        int[] labels = new int[w * h];
        var stack = new Stack<int>();
        int next = 0;

        for (int i = 0; i < labels.Length; i++)
        {
            // Labels start at 1, so 0 stays background and the returned count is the highest
            // label.
            if (mask[i] == 0 || labels[i] != 0) continue;

            // An explicit stack is used instead of recursion, so large pieces cannot overflow the
            // call stack.
            labels[i] = ++next; stack.Push(i);
            while (stack.Count > 0)
            {
                int j = stack.Pop();
                int x = j % w;
                // The x checks stop a neighbour step from wrapping onto the previous or next row.
                if (x > 0     && mask[j - 1] != 0 && labels[j - 1] == 0) { labels[j - 1] = next; stack.Push(j - 1); }
                if (x < w - 1 && mask[j + 1] != 0 && labels[j + 1] == 0) { labels[j + 1] = next; stack.Push(j + 1); }
                // Index checks against w cover the top and bottom rows.
                if (j >= w    && mask[j - w] != 0 && labels[j - w] == 0) { labels[j - w] = next; stack.Push(j - w); }
                if (j < labels.Length - w && mask[j + w] != 0 && labels[j + w] == 0) { labels[j + w] = next; stack.Push(j + w); }
            }
        }

        return (labels, next);
    }

    public sealed record SideCopper(byte[] Mask, int Width, int Height, Affine ToScan, double Dpi);
}
