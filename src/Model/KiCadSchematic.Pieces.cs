using PcbTrace.Infrastructure;

using System.Windows;

namespace PcbTrace.Model;

/// <summary>
/// Draws parts, and the nets their pins are wired to, as a KiCad schematic.
/// <see cref="Layout"/> holds the actual work.
/// </summary>
public static partial class KiCadSchematic
{
	/// <summary>The laid-out sheet: the placed <see cref="Units"/>, the part each part was put <see cref="Beside"/> and why, the area <see cref="Used"/>, the <see cref="Wires"/>, their <see cref="Junctions"/> and the <see cref="Labels"/>.</summary>
	public sealed record Laid(List<UnitPlaced> Units, Dictionary<Part, (Part With, string How)> Beside, Rect Used, List<(Point From, Point To)> Wires, List<Point> Junctions, List<WireLabel> Labels);

	/// <summary>A placed part, and its <see cref="Box"/>.</summary>
	private sealed class Piece
	{
		public Piece() { }

		public required Part Part { get; init; }
		public required Symbol Symbol { get; init; }
		public int Unit { get; init; }
		public int Turn { get; init; }
		public Rect Box { get; init; }
		public Point At { get; set; }

		/// <summary>Where on the sheet this part will be.</summary>
		public Rect Area => new(Box.X + At.X, Box.Y + At.Y, Box.Width, Box.Height);

		/// <summary><see cref="Area"/>, widened by 2.54 mm on every side.</summary>
		public Rect Padded
		{
			get
			{
				var area = Area;
				// 2.54 mm is one grid step of 0.1 inch, so the padded box keeps one free grid line
				// around the part.
				area.Inflate(Grid, Grid);
				return area;
			}
		}

		/// <summary>The pins of <see cref="Part"/> that something else is wired to.</summary>
		public HashSet<string> Wired { get; } = [ ];
	}

	/// <summary>A wire of <see cref="Net"/> running through its <see cref="Corners"/>.</summary>
	private sealed class Route
	{
		public Route() { }

		public required string Net { get; init; }
		public required List<Point> Corners { get; init; }

		public void Move(Vector by)
		{
			// Corners are changed in place, so anything else holding this list sees the move too.
			for (int i = 0; i < Corners.Count; i++)
				Corners[i] += by;
		}
	}

	/// <summary>
	/// A group of placed <see cref="Pieces"/> that move together, with the <see cref="Routes"/> and <see cref="Labels"/> among them.
	/// </summary>
	private sealed class Cluster
	{
		public List<Piece> Pieces { get; } = [ ];
		public List<Route> Routes { get; } = [ ];
		public List<WireLabel> Labels { get; set; } = [ ];

		public void Move(Vector by)
		{
			// Parts, wires and labels move by the same amount, so the wires stay joined to the
			// pins they were routed between.
			foreach (var piece in Pieces)
				piece.At += by;

			foreach (var route in Routes)
				route.Move(by);

			// WireLabel is a record, so each label is rebuilt with its new place rather than
			// changed where it is.
			Labels = [ ..Labels.Select(label => label with { At = label.At + by }) ];
		}
	}

	/// <summary>Lays out <paramref name="parts"/>, their <paramref name="symbols"/> and each one's wired <paramref name="power"/> nets and <paramref name="flag"/>.</summary>
	private sealed partial class Layout
	{
		private IReadOnlyList<Part> parts;
		private IReadOnlyDictionary<Part, Symbol> symbols;
		private Dictionary<Part, Dictionary<string, string>> netOf;
		private Func<string, Symbol?> power;
		private Symbol flag;
		private readonly Dictionary<string, List<(Part Part, string Pin)>> _onNet = [ ];

		private const double CrossingMm = 5;
		private const double LabelledMm = 200;
		private const int MostTries = 3_000;
		private const int WiredTries = 4;
		private const int StepCost = 1;
		private const int BendCost = 4;
		private const int CrossCost = 3;
		private const int BesideCost = 2;
		private const int Everyone = -1;

