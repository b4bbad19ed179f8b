using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using PcbTrace.Infrastructure;
using PcbTrace.Processing;

namespace PcbTrace.Model;

/// <summary>KiCad board (S-expression), with the recovered copper as tracks and pours</summary>
public static class KiCadPcb
{
	/// <summary>
	/// The KiCad file format version written in both board and footprint headers.
	/// </summary>
	public const int FileVersion = 20240108;
	public const string Extension = ".kicad_pcb";
	private const double SheetWidth = 297, SheetHeight = 210;
	/// <summary>
	/// The DIL pin counts and row widths that exist in the standard footprint library.
	/// </summary>
	private static readonly HashSet<string> Dips = new()
	{
		"4_W7.62", "6_W7.62", "8_W7.62", "10_W7.62", "12_W7.62", "14_W7.62", "16_W7.62",
		"18_W7.62", "20_W7.62", "22_W7.62", "24_W7.62", "28_W7.62", "32_W7.62",
		"4_W10.16", "6_W10.16", "8_W10.16", "10_W10.16", "12_W10.16", "14_W10.16",
		"16_W10.16", "22_W10.16", "24_W10.16", "24_W15.24", "26_W15.24", "28_W15.24",
		"32_W15.24", "40_W15.24", "42_W15.24", "48_W15.24", "64_W15.24", "64_W22.86"
	};

	/// <summary>Pad, ring and match sizes in millimetres</summary>
	private const double PadMm = 1.6, HeaderPadMm = 1.7, RingMm = 0.8, MatchMm = 0.3;

	public sealed record Written(int Footprints, int Pads, int Vias, int Nets, int Images, int Tracks = 0, int Zones = 0, int Shapes = 0);
	/// <summary>Which copper is in the file. Turning both off leaves the footprints and the
	/// outline</summary>
	public sealed record Holds(bool Traces = true, bool Copper = true)
	{
		public static readonly Holds All = new();
		/// <summary>
		/// Vias are written whenever either kind of copper is kept.
		/// </summary>
		public bool Vias => Traces || Copper;
	}

	/// <summary>Writes the board, returning its text and the counts of what was written</summary>
	public static (string Text, Written Written) Write(PcbProject project, NetsFound? nets,
		Func<Side, Raster?> pixels, string name, KiCadSchematic.Chosen symbols, string generatorVersion,
		CancellationToken cancel = default, Holds holds = null!)
	{
		holds ??= Holds.All;
		var frame = BoardFrame.Of(project);
		var outline = Outline(project, frame);
		// The board's extent from its outline. The outline is zero-based, so the maximum is also
		// the size.
		double maxX = outline.Count > 0 ? outline.Max(p => p.X) : 0, maxY = outline.Count > 0 ? outline.Max(p => p.Y) : 0;
		// Centres the board on the A4 sheet, keeping at least a 10 mm margin.
		var origin = new Vector(Math.Round(Math.Max(10, (SheetWidth - maxX) / 2), 2),
			Math.Round(Math.Max(10, (SheetHeight - maxY) / 2), 2));
		// The KiCad name of each net found. Several found nets can share a name.
		var foundNames = nets is null ? Array.Empty<string>() : [.. Workbench.NetNames(project, nets).Select(KiCadSchematic.KiCadNames(project, nets, symbols))];
		// Nets with the same name merge into one KiCad net, numbered from 1 in order of first use.
		// Net 0 is KiCad's unconnected net.
		var netNames = foundNames.Distinct().ToList();
		// Maps each found net index to its KiCad net number, for example code[3] = 2 when found net
		// 3 is the second distinct name.
		var code = foundNames.Select(n => netNames.IndexOf(n) + 1).ToArray();
		// Pins with no net each get a named unconnected net, appended after the real ones and
		// shared by pins that give the same name.
		var unconnected = new Dictionary<Pin, int>();
		foreach (var (part, symbol) in symbols)
			foreach (var pin in part.Pins.Where(p => NetOfPin(project, nets, p) < 0))
			{
				var net = KiCadSchematic.Unconnected(part, symbol, pin.Number);
				if (!netNames.Contains(net))
					netNames.Add(net);
				unconnected[pin] = netNames.IndexOf(net) + 1;
			}
		var w = new Writer(origin);
		w.Open("kicad_pcb");
		w.Line($"(version {FileVersion})");
		w.Line("(generator \"pcbtrace\")");
		w.Line("(generator_version " + Q(generatorVersion) + ")");
		w.Line("(general (thickness 1.6) (legacy_teardrops no))");
		w.Line("(paper \"A4\")");
		Layers(w);
		w.Line("(setup (pad_to_mask_clearance 0) (allow_soldermask_bridges_in_footprints no))");
		w.Line("(net 0 \"\")");
		for (int i = 0; i < netNames.Count; i++)
			w.Line($"(net {i + 1} {Q(netNames[i])})");
		cancel.ThrowIfCancellationRequested();

		for (int i = 0; i < outline.Count; i++)
		{
			var a = outline[i]; var b = outline[(i + 1) % outline.Count];
			w.Line($"(gr_line (start {w.At(a)}) (end {w.At(b)}) (stroke (width 0.1) (type default)) (layer \"Edge.Cuts\") (uuid {Uuid($"edge {i}")}))");
		}
		var holes = Parts.PinsOfHoles(project);
		var fingerPads = FingerPads(project, nets, frame);
		var footprints = Footprints(project, fingerPads, generatorVersion);
		int pads = 0;
		foreach (var part in project.Parts.OrderBy(p => p.Name, NaturalComparer.Instance))
			pads += Footprint(w, project, nets, code, netNames, unconnected, fingerPads, part, name,
				symbols.GetValueOrDefault(part), footprints.Names.GetValueOrDefault(part, ""), null);
		int vias = 0;
		for (int h = 0; h < project.Holes.Count && holds.Vias; h++)
		{
			var hole = project.Holes[h];
			// Holes limited to one side, and holes under a part's pin, are not vias. The pin's pad
			// already drills them.
			if (hole.Only is not null || holes[h] is not null)
				continue;
			// A hole with no net stays on net 0.
			int net = nets is null || nets.NetOfHole[h] < 0 ? 0 : code[nets.NetOfHole[h]];
			double d = Math.Round(hole.Size, 2);
			w.Line($"(via (at {w.At(hole.At)}) (size {N(d + RingMm)}) (drill {N(d)}) (layers \"F.Cu\" \"B.Cu\") (net {net}) (uuid {Uuid($"via {h}")}))");
			vias++;
		}
		int tracks = 0, zones = 0, shapes = 0;
		foreach (var side in new[] { Side.Top, Side.Bottom })
		{
			cancel.ThrowIfCancellationRequested();
			// Copper is traced only for a side that has nets and a scan transform, and only when
			// traces or pours are wanted.
			if (nets is null || !nets.Sides.ContainsKey(side) || frame?.ToScan(side) is null
				|| (!holds.Traces && !holds.Copper))
				continue;
			var scan = side == Side.Top ? project.Top : project.Bottom;
			var (t, z, sh) = Copper(w, project, nets, code, netNames, fingerPads, side, frame!.ToBoard(side).Value, scan.Dpi, holds, cancel);
			tracks += t; zones += z; shapes += sh;
		}
		int pictures = 0;
		foreach (var side in new[] { Side.Top, Side.Bottom })
		{
			cancel.ThrowIfCancellationRequested();
			// Skipped when there is no outline, since maxX is 0 and the picture would be empty.
			if (frame?.ToBoard(side) is not { } board || pixels(side) is not { } scan || maxX <= 0)
				continue;
			double scanDpi = (side == Side.Top ? project.Top : project.Bottom).Dpi;
			var (png, size) = Picture(scan, board, scanDpi, maxX, maxY);
			w.Open("image");
			// The image is placed by its centre, and its top-left corner sits at the board origin.
			w.Line("(at " + w.At(new Point(size.Width / 2, size.Height / 2)) + ")");
			w.Line("(layer " + Q(side == Side.Top ? "User.1" : "User.2") + ")");
			w.Line("(scale 1)");
			w.Line("(uuid " + Uuid($"image {side}") + ")");
			w.Open("data");
			string base64 = Convert.ToBase64String(png);
			// The base64 data is split into 76-character quoted lines.
			for (int i = 0; i < base64.Length; i += 76)
				w.Line(Q(base64.Substring(i, Math.Min(76, base64.Length - i))));
			w.Close();
			w.Close();
			pictures++;
		}
		w.Close();
		return (w.ToString(), new Written(project.Parts.Count, pads, vias, netNames.Count, pictures, tracks, zones, shapes));
	}

