using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using ArchiveTools.Shared.Processing;
using PcbTrace.Infrastructure;
using PcbTrace.Processing;

namespace PcbTrace.Model;
/// <summary>The schematic (<c>.kicad_sch</c>) for the nets the board was read in from.</summary>
public static partial class KiCadSchematic
{
    /// <summary>A plain box symbol for a part without one of its own, its pins down both sides; made once
    /// for each footprint and pin layout.</summary>
    private static Symbol Box(Part part, Dictionary<string, (string, Symbol)> boxes)
    {
        // Pins in natural order; an edge connector's two sides become the box's two sides.
        var pins = part.Pins.Select(p => p.Number).ToList().Order(NaturalComparer.Instance).ToList();
        // Edge connectors with two finger sides put the top fingers left and the bottom fingers
        // right. Two-row connectors alternate, so pins 1,3,5 go left and 2,4,6 go right. Other
        // two-row parts run down the left and back up the right, so the second half is reversed.
        // Anything else splits in halves, the left taking the odd one: 7 pins give 4 left and 3
        // right.
        var (left, right) = part.Kind == PartKind.EdgeConnector && part.Pins.Select(p => p.Finger).Distinct().Count() == 2
            ? (part.Pins.Where(p => p.Finger == Side.Top).Select(p => p.Number).ToList(),
               part.Pins.Where(p => p.Finger.GetValueOrDefault() == Side.Bottom).Select(p => p.Number).ToList())
            : part.Rows == 2 && part.Kind == PartKind.Connector ? (pins.Where((_, k) => k % 2 == 0).ToList(), pins.Where((_, k) => k % 2 == 1).ToList())
            : part.Rows == 2 ? (pins.Take((pins.Count + 1) / 2).ToList(), pins.Skip((pins.Count + 1) / 2).Reverse().ToList())
            : (pins.Take((pins.Count + 1) / 2).ToList(), pins.Skip((pins.Count + 1) / 2).ToList());
        var footprint = KiCadPcb.FootprintName(part); var module = footprint[(footprint.IndexOf(':') + 1)..];
        var sides = string.Join(",", left) + "|" + string.Join(",", right);
        var name = module;                      // the same module with another pin layout gets a numbered name
        var suffix = 2;
        while (boxes.TryGetValue(name, out var known) && known.Item1 != sides) name = $"{module}_{suffix++}";
        // An existing box with this name already has the same layout, so it is reused rather than
        // built again.
        if (boxes.TryGetValue(name, out var existing)) return existing.Item2;
        var rows = Math.Max(left.Count, right.Count);
        // This keeps the pin rows on the 2.54 grid and roughly centred on the origin. For 5 rows,
        // top = 5.08 and bottom = -7.62, with pins at 5.08 down to -5.08. The rectangle runs from
        // top + 2.54 = 7.62 to -7.62.
        double top = Math.Floor((rows - 1) / 2.0) * Grid, bottom = top - rows * Grid;
        var box = Sx.List(Sx.Word("symbol"), Sx.Str(name + "_0_1"),
            Sx.List(Sx.Word("rectangle"), Sx.List(Sx.Word("start"), Sx.Word("-5.08"), Sx.Word(Num(top + Grid))),
                Sx.List(Sx.Word("end"), Sx.Word("5.08"), Sx.Word(Num(bottom))), Sx.List(Sx.Word("stroke"),
                Sx.List(Sx.Word("width"), Sx.Word("0.254")), Sx.List(Sx.Word("type"), Sx.Word("default"))),
                Sx.List(Sx.Word("fill"), Sx.List(Sx.Word("type"), Sx.Word("background")))));
        var pads = Sx.List(Sx.Word("symbol"), Sx.Str(name + "_1_1"));
        // Pin k on each side sits k grid steps below top, so the left and right rows line up.
        pads.Items.AddRange(left.Select((n, k) => PinAt(n, 90, 7.62, top - k * Grid)));
        pads.Items.AddRange(right.Select((n, k) => PinAt(n, 270, 7.62, top - k * Grid)));
        Sx Property(string key, string value, double y, bool hide) => Sx.List(Sx.Word("property"),
            Sx.Str(key), Sx.Str(value), Sx.List(Sx.Word("at"), Sx.Word("0"), Sx.Word(Num(y)), Sx.Word("0")), Effects(hide));
        var tree = Sx.List(Sx.Word("symbol"), Sx.Str("PCB_Trace:" + name),
            Sx.List(Sx.Word("pin_names"), Sx.List(Sx.Word("offset"), Sx.Word("1.016")), Sx.Word("hide")), Sx.List(Sx.Word("exclude_from_sim"), Sx.Word("no")),
            Sx.List(Sx.Word("in_bom"), Sx.Word("yes")), Sx.List(Sx.Word("on_board"), Sx.Word("yes")),
            Property("Reference", Parts.Prefix(part.Kind), top + Grid + Fine, false),
            Property("Value", name, bottom - Fine, false),
            Property("Footprint", "", 0, true), Property("Datasheet", "", 0, true), Property("Description", "", 0, true), box, pads);
        var made = new Symbol { Id = "PCB_Trace:" + name, Tree = tree, Pins = Symbol.PinsOfTree(tree) };
        boxes[name] = (sides, made); return made;
    }

