using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using PcbTrace.Infrastructure;
using PcbTrace.Processing;
using Serilog;
using static PcbTrace.Model.KiCadPcb;

namespace PcbTrace.Model;

/// <summary>
/// The traced circuit as a KiCad schematic (*.kicad_sch), with its project file and the libraries of its own symbols and footprints.
/// Each part gets the symbol of its type from the KiCad symbol libraries (<see cref="KiCadSymbols"/>) when one fits it,
/// else this assembly's symbol of the part's kind (<see cref="DeviceSymbols"/>), else a box drawn for it.
/// A pin's wire names its net by a label, or ends on a power symbol when the net has one.
/// </summary>
public static partial class KiCadSchematic
{
    public const int FileVersion = 20231120;
    public const string Extension = ".kicad_sch";
    public const string ProjectExtension = ".kicad_pro";
    /// <summary>The library of KiCad's own power symbols.</summary>
    private const string PowerLibrary = "power";
    /// <summary>The flag symbol of an otherwise undriven net: a power input KiCad's ERC reads as its driver.</summary>
    private const string FlagName = "PWR_FLAG";
    /// <summary>How far the flag hangs off its connection, in millimetres.</summary>
    private const double FlagWireMm = 7.62;
    /// <summary>A grid unit, in millimetres - 0.1 inch, KiCad's default snap.</summary>
    private const double Grid = 2.54, WireMm = 2.54;
    /// <summary>The margin left of and above the drawing, in millimetres.</summary>
    private const double Edge = 20;
    private const double TitleBlock = 30;
    /// <summary>The largest sheet side, in millimetres.</summary>
    private const double MostMm = 3048;
    /// <summary>The library of the symbols drawn as boxes, and of the own footprints.</summary>
    private const string BoxLibrary = "PCB_Trace";
    /// <summary>The extension of a symbol library file.</summary>
    private const string SymbolLibraryExtension = ".kicad_sym";
    private const string FootprintLibraryExtension = ".pretty", FootprintExtension = ".kicad_mod";
    /// <summary>The tables KiCad reads its libraries from, one entry for each.</summary>
    private const string SymbolTable = "sym-lib-table", FootprintTable = "fp-lib-table";
    private const double FieldGapMm = 1.27;
    private const double FieldMm = 1.905;
    private const double LabelClearMm = 1;
    private const double PowerValueMm = 3.81;
    private const double Pad = 2.54;
    private const double Fine = 1.27;
    private const int MostSteps = 40;

    #region The sheet

    /// <summary>The root sheet's UUID, the same in every file.</summary>
    public static string RootUuid => UuidText("schematic");
    /// <summary>A symbol's own UUID, which its pins and instance path refer to.</summary>
    public static string SymbolUuid(Part part, int unit) => UuidText($"symbol {part.Name} {unit}");

    /// <summary>
    /// A board net's name on the sheet: a leading slash, line breaks dropped and slashes escaped.
    /// </summary>
    public static string NetName(string name) => "/" + name.Replace("\n", "").Replace("\r", "").Replace("/", "{slash}");
    /// <summary>
    /// The value a symbol's instance carries: the part's own type, or of one naming a library ("Device:R") the name after the colon;
    /// the name of the part's kind when it has no type.
    /// </summary>
    public static string Value(Part part)
    {
        string type = part.Type.Trim();
        // A part without a type shows the name of its kind.
        if (type.Length == 0) return Parts.KindName(part.Kind);
        Match id = LibraryId().Match(type);
        // "Device:R" gives "R"; a type without a colon, or with whitespace before it, is kept
        // whole.
        return id?.Success == true ? id.Groups[2].Value : type;
    }
    [GeneratedRegex(@"^([^:\s]+):(.+)$")] private static partial Regex LibraryId();

