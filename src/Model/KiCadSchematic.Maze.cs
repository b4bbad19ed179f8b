/*
 * Wires loose pin ends of each net together on a fine grid and prices a finished layout. Connect
 * builds one Maze over the bounds of all pieces. It then passes each non-power net to Join,
 * smallest span first; a net qualifies when it has at least two loose pins or wire groups, plus a
 * loose pin or a label. A successful join adds its routes, marks the pins wired, drops the net's
 * labels and frees the net in the maze. The maze keeps per-cell arrays, and its search arrays hold
 * four slots per cell, one for each way.
 */
using System.Windows;
using ArchiveTools.Shared.Processing;

namespace PcbTrace.Model;

public static partial class KiCadSchematic {
	private sealed partial class Layout {
		//	What the routing will cost: the length of every wire, five for
		//	each grid point where wires of different nets meet, and a
		//	label's worth for each routed net still left unwired at a pin.
		private double Cost(List<Piece> pieces, List<Route> routes, IEnumerable<string> routed) {
			// Manhattan length of each route, summed over consecutive corners: corners
			// (0,0),(3,0),(3,4) give 3 + 4 = 7.
			double wired = routes.Sum(r => r.Corners.Zip(r.Corners.Skip(1)).Sum(p => Math.Abs(p.First.X - p.Second.X) + Math.Abs(p.First.Y - p.Second.Y)));
			var owner = new Dictionary<(long, long), string>();
			var crossing = new HashSet<(long, long)>();
			foreach (var route in routes)
				foreach (var k in Along(route.Corners).Select(Key))
					if (!owner.TryAdd(k, route.Net) && owner[k] != route.Net) crossing.Add(k);
			var loose = routed.ToHashSet();
			// Counts distinct nets, not pins, so two unwired pins of one net add a single label.
			int dangling = pieces.SelectMany(p => Ends(p).Where(e => e.Spot.Net is { } x && loose.Contains(x) && !p.Wired.Contains(e.Spot.Pin.Number)).Select(e => e.Spot.Net)).Distinct().Count();
			return wired + crossing.Count * CrossingMm + dangling * LabelledMm;
		}

		private static int Opposite(int way) {
			// Ways come in pairs (0,1) and (2,3), so flipping the low bit gives the reverse: 0↔1,
			// 2↔3.
			return way ^ 1;
		}

		private static int WayOf(Vector v) {
			// The X part decides when it exceeds 0.5: (1,0) gives 0, (0,-1) gives 3, and a zero
			// vector falls through to 3.
			if (Math.Abs(v.X) > 0.5) return v.X > 0 ? 0 : 1;
			return v.Y > 0 ? 2 : 3;
		}

		private void Connect(List<Piece> pieces, List<Route> routes, List<WireLabel> labels) {
			Rect bounds = Union(pieces);
			if (bounds.IsEmpty) return;
			var maze = new Maze(this, pieces, routes, labels, bounds);
			foreach (var (net, loose, groups, _) in pieces.SelectMany(p => Ends(p).Select(e => e.Spot.Net)).OfType<string>()
					 .Where(n => NamedByKiCad(n) && !Powered(n)).Distinct()
					 .Select(net => (net: net, loose: maze.Loose(net), groups: Groups(routes.Where(r => r.Net == net).ToList())))
					 .Where(n => n.loose.Count + n.groups.Count >= 2 && (n.loose.Count > 0 || labels.Any(l => l.Net == n.net)))
					 .Select(n => (n.net, n.loose, n.groups, span: Span(n.loose.Select(e => e.End).Concat(n.groups.SelectMany(g => g.SelectMany(r => r.Corners))))))
					 .OrderBy(n => n.span).ThenBy(n => n.net, StringComparer.Ordinal).ToList()) {
				// A null result means the net could not be joined; the else branch then calls
				// Wires.
				if (maze.Join(net, loose, groups) is { } newRoutes) {
					routes.AddRange(newRoutes);
					foreach (var end in loose) end.Piece.Wired.Add(end.Spot.Pin.Number);
					labels.RemoveAll(l => l.Net == net);
					maze.Free(net);
				} else maze.Wires();
			}
		}

		private static double Span(IEnumerable<Point> points) {
			var list = points.ToList();
			// Width plus height of the bounding box; no points gives 0.
			return list.Count == 0 ? 0 : list.Max(p => p.X) - list.Min(p => p.X) + list.Max(p => p.Y) - list.Min(p => p.Y);
		}

