/*
 * Lays out a schematic's parts on a page and wires them. It first indexes the part pins on each
 * net. Each passive is then tied to a chip it shares a net with, and every connector and chip gets
 * a vertical stack of its units. The connectors are stacked down the left edge, and the chips are
 * ordered greedily by score. A target height comes from the caller or from the total area, and
 * supply nets get flag clusters that go under the connectors when they fit. Arrange fills the
 * Layout's fields step by step, and later steps read what earlier ones stored.
 */
using System.Windows;
using ArchiveTools.Shared.Processing;

namespace PcbTrace.Model;

public static partial class KiCadSchematic {
    /// <summary>
    /// Arranges the parsed symbols on a page.  Connectors are stacked first, passives stand beside a chip they
    /// share a net with, and chips follow in order of how much they connect to what is already placed.
    /// Supply nets no unit carries between two others get a flag of their own.
    /// </summary>
    private sealed partial class Layout {
        public Laid Arrange(double? tall, bool shortest) {
            // _onNet is added to, not cleared, here. Every pin with a net is appended to that
            // net's list, and unconnected pins with a null net are skipped.
            foreach (Part part in parts)
                foreach ((string pin, string? net) in netOf[part])
                    if (net != null) {
                        if (!_onNet.TryGetValue(net, out List<(Part, string)>? list))
                            _onNet[net] = list = [];
                        list.Add((part, pin));
                    }

            // A net counts as supply when SupplyRail accepts it or it is exactly V+ or V-, and the
            // passive loop below repeats the same test.
            supply = [.. _onNet.Keys.Where(n => SupplyRail(n) || n == "V+" || n == "V-")];

            // Natural name order, so J2 sorts before J10, makes each group's order independent of
            // the input order.
            List<Part> connectors = [.. parts.Where(Connector).OrderBy(p => p.Name, NaturalComparer.Instance)];
            List<Part> chips = [.. parts.Where(Chip).OrderBy(p => p.Name, NaturalComparer.Instance)];
            List<Part> passives = [.. parts.Where(Passive).OrderBy(p => p.Name, NaturalComparer.Instance)];
            isChip = [.. chips];
            beside = [];
            List<Part> others = [];
            // A passive stands beside a chip it shares a net with; nets other than the supply are tried first
            foreach (Part passive in passives) {
                List<(string Pin, string Net)> held = [.. netOf[passive].Where(kv => kv.Value != null)
                    .Select(kv => (kv.Key, kv.Value!))];
                (Part Chip, string Pin, string Lead)? found = null;
                // The first pass offers only non-supply pins, and the second offers supply pins. A
                // signal net therefore wins whenever one qualifies, but a passive that only shares
                // a rail with chips still gets a chip.
                foreach (bool onSupply in new bool[] { false, true }) {
                    List<(string Net, int Rank, List<(Part Chip, string Pin)> Chips)> choices =
                        [.. held.Where(h => Eligible(h, onSupply)).Select(PairedWith).Where(c => c.Chips.Count > 0)];
                    // Among all candidates the narrowest wins, with ties broken by chip name and
                    // then pin name, so the pick is deterministic. In the first pass supply nets
                    // are filtered out again.
                    if (choices.Count > 0) {
                        (Part chip, string pin, string lead, _) = (onSupply ? choices : choices
                            .Where(c => !SupplyRail(c.Net) && c.Net != "V+" && c.Net != "V-"))
                            .SelectMany(c => Candidates(passive, c))
                            .OrderBy(t => t.Width).ThenBy(t => t.Chip.Name, NaturalComparer.Instance)
                            .ThenBy(t => t.Pin, NaturalComparer.Instance).First();
                        found = (chip, pin, lead);
                        break;
                    }
                }
                // Passives with no chip to stand beside are collected in others and later become
                // the row built by Wide.
                if (found is { } chosen)
                    beside[passive] = chosen;
                else
                    others.Add(passive);
            }

            clusters = [];
            // Connectors and chips each get a cluster of their units stacked top to bottom
            foreach (Part part in connectors.Concat(chips)) {
                Cluster cluster = new();
                double top = 0;
                // These are the pins of this part that have a passive beside them, and New
                // receives them as wired.
                HashSet<string> wired = [.. beside.Values.Where(b => b.Chip == part).Select(b => b.Pin)];
                for (int unit = 1; unit <= symbols[part].Units; unit++) {
                    Piece placed = New(part, unit, 0, wired);
                    // Each unit's padded top is set on the previous unit's padded bottom and
                    // snapped, so units stack downward without overlapping.
                    placed.At = new Point(0, Snap(top - placed.Padded.Top));
                    top = placed.Padded.Bottom;
                    cluster.Pieces.Add(placed);
                }
                clusters[part] = cluster;
            }

            foreach ((Part passive, (Part chip, string pin, string lead)) in beside) {
                // Beside receives the label that Labelled picks for the chip pin and the net on
                // the passive's chosen lead.
                Beside(clusters[chip], passive, pin, lead, Labelled(chip, pin, netOf[passive][lead]));
            }

            placed = [];
            double stackTop = 0;
            foreach (Part part in connectors) {
                Cluster cluster = clusters[part];
                Rect box = Union(cluster.Pieces);
                // Each connector cluster is shifted so its left edge sits at x = 0 and its top
                // meets the previous connector's bottom, forming one column.
                cluster.Move(new Vector(Snap(-box.Left), Snap(stackTop - box.Top)));
                stackTop = Union(cluster.Pieces).Bottom;
                placed.Add(cluster);
            }

            netsOf = parts.ToDictionary(p => p, part =>
                new HashSet<string>(netOf[part].Values.Where(n => n != null).Select(n => n!)));
            // The next chip is the one that scores highest against what is already placed
            List<Part> viewed = [];
            // before starts with the connectors and grows by each chip as it is chosen, so it
            // always holds what is already placed, in order.
            before = [.. connectors];
            List<Part> remaining = [.. chips];
            while (remaining.Count > 0) {
                // The name tiebreak keeps the chip order reproducible when scores are equal.
                Part best = remaining.OrderByDescending(Score).ThenBy(c => c.Name, NaturalComparer.Instance).First();
                viewed.Add(best);
                before.Add(best);
                remaining.Remove(best);
            }

            // Supply nets to be flagged, ground first
            List<string> flagged = flag == null ? [] : [.. _onNet.Keys.Where(n => supply.Contains(n))
                .OrderBy(net => !Ground().IsMatch(net)).ThenBy(net => net, StringComparer.Ordinal)];

            connectorsUsed = Union(placed.SelectMany(c => c.Pieces));

            // The area estimate is the chips' own areas plus the connectors' bounding box.
            double area = viewed.Sum(Area) + (placed.Count > 0 ? connectorsUsed.Width * connectorsUsed.Height : 0);
            double floor = Math.Max(
                placed.Count > 0 ? connectorsUsed.Height : 0,
                viewed.Select(Height).DefaultIfEmpty(0).Max());
            // Solving width × height = area with width = √2 × height gives height = √(area/√2);
            // for area 200 that is about 11.9. The result never drops below the tallest connector
            // stack or chip.
            height = Math.Max(tall ?? Math.Sqrt(area / Math.Sqrt(2)), floor);
            row = others.Select(Wide).ToList();
            pairs = flagged.Select(Flagged).ToList();
            if (pairs.Count > 0 && placed.Count > 0) {
                List<Cluster> box = [];
                double cap = Math.Max(connectorsUsed.Width, pairs.Max(p => FlagBox(p).Width));
                // The flags are tried in a block under the connectors, no wider than cap. They are
                // kept there only if Bridge's result stays within height, with 1e-6 allowing for
                // rounding.
                if (Bridge(pairs, connectorsUsed.Left, connectorsUsed.Bottom, cap, box) <= height + 1e-6) {
                    placed.AddRange(box);
                    pairs.Clear();
                }
            }
            if (pairs.Count > 0 && tall != null)
                height = Math.Max((double)tall - pairs.Max(p => FlagBox(p).Height), floor);
            if (shortest)
                viewed = Shortest(viewed, Columns);
            List<Cluster> columns = Columns(viewed);
            (List<Piece> pieces, List<Route> routes, List<WireLabel> labels) = Wire(columns);
            (List<(Point, Point)> wires, List<Point> junctions) =
                Wires(pieces, routes, labels.Where(l => l.Power).Select(l => Key(l.At)));
            // Power labels can reach past their pieces, so their areas widen the page. An empty
            // result is reported as a zero rect rather than Rect.Empty's infinite values.
            Rect page = Union(pieces);
            foreach (WireLabel label in labels.Where(l => l.Power))
                page.Union(LabelArea(label));
            return new Laid([.. pieces.Select(p =>
                new UnitPlaced(p.Part, p.Symbol, p.Unit, p.At, p.Turn, p.Area, p.Wired))],
                beside.ToDictionary(kv => kv.Key, kv => (kv.Value.Chip, kv.Value.Pin)),
                page.IsEmpty ? new Rect(0, 0, 0, 0) : page, wires, junctions, labels);
        }