    /// <summary>The pins of one unit grouped by the point their circuit-facing ends share, each group
    /// with the first net any of its pins is on.</summary>
    private static List<Spot> Spots(Symbol symbol, int unit, Dictionary<string, string> netOf) =>
        symbol.PinsOf(unit).GroupBy(p => (Math.Round(p.End.X, 3), Math.Round(p.End.Y, 3)))
            .Select(g => { var pins = g.OrderBy(p => p.Hidden).ToList(); return new Spot(pins[0], pins,
                pins.Select(p => netOf.GetValueOrDefault(p.Number)).FirstOrDefault(n => n != null)); }).ToList();
    /// <summary>Unit vector from a pin's end into its body, snapped to a whole grid step.</summary>
    private static Vector Outward(double angle)
    {
        var radians = angle * Math.PI / 180;
        // Rounding snaps each component to -1, 0 or 1, so the vectors can be compared exactly for
        // equality in Stub. The Y sign follows the sheet, where Y points down.
        return new Vector(-Math.Round(Math.Cos(radians)), Math.Round(Math.Sin(radians)));
    }

    /// <summary>A point of a symbol's library frame, turned, on the sheet, where Y points down.</summary>
    private static Point OnSheet(Point origin, Point library, int turn = 0) => origin + (Vector)Turned(library, turn);

    private static Point Turned(Point library, int turn)
    {
        // This is a counter-clockwise turn in the library frame, done before Y is flipped.
        var (x, y) = turn switch { 90 => (-library.Y, library.X), 180 => (-library.X, -library.Y),
            270 => (library.Y, -library.X), _ => (library.X, library.Y) };
        // Library Y points up and sheet Y points down.
        return new Point(x, -y);
    }
    /// <summary>The body's extent once the symbol is turned – name and value are drawn against it.</summary>
    private static Rect TurnedBody(Symbol symbol, int unit, int turn)
    {
        var body = symbol.Body(unit);
        // Turning can swap which corner is top-left, so the rectangle is rebuilt from its two
        // corners.
        return new Rect(Turned(body.TopLeft, turn), Turned(body.BottomRight, turn));
    }
    /// <summary>
    /// This is a rough width of 1.1 mm a character plus 1 mm: "VCC" takes 4.3 mm.
    /// </summary>
    private static double TextLength(string text) => text.Length * 1.1 + 1;
    /// <summary>The part's outline on the sheet, with its fields and the labels or power symbols at its pins.
    /// <paramref name="bare"/>: pin numbers whose labels are left out, and so take no room.</summary>
    private static Rect Extent(Symbol symbol, int unit, Dictionary<string, string> netOf, Part part, int turn = 0,
        IReadOnlySet<string>? bare = null, Func<string, Symbol?>? power = null)
    {
        var rect = TurnedBody(symbol, unit, turn);
        // A group of pins is skipped if any of its pins is bare, or if it has no net.
        foreach (var spot in Spots(symbol, unit, netOf)) if (spot.Net != null && (bare == null || !bare.Overlaps(spot.Pins.Select(p => p.Number))))
            rect.Union(StubArea(OnSheet(default, spot.Pin.End, turn), Outward(spot.Pin.Angle + turn), spot.Net, power?.Invoke(spot.Net) != null, Stub(symbol, unit, netOf, spot, turn, power)));
        foreach (var area in Boxes(symbol, unit, part, turn)) rect.Union(area);
        return rect;
    }

