using System.Windows;
using ArchiveTools.Shared.Processing;
using PcbTrace.Infrastructure;

namespace PcbTrace.Model;

public static partial class KiCadSchematic
{
	/// <summary>What <see cref="Arrange"/> keeps while it lays the page, and the rules it lays it by.
	/// Every choice breaks ties by name, so laying the same parts again gives the same page.</summary>
	sealed partial class Layout
	{
		/// <summary>The supply nets, "V+" and "V-" among them.</summary>
		private HashSet<string> supply = [];
		private HashSet<Part> isChip = [];
		/// <summary>Each passive stood beside a chip: the chip, its pin, and the passive's own pin wired to it.</summary>
		private Dictionary<Part, (Part Chip, string Pin, string Lead)> beside = [];
		private Dictionary<Part, Cluster> clusters = [];
		/// <summary>The connectors' column, and the flags stacked under it.</summary>
		private List<Cluster> placed = [];
		private Dictionary<Part, HashSet<string>> netsOf = [];
		/// <summary>The parts placed before the next chip: the connectors, then the chips in their order.</summary>
		private List<Part> before = [];
		private Rect connectorsUsed;
		/// <summary>How tall the columns may grow.</summary>
		private double height;
		/// <summary>The passives that stand beside no chip.</summary>
		private List<Cluster> row = [];
		/// <summary>The flags not stacked under the connectors.</summary>
		private List<Cluster> pairs = [];

		private static bool SupplyRail(string net) => SupplyName().IsMatch(net);

		private static bool Connector(Part part) => part.Kind is PartKind.Connector or PartKind.EdgeConnector;

		/// <summary>A passive of one unit: it is stood beside a chip as unit 1.</summary>
		private bool Passive(Part part) => !Connector(part) && PassiveKinds.Contains(part.Kind) && symbols[part].Units == 1;

		private bool Chip(Part part) => !Connector(part) && !Passive(part);

		private bool Eligible((string Pin, string Net) held, bool onSupply) => supply.Contains(held.Net) == onSupply;

		/// <summary>The chips with a pin on the net, by name and pin; ranked by how many pins the net has.</summary>
		private (string Net, int Rank, List<(Part Chip, string Pin)> Chips) PairedWith((string Pin, string Net) held) =>
			(held.Net, _onNet[held.Net].Count, [.. _onNet[held.Net].Where(on => isChip.Contains(on.Part))
				.OrderBy(on => on.Part.Name, NaturalComparer.Instance).ThenBy(on => on.Pin, NaturalComparer.Instance)]);

		/// <summary>
		/// Each shown chip pin on the net with each of the passive's pins on it, and how far the
		/// passive would stand out from that pin: past the net's label where there is one, then its own length.
		/// </summary>
		private IEnumerable<(Part Chip, string Pin, string Lead, double Width)> Candidates(Part passive,
			(string Net, int Rank, List<(Part Chip, string Pin)> Chips) choice)
		{
			List<SymbolPin> own = [.. symbols[passive].PinsOf(1)];
			foreach (var (chip, pin) in choice.Chips)
			{
				if (!Shown(chip, pin)) continue;
				double nearest = Labelled(chip, pin, choice.Net) ? Snap(Grid + TextLength(choice.Net)) + Grid : Grid;
				foreach (SymbolPin lead in own.Where(p => netOf[passive].GetValueOrDefault(p.Number) == choice.Net))
					yield return (chip, pin, lead.Number, nearest + own.Max(p => (p.End - lead.End).Length));
			}
		}

		/// <summary>Whether a unit of the chip shows the pin.</summary>
		private bool Shown(Part chip, string pin) =>
			Enumerable.Range(1, symbols[chip].Units).Any(unit => Spots(symbols[chip], unit, netOf[chip])
				.Any(s => !s.Pin.Hidden && s.Pins.Any(p => p.Number == pin)));

		/// <summary>Whether the net gets a label at the chip's pin: as Across labels, where KiCad does not name it or it joins more than two pins.</summary>
		private bool Labelled(Part chip, string pin, string net) => !NamedByKiCad(net) || _onNet[net].Count > 2;

		/// <summary>How many nets other than the supply the chip shares with what is placed.</summary>
		private int Score(Part chip) =>
			netsOf[chip].Count(net => !supply.Contains(net) && before.Any(p => p != chip && netsOf[p].Contains(net)));

		/// <summary>The padded area of the chip's cluster, its passives included.</summary>
		private double Area(Part chip) => Union(clusters[chip].Pieces) is var box && box.IsEmpty ? 0 : box.Width * box.Height;

		/// <summary>The padded height of the chip's cluster: no column can be shorter.</summary>
		private double Height(Part chip) => Union(clusters[chip].Pieces) is var box && box.IsEmpty ? 0 : box.Height;

		/// <summary>A passive beside no chip, in a cluster of its own, lying flat.</summary>
		private Cluster Wide(Part part)
		{
			Rect body = TurnedBody(symbols[part], 1, 0);
			Cluster cluster = new();
			cluster.Pieces.Add(New(part, 1, body.Height > body.Width ? 90 : 0));
			return cluster;
		}

		/// <summary>
		/// Lays the flags from (<paramref name="left"/>, <paramref name="top"/>) one after another in
		/// rows no wider than <paramref name="cap"/>, adds them to <paramref name="into"/>, and gives the
		/// bottom of the last row.
		/// </summary>
		private static double Bridge(List<Cluster> items, double left, double top, double cap, List<Cluster> into)
		{
			double x = left, y = top, bottom = top;
			foreach (Cluster item in items)
			{
				Rect box = FlagBox(item);
				if (x > left && x + box.Width > left + cap + 1e-6) (x, y) = (left, bottom);
				item.Move(new Vector(Snap(x - box.Left), Snap(y - box.Top)));
				box = FlagBox(item);
				x = box.Right;
				bottom = Math.Max(bottom, box.Bottom);
				into.Add(item);
			}
			return bottom;
		}

		/// <summary>
		/// Every cluster to draw, each placed afresh: the connectors and what is stacked under them;
		/// the chips in <paramref name="order"/> in columns right of them, a new column where the next
		/// would pass the height, and the lone passives after them; then the flags left over in a row
		/// under it all.
		/// </summary>
		private List<Cluster> Columns(List<Part> order)
		{
			List<Cluster> all = [.. placed];
			double left = placed.Count == 0 ? 0 : placed.Select(c => c.Pieces.Count > 0 ? Union(c.Pieces) : FlagBox(c))
				.Aggregate(connectorsUsed, (a, b) => Rect.Union(a, b)).Right;
			double x = left, y = 0, wide = 0;
			foreach (Cluster cluster in order.Select(c => clusters[c]).Concat(row))
			{
				Rect box = Union(cluster.Pieces);
				if (y > 0 && y + box.Height > height + 1e-6) (x, y, wide) = (x + wide, 0, 0);
				cluster.Move(new Vector(Snap(x - box.Left), Snap(y - box.Top)));
				box = Union(cluster.Pieces);
				y = box.Bottom;
				wide = Math.Max(wide, box.Right - x);
				all.Add(cluster);
			}
			if (pairs.Count > 0)
			{
				Rect used = Union(all.SelectMany(c => c.Pieces));
				double under = used.IsEmpty ? 0 : used.Bottom, from = used.IsEmpty ? 0 : used.Left;
				Bridge(pairs, from, under, Math.Max(used.IsEmpty ? 0 : used.Width, pairs.Max(p => FlagBox(p).Width)), all);
			}
			return all;
		}
	}
}