	public static Written Save(string path, PcbProject project, NetsFound? nets, Func<Side, Raster?> pixels,
		string name, KiCadSchematic.Chosen symbols, string generatorVersion,
		CancellationToken cancel = default, Holds holds = null!)
	{
		var (text, written) = Write(project, nets, pixels, name, symbols, generatorVersion, cancel, holds);
		// Writes to a temporary file and then replaces the target, so a failed or cancelled save
		// leaves the previous board intact.
		string temp = path + ".tmp";
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(temp, text, new UTF8Encoding(false));
		// A cancel after writing leaves the .tmp file behind but keeps the old board.
		cancel.ThrowIfCancellationRequested();
		File.Move(temp, path, true);
		return written;
	}

	/// <summary>The board outline as points in sheet millimetres</summary>
	public static List<Point> Outline(PcbProject project, BoardFrame frame)
	{
		// The outline is taken from the top scan, or from the bottom when the top has fewer than
		// three points.
		foreach (var (side, scan) in new[] { (Side.Top, project.Top), (Side.Bottom, project.Bottom) })
			if (scan?.Outline is { Count: >= 3 } && frame?.ToBoard(side) is { } toBoard)
				return [.. scan.Outline.Select(s => toBoard.Apply(s.ToPoint()))];
		return [];
	}

	private static void Layers(Writer w)
	{
		w.Open("layers");
		foreach (var row in new[]
		{
			"(0 \"F.Cu\" signal)", "(31 \"B.Cu\" signal)", "(32 \"B.Adhes\" user \"B.Adhesive\")",
			"(33 \"F.Adhes\" user \"F.Adhesive\")", "(34 \"B.Paste\" user)", "(35 \"F.Paste\" user)",
			"(36 \"B.SilkS\" user \"B.Silkscreen\")", "(37 \"F.SilkS\" user \"F.Silkscreen\")",
			"(38 \"B.Mask\" user)", "(39 \"F.Mask\" user)", "(40 \"Dwgs.User\" user \"User.Drawings\")",
			"(41 \"Cmts.User\" user \"User.Comments\")", "(42 \"Eco1.User\" user \"User.Eco1\")",
			"(43 \"Eco2.User\" user \"User.Eco2\")", "(44 \"Edge.Cuts\" user)", "(45 \"Margin\" user)",
			"(46 \"B.CrtYd\" user \"B.Courtyard\")", "(47 \"F.CrtYd\" user \"F.Courtyard\")",
			"(48 \"B.Fab\" user)", "(49 \"F.Fab\" user)", "(50 \"User.1\" user)", "(51 \"User.2\" user)"
		})
			w.Line(row);
		w.Close();
	}