    /// <summary>How far a power symbol's stub reaches out from its pin: past the names of the labels on
    /// the pins right beside it that point the same way, on the 2.54 mm grid.</summary>
    private static double Stub(Symbol symbol, int unit, Dictionary<string, string> netOf, Spot spot, int turn, Func<string, Symbol?>? power)
    {
        // A pin with no net, or whose net has no power symbol, keeps the plain one-grid stub.
        if (spot.Net is not { } net || power?.Invoke(net) is not { } powerSymbol) return Grid;
        var body = powerSymbol.Body(1);
        var outward = Outward(spot.Pin.Angle + turn);
        // A power symbol that reaches no farther than a millimetre to either side keeps the plain stub.
        if (Math.Max(Math.Max(-body.Left, body.Right), PowerNameHalf(outward, net)) <= 1) return Grid;
        var end = OnSheet(default, spot.Pin.End, turn);
        var far = 0.0;
        foreach (var other in Spots(symbol, unit, netOf))
        {
            // Only neighbours that carry a text label and point the same way can collide with this
            // power symbol's name.
            if (other.Net is not { } otherNet || power!.Invoke(otherNet) != null || Outward(other.Pin.Angle + turn) != outward) continue;
            var along = OnSheet(default, other.Pin.End, turn) - end;
            // Only pins straight beside this one, not ahead of or behind it.
            if (Math.Abs(Vector.Multiply(along, outward)) > 0.01) continue;
            // A length of 0 is this pin itself. Anything beyond one grid step, plus tolerance, is
            // not an adjacent pin.
            if (along.Length < 0.01 || along.Length > 2.55) continue;
            far = Math.Max(far, TextLength(otherNet));
        }
        // For example, a neighbour label 6.5 mm long gives (2.54 + 6.5) / 2.54 = 3.56, which
        // rounds up to 4 steps, or 10.16 mm.
        return far == 0 ? Grid : Math.Ceiling((Grid + far) / Grid) * Grid;
    }

    /// <summary>Half the room a power symbol's name takes across the direction it points.</summary>
    private static double PowerNameHalf(Vector toward, string net) => toward.X == 0 ? Math.Max(1.5, TextLength(net) / 2) : 1.5;

    /// <summary>The room a pin's label, or its power symbol at the end of a <paramref name="stub"/>, takes.</summary>
    private static Rect StubArea(Point end, Vector outward, string net, bool power, double stub = Grid)
    {
        if (!power)
        {
            var to = end + outward * (Grid + TextLength(net));
            // The label starts half a grid step out from the pin end.
            var reserve = new Vector(Math.Abs(outward.Y), Math.Abs(outward.X)) * 1.5; // glyph height across the direction
            return new Rect(end + outward * Fine + reserve, to - reserve);
        }
        var area = PowerArea(end + outward * stub, outward, net);
        // This stretches the area back to half a grid step from the pin, so the stub wire is
        // counted too.
        area.Union(end + outward * Fine);
        return area;
    }

