/*
 * Lays out wiring on a schematic sheet after parts are placed. Route groups whose net has no label
 * on them get a label, labels of powered nets are turned into power labels where they fit, and
 * routes are reduced to straight wire lines and junction points. Route groups are connected runs
 * of one net, found by merging routes that share a grid point. A part order is improved by a hill
 * climb over swapped and moved parts, scoring each order by placing and wiring it and caching
 * costs by order.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PcbTrace.Model;

public static partial class KiCadSchematic {
 private sealed partial class Layout {
  /// <summary>
  /// A group gets a new label only if its net already appears as a label or as an unwired pin end
  /// with a net, and no label of that net lies on any grid point of the group.
  /// </summary>
  private void Mend(List<Piece> pieces, List<Route> routes, List<WireLabel> labels) {
   var nets = labels.Select(l => l.Net).ToHashSet();
   foreach (var piece in pieces)
    foreach (var (end, _, _) in Ends(piece))
     if (end.Net is { } net && !piece.Wired.Contains(end.Pin.Number)) nets.Add(net);
   foreach (var group in Groups(routes)) {
    var net = group[0].Net;
    if (!nets.Contains(net)) continue;
    var points = group.SelectMany(r => Along(r.Corners)).Select(Key).ToHashSet();
    if (labels.Any(l => l.Net == net && points.Contains(Key(l.At)))) continue;
    var corners = group[0].Corners;
    // The label sits on the group's first route, one Grid step in from its first corner or at the
    // second corner if that segment is shorter, facing along it.
    var into = corners[1] - corners[0];
    into.Normalize();
    labels.Add(new(net, corners[0] + into * Math.Min(Grid, (corners[1] - corners[0]).Length), into, false, false));
   }
  }

  /// <summary>
  /// Each plain label on a powered net is tried in one direction and then its opposite; the first
  /// free placement replaces it, and a label with neither free stays as it was.
  /// </summary>
  private void Power(List<Piece> pieces, List<Route> routes, List<WireLabel> labels) {
   for (var i = 0; i < labels.Count; i++) {
    var label = labels[i];
    if (label.Power || !Powered(label.Net)) continue;
    // Swaps the components and takes absolute values, so a horizontal (-1,0) gives (0,1) and a
    // vertical one gives (1,0).
    var along = new Vector(Math.Abs(label.Along.Y), Math.Abs(label.Along.X));
    // Only a result with a Y part is flipped, to (0,-1), unless the net matches Ground(); a
    // horizontal result tries the positive direction first.
    var up = along.Y != 0 && !Ground().IsMatch(label.Net) ? -along : along;
    foreach (var vertical in new[] { up, -up }) {
     var placed = label with {
      Along = vertical,
      Power = true
     };
     if (!Free(LabelArea(placed), label, pieces, routes, labels)) continue;
     labels[i] = placed;
     break;
    }
   }
  }

  /// <summary>
  /// An area is free if it touches no piece body, field box, pin terminal, label area of an unwired
  /// pin with a net, route grid point, or label other than self.
  /// </summary>
  private bool Free(Rect area, WireLabel self,
   List<Piece> pieces, List<Route> routes, List<WireLabel> labels) {
   foreach (var piece in pieces) {
    if (Overlap(area, Body(piece))) return false;
    if (Boxes(piece.Symbol, piece.Unit, piece.Part, piece.Turn)
     .Any(field => Overlap(area, Rect.Offset(field, (Vector)piece.At)))) return false;
    foreach (var (end, terminal, along) in Ends(piece)) {
     if (Inside(area, terminal)) return false;
     if (end.Net is { } net && !piece.Wired.Contains(end.Pin.Number) &&
      Overlap(area, PinLabelArea(piece, end, terminal, along))) return false;
    }
   }
   if (routes.Any(r => Along(r.Corners).Any(p => Inside(area, p)))) return false;
   return !labels.Any(l => l != self && Overlap(area, LabelArea(l)));
  }

  /// <summary>The routes of each net gathered into the connected runs they
   ///  join up in.</summary>
  private static List<List<Route>> Groups(List<Route> routes) {
   var groups = new List<List<Route>>();
   foreach (var route in routes) {
    var points = Along(route.Corners).Select(Key).ToHashSet();
    // A route takes in every group of its net sharing a grid point with it; those groups are
    // removed and one merged group is added at the end, so a route bridging two runs joins them.
    var touched = groups.Where(g => g[0].Net == route.Net &&
     g.Any(r => Along(r.Corners).Any(p => points.Contains(Key(p))))).ToList();
    var group = touched.SelectMany(g => g).Append(route).ToList();
    foreach (var old in touched) groups.Remove(old);
    groups.Add(group);
   }
   return groups;
  }

  private (List<(Point From, Point To)> Lines, List<Point> Joins) Wires
   (List<Piece> pieces, List<Route> routes, IEnumerable<(long X, long Y)> powers) {
   var marks = new List<(Point From, Point To)>();
   var joins = new List<Point>();
   var pins = pieces.SelectMany(p => Ends(p).Select(e => Key(e.End)))
    .Concat(powers).ToHashSet();
   // Nets in one fixed order, so any switch over them comes out the same every
    // time.
   foreach (var group in routes.GroupBy(r => r.Net).OrderBy(g => g.Key, StringComparer.Ordinal)) {
    var (line, join) = Wires(group, pins);
    marks.AddRange(line);
    joins.AddRange(join);
   }
   return (marks, joins);
  }

  private static (List<(Point From, Point To)> Lines, List<Point> Joins) Wires
   (IEnumerable<Route> routes, HashSet<(long X, long Y)> pins) {
   // Each edge is stored smaller point first, so a segment covered by overlapping routes counts
   // once.
   var edges = new HashSet<((long, long), (long, long))>();
   foreach (var route in routes) {
    var points = Along(route.Corners).Select(Key).ToList();
    for (var i = 1; i < points.Count; i++) {
     var (a, b) = (points[i - 1], points[i]);
     edges.Add(a.CompareTo(b) < 0 ? (a, b) : (b, a));
    }
   }
   // How many runs meet at each end, to find where a run really ends.
   var degree = new Dictionary<(long, long), int>();
   // Degrees count edges in any direction, so a plain bend has degree 2 and is marked as a join
   // only at a pin or power point.
   foreach (var (a, b) in edges) {
    degree[a] = degree.GetValueOrDefault(a) + 1;
    degree[b] = degree.GetValueOrDefault(b) + 1;
   }
   var lines = new List<(Point, Point)>();
   var done = new HashSet<((long, long), (long, long))>();
   // Each run goes straight as far as it carries on in line.
   foreach (var edge in edges.OrderBy(e => e.Item1).ThenBy(e => e.Item2)) {
    // Each edge grows backwards from a and forwards from b one key unit at a time while a
    // collinear edge continues, marking edges taken; e.g. (0,0)-(1,0) and (1,0)-(2,0) become one
    // line from (0,0) to (2,0), scaled by Fine.
    if (done.Contains(edge)) continue;
    var horizontal = edge.Item1.Item2 == edge.Item2.Item2;
    var (a, b) = edge;
    done.Add(edge);
    while (Has(a) && edges.Contains(Ordered(Step(a, -1), a))) {
     done.Add(Ordered(Step(a, -1), a));
     a = Step(a, -1);
    }
    while (Has(b) && edges.Contains(Ordered(b, Step(b, 1)))) {
     done.Add(Ordered(b, Step(b, 1)));
     b = Step(b, 1);
    }
    lines.Add((new(a.Item1 * Fine, a.Item2 * Fine), new(b.Item1 * Fine, b.Item2 * Fine)));
    (long X, long Y) Step((long, long) p, long by) => horizontal ? (p.Item1 + by, p.Item2) : (p.Item1, p.Item2 + by);
    bool Has((long, long) p) => edges.Contains(Ordered(p, Step(p, -1)))
     || edges.Contains(Ordered(p, Step(p, 1)));
    ((long, long), (long, long)) Ordered((long, long) p, (long, long) to) => p.CompareTo(to) < 0 ? (p, to) : (to, p);
   }
   // A point is returned where three edges meet, or two at a pin terminal or a power point.
   var joins = degree.Where(kv => kv.Value >= (pins.Contains(kv.Key) ? 2 : 3))
    .Select(kv => new Point(kv.Key.Item1 * Fine, kv.Key.Item2 * Fine)).ToList();
   return (lines, joins);
  }

  private List<Part> Shortest(List<Part> order, Func<List<Part>, List<Cluster>> place) {
   // The first placement's paper size is the target: in the climb a candidate whose sheet, widened
   // by its power labels, needs other paper costs 4000, and only nets with more than one labelled
   // pin are scored.
   if (order.Count < 2) return order;
   var pieces = place(order).SelectMany(c => c.Pieces).ToList();
   var paper = Sheet(Union(pieces)).Paper;
   var nets = pieces.SelectMany(p => LabelParts(p, powered: false)
     .Select(pin => (Piece: p, Net: pin.Text, Terminal: PinTerminal(p, pin))))
    .GroupBy(p => p.Net)
    .Where(g => g.Count() > 1)
    .Select(g => g.ToList()).ToList();
   var guessed = new Dictionary<string, (List<Part>, double)>();
   // Costs are cached under Join of the order, so an order reached again by another move is not
   // rewired.
   double Guess(List<Part> candidate) {
    if (guessed.TryGetValue(Join(candidate), out var got)) return got.Item2;
    var (placed, routes, labels) = Wire(place(candidate));
    var sheet = Union(placed);
    foreach (var power in labels.Where(l => l.Power))
     sheet.Union(LabelArea(power));
    var cost = Sheet(sheet).Paper != paper ? 4000.0 : Cost(placed, routes,
     nets.Select(n => n[0].Net));
    guessed[Join(candidate)] = (candidate, cost);
    return cost;
   }
   var start = order;
   var startCost = Guess(order);
   // A climb over swapped and moved parts, never past the tries.
   var tries = 0;
   // Each round moves to the cheapest neighbour that beats the current cost by more than 1e-6; the
   // climb ends when a round finds nothing better or the shared try count passes MostTries,
   // possibly mid-round.
   while (tries < MostTries) {
    var best = start; var bestCost = startCost;
    foreach (var candidate in Near(start)) {
     if (++tries > MostTries) break;
     var next = Guess(candidate);
     if (next >= bestCost - 1e-6) continue;
     best = candidate; bestCost = next;
    }
    if (ReferenceEquals(best, start)) break;
    (start, startCost) = (best, bestCost);
   }
   // The first order and the WiredTries cheapest cached orders are wired again and compared; the
   // first order may appear twice.
   var options = new List<List<Part>> { order };
   options.AddRange(guessed.Values
    .OrderBy(g => g.Item2).Take(WiredTries).Select(g => g.Item1));
   // Copies of the first placement's wired pin sets, written back after each option is wired.
   var wire = pieces.ToDictionary(p => p, p => p.Wired.ToList());
   var chosen = order; var chosenCost = double.MaxValue;
   foreach (var option in options) {
    var (placed, routes, labels) = Wire(place(option));
    var clear = Union(placed);
    foreach (var power in labels.Where(l => l.Power))
     clear.Union(LabelArea(power));
    var cost = Sheet(clear).Paper != paper ? double.MaxValue : Cost(placed, routes,
     nets.Select(n => n[0].Net));
    foreach (var (piece, wired) in wire) {
     piece.Wired.Clear();
     piece.Wired.UnionWith(wired);
    }
    // A paper change costs double.MaxValue, which never beats chosenCost, so if every option
    // changes paper the first order is returned.
    if (cost < chosenCost - 1e-6) (chosen, chosenCost) = (option, cost);
   }
   return chosen;
  }

  /// <summary>Every order one swap of two parts away, then every order with one
   ///  part moved to a place that is not next to its own.</summary>
  private static IEnumerable<List<Part>> Near(List<Part> order) {
   // For n parts this yields n(n-1)/2 swaps first.
   for (var i = 0; i < order.Count; i++)
    for (var j = i + 1; j < order.Count; j++) {
     var swapped = order.ToList();
     (swapped[i], swapped[j]) = (swapped[j], swapped[i]);
     yield return swapped;
    }
   for (var i = 0; i < order.Count; i++)
    for (var j = 0; j < order.Count; j++) {
     // Moving a part one place left or right equals a swap with its neighbour, so those are
     // skipped; 4 parts give 6 moves after 6 swaps.
     if (j == i || j == i + 1 || j == i - 1) continue;
     var moved = order.ToList();
     var part = moved[i];
     moved.RemoveAt(i);
     moved.Insert(j, part);
     yield return moved;
    }
  }

  /// <summary>The length of the shortest tree joining the points, measured
   ///  along the axes.</summary>
  private static double Tree(List<Point> points) {
   // Prim's method with axis distance: reach holds each point's distance to the nearest joined
   // point. For (0,0), (2,0), (2,3), reach starts 0, 2, 5; joining (2,0) adds 2 and cuts the last
   // to 3, for a total of 5.
   if (points.Count < 2) return 0;
   var reach = points.Select(p => Math.Abs(p.X - points[0].X) + Math.Abs(p.Y - points[0].Y)).ToArray();
   var joined = new bool[points.Count];
   joined[0] = true;
   var total = 0.0;
   for (var step = 1; step < points.Count; step++) {
    var next = -1;
    for (var k = 0; k < points.Count; k++)
     if (!joined[k] && (next < 0 || reach[k] < reach[next])) next = k;
    joined[next] = true;
    total += reach[next];
    for (var k = 0; k < points.Count; k++)
     if (!joined[k])
      reach[k] = Math.Min(reach[k],
       Math.Abs(points[k].X - points[next].X) + Math.Abs(points[k].Y - points[next].Y));
   }
   return total;
  }
 }
}
