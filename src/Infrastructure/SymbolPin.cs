namespace PcbTrace.Infrastructure;

using System.IO;
using System.Globalization;
using System.Windows;

using Serilog;

/// <summary>Symbol pin, from a KiCad (.kicad_sym) schematic symbol library</summary>
/// <param name="Unit">Symbol unit (0 = common, else 1..)</param>
/// <param name="Number">Pin number</param>
/// <param name="End">Handle end at symbol origin</param>
/// <param name="Angle">Handle pointing angle, degrees</param>
/// <param name="Length">Handle length</param>
/// <param name="Hidden">Hidden pin</param>
/// <param name="Type">Electrical type</param>
/// <param name="Name">Pin name</param>
public sealed record SymbolPin(
	int Unit,
	string Number,
	Point End,
	double Angle,
	double Length,
	bool Hidden,
	string Type = "passive",
	string Name = "");

/// <summary>A schematic symbol, read from a KiCad symbol library; the tree is in V8 form</summary>
public sealed class Symbol {

	/// <summary>Identity, "library:name"</summary>
	public required string Id { get; init; }

	/// <summary>V8 symbol tree, (symbol "name" ...)</summary>
	public required Sx Tree { get; init; }

	/// <summary>Pins</summary>
	public required IReadOnlyList<SymbolPin> Pins { get; init; }

	/// <summary>Number of units</summary>
	public int Units => Math.Max(1, this.Pins.Select(static p => p.Unit).DefaultIfEmpty(1).Max());

	/// <summary>Pins of a unit; unit 0 belongs to every unit</summary>
	public IEnumerable<SymbolPin> PinsOf(int unit) => this.Pins.Where(p => p.Unit == unit || p.Unit == 0);

	/// <summary>A property's value by name</summary>
	public Sx Property(string name) => this.Tree.All("property").FirstOrDefault(p => p.Text(0) == name);

	/// <summary>Body outline of a unit, symbol coordinates</summary>
	public Rect Body(int unit) {
		var points = new List<Point>();
		foreach (var sub in this.Tree.All("symbol")) {
			var (u, style) = UnitOf(sub);
			// Unit 0 drawing is common to every unit.
			if (u != 0 && u != unit)
				continue;
			if (style > 1)
				continue;	// alternate body style, skip
			foreach (var child in sub.Items.Where(static i => i.IsList))
				switch (child.Head) {
					case "rectangle":
						points.Add(XY(child.One("start")));
						points.Add(XY(child.One("end")));
						break;
					case "polyline" or "bezier":
						points.AddRange(child.One("pts")!.All("xy").Select(XY));
						break;
					case "circle":
						var c = XY(child.One("center"));
						var r = child.One("radius").Num(0);
						// A circle adds the corners of its bounding square.
						points.Add(c + new Vector(r, r));
						points.Add(c - new Vector(r, r));
						break;
					case "arc":
						// An arc is bounded by its three defined points, so a bulge past the mid
						// point is not included.
						points.AddRange(new[] { "start", "mid", "end" }.Select(k => XY(child.One(k))));
						break;
					case "text" or "text_box":
						points.Add(XY(child.One("at")));
						break;
				}
		}
		foreach (var pin in this.PinsOf(unit).Where(static p => !p.Hidden)) {
			points.Add(pin.End);
			var r = pin.Angle * Math.PI / 180;
			// The far end of the pin is End plus Length along Angle.
			points.Add(pin.End + new Vector(Math.Cos(r), Math.Sin(r)) * pin.Length);
		}
		// With no drawing or visible pins, a 5.08 square around the origin stands in for the body.
		if (points.Count == 0)
			points = [new(-2.54, -2.54), new(2.54, 2.54)];
		return new(
			new Point(points.Min(static p => p.X), points.Min(static p => p.Y)),
			new Point(points.Max(static p => p.X), points.Max(static p => p.Y)));
	}

	static Point XY(Sx at) => new(at.Num(0), at.Num(1));