	/// <summary>Which KiCad standard footprint each part borrows, and the own footprints
	///   written for the ones that have none</summary>
	public sealed record FootprintSet(Dictionary<Part, string> Names, SortedDictionary<string, string> Own);

	/// <summary>The footprints the board borrows from the KiCad standard library, and the
	///   ones pcbtrace writes for everything else: if a part's pad positions are not one of
	///   the library's footprints, the part goes into the library written from the photograph.</summary>
	public static FootprintSet Footprints(PcbProject project, NetsFound? nets, string generatorVersion)
		=> Footprints(project, FingerPads(project, nets, BoardFrame.Of(project)), generatorVersion);

	/// <summary>
	/// Parts are taken in natural name order, so the _2 and _3 suffixes land on the same parts
	/// every save.
	/// </summary>
	private static FootprintSet Footprints(PcbProject project, Dictionary<Pin, Rect> fingerPads, string generatorVersion)
	{
		var set = new FootprintSet(new(), new(StringComparer.Ordinal));
		var parts = project.Parts.Where(p => p.Pins.Count > 0)
			.OrderBy(p => p.Name, NaturalComparer.Instance).ToList();
		foreach (var part in parts)
		{
			if (Match(part) is { } match)
				set.Names[part] = match.Name;
			else
			{
				var baseName = OwnName(part);
				var name = baseName;
				// Distinct layouts that share a base name get _2, _3 and so on. A layout identical
				// to one already saved reuses that name.
				for (int suffix = 2; ; suffix++)
				{
					var w = new Writer(default);
					// Written at the origin with no nets, so only the footprint's geometry decides
					// whether two parts share it.
					Footprint(w, project, null, [], [], new(), fingerPads, part, "", null, name, generatorVersion);
					string text = w.ToString();
					if (!set.Own.TryGetValue(name, out var seen))
					{
						set.Own[name] = text;
						break;
					}
					if (seen == text)
						break;
					name = $"{baseName}_{suffix}";
				}
				set.Names[part] = "PCB_Trace:" + name;
			}
		}
		return set;
	}

	/// <summary>The library the footprints written from the photograph go into</summary>
	public const string OwnLibrary = "PCB_Trace";