		public Layout(IReadOnlyList<Part> parts, IReadOnlyDictionary<Part, Symbol> symbols, Dictionary<Part, Dictionary<string, string>> netOf, Func<string, Symbol?> power, Symbol flag)
		{
			this.parts = parts;
			this.symbols = symbols;
			this.netOf = netOf;
			this.power = power;
			this.flag = flag;
		}

		/// <summary>Each of its pins on the sheet the part will be, with the side that pin sticks out.</summary>
		public List<(Spot Spot, Point End, Vector Outward)> Ends(Piece p)
			=> Spots(p.Symbol, p.Unit, netOf[p.Part])
				.Select(s => (s, End: OnSheet(p.At, s.Pin.End, p.Turn), Outward: Outward(s.Pin.Angle + p.Turn)))
				.ToList();

		/// <summary>Where <paramref name="p"/>'s box is.</summary>
		private Rect Body(Piece p)
		{
			var body = TurnedBody(p.Symbol, p.Unit, p.Turn);
			// TurnedBody gives the box around the part's own origin; moving it by At places it on
			// the sheet.
			body.Offset((Vector)p.At);
			return body;
		}

		/// <summary>A <paramref name="part"/> drawn as <paramref name="unit"/>, <paramref name="turn"/>ed, with those of its pins in <paramref name="bare"/> left bare.</summary>
		private Piece New(Part part, int unit, int turn, IReadOnlySet<string>? bare = null) => new()
		{
			Part = part,
			Symbol = symbols[part],
			Unit = unit,
			Turn = turn,
			Box = Extent(symbols[part], unit, netOf[part], part, turn, bare, power)
		};

		/// <summary>The area a pin's stub and <paramref name="spot"/>'s net name take up on the sheet.</summary>
		private Rect PinLabelArea(Piece piece, Spot spot, Point end, Vector outward)
			=> StubArea(end, outward, spot.Net, power(spot.Net!) is not null, Stub(piece.Symbol, piece.Unit, netOf[piece.Part], spot, piece.Turn, power));

		/// <summary>Whether <paramref name="net"/> is a power net, drawn as its symbol rather than a wire.</summary>
		private bool Powered(string net) => power(net) is not null;

		/// <summary>Whether a wire through <paramref name="corners"/> for <paramref name="net"/> stays clear of parts, pins, other nets' wires and their labels.</summary>
		private bool Clear(IReadOnlyList<Point> corners, string net, IEnumerable<Piece> pieces, IEnumerable<Route> routes, IEnumerable<WireLabel> labels)
		{
			// Grid points the wire passes, without its two ends: a wire may start and finish on a
			// pin, so only the points between have to be free.
			var along = Along(corners).Where(p => Key(p) != Key(corners[0]) && Key(p) != Key(corners[^1])).ToList();

			// The far end too, unless the wire comes back to where it started.
			Point[] ends = Key(corners[0]) == Key(corners[^1]) ? [ ] : [ corners[^1] ];

			// Where another net's wires run.
			var wires = new HashSet<(long, long)>(routes.Where(r => r.Net != net).SelectMany(r => Along(r.Corners)).Select(Key));
			// A wire may end on another net's wire, which would join the two nets, so the far end
			// is checked as well as the points between.
			if ((along.Concat(ends)).Any(p => wires.Contains(Key(p))))
				return false;

			foreach (var piece in pieces)
			{
				var body = Body(piece);
				// Only the points between the ends are tested against the body, so a wire may
				// still start or finish on its edge where the pins are.
				if (along.Any(p => Inside(body, p)))
					return false;

				foreach (var (spot, end, outward) in Ends(piece))
				{
					// Not through any pin's end.
					if (along.Any(p => Key(p) == Key(end)))
						return false;

					// Nor through the stub and name of a pin on another net that is not wired.
					if (spot.Net is { } to && to != net && !piece.Wired.Contains(spot.Pin.Number))
					{
						// The area also depends on whether the net is a power net, since such pins
						// get a symbol rather than a name.
						var area = PinLabelArea(piece, spot, end, outward);
						if (along.Any(p => Inside(area, p)))
							return false;
					}
				}
			}

			// Nor through another net's label.
			return !labels.Where(l => l.Net != net).Any(l => along.Any(p => Inside(LabelArea(l), p)));
		}
	}
}