    /// <summary>The room a power symbol and its name take where it stands.</summary>
    private static Rect PowerArea(Point at, Vector toward, string net)
    {
        var upright = toward.X != 0;
        // The name adds its length along the direction only when the direction is horizontal.
        // Otherwise it adds 1 mm.
        var along = PowerValueMm + (upright ? TextLength(net) : 1);
        var across = PowerNameHalf(toward, net);
        var reserve = new Vector(Math.Abs(toward.Y), Math.Abs(toward.X)) * across;
        return new Rect(at + reserve, at + toward * along - reserve);
    }

    /// <summary>The parts to lay out, in natural order of their names, and for each part its pins' nets
    /// by pin number – null where a pin is on no net.</summary>
    private static (List<Part> Working, Dictionary<Part, Dictionary<string, string>> Nets) PinNets(PcbProject project, NetsFound? nets,
        IReadOnlyDictionary<Part, Symbol> symbols)
    {
        var names = nets == null ? [] : Workbench.NetNames(project, nets);
        var working = symbols.Keys.OrderBy(p => p.Name, NaturalComparer.Instance).ToList();
        // A negative net index means the pin is on no net. ToDictionary throws if a part has two
        // pins with the same number.
        return (working, working.ToDictionary(p => p, p => p.Pins.ToDictionary(pin => pin.Number, pin =>
            KiCadPcb.NetOfPin(project, nets, pin) is var n && n >= 0 ? names[n] : null)));
    }

    /// <summary>The parts with their symbols laid out on the smallest sheet they fit on.</summary>
    public static Laid Arrange(PcbProject project, NetsFound? nets, Chosen symbols)
    {
        var (working, netOf) = PinNets(project, nets, symbols);
        return Laying(working, symbols, netOf).Sheet;
    }

    /// <summary>The first of <see cref="Papers"/> the laid out parts fit on, laid out on it again as the
    /// shortest layout; when none will do, laid out without a height limit on a sheet of their own size.</summary>
    private static (Laid Sheet, string Paper, double Width, double Height) Laying(IReadOnlyList<Part> parts, Chosen symbols,
        Dictionary<Part, Dictionary<string, string>> netOf)
    {
        foreach (var (paper, small, large) in Papers)
        {
            // The first pass lays out with the paper's height limit only to find out whether the
            // result fits this paper. The second pass, on the paper that fits, asks for the
            // shortest layout.
            if (Sheet(Arrange(parts, symbols, netOf, large - 40 - TitleBlock, symbols.Power, false, symbols.Flag).Used).Paper == paper)
                return (Arrange(parts, symbols, netOf, large - 40 - TitleBlock, symbols.Power, true, symbols.Flag), paper, small, large);
        }
        // No paper fits, so there is no height limit and the sheet is sized to the drawing.
        var laid = Arrange(parts, symbols, netOf, null, symbols.Power, true, symbols.Flag);
        var (name, width, height) = Sheet(laid.Used);
        return (laid, name, width, height);
    }

    /// <summary>The smallest paper the drawing fits on inside its margins; otherwise a user size that
    /// fits it, no smaller than the largest paper and <see cref="MostMm"/> at most, with 20 mm a margin all round.</summary>
    private static (string Paper, double Width, double Height) Sheet(Rect used)
    {
        foreach (var (paper, small, large) in Papers) if (used.Width <= small - 40 && used.Height <= large - 40 - TitleBlock) return (paper, small, large);
        var last = Papers[^1];
        // With 20 mm margins on each side plus the title block, the size is clamped between the
        // largest paper and MostMm. For example, a drawing 500 mm wide needs 540 mm, unless that
        // is under the last paper's width or over MostMm.
        return ("User", Math.Min(MostMm, Math.Ceiling(Math.Max(last.Width, used.Width + 40))), Math.Min(MostMm, Math.Ceiling(Math.Max(last.Height, used.Height + 40 + TitleBlock))));
    }