	/// <summary>Writes one footprint, in place at the part's board position. Own footprints
	///   are saved standalone, at the origin: a .pretty library is read from a footprint's
	///   own coordinates, not the board's</summary>
	private static int Footprint(Writer w, PcbProject project, NetsFound? nets, int[] code,
		List<string> netNames, Dictionary<Pin, int> unconnected, Dictionary<Pin, Rect> fingerPads, Part part,
		string file, Symbol? symbol, string name, string? library = null)
	{
		if (part.Pins.Count == 0)
			return 0;
		// Pin "1", or the first pin, is the footprint's origin. Pad positions are relative to it.
		var anchor = part.Pins.FirstOrDefault(p => p.Number == "1") ?? part.Pins[0];
		// Only a library match turns the footprint. Own footprints are kept at 0 degrees, in board
		// orientation.
		double angle = Match(part) is { } match ? match.Angle : 0;
		var to = new Point(anchor.At.X, anchor.At.Y);
		double turn = angle * Math.PI / 180;
		var turned = new Dictionary<Pin, Point>();                   // the pads in the footprint's own coordinates
		foreach (var pin in part.Pins)
			turned[pin] = Rotate(pin.At);
		var pads = turned.Values.ToList();
		var pad = new Rect(new Point(pads.Min(p => p.X), pads.Min(p => p.Y)),
			new Point(pads.Max(p => p.X), pads.Max(p => p.Y)));
		bool edge = part.Kind == PartKind.EdgeConnector;
		bool own = library is not null;
		// For an own footprint, the part of the name before the colon (the library prefix) is
		// dropped.
		w.Open("footprint " + Q(own ? name[(name.IndexOf(':') + 1)..] : name));
		if (own)
		{
			w.Line($"(version {FileVersion})");
			w.Line("(generator \"pcbtrace\")");
			// This slot takes the value passed as library, which is the generator version.
			w.Line("(generator_version " + Q(library) + ")");
		}
		w.Line("(layer \"F.Cu\")");
		if (!own)
		{
			w.Line("(uuid " + Uuid("footprint " + part.Name) + ")");
			w.Line("(at " + w.At(to) + (angle == 0 ? "" : " " + N(angle)) + ")");
		}
		w.Line($"(property \"Reference\" {Q(own ? "REF**" : part.Name)} (at {N(pad.X + pad.Width / 2)} {N(pad.Y - 2)} {N(angle)}) (layer \"F.SilkS\")"
			+ Uid("reference " + part.Name) + " (effects (font (size 1 1) (thickness 0.15))))");
		w.Line($"(property \"Value\" {Q(own ? name[(name.IndexOf(':') + 1)..] : KiCadSchematic.Value(part))} (at {N(pad.X + pad.Width / 2)} {N(pad.Bottom + 2)} {N(angle)}) (layer \"F.Fab\")"
			+ Uid("value " + part.Name) + " (effects (font (size 1 1) (thickness 0.15))))");
		if (!own)
		{
			w.Line($"(property \"Footprint\" {Q(name)} (at 0 0 {N(angle)}) (layer \"F.Fab\") (hide yes) (uuid {Uuid("footprint name " + part.Name)}) (effects (font (size 1 1) (thickness 0.15))))");
			foreach (var (key, value) in symbol is null ? Array.Empty<(string, string)>() : KiCadSchematic.Fields(symbol))
				w.Line($"(property {Q(key)} {Q(value)} (at 0 0 {N(angle)}) (layer \"F.Fab\") (hide yes) (uuid {Uuid("field " + key + " " + part.Name)}) (effects (font (size 1 1) (thickness 0.15))))");
			w.Line("(path " + Q("/" + KiCadSchematic.SymbolUuid(part, 1)) + ")");
			w.Line("(sheetname \"Root\")");
			w.Line("(sheetfile " + Q(file + ".kicad_sch") + ")");
		}
		// Edge fingers are surface pads, so they get neither the through-hole attribute nor the
		// silk box.
		if (!edge)
			w.Line("(attr through_hole)");
		if (!edge)
		{
			// The silk box runs half a pad plus 0.5 mm outside the outermost pad centres.
			double halfPad = (part.Kind == PartKind.Connector ? HeaderPadMm : PadMm) / 2 + 0.5;
			w.Line($"(fp_rect (start {N(pad.X - halfPad)} {N(pad.Y - halfPad)}) (end {N(pad.Right + halfPad)} {N(pad.Bottom + halfPad)}) (stroke (width 0.12) (type solid)) (fill none) (layer \"F.SilkS\")" + Uid("outline " + part.Name) + ")");
		}
		for (int i = 0; i < part.Pins.Count; i++)
		{
			var pin = part.Pins[i];
			var p = turned[pin];
			string u = Uid("pad " + part.Name + " " + pin.Number + " " + pin.Finger);
			if (pin.Finger is { } side)
			{
				int net = NetOfPin(project, nets, pin);
				// A pin with no found net uses its unconnected net. Net 0 is used when that is
				// also missing, which is always the case for own footprints.
				int n = net >= 0 ? code[net] : unconnected.GetValueOrDefault(pin);
				string netField = own ? "" : $" (net {n} {Q(n == 0 ? "" : netNames[n - 1])})";
				var finger = fingerPads[pin];
				var at = Rotate(new Point(finger.X + finger.Width / 2, finger.Y + finger.Height / 2));
				(double sizeX, double sizeY) = (int)Math.Round(angle / 90) % 2 != 0
					? (Math.Round(finger.Height, 2), Math.Round(finger.Width, 2))
					: (Math.Round(finger.Width, 2), Math.Round(finger.Height, 2));
				string layer = side == Side.Top ? "F" : "B";
				w.Line($"(pad {Q(pin.Number)} smd rect (at {N(at.X)} {N(at.Y)} {N(angle)}) (size {N(sizeX)} {N(sizeY)}) (layers \"{layer}.Cu\" \"{layer}.Mask\"){netField}{u})");
			}
			else
			{
				int? hole = Parts.HoleAt(project, pin.At);
				var (drill, outer) = HolePad(project, part, hole);
				int net = NetOfPin(project, nets, pin);
				int n = net >= 0 ? code[net] : unconnected.GetValueOrDefault(pin);
				string netField = own ? "" : $" (net {n} {Q(n == 0 ? "" : netNames[n - 1])})";
				// The anchor's pad is square. All other pads are round.
				string shape = ReferenceEquals(pin, anchor) ? "rect" : "circle";   // pad 1 carries the square mark
				w.Line($"(pad {Q(pin.Number)} thru_hole {shape} (at {N(p.X)} {N(p.Y)} {N(angle)}) (size {N(outer)} {N(outer)}) (drill {N(drill)}) (layers \"*.Cu\" \"*.Mask\") (remove_unused_layers no){netField}{u})");
			}
		}
		w.Close();
		return part.Pins.Count;

		Point Rotate(Point point)
		{
			var v = point - to;
			// Rotates by the footprint's angle about the anchor, into the footprint's own
			// coordinates.
			return new Point(v.X * Math.Cos(turn) - v.Y * Math.Sin(turn), v.X * Math.Sin(turn) + v.Y * Math.Cos(turn));
		}

		string Uid(string key) => own ? "" : " (uuid " + Uuid(key) + ")";
	}

	/// <summary>The drill and the pad size around a hole: a via keeps its drilled size with
	///   a thin ring, a part's pin drills at least the bare lead's size</summary>
	private static (double Drill, double Outer) HolePad(PcbProject project, Part? part, int? hole)
	{
		if (part is null)   // a via: the drilled hole, with a thin copper ring
		{
			double plated = Math.Round(project.Holes[hole!.Value].Size, 2);
			return (plated, plated + RingMm);
		}
		// The smallest drill for a lead: 1 mm for connectors and 0.8 mm for other parts.
		double bare = part.Kind == PartKind.Connector ? 1 : RingMm;
		double drill = hole is { } h ? Math.Round(project.Holes[h].Size, 2) : bare;
		// A measured hole within 0.01 mm of the minimum is treated as that minimum. A bare-size
		// drill gets the standard pad, and a larger drill gets a ring.
		double d = drill > bare + 0.01 ? drill : bare;
		return (d, d == bare ? (part.Kind == PartKind.Connector ? HeaderPadMm : PadMm) : d + RingMm);
	}