        private Cluster Flagged(string net) {
            // far lies FlagWireMm along the flag pin's outward direction. The plain label sits at
            // the origin and the flag label at far, and they face opposite ways.
            Vector outside = -Outward(flag.Pins[0].Angle);
            Point far = new Point(0, 0) - outside * FlagWireMm;
            Cluster cluster = new();
            cluster.Routes.Add(new Route { Net = net, Corners = [new Point(0, 0), far] });
            cluster.Labels.Add(new WireLabel(net, new Point(0, 0), outside, Power: true, Flag: false));
            cluster.Labels.Add(new WireLabel(net, far, -outside, Power: true, Flag: true));
            return cluster;
        }

        /// <summary>
        /// The area a flagged net's labels take, with a margin of one grid step around it.
        /// </summary>
        private static Rect FlagBox(Cluster pair) {
            Rect box = Rect.Empty;
            foreach (WireLabel label in pair.Labels)
                box.Union(LabelArea(label));
            // Inflate adds one Grid step on every side, so the box grows by 2 × Grid in width and
            // height.
            box.Inflate(Grid, Grid);
            return box;
        }

        /// <summary>
        /// Gathers the pieces, routes and labels of the placed clusters and runs the wiring passes over them.
        /// </summary>
        private (List<Piece>, List<Route>, List<WireLabel>) Wire(List<Cluster> placed) {
            List<Piece> pieces = [.. placed.SelectMany(c => c.Pieces)];
            List<Route> routes = [.. placed.SelectMany(c => c.Routes)];
            List<WireLabel> labels = [.. placed.SelectMany(c => c.Labels)];
            // The passes run in this fixed order on the same three lists. Those lists are
            // returned, so whatever the passes change in them is what the caller sees.
            Across(pieces, routes, labels);
            Mend(pieces, routes, labels);
            Power(pieces, routes, labels);
            Connect(pieces, routes, labels);
            return (pieces, routes, labels);
        }
    }
}
