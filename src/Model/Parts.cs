using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PcbTrace.Processing;

namespace PcbTrace.Model;

/// <summary>
/// Turns a traced area over drilled holes or edge slots into a placed part: its pins on
/// their holes, its orientation, pitch and span, and a free name for its kind.
/// </summary>
/// <remarks>
/// Two holes are a two-terminal part; two rows the width of a dual-in-line package apart
/// are an IC; two rows one grid step apart are a connector; a single row is a
/// transistor (three pins) or a connector. Any other layout keeps its holes as they are.
/// </remarks>
public static class Parts
{
    /// <summary>The name of the C64 expansion port, whose pinout <see cref="C64Signals"/> holds.</summary>
    public const string C64Port = "C64 expansion port";

    /// <summary>
    /// These letters skip G, I, O and Q; C64 pads follow this lettering, and Letter indexes into
    /// it.
    /// </summary>
    private const string Letters = "ABCDEFHJKLMNPRSTUVWXYZ";

    /// <summary>How far apart two slot centres may sit and still be one band.</summary>
    private const double BandMm = 4;

    /// <summary>Close enough to a hole to be on it.</summary>
    public const double PinReachMm = 0.5;

    /// <summary>A hole is in the enclosed area if its centre is this close to the outline or inside it.</summary>
    public const double AreaReachMm = 0.8;

    /// <summary>How far from pin 1's hole a drag may start.</summary>
    public const double StartReachMm = 1.5;

    /// <summary>How far a pin may stand off its hole before it is reported.</summary>
    public const double OffMm = 0.3;

    /// <summary>Holes this close across the axis are one row, and steps this short along it are no gap.</summary>
    private const double RowMm = 0.6;

    /// <summary>How far a hole may sit from a pin's place and still be matched to it.</summary>
    private const double MatchMm = 1;

    /// <summary>Room left round a part's pins in its frame.</summary>
    public const double FrameMm = 1.5;

    /// <summary>One letter: C64 pads are named, not numbered, and the missing ones keep their letter.</summary>
    public static string Letter(int k) =>
        k >= Letters.Length ? Letter(k / Letters.Length - 1) + Letters[k % Letters.Length] : Letters[k].ToString();

    /// <summary>
    /// Every finger along each board edge, built from the measured slots: each band of
    /// slots is cut into fingers at the slots' midpoints, with the outward direction
    /// pointing away from the middle of the holes.
    /// </summary>
    public static List<Finger> Fingers(PcbProject project)
    {
        List<Finger> fingers = [];
        // Without any holes there is no middle to point away from, and each finger keeps its
        // slot's own direction.
        Point? middle = project.Holes.Count == 0
            ? null
            : new Point(project.Holes.Average(h => h.X), project.Holes.Average(h => h.Y));

        foreach (Side side in new[] { Side.Top, Side.Bottom })
        {
            // A slot taller than wide is taken to open vertically.
            List<(Point At, Vector Out)> slots = project.Gaps.Where(g => g.Side == side).Select(g => (new Point(g.X + g.Width / 2, g.Y + g.Height / 2), g.Height >= g.Width ? new Vector(0, 1) : new Vector(1, 0))).ToList();
            foreach (List<Point> band in Bands(slots.Select(c => c.At).ToList()))
            {
                // A lone slot has no neighbour to give a pitch or a direction, so it makes no
                // fingers.
                if (band.Count < 2)
                {
                    continue;
                }
                Vector along = band[^1] - band[0];
                along.Normalize();
                double apart = Median(band.Zip(band.Skip(1), (a, b) => (b - a).Length).ToList());

                // A band of n slots yields n + 1 finger ends: a half pitch outside each end slot
                // and the midpoints between slots.
                List<Point> ends = [band[0] - along * (apart / 2), .. band.Zip(band.Skip(1), (a, b) => a + (b - a) / 2), band[^1] + along * (apart / 2)];
                Vector outward = slots.First(c => c.At == band[0]).Out;
                // The outward direction is flipped if it points toward the middle of the holes.
                if (middle is Point p && (band[0] - p) * outward < 0)
                {
                    outward = -outward;
                }
                fingers.AddRange(ends.Select(p => new Finger(side, p, along, outward)));
            }
        }
        return fingers;
    }