	/// <summary>The rectangle each finger pin covers in board millimetres: its width along
	///   the edge and its length into the board, laid along the outward direction of the
	///   nearest edge finger on the same side, and shortened to the copper found in the scan</summary>
	private static Dictionary<Pin, Rect> FingerPads(PcbProject project, NetsFound? nets, BoardFrame? frame)
	{
		var fingers = Parts.Fingers(project);
		var pads = new Dictionary<Pin, Rect>();
		foreach (var (part, pin) in Parts.FingerPins(project))
		{
			var side = pin.Finger!.Value;
			var size = FingerSize(project, part, side, pin.At);
			// The outward direction comes from the nearest finger on the same side. Pointing down
			// the sheet is used when there is none.
			var outward = fingers.Where(f => f.Side == side).MinBy(f => (f.At - pin.At).Length)?.Out ?? new Vector(0, 1);
			var lengthwise = new Vector(-outward.Y, outward.X);      // along the edge
			double width = size.Along, reach = size.Across;
			// The pin sits in the middle of the finger, so its outer end is half the length out
			// from it.
			var tip = pin.At + outward * (reach / 2);            // the finger's outer end
			if (nets is not null && nets.Sides.TryGetValue(side, out var copper) && frame?.ToScan(side) is { } atScan)
				if (FingerNet(nets, side, pin.At) is { } net && net >= 0)
					reach = FingerLength(copper, atScan, net, tip, -outward, lengthwise, width, reach);
			// The rectangle runs from the outer end, inward by the found length, and spans the
			// width.
			pads[pin] = new Rect(tip + lengthwise * (width / 2), tip - outward * reach - lengthwise * (width / 2));
		}
		return pads;
	}

	/// <summary>How far the finger's copper reaches: stepping back from the drawn length
	///   until four of five samples across the finger hold its net, down to half the drawn
	///   length; the drawn length when none do</summary>
	private static double FingerLength(SideNets copper, Affine toScan, int net, Point end,
		Vector inward, Vector sideways, double across, double length)
	{
		// Steps inward from the outer end in 0.05 mm steps, starting 0.025 mm short of the full
		// length and stopping at half of it.
		for (double test = length - 0.025; test >= length / 2; test -= 0.05)
		{
			int covered = 0;
			for (int i = -2; i <= 2; i++)
			{
				// Five samples across the width, at offsets of -0.3 to +0.3 of the width.
				var at = toScan.Apply(end + inward * test + sideways * (i * across * 0.15));
				if (copper.At((int)Math.Floor(at.X), (int)Math.Floor(at.Y)) == net)
					covered++;
			}
			if (covered >= 4)   // four samples of five across the width
				return Math.Min(length, test + 0.025);
		}
		return length;
	}

	/// <summary>The pads the track finder joins tracks to: every hole's round pad and every
	///   finger's rectangle on the side</summary>
	private static List<PadShape> PadShapes(PcbProject project, NetsFound nets, Dictionary<Pin, Rect> fingerPads, Side side)
	{
		var shapes = new List<PadShape>();
		var holes = Parts.PinsOfHoles(project);
		for (int h = 0; h < project.Holes.Count; h++)
			if (project.Holes[h].Only is null)
				shapes.Add(new PadShape(project.Holes[h].At, HolePad(project, holes[h]?.Item1, h).Outer / 2, null, nets.NetOfHole[h]));
		foreach (var (_, pin) in Parts.FingerPins(project).Where(p => p.Item2.Finger == side))
		{
			var pad = fingerPads[pin];
			shapes.Add(new PadShape(new Point(pad.X + pad.Width / 2, pad.Y + pad.Height / 2), 0,
				[pad.TopLeft, pad.TopRight, pad.BottomRight, pad.BottomLeft], FingerNet(nets, side, pin.At) ?? -1));
		}
		return shapes;
	}

	private static (int Tracks, int Zones, int Shapes) Copper(Writer w, PcbProject project, NetsFound nets,
		int[] code, List<string> netNames, Dictionary<Pin, Rect> fingerPads, Side side, Affine toBoard,
		double dpi, Holds holds, CancellationToken cancel)
	{
		var board = TrackFinder.Find(nets.Sides[side], toBoard, dpi, PadShapes(project, nets, fingerPads, side), cancel);
		string layer = side == Side.Top ? "F.Cu" : "B.Cu";
		var tracks = holds.Traces ? board.Tracks : Array.Empty<Track>();
		var zones = holds.Copper ? board.Zones : Array.Empty<CopperArea>();
		var shapes = holds.Copper ? board.Shapes : Array.Empty<CopperArea>();
		for (int t = 0; t < tracks.Count; t++)
		{
			var track = tracks[t];
			// Maps the track's found net to its KiCad number. Tracks always carry a real net here.
			int net = code[track.Net];
			for (int i = 1; i < track.Points.Count; i++)
				w.Line($"(segment (start {w.At(track.Points[i - 1])}) (end {w.At(track.Points[i])}) (width {N(track.Width)}) (layer \"{layer}\") (net {net}) (uuid {Uuid($"track {side} {t} {i}")}))");
		}
		for (int z = 0; z < zones.Count; z++)
		{
			var zone = zones[z];
			int net = code[zone.Net];
			w.Open($"zone (net {net}) (net_name {Q(netNames[net - 1])}) (layer \"{layer}\") (uuid {Uuid($"zone {side} {z}")}) (hatch edge 0.5)");
			w.Line("(connect_pads yes (clearance 0.2))");
			w.Line("(min_thickness 0.1) (filled_areas_thickness no)");
			w.Line("(fill yes (thermal_gap 0.5) (thermal_bridge_width 0.5))");
			Points(w, "polygon", zone.Outline);
			Points(w, "filled_polygon (layer \"" + layer + "\")", zone.Filled);
			w.Close();
		}
		// the loose copper shapes, as filled polygons on the copper layer
		for (int s = 0; s < shapes.Count; s++)
		{
			var area = shapes[s];
			w.Open("gr_poly");
			Points(w, null, area.Filled);
			w.Line($"(stroke (width 0) (type solid)) (fill solid) (layer \"{layer}\") (uuid {Uuid($"shape {side} {s}")})");
			w.Close();
		}
		// Tracks are counted as segments, one fewer than the points in each.
		return (tracks.Sum(t => t.Points.Count - 1), zones.Count, shapes.Count);
	}


