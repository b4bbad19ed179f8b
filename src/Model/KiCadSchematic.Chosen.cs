using System.Windows;
using PcbTrace.Infrastructure;
using PcbTrace.Processing;

namespace PcbTrace.Model;

/// <summary>
/// Writes the project as a schematic: the chosen library symbols of its parts, their units,
/// the labels of their nets and the power symbols the sheet draws from.
/// </summary>
public static partial class KiCadSchematic
{
	/// <summary>The paper sizes a sheet can be drawn on, width by height in mm, smallest first.</summary>
	private static readonly (string Name, double Width, double Height)[] Papers =
		[("A4", 297, 210), ("A3", 420, 297), ("A2", 594, 420), ("A1", 841, 594), ("A0", 1189, 841)];

	/// <summary>The part kinds treated as passive components.</summary>
	private static readonly HashSet<PartKind> PassiveKinds =
		[PartKind.Resistor, PartKind.Capacitor, PartKind.Inductor, PartKind.Diode, PartKind.Crystal, PartKind.ResistorNetwork];

	/// <summary>
	/// The symbols the parts are drawn with, one per part, and the power symbols and the PWR_FLAG
	/// the sheet draws from the same library.
	/// </summary>
	public sealed class Chosen : Dictionary<Part, Symbol>
	{
		private readonly KiCadSymbols _kicad;
		/// <summary>
		/// Ordinal keys: net names differing only in case get separate power symbols, and a miss is
		/// cached as null.
		/// </summary>
		private readonly Dictionary<string, Symbol> _power;
		/// <summary>
		/// Wrapped in a Tuple so a looked-up null can be cached: a bare null field would send every
		/// call back to the library.
		/// </summary>
		private Tuple<Symbol> _flag;

		/// <summary>A choice over the library its symbols are drawn from; the library may be null.</summary>
		public Chosen(KiCadSymbols library) { _kicad = library; _power = new Dictionary<string, Symbol>(StringComparer.Ordinal); }

		/// <summary>The library's power symbol of this net's name with a single pin, or null.</summary>
		public Symbol Power(string net) => _kicad == null || !SupplyName().IsMatch(net) ? null
			: _power.TryGetValue(net, out var p) ? p : _power[net] = _kicad.Find($"power:{net}") is { } s && s.Tree.One(PowerLibrary) != null && s.Pins.Count == 1 ? s : null;

		/// <summary>The library's PWR_FLAG symbol, or null.</summary>
		public Symbol Flag => (_flag ??= new Tuple<Symbol>(_kicad?.Find("power:PWR_FLAG") is { } s && s.Tree.One(PowerLibrary) != null && s.Pins.Count == 1 ? s : null)).Item1;
	}

	/// <summary>A symbol pin, the pins it stands for, and its net.</summary>
	private sealed record Spot(SymbolPin Pin, List<SymbolPin> Pins, string Net);

	/// <summary>One unit on the sheet: its part, symbol and unit number, where it is, how it is turned, the area it covers, and which of its pins are wired.</summary>
	public sealed record UnitPlaced(Part Part, Symbol Symbol, int Unit, Point At, int Turn, Rect Area, IReadOnlySet<string> Wired);

	/// <summary>A label on the sheet: its net, where it is and which way it points, and whether it is a power symbol or a flag.</summary>
	public sealed record WireLabel(string Net, Point At, Vector Along, bool Power = false, bool Flag = false);