    /// <summary>
    /// Slots chain into one band while each lies within reach of some slot already in it, so a band
    /// may be longer than the reach.
    /// </summary>
    private static List<List<Point>> Bands(List<Point> centres)
    {
        // Every centre starts a row, and a row grows with every centre close to one of its own.
        List<List<Point>> rows = [];
        List<Point> left = [.. centres];
        while (left.Count > 0)
        {
            List<Point> row = [left[0]];
            left.RemoveAt(0);
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (Point other in left.ToList())
                {
                    if (row.Any(h => (h - other).Length <= BandMm))
                    {
                        row.Add(other);
                        left.Remove(other);
                        grew = true;
                    }
                }
            }
            // Each band is sorted along the line from its lowest X + Y centre to its highest.
            Point from = row.MinBy(p => p.X + p.Y);
            Point far = row.MaxBy(p => p.X + p.Y);
            Vector way = far - from;
            if (way.Length > 0)
            {
                way.Normalize();
            }
            rows.Add(row.OrderBy(p => (p - from) * way).ToList());
        }
        return rows;
    }

    /// <summary>
    /// Places an edge connector over the traced area. It needs no holes: its pads are the
    /// free fingers the outline encloses, numbered on the top and lettered on the bottom.
    /// </summary>
    private static Placed Edge(PcbProject project, IReadOnlyList<Point> area)
    {
        List<(Part Part, Pin Pin)> taken = FingerPins(project);
        // A finger already used by a part's pin on the same side is left for that part.
        List<Finger> found = Fingers(project).Where(f => Near(area, f.At, 0) && !taken.Any(t => t.Pin.Finger == f.Side && (t.Pin.At - f.At).Length <= 0.5)).ToList();
        if (found.Count < 2)
        {
            return null;
        }
        // Pins run across the outward direction, so the order axis is the outward vector turned a
        // quarter.
        Vector along = found[0].Out;
        Vector order = new(along.Y, -along.X);

        Part part = new()
        {
            Kind = PartKind.EdgeConnector,
            Rows = found.Select(f => f.Side).Distinct().Count(),
            Pitch = Math.Round(Median(found.GroupBy(f => f.Side).SelectMany(g => { List<Finger> row = [.. g.OrderBy(f => f.At.X * order.X + f.At.Y * order.Y)]; return row.Zip(row.Skip(1), (a, b) => (b.At - a.At).Length); }).DefaultIfEmpty(2.54).ToList()), 3),
            Angle = Math.Round(Math.Atan2(order.Y, order.X) * 180 / Math.PI, 3),
            Name = NextName(project, PartKind.EdgeConnector)
        };

        foreach (Side side in new[] { Side.Top, Side.Bottom })
        {
            List<Finger> pads = found.Where(f => f.Side == side).OrderBy(f => f.At.X * order.X + f.At.Y * order.Y).ToList();
            for (int k = 0; k < pads.Count; k++)
            {
                // Top fingers are numbered from 1, bottom ones lettered from A.
                part.Pins.Add(new Pin { Number = side == Side.Top ? (k + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : Letter(k), X = Math.Round(pads[k].At.X, 3), Y = Math.Round(pads[k].At.Y, 3), Finger = side });
            }
        }
        project.Parts.Add(part);
        return new Placed(part, null, [], null);
    }

    /// <summary>The C64 port has 22 fingers a side; anything else is refused.</summary>
    public static string NotC64(Part part)
    {
        int top = part.Pins.Count(p => p.Finger == Side.Top);
        int bottom = part.Pins.Count(p => p.Finger == Side.Bottom);
        // Null means the part fits the port.
        return top != 22 || bottom != 22 ? $"{part.Name} has {top} fingers on the top and {bottom} on the bottom; the C64 expansion port has 22 a side." : null;
    }

    public static readonly string[] KindNames = ["IC", "Resistor", "Capacitor", "Diode", "Inductor", "Crystal", "Transistor", "Regulator", "Resistor network", "Connector", "Edge connector", "Other"];

    public static string KindName(PartKind kind) => KindNames[(int)kind];

    public static string Prefix(PartKind kind) => kind switch
    {
        PartKind.IC or PartKind.Regulator => "U",
        PartKind.Resistor => "R",
        PartKind.Capacitor => "C",
        PartKind.Diode => "D",
        PartKind.Inductor => "L",
        PartKind.Crystal => "Y",
        PartKind.Transistor => "Q",
        PartKind.ResistorNetwork => "RN",
        PartKind.Connector or PartKind.EdgeConnector => "J",
        _ => "X"
    };

    public static string NextName(PcbProject project, PartKind kind, Part except = null)
    {
        string prefix = Prefix(kind);
        // The first free number is used, so after removing R2 from R1 to R3 the next resistor is
        // R2.
        var taken = new HashSet<int>(project.Parts.Where(p => p != except).Select(p => System.Text.RegularExpressions.Regex.Match(p.Name, "^" + prefix + @"(\d+)$")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)));
        int k = 1;
        while (taken.Contains(k))
        {
            k++;
        }
        return prefix + k;
    }

    /// <summary>Part numbers in natural order: a plain word compare puts C10 before C2.</summary>
    public static int Compare(Part a, Part b) => ArchiveTools.Shared.Processing.NaturalComparer.Instance.Compare(a.Name, b.Name);

    /// <summary>
    /// Which part's pin sits on every hole; the first pin found on a hole keeps it.
    /// Fingers have no hole and are left out.
    /// </summary>
    public static (Part Part, Pin Pin)?[] PinsOfHoles(PcbProject project)
    {
        (Part, Pin)?[] taken = new (Part, Pin)?[project.Holes.Count];
        foreach (Part part in project.Parts)
        {
            foreach (Pin pin in part.Pins.Where(p => p.Finger is null))
            {
                if (HoleAt(project, pin.At) is int h)
                {
                    // The first pin found keeps the hole; later parts over it do not replace it.
                    taken[h] ??= (part, pin);
                }
            }
        }
        return taken;
    }

    /// <summary>Every part's fingers, paired with the part they belong to.</summary>
    public static List<(Part Part, Pin Pin)> FingerPins(PcbProject project) => project.Parts.SelectMany(part => part.Pins.Where(p => p.Finger is not null).Select(pin => (part, pin))).ToList();

    /// <summary>The nearest hole within reach of a point; null if it is not on one.</summary>
    public static int? HoleAt(PcbProject project, Point at)
    {
        int? matched = null;
        // The reach shrinks to each closer hole found, so the nearest one within PinReachMm wins.
        double reach = PinReachMm;
        for (int k = 0; k < project.Holes.Count; k++)
        {
            double away = (project.Holes[k].At - at).Length;
            if (away <= reach)
            {
                matched = k;
                reach = away;
            }
        }
        return matched;
    }

    /// <summary>Which drilled holes a person has put a via on.</summary>
    public static bool[] ViaHoles(PcbProject project) => project.Holes.Select(h => IsVia(project, h.At)).ToArray();

    /// <summary>Whether a via has been marked at this spot.</summary>
    public static bool IsVia(PcbProject project, Point at) => project.Vias.Any(v => (v.ToPoint() - at).Length <= 0.5);

    /// <summary>
    /// Places the part a traced area holds: an edge connector if the area encloses free
    /// fingers, otherwise the free holes inside it, with pin 1 on the hole the drag began on.
    /// </summary>
    public static Placed Place(PcbProject project, IReadOnlyList<Point> area, Point start)
    {
        // An enclosed free finger takes precedence over any holes in the same area.
        if (Edge(project, area) is { } edge)
        {
            return edge;
        }
        (Part Part, Pin Pin)?[] taken = PinsOfHoles(project);
        bool[] vias = ViaHoles(project);
        // Holes with a via or already under a pin are not candidates.
        List<int> inside = Enumerable.Range(0, project.Holes.Count).Where(i => !vias[i] && taken[i] is null && Near(area, project.Holes[i].At, AreaReachMm)).ToList();
        if (inside.Count == 0)
        {
            return Placed.Failed("No holes there: drag from the part's pin 1 across all its holes.");
        }
        // Pin 1 is the candidate hole closest to where the drag began.
        int first = inside.MinBy(i => (project.Holes[i].At - start).Length);
        if ((project.Holes[first].At - start).Length > StartReachMm)
        {
            return Placed.Failed("Begin the drag on the part's pin 1.");
        }
        if (inside.Count == 1)
        {
            return Placed.Failed("One hole is not a part: drag across all its holes.");
        }
        return Build(project, inside, first, null);
    }

    /// <summary>Takes a pin off a part and lays the part out again over the holes its other pins stand on.</summary>
    public static Placed Unpin(PcbProject project, Part part, Pin pin)
    {
        List<Pin> kept = part.Pins.Where(p => p != pin).ToList();
        if (kept.Count < 2)
        {
            return Placed.Failed(part.Name + " keeps two pins at least");
        }
        // Pin 1 is the one numbered 1, or failing that the lowest in natural order.
        Pin first = kept.FirstOrDefault(p => p.Number == "1") ?? kept.Min(NumberOrder);
        List<int?> holes = kept.Select(p => HoleAt(project, p.At)).ToList();
        if (holes.Any(h => h is null) || HoleAt(project, first.At) is not int start)
        {
            return Placed.Failed(part.Name + ": a pin has no hole");
        }
        // Two kept pins on one hole count once.
        return Build(project, holes.Select(h => h.Value).Distinct().ToList(), start, part);
    }

    /// <summary>
    /// Lays a part over the given holes with pin 1 on <paramref name="first"/>, seats its
    /// holes on the fitted pin places, and replaces <paramref name="was"/> if given.
    /// </summary>
    private static Placed Build(PcbProject project, List<int> inside, int first, Part was)
    {
        var holes = inside.Select(i => project.Holes[i].At).ToList();
        Point pin1 = project.Holes[first].At;
        Footprint model = Model(holes, pin1);
        if (model.Error is not null)
        {
            return Placed.Failed(model.Error);
        }
        (List<Point> places, List<int?> holeOf) = Lay(project, model, inside);
        // Holes within three quarters of a pitch of a place are counted, with the pitch at least
        // 2.54 mm.
        double reach = 0.75 * Math.Max(model.Pitch, 2.54);

        // A grid layout that leaves a hole unused or too few matched is taken as the holes stand.
        int filled = inside.Count(i => !holeOf.Contains(i) && places.Any(p => (project.Holes[i].At - p).Length <= reach));
        // A grid fit is dropped when a hole in the area sits near a place yet is left unmatched,
        // when fewer than two places match, or, when relaying an existing part, when any place
        // lacks a hole.
        if (model.Rows > 0 && (filled > 0 || holeOf.Count(h => h is not null) < 2) || model.Rows > 0 && was is not null && holeOf.Any(h => h is null))
        {
            model = AsTheyAre(holes, pin1, PartKind.Other, model.Along, new Vector(-model.Along.Y, model.Along.X));
            (places, holeOf) = Lay(project, model, inside);
        }
        Part part = new() { Kind = model.Kind, Rows = model.Rows, Pitch = Math.Round(model.Pitch, 3), Span = Math.Round(model.Span, 3), Drill = model.Kind == PartKind.Connector ? 1 : 0.8 };
        (int Pin, double Error) worst = Enumerable.Range(0, places.Count).
            Where(k => holeOf[k] is not null).
            Select(k => (k, (project.Holes[holeOf[k].Value].At - places[k]).Length)).
            DefaultIfEmpty((-1, 0)).
            MaxBy(w => w.Item2);
        // For a grid part the angle comes from the fitted first two places along a row, which the
        // fitting may have turned off the model axis; a two-row header's places alternate rows.
        int next = model.Kind == PartKind.Connector && model.Rows == 2 ? 2 : 1;
        Vector along = places.Count > next && model.Rows > 0 ? places[next] - places[0] : model.Along;
        part.Angle = Math.Round(Math.Atan2(along.Y, along.X) * 180 / Math.PI, 3);

        part.Kind = model.Kind;
        // A relaid part keeps its name only while its kind still takes the same prefix; otherwise
        // it gets a fresh one, not counting its old name as taken.
        part.Name = was is not null && Prefix(was.Kind) == Prefix(part.Kind) ? was.Name : NextName(project, part.Kind, was);
        part.Type = was?.Type ?? "";
        List<string> unfound = [];
        for (int k = 0; k < places.Count; k++)
        {
            Point at = places[k];
            Point rounded = new(Math.Round(at.X, 3), Math.Round(at.Y, 3));
            Hole hole = holeOf[k] is int h ? project.Holes[h] : null;
            if (hole is null)
            {
                unfound.Add(model.Numbers[k]);
                continue;
            }
            part.Pins.Add(new Pin { Number = model.Numbers[k], X = rounded.X, Y = rounded.Y });
            Seat(hole, rounded, part.Drill);
        }
        if (was is not null && project.Parts.IndexOf(was) is int index and >= 0)
        {
            project.Parts[index] = part;
        }
        else
        {
            project.Parts.Add(part);
        }
        // Only the worst pin is reported, and only past the allowed stand-off.
        string note = worst.Error <= OffMm ? null : $"{part.Name}: pin {model.Numbers[worst.Pin]} is {worst.Error:0.00} mm off.";
        return new Placed(part, null, unfound, note);
    }

    /// <summary>
    /// The footprint's places fitted onto the candidate holes, and the hole each place
    /// lands on. A footprint without rows already stands on its holes; otherwise the
    /// places are matched and refitted, at most four rounds, to the holes near them.
    /// </summary>
    private static (List<Point> Places, List<int?> HoleOf) Lay(PcbProject project, Footprint model, List<int> candidates)
    {
        List<Point> places = model.Places;
        if (model.Rows == 0)
        {
            // A layout without rows has its places exactly on candidate holes, so exact equality
            // finds them.
            return (places, places.Select(p => (int?)candidates.First(i => project.Holes[i].At == p)).ToList());
        }
        for (int round = 0; round < 4; round++)
        {
            List<int?> matched = Match(project, places, candidates);
            // The first round pulls every matched place toward its hole; later rounds use only
            // close matches so one stray hole cannot twist the whole part.
            List<Point?> targets = places.Select((p, k) => matched[k] is int h && (round == 0 || (project.Holes[h].At - p).Length <= OffMm) ? (Point?)project.Holes[h].At : null).ToList();
            // With fewer than two close matches, all matches are used again, since one point fixes
            // no rotation.
            if (targets.Count(t => t.HasValue) < 2)
            {
                targets = places.Select((p, k) => matched[k] is int h ? (Point?)project.Holes[h].At : null).ToList();
            }
            if (targets.Count(t => t.HasValue) < 2)
            {
                break;
            }
            places = Fit(places, targets);
        }
        return (places, Match(project, places, candidates));
    }

    /// <summary>Puts every hole under its part's pin, adding a hole where a pin has none near.</summary>
    public static void Seat(PcbProject project)
    {
        foreach (Part part in project.Parts)
        {
            foreach (Pin pin in part.Pins.Where(p => p.Finger is null))
            {
                // A pin takes the closest hole within a millimetre, or gets a new hole of its
                // part's drill.
                Hole hole = project.Holes.Where(h => (h.At - pin.At).Length <= MatchMm).MinBy(h => (h.At - pin.At).Length);
                if (hole is not null)
                {
                    Seat(hole, pin.At, part.Drill);
                }
                else
                {
                    project.Holes.Add(new Hole { X = pin.X, Y = pin.Y, Size = part.Drill });
                }
            }
        }
    }

    /// <summary>Moves a hole onto its pin, through both sides; a hole of the default size takes the part's drill.</summary>
    private static void Seat(Hole hole, Point at, double drill)
    {
        hole.X = at.X;
        hole.Y = at.Y;
        hole.Only = null;
        // Only a hole still at the default size takes the part's drill; a hole with its own
        // measured size keeps it.
        if (Math.Abs(hole.Size - HoleFinder.FilledMm) < 1e-6)
        {
            hole.Size = drill;
        }
    }

    /// <summary>Each place's hole: the closest place-and-hole pairs within reach are matched first, every hole at most once.</summary>
    private static List<int?> Match(PcbProject project, IReadOnlyList<Point> places, IReadOnlyList<int> candidates)
    {
        List<int?> matched = new(places.Select(_ => (int?)null));
        List<(int Place, int Hole, double Away)> pairs = [];
        for (int k = 0; k < places.Count; k++)
        {
            foreach (int h in candidates)
            {
                double away = (project.Holes[h].At - places[k]).Length;
                if (away <= MatchMm)
                {
                    pairs.Add((k, h, away));
                }
            }
        }
        HashSet<int> used = [];
        // Taking the closest pairs first lets each place keep its nearest free hole and stops two
        // places sharing a hole.
        foreach ((int place, int hole, double _) in pairs.OrderBy(p => p.Away))
        {
            if (matched[place] is null && !used.Contains(hole))
            {
                matched[place] = hole;
                used.Add(hole);
            }
        }
        return matched;
    }

    /// <summary>Turns and slides the places as one so they best cover their targets.</summary>
    private static List<Point> Fit(IReadOnlyList<Point> places, IReadOnlyList<Point?> targets)
    {
        // Rotation and shift are fitted without scaling, so the pitch measured by the model is
        // kept.
        List<(Point From, Point To)> pairs = places.Zip(targets).Where(p => p.Second.HasValue).Select(p => (p.First, p.Second.Value)).ToList();
        Point from = new(pairs.Average(p => p.From.X), pairs.Average(p => p.From.Y));
        Point to = new(pairs.Average(p => p.To.X), pairs.Average(p => p.To.Y));
        double dot = 0, cross = 0;
        foreach ((Point a, Point b) in pairs)
        {
            Vector g = a - from, h = b - to;
            dot += g.X * h.X + g.Y * h.Y;
            cross += g.X * h.Y - g.Y * h.X;
        }
        // The angle from the summed dot and cross products of centred pairs is the least-squares
        // rotation of the places onto their targets.
        double angle = pairs.Count > 1 ? Math.Atan2(cross, dot) : 0;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return places.Select(p =>
        {
            Vector d = p - from;
            return new Point(to.X + d.X * cos - d.Y * sin, to.Y + d.X * sin + d.Y * cos);
        }).ToList();
    }

    /// <summary>A footprint that carries only an error.</summary>
    private static Footprint Failed(string error) => new(PartKind.Other, 0, 0, 0, new Vector(1, 0), [], [], error);

    /// <summary>
    /// Orients the holes on a fit to their own layout: the axis the part runs along fixes
    /// the rotation, the holes along it are rows, two rows the width of a package apart is a
    /// dual-in-line package, two rows one grid step apart is a connector, and two holes are
    /// a two-terminal part. Any other layout is kept as the holes stand.
    /// </summary>
    private static Footprint Model(List<Point> holes, Point pin1)
    {
        double turn = Turn(holes);
        Vector u(double turn) => new(Math.Cos(turn), Math.Sin(turn));
        Vector v(double turn) => new(-u(turn).Y, u(turn).X);

        if (holes.Count == 2)
        {
            Point far = holes.First(h => h != pin1);
            Vector along = far - pin1;
            double pitch = Snap(along.Length);
            along.Normalize();
            // Two holes 7 mm or more apart are taken as a resistor, closer ones as a capacitor.
            return new Footprint(pitch >= 7 ? PartKind.Resistor : PartKind.Capacitor, 1, pitch, 0, along, [pin1, pin1 + along * pitch], ["1", "2"], null);
        }
        else
        {
            Rowed best = Best(holes, pin1, u(turn), v(turn));

            // Refine the turn by fitting a line through each row, then read the rows again.
            for (int iteration = 0; iteration < 3; iteration++)
            {
                // Each row's slope is a least-squares line of its across offsets on its along
                // offsets, pooled over both rows.
                double cross = 0, spread = 0;
                foreach (List<Point> row in new[] { best.Own, best.Partner }.OfType<List<Point>>().Where(r => r.Count >= 2))
                {
                    List<double> x = row.Select(h => (h - pin1) * best.Along).ToList(), y = row.Select(h => (h - pin1) * best.Across).ToList();
                    double mx = x.Average(), my = y.Average();
                    cross += x.Zip(y, (p, q) => (p - mx) * (q - my)).Sum();
                    spread += x.Sum(p => (p - mx) * (p - mx));
                }
                // A row whose holes share one along position has no slope to fit; the turn is
                // kept.
                if (spread < 1e-9)
                {
                    break;
                }
                // The pooled slope gives the small angle by which the axis is turned onto the
                // rows.
                double angle = Math.Atan(cross / spread);
                Vector turned = best.Along * Math.Cos(angle) + best.Across * Math.Sin(angle);
                turn = Math.Atan2(turned.Y, turned.X);
                // Only the axis matters, not which way it faces, so the turn is brought to within
                // 45 degrees of zero.
                turn -= Math.Round(turn / (Math.PI / 2)) * (Math.PI / 2);
                best = Best(holes, pin1, u(turn), v(turn));
            }
            Vector along = best.Along, across = best.Across;
            if (best.Partner is null && best.Own.Count < holes.Count)
            {
                return AsTheyAre(holes, pin1, holes.Count == 3 ? PartKind.Transistor : PartKind.Other, along, across);
            }
            List<List<Point>> rows = best.Partner is not null ? [best.Own, best.Partner] : [best.Own];
            List<Point> inRows = rows.SelectMany(r => r).ToList();
            List<double> offsets = inRows.Select(h => (h - pin1) * along).ToList();
            double behind = offsets.Min(), before = offsets.Max();
            // Holes on both sides of pin 1 along the axis mean pin 1 is in the middle of a row,
            // which no numbering here starts from.
            if (behind < -RowMm && before > RowMm)
            {
                return Failed("Pin 1 is not at the end of a row.");
            }
            // With every hole behind pin 1, the axis is flipped so the pins count forward from it.
            if (before <= RowMm)
            {
                along = -along;
            }
            List<double> ahead = inRows.Select(h => (h - pin1) * along).Where(d => d > RowMm).ToList();
            List<double> gaps = rows.SelectMany(r => Gaps(r.Select(h => (h - pin1) * along).Order().ToList())).ToList();
            double pitchAlong = Snap(gaps.Count > 0 ? Median(gaps) : ahead.DefaultIfEmpty(2.54).Min());
            // The step count spans from pin 1 to the farthest hole, so a row with a skipped hole
            // still gets a place there, which is later reported unfound.
            int steps = (int)Math.Round(ahead.DefaultIfEmpty(0).Max() / pitchAlong) + 1;
            // The partner row; null means a single row.
            List<Point> partner = best.Partner;

            // A single row is numbered along it; a dual-in-line package runs back down its second row.
            if (partner is null)
            {
                List<Point> places = Enumerable.Range(0, steps).Select(k => pin1 + along * (k * pitchAlong)).ToList();
                return new Footprint(steps == 3 ? PartKind.Transistor : PartKind.Connector, 1, pitchAlong, 0, along, places, Numbered(places.Count), null);
            }
            // The second row lies on whichever side of pin 1 its holes sit on average.
            Vector away = partner.Average(h => (h - pin1) * across) > 0 ? across : -across;
            double rowSpan = best.Span;
            List<Point> bothRows = new();
            for (int k = 0; k < steps; k++)
            {
                bothRows.Add(pin1 + along * (k * pitchAlong));
                bothRows.Add(pin1 + along * (k * pitchAlong) + away * rowSpan);
            }
            // A dual-in-line package counts down its first row and back up its second, so with 4
            // steps the numbers are 1 to 4 then 5 to 8 going back.
            if (best.Dip)
            {
                List<Point> dip = new();
                for (int k = 0; k < steps; k++)
                {
                    dip.Add(bothRows[2 * k]);
                }
                for (int k = steps - 1; k >= 0; k--)
                {
                    dip.Add(bothRows[2 * k + 1]);
                }
                return new Footprint(PartKind.IC, 2, pitchAlong, rowSpan, along, dip, Numbered(dip.Count), null);
            }
            // A two-row connector numbers alternately across: odd numbers on pin 1's row, even
            // ones on the other.
            return new Footprint(PartKind.Connector, 2, pitchAlong, rowSpan, along, bothRows, Numbered(bothRows.Count), null);
        }
    }

    /// <summary>The better of the two readings along either axis: the one that puts more holes in rows, then the wider span.</summary>
    private static Rowed Best(List<Point> holes, Point pin1, Vector u, Vector v) => new[] { Pair(holes, pin1, u, v), Pair(holes, pin1, v, u) }.OrderByDescending(p => p.Own.Count + (p.Partner?.Count ?? 0)).ThenByDescending(p => p.Span).First();

    private static List<string> Numbered(int count) => Enumerable.Range(1, count).Select(k => k.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();

    private static Rowed Pair(List<Point> holes, Point pin1, Vector along, Vector across)
    {
        List<List<Point>> rows = Rows(holes, pin1, along, across);
        List<Point> own = rows.First(r => r.Contains(pin1));
        List<Point> second = null;
        double span = 0;
        bool dip = false;
        foreach (List<Point> row in rows.Where(r => r != own && r.Count >= 2))
        {
            double apart = Math.Abs(row.Average(h => (h - pin1) * across));
            // A row counts as a package's width if its average offset is within 0.5 mm of one of
            // the standard spans; zero means none matched.
            double width = DipSpans.FirstOrDefault(s => Math.Abs(s - apart) <= 0.5);
            // Rows neither a package width nor one 2.54 mm grid step apart are not a partner.
            if (width == 0 && Math.Abs(apart - 2.54) > OffMm)
            {
                continue;
            }
            // The partner is the row with most holes, and at equal counts a package width wins
            // over a grid step.
            if (second is null || row.Count > second.Count || (row.Count == second.Count && width > 0 && !dip))
            {
                second = row;
                (span, dip) = width > 0 ? (width, true) : (2.54, false);
            }
        }
        return new Rowed(along, across, own, second, span, dip);
    }

    /// <summary>
    /// The holes as they stand: pin 1 first, then the rest row by row across the axis and
    /// along it within a row.
    /// </summary>
    private static Footprint AsTheyAre(List<Point> holes, Point pin1, PartKind kind, Vector along, Vector across)
    {
        // Rounding the across offset into tolerance-sized bands groups holes into rows before
        // sorting along each.
        List<Point> rest = holes.Where(h => h != pin1).OrderBy(h => Math.Round((h - pin1) * across / RowMm)).ThenBy(h => (h - pin1) * along).ToList();
        List<Point> places = [pin1, .. rest];
        return new Footprint(kind, 0, 0, 0, along, places, Numbered(places.Count), null);
    }

    /// <summary>The holes in rows: those near on the across axis.</summary>
    private static List<List<Point>> Rows(List<Point> holes, Point pin1, Vector along, Vector across)
    {
        List<List<Point>> rows = [];
        foreach (Point h in holes.OrderBy(h => (h - pin1) * across))
        {
            // Rows are compared with their first hole, so a row drifts no farther than the
            // tolerance from where it began.
            if (rows.Count > 0 && Math.Abs((h - pin1) * across - (rows[^1][0] - pin1) * across) <= RowMm)
            {
                rows[^1].Add(h);
            }
            else
            {
                rows.Add([h]);
            }
        }
        return rows;
    }

    private static double Turn(List<Point> holes)
    {
        double cos = 0, sin = 0;
        foreach (Point h in holes)
        {
            Vector to = holes.Where(o => o != h).MinBy(o => (o - h).Length) - h;
            // Multiplying the angle by four makes directions a quarter turn apart count alike, so
            // rows and columns of a grid agree instead of cancelling. Nearer neighbours weigh
            // more, and the 0.1 floor keeps two coincident holes from dividing by zero.
            double angle = Math.Atan2(to.Y, to.X) * 4, weight = 1 / Math.Max(to.Length, 0.1);
            cos += Math.Cos(angle) * weight;
            sin += Math.Sin(angle) * weight;
        }
        // Dividing by four undoes the multiplication, giving one axis of the grid.
        return Math.Atan2(sin, cos) / 4;
    }

    /// <summary>The gaps along a row; a wider gap is the shortest one doubled, or more.</summary>
    private static IEnumerable<double> Gaps(List<double> along)
    {
        List<double> steps = along.Zip(along.Skip(1), (a, b) => b - a).Where(d => d > RowMm).ToList();
        if (steps.Count == 0)
        {
            yield break;
        }
        double shortest = steps.Min();
        foreach (double d in steps)
        {
            // Dividing by the whole number of shortest steps a gap holds turns a skipped hole into
            // a single pitch: 2.54 and 5.08 both give 2.54.
            yield return d / Math.Max(1, Math.Round(d / shortest));
        }
    }

    private static readonly double[] DipSpans = [7.62, 10.16, 15.24, 22.86];

    private static double Median(List<double> values)
    {
        var sorted = values.Order().ToList();
        // For an even count this takes the upper of the two middle values.
        return sorted[sorted.Count / 2];
    }

    /// <summary>A dimension within reach of a 0.05inch step is that step, not its own measurement.</summary>
    private static double Snap(double mm)
    {
        // The step is 1.27 mm, and a measurement within the stand-off of a nonzero step snaps to
        // it: 2.6 becomes 2.54.
        double step = Math.Round(mm / 1.27) * 1.27;
        return step > 0 && Math.Abs(step - mm) <= OffMm ? Math.Round(step, 3) : Math.Round(mm, 3);
    }

    /// <summary>Inside the outline, or within reach of one of its sides.</summary>
    internal static bool Near(IReadOnlyList<Point> area, Point p, double reach)
    {
        bool inside = false;
        for (int i = 0, j = area.Count - 1; i < area.Count; j = i++)
        {
            Point a = area[i], b = area[j];
            // A crossing test on a horizontal ray: each edge spanning the point's height and lying
            // to its right flips inside.
            if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }
        if (inside)
        {
            return true;
        }
        for (int i = 0, j = area.Count - 1; i < area.Count; j = i++)
        {
            if (Distance(p, area[j], area[i]) <= reach)
            {
                return true;
            }
        }
        return false;
    }

    internal static double Distance(Point p, Point a, Point b)
    {
        Vector v = b - a;
        // The projection is clamped to the segment, so beyond an end the distance is to that end.
        double t = v.LengthSquared == 0 ? 0 : Math.Clamp((p - a) * v / v.LengthSquared, 0, 1);
        return (p - (a + v * t)).Length;
    }

    /// <summary>The four corners of the box round a part's pins, turned with the part; empty for a part without pins.</summary>
    public static List<Point> Frame(Part part)
    {
        if (Extent(part) is not ({ } corner, { } along, { } across, var behind, var before, var beneath, var over))
        {
            return [];
        }
        (double X, double Y)[] corners = [(behind, beneath), (before, beneath), (before, over), (behind, over)];
        return corners
            .Select(c => corner + along * c.X + across * c.Y)
            .ToList();
    }

    /// <summary>The smallest part whose box holds the point, or null.</summary>
    public static Part Under(PcbProject project, Point at) => project.Parts
        .Select(part => (Part: part, Extent: Extent(part)))
        .Where(p => p.Extent is { } e && (at - e.Corner) * e.Along is var x && x >= e.Behind && x <= e.Before && (at - e.Corner) * e.Across is var y && y >= e.Beneath && y <= e.Over)
        .OrderBy(p => (p.Extent.Value.Before - p.Extent.Value.Behind) * (p.Extent.Value.Over - p.Extent.Value.Beneath))
        .Select(p => p.Part)
        .FirstOrDefault();

    /// <summary>
    /// The box round a part's pins in the part's own axes, measured from its first pin.
    /// </summary>
    /// <returns>Corner, along, across, and the bounds along and across; null for a part without pins.</returns>
    private static (Point Corner, Vector Along, Vector Across, double Behind, double Before, double Beneath, double Over)? Extent(Part part)
    {
        if (part.Pins.Count == 0)
        {
            return null;
        }
        double angle = part.Angle * Math.PI / 180;
        Vector along = new(Math.Cos(angle), Math.Sin(angle)), across = new(-along.Y, along.X);
        Point corner = part.Pins[0].At;
        List<double> x = part.Pins.Select(p => (p.At - corner) * along).ToList(), y = part.Pins.Select(p => (p.At - corner) * across).ToList();
        // The box is measured from the first pin and padded by the frame room on every side.
        return (corner, along, across, x.Min() - FrameMm, x.Max() + FrameMm, y.Min() - FrameMm, y.Max() + FrameMm);
    }

    /// <summary>Moves a part's pins, turning its angle with the move of its first pin.</summary>
    public static void Move(Part part, Func<Point, Point?> move)
    {
        double turn = part.Angle * Math.PI / 180;
        Point first = part.Pins.Count > 0 ? part.Pins[0].At : new Point(0, 0);
        // Moving a point one unit along the axis with the first pin gives the new angle; a move
        // that rejects either point keeps the old angle.
        if (move(first) is { } next && move(first + new Vector(Math.Cos(turn), Math.Sin(turn))) is { } axis)
        {
            part.Angle = Math.Round(Math.Atan2(axis.Y - next.Y, axis.X - next.X) * 180 / Math.PI, 3);
        }
        foreach (Pin pin in part.Pins)
        {
            if (move(pin.At) is { } at)
            {
                pin.X = Math.Round(at.X, 3);
                pin.Y = Math.Round(at.Y, 3);
            }
        }
    }

    /// <summary>The signal on each of the C64 expansion port's 44 fingers.</summary>
    public static readonly IReadOnlyDictionary<string, string> C64Signals = new Dictionary<string, string>
    {
        ["1"] = "GND", ["2"] = "+5V", ["3"] = "+5V", ["4"] = "/IRQ", ["5"] = "R/W", ["6"] = "DOTCLK", ["7"] = "/IO1", ["8"] = "/GAME", ["9"] = "/EXROM", ["10"] = "/IO2", ["11"] = "/ROML", ["12"] = "BA", ["13"] = "/DMA", ["14"] = "D7", ["15"] = "D6", ["16"] = "D5", ["17"] = "D4", ["18"] = "D3", ["19"] = "D2", ["20"] = "D1", ["21"] = "D0", ["22"] = "GND",
        ["A"] = "GND", ["B"] = "/ROMH", ["C"] = "/RESET", ["D"] = "/NMI", ["E"] = "PHI2", ["F"] = "A15", ["H"] = "A14", ["J"] = "A13", ["K"] = "A12", ["L"] = "A11", ["M"] = "A10", ["N"] = "A9", ["P"] = "A8", ["R"] = "A7", ["S"] = "A6", ["T"] = "A5", ["U"] = "A4", ["V"] = "A3", ["W"] = "A2", ["X"] = "A1", ["Y"] = "A0", ["Z"] = "GND"
    };

    private static readonly Comparer<Pin> NumberOrder = Comparer<Pin>.Create((a, b) => ArchiveTools.Shared.Processing.NaturalComparer.Instance.Compare(a.Number, b.Number));

    /// <summary>A part's layout: its kind, rows, pitch, span and pin places with their numbers, or an error.</summary>
    private sealed record Footprint(PartKind Kind, int Rows, double Pitch, double Span, Vector Along, List<Point> Places, List<string> Numbers, string Error);

    /// <param name="Own">The row pin 1 is in.</param>
    /// <param name="Partner">The second row a package's width or one grid step away, if there is one.</param>
    private sealed record Rowed(Vector Along, Vector Across, List<Point> Own, List<Point> Partner, double Span, bool Dip);
}