	private static void Points(Writer w, string? head, IReadOnlyList<Point> points)
	{
		if (head is not null)
			w.Open(head);
		w.Open("pts");
		// Writes eight points to a line.
		for (int i = 0; i < points.Count; i += 8)
			w.Line(string.Join(" ", points.Skip(i).Take(8).Select(p => "(xy " + w.At(p) + ")")));
		w.Close();
		if (head is not null)
			w.Close();
	}

	/// <summary>The board net of a pin: its finger's net or its hole's; -1 when there is none</summary>
	public static int NetOfPin(PcbProject project, NetsFound? nets, Pin pin)
	{
		if (nets is null)
			return -1;
		if (pin.Finger is { } side)
			return FingerNet(nets, side, pin.At) ?? -1;
		return Parts.HoleAt(project, pin.At) is { } hole ? nets.NetOfHole[hole] : -1;
	}

	/// <summary>The net of the finger at a point, same side, within half a millimetre</summary>
	private static int? FingerNet(NetsFound nets, Side side, Point at)
	{
		if (nets is null)
			return null;
		for (int f = 0; f < nets.Fingers.Count; f++)
			if (nets.Fingers[f].Item1 == side && (nets.Fingers[f].Item2 - at).Length <= 0.5)
				return nets.NetOfFinger[f];
		return null;
	}

	/// <summary>The finger's width along the edge (the pitch less the nearest gap's width on
	///   that side) and its length into the board (the gap's length); 1.5 by 7 when no gap
	///   is measured</summary>
	public static (double Along, double Across) FingerSize(PcbProject project, Part part, Side side, Point at)
	{
		var gap = project.Gaps.Where(g => g.Side == side)
			.MinBy(g => (new Point(g.X + g.Width / 2, g.Y + g.Height / 2) - at).Length);
		double across, along;
		if (gap is null)
			return (1.5, 7);
		// The gap's short side is its width along the edge, and its long side is its reach into
		// the board.
		across = Math.Min(gap.Height, gap.Width);
		along = Math.Max(gap.Height, gap.Width);
		double pitch = part.Pitch > 0 ? part.Pitch : 2.54;
		// The finger's width is the pitch minus the gap, with at least 0.2 mm. For example, a 2.54
		// pitch with a 0.5 gap gives 2.04.
		return (Math.Round(Math.Max(0.2, pitch - across), 2), Math.Round(along, 2));
	}

	/// <summary>The first KiCad standard footprint whose pads lie on the part's pins, and the
	///   turn in degrees that lays them there</summary>
	public static (string Name, double Angle)? Match(Part part)
	{
		foreach (var (name, library) in Candidates(part))
			if (Fits(part, library) is { } angle)
				return (name, angle);
		return null;
	}

	/// <summary>Every standard footprint a part of any kind with two to eighty pins can
	///   match, with its pad layout</summary>
	public static IEnumerable<(PartKind Kind, string Name, Dictionary<string, Point> Library)> Known()
		=> Enum.GetValues<PartKind>().SelectMany(kind => Enumerable.Range(2, 79)
			.SelectMany(n => Candidates(kind, n).Select(c => (kind, c.Name, c.Library))));

	private static IEnumerable<(string Name, Dictionary<string, Point> Library)> Candidates(Part part)
		=> Candidates(part.Kind, part.Pins.Count);