    /// <summary>
    /// Each part's symbol - the library's by its type (<see cref="KiCadSymbols"/>),
    /// else this assembly's own of its kind, else one drawn for it, else a box.
    /// </summary>
    public static Chosen Choose(PcbProject project, KiCadSymbols? library, CancellationToken cancel = default)
    {
        Chosen result = new(library);
        Dictionary<string, (string Id, Symbol Symbol)> built = [];
        // Only parts with pins get a symbol, taken in natural name order (R2 before R10), so box
        // symbols and numbering are the same on every run.
        foreach (Part part in project.Parts.Where(p => p.Pins.Count > 0).OrderBy(p => p.Name, ArchiveTools.Shared.Processing.NaturalComparer.Instance))
        {
            cancel.ThrowIfCancellationRequested();
            Symbol? symbol = library?.Find(part.Type);
            // A library symbol is used only if it carries every pin of the part; otherwise the
            // kind's symbol is tried, then a drawn one, then a box.
            if (Suits(symbol, part)) { result[part] = symbol!; continue; }
            if (symbol != null) Log.Information("{Part}: {Symbol} has not all its pins", part.Name, symbol.Id);
            Symbol? kicad = DeviceSymbols.FromKiCad(part, library);
            result[part] = Suits(kicad, part)
                ? kicad! : DeviceSymbols.Drawn(part) is { } drawn && Suits(drawn, part) ? drawn : Box(part, built);
        }
        return result;
    }
    /// <summary>
    /// Box symbols are recognised only by their library prefix, so a symbol of any other library is
    /// never counted as a box.
    /// </summary>
    public static bool IsBox(Symbol symbol) => symbol.Id.StartsWith("PCB_Trace:", StringComparison.Ordinal);
    #endregion

    #region Fields and net names
    /// <summary>
    /// The field texts worth carrying off another library's symbol, under their own names.
    /// Reference, Value and Footprint are always the board's and the part's own;
    /// ki_* are the library's bookkeeping and mean nothing outside it.
    /// </summary>
    public static IEnumerable<(string Name, string Value)> Fields(Symbol symbol)
        => symbol.Tree.All("property").Select(p => (Name: p.Text(0), Value: p.Text(1)))
            .Where(p => p.Name is not ("Reference" or "Value" or "Footprint") && !p.Name.StartsWith("ki_", StringComparison.Ordinal));
    /// <summary>The name KiCad gives the net of a pad no other pin joins.</summary>
    public static string Unconnected(Part part, Symbol symbol, string number)
    {
        for (int unit = 1; unit <= symbol.Units; unit++)
        foreach (Spot spot in Spots(symbol, unit, new Dictionary<string, string>()))
            if (spot.Pins.Any(p => p.Number == number))
                return Alone(part, symbol, spot.Pin, !spot.Pin.Hidden || spot.Pin.Type == "no_connect");
        // A pad no unit's pin carries is named by its pad number alone.
        return $"unconnected-({part.Name}-Pad{number})";
    }
    /// <summary>
    /// The name of a lone pin's net: by the pin's name when no other pin of the symbol shares it,
    /// else by the name, the unit's letter and the pad; "unconnected" for a flagged pin, "Net" for any other.
    /// </summary>
    private static string Alone(Part part, Symbol symbol, SymbolPin pin, bool flagged)
    {
        // A pin named "~" or named like its number counts as unnamed and is named by its pad.
        string name = pin.Name == "~" || pin.Name == pin.Number ? "" : pin.Name;
        string marked = flagged ? "unconnected" : "Net";
        if (name.Length == 0) return $"{marked}-({part.Name}-Pad{pin.Number})";
        // A pin name shared by another pin of the same connect type cannot name the net alone, so
        // unit letter and pad are added.
        bool twinned = symbol.Pins.Any(p => p.Name == pin.Name && p.Number != pin.Number && (p.Type == "no_connect") == (pin.Type == "no_connect"));
        if (!flagged && !twinned) return $"Net-({part.Name}-{Escaped(name)})";
        // The unit letter appears only on multi-unit symbols; unit 0 (common to all units) is
        // taken as A.
        string letter = symbol.Units > 1 ? Letter(Math.Max(1, pin.Unit)) : "";
        return $"{marked}-({part.Name}{letter}-{Escaped(name)}-Pad{pin.Number})";
    }
    /// <summary> a pin name as it stands in a net name, where / names a sheet instead </summary>
    private static string Escaped(string name) => name.Replace("\n", "").Replace("\r", "").Replace("/", "{slash}");
    /// <summary> a spreadsheet column's letters: 1 is A, 26 is Z, 27 AA </summary>
    private static string Letter(int unit)
    {
        string letter = "";
        // Bijective base 26: 27 becomes 0, then 'A' and 1, then 'A' again, giving "AA"; 28 gives
        // "AB".
        do { unit--; letter = (char)('A' + unit % 26) + letter; unit /= 26; } while (unit > 0);
        return letter;
    }
    #endregion