		private static readonly (int dx, int dy)[] Ways = { (1, 0), (-1, 0), (0, 1), (0, -1) };
		/// <summary>
		/// For each way, the two perpendicular ways a path can turn into.
		/// </summary>
		private static readonly int[][] Sides = { new[] { 2, 3 }, new[] { 2, 3 }, new[] { 0, 1 }, new[] { 0, 1 } };

		private sealed record PinEnd(Piece Piece, Spot Spot, int Out, Point End);

		private sealed partial class Maze {
			private readonly Layout _layout;
			private readonly List<Piece> _pieces;
			private readonly List<Route> _routes;
			private readonly List<WireLabel> _labels;
			private readonly long _x0;
			private readonly long _y0;
			private readonly int _w;
			private readonly int _h;
			private readonly int[] _owner;
			private readonly PinEnd[] _pins;
			private readonly int[] _wireNet;
			private readonly byte[] _axes;
			private readonly byte[] _legs;
			private readonly int[] _cost;
			private readonly int[] _back;
			private readonly int[] _seen;
			private readonly int[] _goal;
			private readonly int[] _goalSeen;
			private int _stamp;
			private readonly Dictionary<string, int> _ids = new();

			public Maze(Layout layout, List<Piece> pieces, List<Route> routes, List<WireLabel> labels, Rect bounds) {
				_layout = layout;
				_pieces = pieces;
				_routes = routes;
				_labels = labels;
				// Origin is floored and far edges are ceiled so every point of bounds lands in the
				// grid.
				_x0 = (long)Math.Floor(bounds.Left / Fine);
				_y0 = (long)Math.Floor(bounds.Top / Fine);
				// The +1 keeps both edges: with Left 0 and Right 10·Fine the width is 11 cells.
				_w = (int)((long)Math.Ceiling(bounds.Right / Fine) - _x0) + 1;
				_h = (int)((long)Math.Ceiling(bounds.Bottom / Fine) - _y0) + 1;
				int cells = _w * _h;
				_owner = new int[cells];
				_pins = new PinEnd[cells];
				_wireNet = new int[cells];
				_axes = new byte[cells];
				_legs = new byte[cells];
				_cost = new int[cells * 4];
				_back = new int[cells * 4];
				_seen = new int[cells * 4];
				_goal = new int[cells];
				_goalSeen = new int[cells];
				foreach (var piece in pieces)
					foreach (var (spot, end, direction) in layout.Ends(piece)) {
						int cell = Cell(Key(end));
						// Ends outside the grid are skipped, and a later end in the same cell
						// overwrites an earlier one.
						if (cell >= 0) _pins[cell] = new PinEnd(piece, spot, WayOf(direction), end);
					}
				Stands();
				Wires();
			}

			private int Id(string net) {
				// Ids start at 1 and follow first-seen order.
				if (!_ids.TryGetValue(net, out int id)) _ids[net] = id = _ids.Count + 1;
				return id;
			}

			private int Cell((long, long) k) {
				if (k.Item1 >= _x0 && k.Item2 >= _y0 && k.Item1 < _x0 + _w && k.Item2 < _y0 + _h)
					return (int)((k.Item2 - _y0) * _w + (k.Item1 - _x0));
				return -1;
			}

			private Point At(int c) {
				return new Point((_x0 + c % _w) * Fine, (_y0 + c / _w) * Fine);
			}

			private int Next(int c, int way) {
				int x = c % _w + Ways[way].dx;
				int y = c / _w + Ways[way].dy;
				// Returns -1 when the step leaves the grid.
				return x >= 0 && y >= 0 && x < _w && y < _h ? y * _w + x : -1;
			}

			public List<PinEnd> Loose(string net) {
				// Only unwired ends of this net, in natural order by part name and then pin
				// number, so the result is stable.
				return _pins.OfType<PinEnd>()
					.Where(p => p.Spot.Net == net && !p.Piece.Wired.Contains(p.Spot.Pin.Number))
					.OrderBy(p => p.Piece.Part.Name, NaturalComparer.Instance)
					.ThenBy(p => p.Spot.Pin.Number, NaturalComparer.Instance)
					.ToList();
			}
		}
	}
}
