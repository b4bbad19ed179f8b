/*
 * Builds schematic symbols for generic passive parts as S-expression trees. Name maps a part's
 * kind and pin count to a symbol name, or null. FromKiCad looks that name up under "Device:" in a
 * loaded library. Drawn builds the same symbol in code instead. The small helpers below compose
 * nested lists: L takes a head word and its items, and W makes a single atom. Drawing wraps a body
 * and its pins into a full symbol, and Network then edits that finished tree in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using PcbTrace.Infrastructure;

namespace PcbTrace.Model
{
    /// <summary>
    /// The product's generic passives, drawn in code.
    /// </summary>
    public static class DeviceSymbols
    {
        /// <summary>
        /// Prefixes the Id and the outer symbol name of each drawn symbol, so these symbols stay
        /// apart from library symbols found under "Device:".
        /// </summary>
        public const string Library = "PCB_Trace_Device";

        /// <summary>
        /// Limits on the number of resistors in a network, not on its pins. A network has one pin
        /// more than its resistors, for the common pin, so 4 to 14 pins are accepted. For example,
        /// 9 pins gives 8 resistors and the name "R_Network08".
        /// </summary>
        private const int FewestResistors = 3, MostResistors = 13;

        /// <returns>
        /// The part's name, or <see langword="null"/> where the kind and pin count
        /// have no generic symbol here.
        /// </returns>
        public static string? Name(PartKind kind, int pins) => (kind, pins) switch {
            (PartKind.Resistor, 2) => "R",
            (PartKind.Capacitor, 2) => "C",
            (PartKind.Inductor, 2) => "L",
            (PartKind.Diode, 2) => "D",
            (PartKind.Crystal, 2) => "Crystal",
            (PartKind.ResistorNetwork, _) when pins - 1 is >= FewestResistors and <= MostResistors
                => $"R_Network{pins - 1:00}",
            _ => null
        };

        /// <returns>
        /// The library's <c>Device</c> symbol of that name, if the part has one and
        /// the library holds it.
        /// </returns>
        public static Symbol? FromKiCad(Part part, KiCadSymbols? library)
            => Name(part.Kind, part.Pins.Count) is { } name
                ? library?.Find("Device:" + name)
                : null;

        /// <summary>
        /// Returns null exactly where Name does, so FromKiCad and Drawn agree on which parts get a
        /// symbol.
        /// </summary>
        public static Symbol? Drawn(Part part)
        {
            if (Name(part.Kind, part.Pins.Count) is not { } name)
                return null;

            // Name yields only the five fixed names or an R_Network name, so the fallback arm only
            // ever sees networks; it takes the resistor count as pins minus the common pin.
            Sx tree = name switch {
                "R" => Resistor(),
                "C" => Capacitor(),
                "L" => Inductor(),
                "D" => Diode(),
                "Crystal" => Crystal(),
                _ => Network(part.Pins.Count - 1, name),
            };
            // Pins are read back from the finished tree, so the Symbol's pin list matches the pin
            // entries drawn by the builder.
            return new Symbol { Id = Library + ":" + name, Tree = tree, Pins = Symbol.PinsOfTree(tree) };
        }

        /// <summary>
        /// Numbers are formatted the same way the board writer formats them, so symbols and boards
        /// print coordinates alike.
        /// </summary>
        private static string N(double v) => KiCadPcb.N(v);
        private static Sx W(string atom) => Sx.Word(atom);
        /// <summary>
        /// Puts the head word first, followed by the items; for example, L("width", W("0.254"))
        /// gives (width 0.254).
        /// </summary>
        private static Sx L(string head, params Sx[] items)
            => Sx.List(new[] { W(head) }.Concat(items).ToArray());
        private static Sx XY(string head, double x, double y) => L(head, W(N(x)), W(N(y)));

        private static Sx Stroke(double width)
            => L("stroke", L("width", W(N(width))), L("type", W("default")));
        private static Sx Fill(string type = "none") => L("fill", L("type", W(type)));

        /// <summary>
        /// Returns a mutable effects list, and Network later appends a further justify entry to it.
        /// Justify is added before hide when both apply.
        /// </summary>
        private static Sx Font(bool hide, bool left)
        {
            var effects = L("effects", L("font", L("size", W("1.27"), W("1.27"))));
            if (left) effects.Items.Add(L("justify", W("left")));
            if (hide) effects.Items.Add(L("hide", W("yes")));
            return effects;
        }

        /// <summary>
        /// Places the property at x, y with a rotation of 0, followed by its font effects.
        /// </summary>
        private static Sx Property(string key, string value, double x, double y, bool hide = false, bool left = false)
            => L("property", Sx.Str(key), Sx.Str(value),
                L("at", W(N(x)), W(N(y)), W("0")), Font(hide, left));

        /// <remarks>
        /// Lines are <c>polyline</c>s, which list their points as <c>xy</c>.
        /// </remarks>
        private static Sx Line(double width, params Point[] points)
            => L("polyline", L("pts", points.Select(p => XY("xy", p.X, p.Y)).ToArray()),
                Stroke(width), Fill("none"));

        /// <summary>
        /// Every rectangle gets a fixed stroke of 0.254 and no fill.
        /// </summary>
        private static Sx Rectangle(double x0, double y0, double x1, double y1)
            => L("rectangle", XY("start", x0, y0), XY("end", x1, y1), Stroke(0.254), Fill("none"));

        /// <summary>
        /// Draws an arc through three points: it leaves start, passes through mid and ends at end.
        /// </summary>
        private static Sx Arc(Point start, Point mid, Point end)
            => L("arc", XY("start", start.X, start.Y), XY("mid", mid.X, mid.Y), XY("end", end.X, end.Y),
                Stroke(0), Fill("none"));

        /// <param name="angle">The pin's direction in degrees:
        /// 0 right, 90 up, 180 left, 270 down.</param>
        private static Sx Pin(string number, string name, double x, double y, int angle, double length)
            => L("pin", W("passive"), W("line"),
                L("at", W(N(x)), W(N(y)), W(angle.ToString(CultureInfo.InvariantCulture))),
                L("length", W(N(length))),
                L("name", Sx.Str(name), Font(false, false)),
                L("number", Sx.Str(number), Font(false, false)));

        /// <param name="drawing">The body's graphics.</param>
        private static Sx Drawing(string name, string reference, bool upright, Sx[] drawing, Sx[] pins,
            bool pinNames = false)
        {
            // An upright body has reference and value to its right, left aligned;
            // a lying one has them above and below it.
            var (referenceAt, valueAt) = upright
                ? ((2.032, 1.27), (2.032, -1.27))
                : ((0.0, 3.048), (0.0, -3.048));
            // The body graphics go in the unit named name_0_1 and the pins in name_1_1. Pin
            // numbers are always hidden, while pin names are hidden unless pinNames is set.
            // Footprint, Datasheet and Description are empty and hidden.
            return L("symbol", Sx.Str(Library + ":" + name),
                L("pin_numbers", W("hide")),
                pinNames ? L("pin_names", L("offset", W("0"))) : L("pin_names", L("offset", W("0")), W("hide")),
                L("exclude_from_sim", W("no")), L("in_bom", W("yes")), L("on_board", W("yes")),
                Property("Reference", reference, referenceAt.Item1, referenceAt.Item2, left: upright),
                Property("Value", name, valueAt.Item1, valueAt.Item2, left: upright),
                Property("Footprint", "", 0, 0, hide: true),
                Property("Datasheet", "", 0, 0, hide: true),
                Property("Description", "", 0, 0, hide: true),
                L("symbol", new[] { Sx.Str(name + "_0_1") }.Concat(drawing).ToArray()),
                L("symbol", new[] { Sx.Str(name + "_1_1") }.Concat(pins).ToArray()));
        }

        /// <remarks>Upright, pin 1 at the top.</remarks>
        private static Sx Resistor()
            => Drawing("R", "R", upright: true, new[] {
                    Rectangle(-1.016, 2.54, 1.016, -2.54),
                },
                new[]
                {
                    Pin("1", "~", 0, 3.81, 270, 1.27),
                    Pin("2", "~", 0, -3.81, 90, 1.27)
                });

        /// <remarks>Two plates, with the pins reaching them.</remarks>
        private static Sx Capacitor()
            => Drawing("C", "C", upright: true, new[] {
                    Line(0.508, new Point(-2.032, 0.762), new Point(2.032, 0.762)),
                    Line(0.508, new Point(-2.032, -0.762), new Point(2.032, -0.762)),
                },
                new[]
                {
                    Pin("1", "~", 0, 3.81, 270, 3.048),
                    Pin("2", "~", 0, -3.81, 90, 3.048)
                });

        /// <remarks>Four bumps in a column.</remarks>
        private static Sx Inductor()
            => Drawing("L", "L", upright: true, Enumerable.Range(0, 4).Select(k => {
                    // For k from 0 to 3, y is 2.54, 1.27, 0 and -1.27. Each arc falls 1.27, so the
                    // four bumps span from 2.54 down to -2.54, the same ends at which the pins
                    // meet the body.
                    double y = 1.27 * (2 - k);
                    // The mid point sits 0.635 to the right of the bump's centre, so each bump
                    // bulges to the right.
                    return Arc(new Point(0, y), new Point(0.635, y - 0.635), new Point(0, y - 1.27));
                }).ToArray(),
                new[]
                {
                    Pin("1", "~", 0, 3.81, 270, 1.27),
                    Pin("2", "~", 0, -3.81, 90, 1.27)
                });

        /// <remarks>Lying, with the cathode (pin 1) on the left.</remarks>
        private static Sx Diode()
            => Drawing("D", "D", upright: false, new[] {
                    Line(0.254, new Point(-1.27, 1.27), new Point(-1.27, -1.27)),
                    Line(0.254, new Point(1.27, 1.27), new Point(1.27, -1.27), new Point(-1.27, 0), new Point(1.27, 1.27)),
                    Line(0, new Point(1.27, 0), new Point(-1.27, 0)),
                },
                new[]
                {
                    Pin("1", "K", -3.81, 0, 0, 2.54),
                    Pin("2", "A", 3.81, 0, 180, 2.54)
                });

        /// <summary>
        /// The reference letter is "Y". Pins of length 2.286 start at ±3.81 and end at ±1.524,
        /// where the two plates stand.
        /// </summary>
        private static Sx Crystal()
            => Drawing("Crystal", "Y", upright: false, new[] {
                    Rectangle(-0.762, 1.778, 0.762, -1.778),
                    Line(0.508, new Point(-1.524, 1.27), new Point(-1.524, -1.27)),
                    Line(0.508, new Point(1.524, 1.27), new Point(1.524, -1.27)),
                },
                new[]
                {
                    Pin("1", "1", -3.81, 0, 0, 2.286),
                    Pin("2", "2", 3.81, 0, 180, 2.286)
                });

        /// <remarks>
        /// The common line across the top, the elements below it, on a 2.54 mm
        /// pitch.
        /// </remarks>
        private static Sx Network(int resistors, string name)
        {
            // Centres the row on the pitch. With 3 resistors, left is -2.54 and right is 2.54.
            // With 8, left is -floor(3.5)·2.54 = -7.62 and right is 10.16, so an even count sits
            // half a pitch to the right.
            double left = -Math.Floor((resistors - 1) / 2.0) * 2.54, right = left + (resistors - 1) * 2.54;
            var drawing = new List<Sx> { Line(0, new Point(left, 2.54), new Point(right, 2.54)) };
            // The common pin hangs down from 5.08 with length 2.54, so it ends on the bar at 2.54.
            var pins = new List<Sx> { Pin("1", "common", left, 5.08, 270, 2.54) };
            for (var r = 0; r < resistors; r++) {
                double x = left + r * 2.54;
                // A short drop connects the bar to the top of each element's body at 1.778.
                drawing.Add(Line(0, new Point(x, 2.54), new Point(x, 1.778)));
                drawing.Add(Rectangle(x - 0.508, 1.778, x + 0.508, -1.778));
                // Numbering starts at 2 because pin 1 is the common pin, and the names run R1 to
                // Rn. Each pin rises from -3.81 with length 2.032, so it meets the body's bottom
                // edge at -1.778.
                pins.Add(Pin((r + 2).ToString(CultureInfo.InvariantCulture), "R" + (r + 1),
                    x, -3.81, 90, 2.032));
            }
            // Because the body is built lying, Drawing places the reference and value at (0,
            // ±3.048); the loop below moves them.
            var tree = Drawing(name, "RN", upright: false, drawing.ToArray(), pins.ToArray());
            // Reference and value go left aligned, just past the last element.
            foreach (var property in tree.All("property").Take(2)) {
                // This relies on Drawing emitting Reference and Value as its first two properties.
                // Items[0] of the at list is its head word, so Items[1] is x and Items[2] is y.
                var at = property.One("at");
                // With 8 resistors this puts x at 10.16 + 2.032 = 12.192, just past the last
                // element.
                at.Items[1] = W(N(right + 2.032));
                at.Items[2] = W(property.Text(0) == "Reference" ? "1.27" : "-1.27");
                // Drawing added no justify for a lying body, so the left alignment is added here.
                property.One("effects").Items.Add(L("justify", W("left")));
            }
            return tree;
        }
    }
}