    #region The file
    /// <summary>
    /// The schematic's text: every part's symbol units where the layout put them, a wire from each connected pin
    /// ending on a label or a power symbol, a no-connect mark on each open visible pin,
    /// the layout's own wires, junctions, labels and flags.
    /// </summary>
    public static (string Text, Written Stats) Write(PcbProject project, NetsFound nets, string name, Chosen symbols, string generatorVersion, CancellationToken cancel = default)
    {
        (List<Part> parts, Dictionary<Part, Dictionary<string, string>> map) = PinNets(project, nets, symbols);
        Dictionary<Part, string> footprints = Footprints(project, nets, generatorVersion).Names;
        (Laid laid, string paper, double paperWidth, double paperHeight) = Laying(parts, symbols, map);
        // Everything is shifted so the used area's top left corner sits at the margin, snapped to
        // the grid so pins keep landing on grid points.
        Vector shift = new(Snap(Edge - laid.Used.Left), Snap(Edge - laid.Used.Top));
        List<UnitPlaced> units = laid.Units;
        string root = RootUuid;
        StringBuilder text = new();
        text.Append("(kicad_sch\n");
        Line(1, $"(version {FileVersion})");
        Line(1, "(generator \"pcbtrace\")");
        Line(1, "(generator_version " + Q(generatorVersion) + ")");
        Line(1, "(uuid " + Q(root) + ")");
        Line(1, paper == "User" ? $"(paper \"User\" {N(paperWidth)} {N(paperHeight)})" : "(paper " + Q(paper) + ")");
        Line(1, "(title_block");
        Line(2, "(title " + Q(name) + ")");
        Line(1, ")");
        Dictionary<string, Symbol> power = map.Values.SelectMany(n => n.Values).OfType<string>().Distinct()
            .Select(n => (Net: n, Symbol: symbols.Power(n))).Where(x => x.Symbol != null).ToDictionary(x => x.Net, x => x.Symbol!);
        // The flag symbol is embedded only when some label needs it and the library has one.
        Symbol[] flags = laid.Labels.Any(l => l.Flag) && symbols.Flag is { } flag ? [flag] : [];
        Line(1, "(lib_symbols");
        // Each library symbol is embedded once, by id, even when several parts or units share it;
        // parts come first, then power symbols in ordinal order, then the flag, so the text is the
        // same on every run.
        foreach (var symbol in parts.Select(p => symbols[p]).Concat(power.Values.OrderBy(s => s.Id, StringComparer.Ordinal)).Concat(flags).DistinctBy(s => s.Id)) { text.Append('\t', 2); symbol.Tree.Write(text, 2); text.Append('\n'); }
        Line(1, ")");
        int labels = 0, noConnects = 0, powers = 0, flagsPlaced = 0;
        for (int d = 0; d < units.Count; d++)
        {
            cancel.ThrowIfCancellationRequested();
            (Part part, Symbol symbol, int unit, Point at, int rotation, Rect _, var open) = units[d];
            Point place = at + shift;
            foreach (Spot spot in Spots(symbol, unit, map[part]))
            {
                Point end = OnSheet(place, spot.Pin.End, rotation);
                // A pin the layout left open gets neither wire nor no-connect mark; it is skipped
                // after its end is placed, before the net is looked at.
                if (open.Contains(spot.Pin.Number)) continue;
                if (spot.Net is string net)
                {
                    Vector outward = Outward(spot.Pin.Angle + rotation);
                    // The stub length depends on the neighbouring pins and power symbols, so
                    // labels of adjacent pins do not land on each other.
                    Point tip = end + outward * Stub(symbol, unit, map[part], spot, rotation, symbols.Power);
                    string reference = $"{part.Name} {unit} {spot.Pin.Number}";
                    // UUIDs are derived from part, unit and pin, so writing the same board again
                    // gives the same UUIDs and a stable file.
                    Line(1, $"(wire (pts (xy {N(end.X)} {N(end.Y)}) (xy {N(tip.X)} {N(tip.Y)})) (stroke (width 0) (type default)) (uuid {Uuid("wire " + reference)}))");
                    // A net with a power symbol ends on that symbol instead of a label, and only
                    // labels count towards the wire total.
                    if (power.ContainsKey(net)) PowerSymbol(net, tip, outward, reference); else { Line(1, Label(net, tip, outward, Uuid("label " + reference))); labels++; }
                }
                else if (!spot.Pin.Hidden) { Line(1, $"(no_connect (at {N(end.X)} {N(end.Y)}) (uuid {Uuid($"no connect {part.Name} {unit} {spot.Pin.Number}")}))"); noConnects++; }
            }
            Line(1, $"(symbol (lib_id {Q(symbol.Id)}) (at {N(place.X)} {N(place.Y)} {rotation}) (unit {unit})");
            Line(2, "(exclude_from_sim no) (in_bom yes) (on_board yes) (dnp no)");
            Line(2, "(uuid " + Q(SymbolUuid(part, unit)) + ")");
            foreach (Sx p in Properties(symbol, unit, part, place, rotation, footprints.GetValueOrDefault(part, FootprintName(part)))) { text.Append('\t', 2); p.Write(text, 2); text.Append('\n'); }
            foreach (string number in symbol.PinsOf(unit).Select(p => p.Number).Distinct()) Line(2, $"(pin {Q(number)} (uuid {Uuid($"pin {part.Name} {unit} {number}")}))");
            Line(2, $"(instances (project {Q(name)} (path {Q("/" + root)} (reference {Q(part.Name)}) (unit {unit}))))");
            Line(1, ")");
        }
        // Layout wires are keyed by their shifted end points; two wires with identical ends would
        // share a UUID.
        foreach ((Point from, Point to) in laid.Wires) { Point start = from + shift; Point stop = to + shift; Line(1, $"(wire (pts (xy {N(start.X)} {N(start.Y)}) (xy {N(stop.X)} {N(stop.Y)})) (stroke (width 0) (type default)) (uuid {Uuid($"wire {N(start.X)} {N(start.Y)} {N(stop.X)} {N(stop.Y)}")}))"); }
        foreach (Point at in laid.Junctions.Select(at => at + shift)) Line(1, $"(junction (at {N(at.X)} {N(at.Y)}) (diameter 0) (color 0 0 0 0) (uuid {Uuid("junction " + N(at.X) + " " + N(at.Y))}))");
        foreach (WireLabel label in laid.Labels)
        {
            Point at = label.At + shift;
            // A flag label is drawn only when a flag symbol exists; otherwise it falls through to
            // a power symbol or a plain label.
            if (label.Flag && symbols.Flag is { } flagSymbol) { FlagSymbol(flagSymbol, FlagName, $"#FLG{++flagsPlaced:00}", at, label.Along, "flag", $"{label.Net} {N(at.X)} {N(at.Y)}"); continue; }
            if (label.Power && power.ContainsKey(label.Net)) PowerSymbol(label.Net, at, label.Along, $"wire {label.Net} {N(at.X)} {N(at.Y)}");
            else { Line(1, Label(label.Net, at, label.Along, Uuid($"wire label {label.Net} {N(at.X)} {N(at.Y)}"))); labels++; }
        }
        Line(1, "(sheet_instances (path \"/\" (page \"1\")))");
        text.Append(")\n");
        return (text.ToString(), new Written(parts.Count, units.Count, parts.Count(p => IsBox(symbols[p])), labels, noConnects, paper, powers, flagsPlaced));

        void Line(int depth, string line) => text.Append('\t', depth).Append(line).Append('\n');
        void PowerSymbol(string net, Point at, Vector outward, string reference)
        {
            Symbol symbol = power[net];
            // A power symbol's value is its id after the colon: "power:GND" shows "GND".
            // References count up across the sheet as #PWR01, #PWR02 ...
            Instance(symbol, symbol.Id[(symbol.Id.IndexOf(':') + 1)..], $"#PWR{++powers:00}", at, outward, "power " + reference);
        }
        void FlagSymbol(Symbol symbol, string value, string reference, Point at, Vector along, string kind, string key)
        {
            Point end = at + along * FlagWireMm;
            Line(1, $"(wire (pts (xy {N(at.X)} {N(at.Y)}) (xy {N(end.X)} {N(end.Y)})) (stroke (width 0) (type default)) (uuid {Uuid($"{kind} wire {key}")}))");
            Instance(symbol, value, reference, end, along, $"{kind} {key}");
        }
        void Instance(Symbol symbol, string value, string reference, Point at, Vector outward, string key)
        {
            // The value text sits 3.81 mm further out along the pin's direction, clear of the
            // symbol's body.
            Point shown = at + outward * PowerValueMm;
            Line(1, $"(symbol (lib_id {Q(symbol.Id)}) (at {N(at.X)} {N(at.Y)} 0) (unit 1)");
            // Power and flag symbols are kept out of the bill of materials.
            Line(2, "(exclude_from_sim no) (in_bom no) (on_board yes) (dnp no)");
            Line(2, $"(uuid {Uuid(key)})");
            Line(2, $"(property \"Reference\" {Q(reference)} (at {N(at.X)} {N(at.Y)} 0) (effects (font (size 1.27 1.27)) (hide yes)))");
            Line(2, $"(property \"Value\" {Q(value)} (at {N(shown.X)} {N(shown.Y)} 0) (effects (font (size 1.27 1.27))))");
            foreach (string number in symbol.PinsOf(1).Select(p => p.Number).Distinct()) Line(2, $"(pin {Q(number)} (uuid {Uuid($"{key} pin {number}")}))");
            Line(2, $"(instances (project {Q(name)} (path {Q("/" + root)} (reference {Q(reference)}) (unit 1))))");
            Line(1, ")");
        }
    }
    /// <summary>A net label at a wire's end, its text running away from the wire.</summary>
    private static string Label(string net, Point at, Vector outward, string uuid)
    {
        (int angle, string justify) = outward.X < 0 ? (180, "right") : outward.X > 0 ? (0, "left") : outward.Y < 0 ? (90, "left") : (270, "right");
        return $"(label {Q(net)} (at {N(at.X)} {N(at.Y)} {angle}) (fields_autoplaced yes) (effects (font (size 1.27 1.27)) (justify {justify} bottom)) (uuid {uuid}))";
    }
        public static Written Save(string path, PcbProject project, NetsFound nets, string name, Chosen symbols, string generatorVersion, CancellationToken cancel = default)
        {
            (string text, Written stats) = Write(project, nets, name, symbols, generatorVersion, cancel);
            Replace(path, text, cancel);
            return stats;
        }
        /// <summary>
        /// The project file holds only its own name and the root sheet, whose UUID matches the one
        /// in the schematic.
        /// </summary>
        public static string Project(string name) => JsonSerializer.Serialize(new { meta = new { filename = name + ProjectExtension, version = 1 }, sheets = new[] { new[] { RootUuid, "Root" } }, }, new JsonSerializerOptions { WriteIndented = true }) + "\n";
        public static void SaveProject(string path, string name, CancellationToken cancel = default) => Replace(path, Project(name), cancel);
        public static IEnumerable<string> LibraryFiles(string folder)
        {
            List<string> files = [];
            files.AddRange(new[] { BoxLibrary, DeviceSymbols.Library }.Select(l => Path.Combine(folder, l + SymbolLibraryExtension)));
            files.Add(Path.Combine(folder, BoxLibrary + FootprintLibraryExtension));
            files.Add(Path.Combine(folder, SymbolTable)); files.Add(Path.Combine(folder, FootprintTable));
            return files;
        }
        public static IReadOnlyDictionary<string, int> SaveLibraries(string folder, PcbProject project, NetsFound nets, Chosen symbols, string generatorVersion, CancellationToken cancel = default)
        {
            SortedDictionary<string, int> written = new(StringComparer.Ordinal);
    foreach (string library in new[] { BoxLibrary, DeviceSymbols.Library })
    {
        List<Symbol> own = symbols.Values.DistinctBy(s => s.Id).Where(s => s.Id.StartsWith($"{library}:", StringComparison.Ordinal)).OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
        // A library with no symbols gets no file and no table entry, so a board needing none adds
        // nothing to the project folder.
        if (own.Count == 0) continue;
        StringBuilder text = new("(kicad_symbol_lib\n");
        text.Append($"\t(version {FileVersion})\n\t(generator \"pcbtrace\")\n\t(generator_version {Q(generatorVersion)})\n");
        foreach (Symbol symbol in own)
        {
            // The symbol's name in its own library drops the "library:" prefix of its id:
            // "PCB_Trace:U1" is stored as "U1". Item 0 is the head word and item 1 the old name,
            // which is replaced.
            var named = new Sx { Items = [symbol.Tree.Items[0], Sx.Str(symbol.Id[(library.Length + 1)..]), .. symbol.Tree.Items.Skip(2)] };
            text.Append('\t'); named.Write(text, 1); text.Append('\n');
        }
        text.Append(")\n");
        Replace(Path.Combine(folder, $"{library}{SymbolLibraryExtension}"), text.ToString(), cancel);
        Table(Path.Combine(folder, SymbolTable), "sym_lib_table", library, $"${{KIPRJMOD}}/{library}{SymbolLibraryExtension}", "PCB Trace's own symbols", cancel);
        written[library] = own.Count;
    }
    // The footprint library is a folder of one file per footprint, written only when there is at
    // least one footprint of this assembly's own.
    SortedDictionary<string, string> ownFootprints = Footprints(project, nets, generatorVersion).Own;
    if (ownFootprints.Count > 0)
    {
        string root = Path.Combine(folder, BoxLibrary + FootprintLibraryExtension);
        foreach ((string name, string module) in ownFootprints)
            { Replace(Path.Combine(root, $"{name}{FootprintExtension}"), module, cancel); }
        Table(Path.Combine(folder, FootprintTable), "fp_lib_table", BoxLibrary, $"${{KIPRJMOD}}/{BoxLibrary}{FootprintLibraryExtension}", "PCB Trace's own footprints", cancel);
        written[BoxLibrary + FootprintLibraryExtension] = ownFootprints.Count;
    }
            return written;
        }
        private static void Table(string path, string head, string name, string uri, string description, CancellationToken cancel)
        {
            List<Sx> libraries = [];
            if (File.Exists(path))
            try { libraries = Sx.Parse(File.ReadAllText(path), 0).All("lib").Where(l => l.One("name")?.Text(0) != name).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IndexOutOfRangeException) { Log.Warning(ex, "The library table {Table} not read: written anew", path); }
            StringBuilder text = new("(" + head + "\n\t(version 7)\n");
            foreach (Sx library in libraries) { text.Append('\t'); library.Write(text, 1); text.Append('\n'); }
            text.Append($"\t(lib (name {Q(name)})(type \"KiCad\")(uri {Q(uri)})(options \"\")(descr {Q(description)}))\n)\n");
            Replace(path, text.ToString(), cancel);
        }
        private static void Replace(string path, string text, CancellationToken cancel)
        {
            // The side file sits next to the target, so the move stays in one folder and replaces
            // the target in one step.
            string saving = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(saving, text, new UTF8Encoding(false));
            cancel.ThrowIfCancellationRequested();
            // The text is written whole to a side file and moved over the target only after it, so
            // a failure or cancellation mid-write never leaves a half-written file at the path; a
            // cancelled save leaves the .tmp behind and the old file untouched.
            File.Move(saving, path, true);
        }
    #endregion
}