	/// <summary>The nets that carry no label on the sheet, each with the pin name it is given instead, named pins first.</summary>
	private static Dictionary<string, string> Unlabelled(KiCadSchematic.Laid layout, Dictionary<Part, Dictionary<string, string>> netOf)
	{
		// Nets that already carry a label start out excluded from the pin names.
		var labelled = layout.Labels.Select(l => l.Net).ToHashSet();
		var giving = new Dictionary<string, List<(bool Useful, string Name)>>();
		foreach (var unit in layout.Units)
			foreach (var spot in Spots(unit.Symbol, unit.Unit, netOf[unit.Part]))
				if (spot.Net is {} net)
				{
					// A net on any unwired pin is counted as labelled, so it never takes a pin
					// name even if other pins of it are wired.
					if (!unit.Wired.Contains(spot.Pin.Number)) labelled.Add(net);
					else { if (!giving.TryGetValue(net, out var names)) giving[net] = names = [];
						   // Every pin the spot stands for offers a name, not just the pin drawn.
						   names.AddRange(spot.Pins.Select(p => (p.Name != "~" && p.Name.Length > 0 && p.Name != p.Number,
															 Alone(unit.Part, unit.Symbol, p, false)))); }
				}
		// Each unlabelled net takes one name: a pin name that is not "~", empty or equal to its
		// number wins over the rest, and ties go to the ordinal-first name.
		return giving.Where(kv => !labelled.Contains(kv.Key))
					 .ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(n => !n.Useful).ThenBy(n => n.Name, StringComparer.Ordinal).First().Name);
	}

	/// <summary>
	/// The names the written sheet gives the project's nets: a power net's own name, the pin name
	/// an unlabelled net carries, or the net's label name.
	/// </summary>
	public static Func<string, string> KiCadNames(PcbProject project, NetsFound nets, Chosen symbols)
	{
		var (laid, netOf) = PinNets(project, nets, symbols);
		// Only the layout is needed here; the rest of what Laying gives back is dropped.
		var layout = Laying(laid, symbols, netOf).Item1;
		var unlabelled = Unlabelled(layout, netOf);
		var powered = Powered(layout, netOf, symbols);
		// A power net keeps its escaped own name even when it also appears among the unlabelled
		// nets, so the power check must come first; everything else falls back to the label name.
		return name => powered.Contains(name) ? Escaped(name) : unlabelled.TryGetValue(name, out var carried) ? carried : NetName(name);
	}

	/// <summary>The nets drawn with a power symbol: those of the power labels and of unwired pins, where the library has a power symbol for them.</summary>
	private static HashSet<string> Powered(Laid layout, Dictionary<Part, Dictionary<string, string>> netOf, Chosen symbols)
	{
		// Power labels come first; nets of unwired pins are added below before the library check.
		var drawn = layout.Labels.Where(l => l.Power).Select(l => l.Net).ToHashSet();
		foreach (var unit in layout.Units)
			foreach (var spot in Spots(unit.Symbol, unit.Unit, netOf[unit.Part]))
				if (spot.Net is {} net && !unit.Wired.Contains(spot.Pin.Number)) drawn.Add(net);
		// Power symbols are only kept where the library has a single-pin one of that name; other
		// nets stay ordinary labels.
		drawn.RemoveWhere(net => symbols.Power(net) == null);
		return drawn;
	}

	/// <summary>Whether the symbol has a pin for every pin of the part.</summary>
	private static bool Suits(Symbol? symbol, Part part) =>
		symbol != null && part.Pins.All(p => symbol.Pins.Any(s => s.Number == p.Number));

	/// <summary>A coordinate written the way the board file writes it.</summary>
	internal static string Num(double v) => KiCadPcb.N(v);

	/// <summary>The text effects of a field, hidden or not.</summary>
	internal static Sx Effects(bool hide)
	{
		// Fields use the fixed 1.27 by 1.27 font size.
		var font = Sx.List([Sx.Word("font"), Sx.List([Sx.Word("size"), Sx.Word("1.27"), Sx.Word("1.27")])]);
		return hide ? Sx.List([Sx.Word("effects"), font, Sx.List([Sx.Word("hide"), Sx.Word("yes")])])
					: Sx.List([Sx.Word("effects"), font]);
	}

	/// <summary>
	/// What was put into a sheet: its symbol instances and units, the boxes, labels and
	/// no-connect marks, the paper it is drawn on, and its power symbols and flags.
	/// </summary>
	public sealed record Written(int Symbols, int Units, int Boxes, int Labels, int NoConnects,
								 string Paper, int Powers = 0, int Flags = 0);
}