	private static IEnumerable<(string Name, Dictionary<string, Point> Library)> Candidates(PartKind kind, int n)
	{
		var I = CultureInfo.InvariantCulture;
		// dual in-line packages: pin 1 at the top of the left row, numbered down it and
		// back up the right row
		if (kind == PartKind.IC && n % 2 == 0)
			foreach (double width in new[] { 7.62, 10.16, 15.24, 22.86 })
				if (Dips.Contains($"{n}_W{width.ToString(I)}"))
					yield return ($"Package_DIP:DIP-{n}_W{width.ToString("0.00", I)}mm",
						Enumerable.Range(1, n).ToDictionary(k => k.ToString(I),
							k => k <= n / 2 ? new Point(0, (k - 1) * 2.54) : new Point(width, (n - k) * 2.54)));
		// pin headers: a single row, or two rows
		if (kind == PartKind.Connector && n <= 40)
			yield return ($"Connector_PinHeader_2.54mm:PinHeader_1x{n:00}_P2.54mm_Vertical",
				Enumerable.Range(1, n).ToDictionary(k => k.ToString(I), k => new Point(0, (k - 1) * 2.54)));
		if (kind == PartKind.Connector && n % 2 == 0 && n <= 80)
			yield return ($"Connector_PinHeader_2.54mm:PinHeader_2x{n / 2:00}_P2.54mm_Vertical",
				Enumerable.Range(1, n).ToDictionary(k => k.ToString(I),
					k => new Point(((k - 1) % 2) * 2.54, ((k - 1) / 2) * 2.54)));
		if (kind == PartKind.Resistor && n == 2)
		{
			// a DIN0207 body, standing for the short pitches and lying for the long ones
			foreach (var pin in new[] { "2.54", "5.08" })
				yield return ($"Resistor_THT:R_Axial_DIN0207_L6.3mm_D2.5mm_P{pin}mm_Vertical", TwoPads(double.Parse(pin, I)));
			foreach (var pin in new[] { "7.62", "10.16", "15.24" })
				yield return ($"Resistor_THT:R_Axial_DIN0207_L6.3mm_D2.5mm_P{pin}mm_Horizontal", TwoPads(double.Parse(pin, I)));
		}
		// disc capacitors at 2.5 and 5 mm, a film capacitor at 7.5 mm
		if (kind == PartKind.Capacitor && n == 2)
		{
			foreach (var pin in new[] { "2.50", "5.00" })
				yield return ($"Capacitor_THT:C_Disc_D5.0mm_W2.5mm_P{pin}mm", TwoPads(double.Parse(pin, I)));
			yield return ("Capacitor_THT:C_Rect_L10.0mm_W2.5mm_P7.50mm_MKS4", TwoPads(7.5));
		}
		if (kind == PartKind.Diode && n == 2)
		{
			// a DO-35 glass body, standing for the short pitches and lying for the long ones
			foreach (var pin in new[] { "2.54", "3.81", "5.08" })
				yield return ($"Diode_THT:D_DO-35_SOD27_P{pin}mm_Vertical_CathodeUp", TwoPads(double.Parse(pin, I)));
			foreach (var pin in new[] { "7.62", "10.16", "12.70" })
				yield return ($"Diode_THT:D_DO-35_SOD27_P{pin}mm_Horizontal", TwoPads(double.Parse(pin, I)));
		}
		// axial inductors at three pitches
		if (kind == PartKind.Inductor && n == 2)
		{
			yield return ("Inductor_THT:L_Axial_L5.3mm_D2.2mm_P7.62mm_Horizontal_Vishay_IM-1", TwoPads(7.62));
			yield return ("Inductor_THT:L_Axial_L5.3mm_D2.2mm_P10.16mm_Horizontal_Vishay_IM-1", TwoPads(10.16));
			yield return ("Inductor_THT:L_Axial_L7.0mm_D3.3mm_P12.70mm_Horizontal_Fastron_MICC", TwoPads(12.7));
		}
		if (kind == PartKind.Crystal && n == 2)
			yield return ("Crystal:Crystal_HC49-U_Vertical", TwoPads(4.88));
		if (kind == PartKind.ResistorNetwork && n >= 4 && n <= 14)
			yield return ($"Resistor_THT:R_Array_SIP{n}",
				Enumerable.Range(1, n).ToDictionary(k => k.ToString(I), k => new Point((k - 1) * 2.54, 0)));
		if ((kind is PartKind.IC or PartKind.Transistor) && n == 3)
			yield return ("Package_TO_SOT_THT:TO-92_Inline",
				new Dictionary<string, Point> { ["1"] = new(0, 0), ["2"] = new(1.27, 0), ["3"] = new(2.54, 0) });
	}

	/// <summary>The turn, in degrees, that lays the library's pads on the part's pins within
	///   the match tolerance, lined up on pad 1 and the pad farthest from it; null when they
	///   do not fit</summary>
	private static double? Fits(Part part, Dictionary<string, Point> library)
	{
		// Only an exact set of pin numbers with no edge fingers can match. A part with a duplicate
		// or missing number fails here.
		if (library.Count != part.Pins.Count || part.Pins.Any(p => p.Finger is not null || !library.ContainsKey(p.Number)))
			return null;
		var anchor = part.Pins.FirstOrDefault(p => p.Number == "1");
		// Without a pin "1" there is no anchor, so the part falls back to its own footprint.
		if (anchor is null)
			return null;
		// Lines up on the pad farthest from pad 1, because a longer baseline makes the angle less
		// sensitive to small errors in the pin positions. Pads at equal distance go to the first
		// one found.
		var far = library.MaxBy(l => (l.Value - library["1"]).Length);   // far from pad 1, for a stable angle
		var drawn = part.Pins.First(p => p.Number == far.Key).At - anchor.At;
		var meant = far.Value - library["1"];
		// The difference of the two bearings is the turn that takes the library's layout onto the
		// drawn one. The footprint's angle is its negation.
		double angleDelta = Math.Atan2(drawn.Y, drawn.X) - Math.Atan2(meant.Y, meant.X);
		double cos = Math.Cos(angleDelta), sin = Math.Sin(angleDelta);
		foreach (var pin in part.Pins)
		{
			var offset = library[pin.Number] - library["1"];
			var turned = anchor.At + new Vector(offset.X * cos - offset.Y * sin, offset.X * sin + offset.Y * cos);
			// Every pin must fall within MatchMm (0.3 mm) of its turned library pad, or the whole
			// candidate is rejected.
			if ((turned - pin.At).Length > MatchMm)
				return null;
		}
		double angle = Math.Round(-angleDelta * 180 / Math.PI, 2);
		// Folds the angle into the range -180 to 180. For example, 270 gives ((270 % 360) + 540) %
		// 360 - 180 = -90, and -270 gives 90.
		angle = Math.Round(((angle % 360) + 540) % 360 - 180, 2);
		// Both -180 and 180 are the same turn. Writing always 180 keeps the text stable.
		return angle == -180 ? 180 : angle;
	}