    /// <summary>Rounds up to the 2.54 mm grid.</summary>
    private static double Snap(double v) => Math.Round(Math.Ceiling(Math.Round(v / Grid, 6)) * Grid, 2);

    /// <summary>Ground net names.</summary>
    [GeneratedRegex(@"^([AD]?GND\w*|0V|V(SS|EE)\w*)$", RegexOptions.IgnoreCase)]
    private static partial Regex Ground();
    /// <summary>
    /// This matches supply and ground names such as +5V, 3.3V, -12V2, AGND, VCC or 0V.
    /// </summary>
    [GeneratedRegex(@"^([+-]?\d+(\.\d+)?V\d*|[AD]?GND\w*|V(CC|DD|EE|SS)\w*|0V)$", RegexOptions.IgnoreCase)]
    private static partial Regex SupplyName();

    /// <summary>A net name KiCad made up itself (<c>Net-(R15-Pad1)</c>).</summary>
    private static bool NamedByKiCad(string net) => net.StartsWith("Net-(", StringComparison.Ordinal);
    /// <summary>
    /// The 1e-6 tolerance means rectangles that only touch along an edge do not count as
    /// overlapping.
    /// </summary>
    private static bool Overlap(Rect a, Rect b) =>
        a.Left < b.Right - 1e-6 && b.Left < a.Right - 1e-6 && a.Top < b.Bottom - 1e-6 && b.Top < a.Bottom - 1e-6;
    /// <summary>Well inside, not on the line.</summary>
    private static bool Inside(Rect r, Point p) => p.X > r.Left + 0.05 && p.X < r.Right - 0.05 && p.Y > r.Top + 0.05 && p.Y < r.Bottom - 0.05;
    private static Rect Union(IEnumerable<Piece> pieces)
    {
        var rect = Rect.Empty;
        foreach (var piece in pieces) rect.Union(piece.Padded);
        return rect;
    }

    /// <summary>
    /// Points are keyed in 1.27 mm grid units, so points within half a step of each other share a
    /// key.
    /// </summary>
    private static (long, long) Key(Point p) => ((long)Math.Round(p.X / Fine), (long)Math.Round(p.Y / Fine));

    /// <summary>The corners of a run and every 1.27 mm grid point between them.</summary>
    private static IEnumerable<Point> Along(IReadOnlyList<Point> corners)
    {
        yield return corners[0];
        for (var i = 1; i < corners.Count; i++)
        {
            var (a, b) = (corners[i - 1], corners[i]);
            // A zero-length segment yields no points. Each point is spaced evenly between the
            // corners, so the last one lands exactly on b.
            for (int steps = (int)Math.Round((b - a).Length / Fine), k = 1; k <= steps; k++)
                yield return a + (b - a) * ((double)k / steps);
        }
    }

    /// <summary>The room a label on a wire takes: its power symbol's, or its name's along the wire.</summary>
    private static Rect LabelArea(WireLabel label)
    {
        // A flag label is sized by FlagName, not by its net.
        if (label.Power) return PowerArea(label.At, label.Along, label.Flag ? FlagName : label.Net);
        var reserve = new Vector(Math.Abs(label.Along.Y), Math.Abs(label.Along.X)) * 1.5;
        return new Rect(label.At + reserve, label.At + label.Along * TextLength(label.Net) - reserve);
    }

    /// <param name="tall">The height the sheet leaves for the drawing; null for no limit.</param>
    /// <param name="power">The symbol a net is drawn as instead of a label, if any.</param>
    public static Laid Arrange(IReadOnlyList<Part> parts, IReadOnlyDictionary<Part, Symbol> symbols,
        Dictionary<Part, Dictionary<string, string>> netOf, double? tall = null, Func<string, Symbol?>? power = null, bool shortest = false, Symbol? flag = null) =>
        new Layout(parts, symbols, netOf, power ?? (_ => null), flag).Arrange(tall, shortest);
}