	/// <summary>Unit and body style of a sub-symbol, from its trailing _unit_style in the name</summary>
	public static (int Unit, int Style) UnitOf(Sx sub) {
		// Names split on underscores, so "R_2_1" gives unit 2 and style 1; fewer than three parts,
		// or non-numeric ends, give (0, 0), the common unit.
		var parts = sub.Text(0).Split('_');
		return parts.Length >= 3
			&& int.TryParse(parts[^2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var u)
			&& int.TryParse(parts[^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)
			? (u, s)
			: (0, 0);
	}

	/// <summary>Pins of a symbol's sub-symbols, (Unit, style) taken from the trailing _unit_style in a symbol name; style > 1 are alternate body styles</summary>
	public static List<SymbolPin> PinsOfTree(Sx tree) {
		var pins = new List<SymbolPin>();
		foreach (var sub in tree.All("symbol")) {
			var (u, style) = UnitOf(sub);
			if (style > 1)
				continue;	// alternate body style, skip
			foreach (var i in sub.All("pin")) {
				var at = i.One("at");
				// The electrical type is the pin's second item, and the angle is the optional
				// third number in at, 0 when it is missing.
				pins.Add(new(u, i.One("number").Text(0),
					new(at.Num(0), at.Num(1)),
					at.Items.Count > 3 ? at.Num(2) : 0,
					i.One("length")?.Num(0) ?? 0,
					i.Items.Any(static x => x is { IsList: false, Atom: "hide" })
						|| i.One("hide") is { Items.Count: > 1 } h && h.Items[1].Atom == "yes",
					i.Items[1].Atom ?? "",
					i.One("name")?.Text(0) ?? ""));
			}
		}
		return pins;
	}
}

/// <summary>All KiCad symbol libraries, as enumerated from each library's folder</summary>
public sealed class KiCadSymbols {

	/// <summary>Prepare for a copy of the project's symbol libraries, lazy on the first library file</summary>
	/// <param name="libraries">The project's symbol libraries, from lib-table</param>
	/// <param name="names">Names already read, from the configured symbols.txt, saves the first enumeration</param>
	public KiCadSymbols(IReadOnlyList<SymbolLibrary> libraries, IReadOnlyList<string> names) {
		this.Libraries = libraries;
		// When a library name repeats, the first entry wins.
		this._libraries = this.Libraries
			.GroupBy(static l => l.Name, StringComparer.Ordinal)
			.ToDictionary(static g => g.Key, static g => g.First(), StringComparer.Ordinal);
		this._files = new(StringComparer.OrdinalIgnoreCase);
		this._names = names;
	}

	/// <summary>Prepare for a new list of symbol libraries, lazy on the first library file</summary>
	/// <param name="folder">The symbol folder, */symbols</param>
	/// <param name="names">Names already read, from the configured symbols.txt, saves the first enumeration</param>
	public KiCadSymbols(string folder, IReadOnlyList<string> names)
		: this(KiCadLibrary.InFolder(folder), names) {
	}

	/// <summary>All symbol libraries, from the project's library table</summary>
	readonly IReadOnlyList<SymbolLibrary> Libraries;

	/// <summary>Symbol libraries, by name</summary>
	readonly Dictionary<string, SymbolLibrary> _libraries;

	/// <summary>Symbol library text read, by file name, null when the file is missing or unreadable</summary>
	readonly Dictionary<string, string?> _files;

	/// <summary>All symbol names known, filled from symbols.txt or by enumerating</summary>
	IReadOnlyList<string> _names;

	/// <summary>A symbol, by identity "library:name", or by name alone, first match</summary>
	public Symbol? Find(string type) {
		type = type.Trim();
		if (type.Length == 0)
			return null;
		var colon = type.IndexOf(':');
		// A colon after a word with no spaces marks "library:name"; otherwise the whole text is
		// looked up as a bare name.
		if (colon > 0 && !type[..colon].Contains(' '))
			return this.Load(type[..colon], type[(colon + 1)..]);
		// Names are enumerated only when none were supplied, and then kept for later lookups.
		if (this._names.Count == 0 && this.Libraries.Count > 0)
			this._names = KiCadNames.Read(this.Libraries);
		// An exact-case match is preferred over a case-insensitive one.
		var name = this._names.FirstOrDefault(n => n.EndsWith(":" + type, StringComparison.Ordinal))
			?? this._names.FirstOrDefault(n => n.EndsWith(":" + type, StringComparison.OrdinalIgnoreCase));
		return name is null ? null : this.Load(name[..name.IndexOf(':')], name[(name.IndexOf(':') + 1)..]);
	}

	/// <summary>Symbol, resolved against its extends parent, in V8 form</summary>
	Symbol? Load(string library, string name) {
		var raw = this.Raw(library, name);
		if (raw is null)
			return null;
		var tree = this.Flat(library, raw);
		if (tree is null)
			return null;
		// The name is replaced by the full identity, so the tree names match Id.
		tree.Items[1] = Sx.Str(library + ":" + name);
		var v8 = ToV8(tree);
		return new() {
			Id = library + ":" + name,
			Tree = v8,
			Pins = Symbol.PinsOfTree(v8),
		};
	}

	/// <summary>Symbol tree, sub symbols from its extends chain, inherited properties overridden by local ones</summary>
	Sx? Flat(string library, Sx symbol) {
		var extends = symbol.One("extends");
		if (extends is null)
			return symbol;
		var name = extends.Text(0);
		var parent = this.Raw(library, name);
		// An extends chain is resolved recursively within the same library; a missing ancestor
		// makes the whole symbol unresolvable.
		var tree = parent is null ? null : this.Flat(library, parent);
		if (tree is null)
			return null;
		var own = symbol.Text(0);
		// Keep the child's head and quoted name, and take the parent's other settings, leaving out
		// properties and sub-symbols, which are merged below.
		List<Sx> items = [
			Sx.Word("symbol"),
			symbol.Items[1],
			.. tree.Items.Skip(2).Where(static i => !i.IsList || i.Head is not ("property" or "symbol")),
		];
		// Inherited properties keep the parent's order, with a local value in place of its
		// namesake; local-only properties go after them.
		var properties = symbol.All("property").ToList();
		foreach (var property in tree.All("property")) {
			var local = properties.FirstOrDefault(p => p.Text(0) == property.Text(0));
			if (local is null)
				items.Add(property);
			else {
				items.Add(local);
				properties.Remove(local);
			}
		}
		items.AddRange(properties);
		foreach (var i in tree.All("symbol")) {
			var text = i.Text(0);
			// Sub-symbols are named parent_unit_style; renaming the prefix to the child's name
			// keeps the trailing unit and style that UnitOf reads, e.g. "R_1_1" under child
			// "R_Small" becomes "R_Small_1_1".
			var renamed = text.StartsWith(name, StringComparison.Ordinal) ? own + text[name.Length..] : text;
			items.Add(new() { Items = [i.Items[0], Sx.Str(renamed), .. i.Items.Skip(2)] });
		}
		return new() { Items = items };
	}

	/// <summary>Symbol sexp from its library file, null when the library or the file has none</summary>
	Sx? Raw(string library, string name) {
		if (!this._libraries.TryGetValue(library, out var lib))
			return null;
		// The search needle is a symbol head at one tab's indent after a newline, so only
		// top-level symbols match, never nested sub-symbols; the name is escaped the way the file
		// quotes strings.
		var head = "\n\t(symbol \"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		var own = Path.Combine(lib.Path, name + ".kicad_sym");
		// A folder library keeps one symbol per file, so the file named after the symbol is tried
		// first and the rest only as a fallback.
		IEnumerable<string> files = lib.IsFolder
			? [own, .. lib.Files().Where(f => !string.Equals(f, own, StringComparison.OrdinalIgnoreCase))]
			: lib.Files();
		foreach (var path in files) {
			if (!this._files.TryGetValue(path, out var text)) {
				try {
					text = File.Exists(path) ? File.ReadAllText(path) : null;
				} catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) {
					Log.Warning(e, "KiCad library {Library} not read from {File}", library, path);
					text = null;
				}
				// Missing or unreadable files are cached as null too, so each path is read or
				// tried at most once.
				this._files[path] = text;
			}
			if (text is null)
				continue;
			var i = text.IndexOf(head, StringComparison.Ordinal);
			if (i >= 0)
				return Sx.Parse(text, i + 2);
		}
		return null;
	}

	/// <summary>Constructs newer than V8, which V8 kicad doesn't read</summary>
	static readonly HashSet<string> Newer = new() {
		"show_name", "do_not_autoplace", "embedded_fonts", "duplicate_pin_numbers_are_jumpers",
		"in_pos_files", "body_styles", "jumper_pin_groups", "margins",
	};

	public static Sx ToV8(Sx e) {
		if (!e.IsList)
			return e;
		// Newer constructs are dropped at every depth before the node itself is rewritten.
		var items = e.Items.Where(static i => !i.IsList || !Newer.Contains(i.Head)).Select(ToV8).ToList();
		static bool HideYes(Sx i) => i.IsList && i.Head == "hide" && i.Items.Count > 1 && i.Items[1].Atom == "yes";
		static bool Hide(Sx i) => i.IsList && i.Head == "hide";
		switch (items.Count > 0 ? items[0].Atom : null) {
			case "pin" or "pin_names" or "pin_numbers": {
				var hidden = items.Any(HideYes);
				items.RemoveAll(Hide);
				if (hidden)
					items.Insert(items[0].Atom == "pin" ? Math.Max(1, items.FindIndex(static i => i.Head == "length") + 1) : items.Count, Sx.Word("hide"));
				break;
			}
			case "property": {
				var hidden = items.Any(HideYes);
				items.RemoveAll(Hide);
				if (hidden) {
					// A hidden property becomes (hide yes) inside its effects, added only when
					// effects exist and are not already hidden.
					if (items.FirstOrDefault(static i => i.Head == "effects") is { } effects && !effects.Items.Any(Hide))
						effects.Items.Add(Sx.List([Sx.Word("hide"), Sx.Word("yes")]));
				}
				break;
			}
			case "fill":
				// A fill type outside the known set is turned into none.
				if (items.FirstOrDefault(static i => i.Head == "type") is { Items.Count: > 1 } type && !Fills.Contains(type.Items[1].Atom ?? ""))
					type.Items[1] = Sx.Word("none");
				break;
			case "power":
				// A power node keeps only its head word and drops anything below it.
				items = [items[0]];	// nothing below
				break;
		}
		return new() { Items = items };
	}
	static readonly HashSet<string> Fills = new() { "none", "outline", "background", "color" };
}