	/// <summary>The footprint name a part is written under: a library footprint when its
	///   pad layout is one, otherwise one of pcbtrace's own</summary>
	public static string FootprintName(Part part)
		=> Match(part) is { } match ? match.Name : "PCB_Trace:" + OwnName(part);

	/// <summary>The name of a footprint written from the photograph: edge fingers, a double
	///   row, a single row or loose holes, by pin count and pitch</summary>
	public static string OwnName(Part part)
	{
		var I = CultureInfo.InvariantCulture;
		// The pin count is the larger of the number of pins and the highest numeric pin number, so
		// gaps in the numbering still count.
		int n = Math.Max(part.Pins.Count, part.Pins.Select(p => int.TryParse(p.Number, NumberStyles.None, I, out int v) ? v : 0).DefaultIfEmpty(0).Max());
		string pitch = (part.Pitch > 0 ? part.Pitch : 2.54).ToString("0.00", I);
		if (part.Kind == PartKind.EdgeConnector)
		{
			int fingers = part.Pins.Select(p => p.Finger).Distinct().Count();
			// Counts the most pins found on any one side.
			int rows = part.Pins.GroupBy(p => p.Finger).Max(g => g.Count());
			return $"Edge_{fingers}x{rows}_P{pitch}mm";
		}
		if (part.Rows == 2)
			return part.Span >= 5 ? $"DIP-{n}_W{part.Span.ToString("0.00", I)}mm" : $"PinHeader_2x{n / 2:00}_P{pitch}mm";
		return part.Rows == 1
			? n <= 3
				? $"Legs_{n}_P{(n == 2 ? (part.Pins[1].At - part.Pins[0].At).Length.ToString("0.00", I) : pitch)}mm"
				: $"PinHeader_1x{n:00}_P{pitch}mm"
			: $"Holes_{n}";
	}

	private static Dictionary<string, Point> TwoPads(double pitch) => new() { ["1"] = new(0, 0), ["2"] = new(pitch, 0) };

	/// <summary>The photograph warped into board millimetres at about five pixels per
	///   millimetre, as a PNG, with its size in board millimetres</summary>
	public static (byte[] Png, Size Size) Picture(Raster scan, Affine toBoard, double dpi, double width, double height)
	{
		// Rounds the scan's pixels per millimetre up to a multiple of five, with at least 5. For
		// example, 600 dpi is 23.6 px/mm, which becomes 25.
		double per = Math.Max(5, Math.Ceiling(dpi / 25.4 / 5) * 5);   // about five pixels per millimetre
		int w = (int)Math.Ceiling(width * per), h = (int)Math.Ceiling(height * per);
		var drawn = Warp.Draw(scan, toBoard.Then(Affine.Scaled(per)), w, h);
		var bitmap = new byte[w * h * 4];
		drawn.CopyPixels(bitmap, w * 4, 0);
		var image = BitmapSource.Create(w, h, per * 25.4, per * 25.4, PixelFormats.Bgra32, null, bitmap, w * 4);
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(image));
		using var stream = new MemoryStream();
		encoder.Save(stream);
		// The size comes from the rounded-up pixel counts, so it can be slightly larger than the
		// board's extent.
		return (stream.ToArray(), new Size(w / per, h / per));
	}

	/// <summary>
	/// Rounds to four places and folds negative zero to 0, so a value like -0.00001 writes as "0"
	/// rather than "-0" and the text stays stable between saves.
	/// </summary>
	public static string N(double v) { v = Math.Round(v, 4); return (v == 0 ? 0 : v).ToString("0.####", CultureInfo.InvariantCulture); }
	/// <summary>
	/// Escapes the backslash first. Escaping it after the quotes would double the backslashes that
	/// the quote escapes add.
	/// </summary>
	public static string Q(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";

	/// <summary>A deterministic uuid, so the written file does not change between saves</summary>
	public static string Uuid(string key) => Q(UuidText(key));

	public static string UuidText(string key)
	{
		var bytes = MD5.HashData(Encoding.UTF8.GetBytes(key));
		// Sets the version nibble to 3 (a name-based MD5 uuid), so the same key always yields the
		// same uuid. The key strings built from part names, sides and indices must stay unchanged,
		// or every save renames every item.
		bytes[6] = (byte)((bytes[6] & 0x0F) | 0x30);
		// Sets the RFC 4122 variant bits (10xx) in byte 8.
		bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
		// The bigEndian flag keeps the bytes in hash order, so the text reads as the digest with
		// the two marked nibbles.
		return new Guid(bytes, true).ToString();
	}

	/// <summary>Indented S-expression text, with board points shifted onto the sheet</summary>
	sealed class Writer(Vector origin)
	{
		private readonly StringBuilder _text = new();
		private int _depth;
		/// <summary>
		/// Open and Close must pair up. Each indents one tab per level.
		/// </summary>
		public void Open(string head) { Line("(" + head); _depth++; }
		public void Close() { _depth--; Line(")"); }
		public void Line(string line) => _text.Append('\t', _depth).Append(line).Append('\n');
		public string At(Point p) => N(p.X + origin.X) + " " + N(p.Y + origin.Y);
		public override string ToString() => _text.ToString();
	}
}
