using System.IO;
using System.Windows;
using ArchiveTools.Shared.Processing;
using ArchiveTools.Shared.Processing.Imaging;
using PcbTrace.Processing;
using Serilog;

namespace PcbTrace.Model;

/// <summary>
/// The project being worked on and its undo history, the scans' pixels, and
/// the copper and nets found on them.
/// </summary>
public sealed partial class Workbench
{
    /// <summary>The project. After <see cref="Open"/>, a different one.</summary>
    public PcbProject Project { get; private set; } = new();

    /// <summary>The file the project was last loaded from or saved to, if any.</summary>
    public string? FilePath { get; private set; }

    /// <summary>The project's name, the file's name without its folder and type.</summary>
    public string Name => FilePath is null ? "" : Path.GetFileNameWithoutExtension(FilePath);

    /// <summary>Whether the project differs from what was last saved or loaded.</summary>
    public bool NotSaved => ProjectStore.Write(Project) != _saved;

    /// <summary>Whether there is anything to undo.</summary>
    public bool CanUndo => _undo.Count > 0;

    /// <summary>Whether there is anything to redo.</summary>
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The version of the finding a project reaches once everything has been found.</summary>
    public const int Finding = 3;

    private const double OutlineMovedMm = 0.5;
    private const double NameReachMm = 0.5;
    public const double HoleReachMm = 1;

    /// <summary>
    /// The saved state is compared as written text, so a new project does not count as unsaved.
    /// </summary>
    public Workbench() => _saved = ProjectStore.Write(Project);

    /// <summary>The project as last saved or loaded, to compare with.</summary>
    private string? _saved;

    /// <summary>Starts an empty project with a new history.</summary>
    public void New()
    {
        Project = new();
        FilePath = null;
        _saved = ProjectStore.Write(Project);
        _undo.Clear();
        _redo.Clear();
        // Pixels and copper of the scans no longer in the project are thrown away with the
        // history.
        Drop();
    }

    /// <summary>Opens a project that has been read and checked, and starts a new history for it.</summary>
    public void Open(string path, PcbProject project)
    {
        Project = project;
        FilePath = path;
        _saved = ProjectStore.Write(Project);
        _undo.Clear();
        _redo.Clear();
        Drop();
    }

    /// <summary>Saves the project to a path, which becomes the current one.</summary>
    public void Save(string path)
    {
        ProjectStore.Save(path, Project);
        FilePath = path;
        // The kept text is taken after writing the file, so NotSaved is false right after a save.
        _saved = ProjectStore.Write(Project);
    }

    /// <summary>
    /// Makes a new project the current one and remembers the old one, so Undo
    /// can put it back.<br></br>
    /// A new history takes away what an Undo gave back.
    /// </summary>
    public void Change(PcbProject next)
    {
        // The old project is kept as text, not as an object. Changes made later to the old object
        // cannot reach the history.
        _undo.Add(ProjectStore.Write(Project));
        _redo.Clear();
        Project = next;
        Drop();
    }

    public bool Undo() => Step(_undo, _redo);
    public bool Redo() => Step(_redo, _undo);

    /// <summary>
    /// Undo and Redo share this. The current project goes onto the other list before it is
    /// replaced, so the step can be reversed.
    /// </summary>
    private bool Step(List<string> from, List<string> to)
    {
        if (from.Count == 0) return false;
        to.Add(ProjectStore.Write(Project));
        // Parsing gives a new object, so the project handed back never shares state with the text
        // kept in history.
        Project = ProjectStore.Parse(from[^1]);
        from.RemoveAt(from.Count - 1);
        Drop();
        return true;
    }

    /// <summary>A copy that can be changed without changing this one.</summary>
    public PcbProject Copy() => ProjectStore.Parse(ProjectStore.Write(Project));

    /// <summary>One of the two scans of the board.</summary>
    public ScanSide? this[Side side] => side == Side.Top ? Project.Top : Project.Bottom;
    public void Keep(string path, Raster pixels)
    {
        // Pixels may be kept from a background thread, so they are stored under the same lock that
        // Drop and the copper use.
        lock (_keep) _pixels[path] = pixels;
    }

    public Raster? Pixels(Side side)
    {
        var scan = this[side];
        return scan is null ? null : Pixels(scan);
    }

    /// <summary>
    /// A scan's pixels, read once and kept by its path; null, with a warning, where the scan
    /// cannot be read.
    /// </summary>
    private Raster? Pixels(ScanSide scan)
    {
        lock (_keep) if (_pixels.TryGetValue(scan.Path, out var kept)) return kept;
        // Read outside the lock, since the window's thread takes it.
        Raster read;
        try { read = ImageFile.ReadColour(scan.Path, int.MaxValue); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or FormatException or ArgumentException)
        {
            Log.Warning(e, "The scan {Path} could not be read", scan.Path);
            return null;
        }
        lock (_keep) return _pixels.TryAdd(scan.Path, read) ? read : _pixels[scan.Path];
    }

    /// <summary>
    /// How wide the hole at a point of a scan is, in mm, rounded to 0.05 mm;
    /// 0.8 where it cannot be measured.
    /// </summary>
    public double HoleSize(Side side, Point onScan)
    {
        var scan = this[side];
        if (scan is null || Pixels(side) is not { } raster) return HoleFinder.FilledMm;
        var size = HoleFinder.OpenSize(raster, onScan, scan.Dpi, BoardFinder.EdgeColour(raster));
        // Sizes under 0.4 mm are taken as unmeasured and become 0.8. The result is rounded to 0.05
        // mm by scaling by 20: 0.83 becomes 16.6, rounds to 17, and gives 0.85.
        return HoleFinder.Drilled(size);
    }

    /// <summary>Where each pin on an edge finger is, and on which side.</summary>
    public static List<(Side Side, Point At)> FingersOf(PcbProject project)
        => Parts.FingerPins(project).Select(p => (p.Item2.Finger!.Value, p.Item2.At)).ToList();

    private readonly List<string> _undo = new(), _redo = new();
    /// <summary>
    /// Paths are matched without regard to case, as Drop and KeepStrokes also do.
    /// </summary>
    private readonly Dictionary<string, Raster> _pixels = new(StringComparer.OrdinalIgnoreCase);
    // Each side's copper: the key of what it was found from, the mask found,
    // the key of the strokes laid on it, and the mask with the strokes laid
    // on. The mask is reused when only the strokes change.
    private readonly Dictionary<Side, (string Found, byte[]? Mask, string Stroked, byte[]? Copper)> _copper = new();
    /// <summary>
    /// Nets are kept together with the copper arrays they came from. Those arrays are compared by
    /// reference, not by content: a mask found again is always a new array, so being the same array
    /// means being the same copper.
    /// </summary>
    private (byte[]? Top, byte[]? Bottom, string Holes, NetsFound Nets)? _nets;
    private readonly object _finding = new(), _keep = new();

    /// <summary>
    /// Throws away the pixels of scans the project no longer has, and the
    /// copper of sides it has no scan for.
    /// </summary>
    private void Drop()
    {
        // A side with no scan gives null here, and null matches no kept path.
        var used = new[] { Project.Top?.Path, Project.Bottom?.Path };
        lock (_keep)
        {
            foreach (var file in _pixels.Keys.ToList())
                if (!used.Contains(file, StringComparer.OrdinalIgnoreCase)) _pixels.Remove(file);
            foreach (var side in _copper.Keys.ToList())
                if (this[side] is null) _copper.Remove(side);
        }
    }

    /// <summary>A side's copper with its strokes laid on, found if it has not been yet.</summary>
    public byte[]? Copper(Side side) => Copper(Project, side, true, false).Copper;

    /// <summary>
    /// A side's copper with its strokes laid on, found once and kept while the
    /// scan, its colours, frame, gaps, holes and strokes stay the same.
    /// </summary>
    /// <param name="find">
    /// <c>false</c> to give up rather than search for the copper: what
    /// <see cref="Found"/> needs, to say whether the copper has been found
    /// yet.
    /// </param>
    private (bool Ready, byte[]? Copper) Copper(PcbProject project, Side side, bool find, bool strokesLeft = false)
    {
        var scan = side == Side.Top ? project.Top : project.Bottom;
        // A side without colours or pixels has nothing to find. It counts as ready with no copper,
        // so it never holds up Found or the nets.
        if (scan?.Colours is not { } colours || Pixels(scan) is not { } raster) return (true, null);
        var frame = BoardFrame.Of(project);
        var toScan = frame?.ToScan(side);
        // Without a frame, points on the drawing cannot be put on the scan. Gaps, strokes and
        // holes are then left out, and the key shows that.
        var gaps = toScan is null ? [] : project.Gaps.Where(g => g.Side == side).ToList();
        var strokes = toScan is null ? [] : project.Strokes.Where(s => s.Side == side).ToList();
        var holes = toScan is null ? [] : project.Holes.Where(h => h.Only is null || h.Only == side).Select(h => (toScan.Value.Apply(h.At), h.Size)).ToList();
        // The key is these inputs written as JSON. Any change to the path, the colours, the frame
        // numbers, a gap or a hole gives a different string and a new search.
        var foundKey = System.Text.Json.JsonSerializer.Serialize(new object[]
        {
            scan.Path, colours.Copper, colours.Tin, colours.Board,
            toScan?.ToArray() ?? [],
            gaps.Select(g => new[] { g.X, g.Y, g.Width, g.Height }),
            holes.Select(p => new[] { p.Item1.X, p.Item1.Y, p.Item2 })
        });
        // Strokes have their own key, so changing one only lays the strokes again on the kept
        // mask.
        var strokesKey = System.Text.Json.JsonSerializer.Serialize(strokes.Select(s => new { s.Paint, s.Size, s.Points }));
        (string Found, byte[]? Mask, string Stroked, byte[]? Copper) kept = default;
        bool Known()
        {
            lock (_keep) return _copper.TryGetValue(side, out kept) && kept.Found == foundKey;
        }
        var had = Known();
        // The mask and strokes are unchanged, so the stroked copper kept is handed back without
        // taking _finding.
        if (had && kept.Stroked == strokesKey) return (true, kept.Copper);
        // When not finding, Ready is true only if the caller asked whether only strokes are left
        // and the mask for these inputs is already kept.
        if (!find) return (strokesLeft && had, null);

        // Only one search runs at a time. Whoever waited here checks the store again first, so the
        // same copper is not found twice.
        lock (_finding)
        {
        // Another call may have found it while this one waited.
        var again = Known();
        if (again && kept.Stroked == strokesKey) return (true, kept.Copper);
        var corners = gaps.Select(g => (IReadOnlyList<Point>)new Point[] { new(g.X, g.Y), new(g.X + g.Width, g.Y), new(g.X + g.Width, g.Y + g.Height), new(g.X, g.Y + g.Height) }
            .Select(p => toScan!.Value.Apply(p)).ToList());
        var perMm = scan.Dpi / 25.4;
        var laid = strokes.Select(s => (s.Paint, s.Points.Select(p => toScan!.Value.Apply(p.ToPoint())).ToList(), s.Size / 2 * perMm));
        // Where only the strokes have changed, the mask found before is used again.
        var mask = again && kept.Mask is { } known ? known : CopperFinder.Mask(raster, scan, colours, corners, [], holes);
        // The strokes go on a copy, so the kept mask stays without strokes and can be reused when
        // the strokes change again.
        var copper = (byte[])mask.Clone();
        foreach (var (paint, points, radius) in laid)
            CopperFinder.Lay(copper, raster.Width, raster.Height, paint, points, radius);
        // The mask and the stroked copper are stored under one key pair. A later call with the
        // same inputs then returns without searching.
        lock (_keep) { _copper[side] = (foundKey, mask, strokesKey, copper); }
        return (true, copper);
        }
    }

    /// <summary>The copper last found for a side, without finding it again.</summary>
    public byte[]? CopperKept(Side side)
    {
        lock (_keep) return _copper.TryGetValue(side, out var kept) ? kept.Copper : null;
    }

    /// <summary>Whether each side's copper has been found, with at most its strokes still to be laid on.</summary>
    public bool OnlyStrokesLeft => new[] { Side.Top, Side.Bottom }.All(side => Copper(Project, side, false, true).Ready);

    /// <summary>Whether what the nets are made of has been found yet: <see cref="Nets()"/> would not wait.</summary>
    public bool Found => Nets(Project, false).Found;

    /// <summary>Finds the copper and the nets of the current project in the background.</summary>
    public Task Find() { var project = Project; return Task.Run(() => Nets(project, true)); }

    /// <summary>
    /// Brings a project from an earlier finding up to date: the board's
    /// outline and the gaps between the edge fingers found again. Says what
    /// changed, or null when nothing did.
    /// </summary>
    public static string? FindAgain(PcbProject project, Raster? top, Raster? bottom)
    {
        // A project already at the current finding is left untouched.
        if (project.Finding >= Finding) return null;
        // A copy from before the changes is needed, because Remap moves things out of the old
        // frame into the new one.
        var before = ProjectStore.Parse(ProjectStore.Write(project));
        var notes = new List<string>();

        // The outline is found again; one within OutlineMovedMm of the kept
        // one on every side is left as it is.
        if (project.Finding < Finding)
        {
        var outline = false;
        foreach (var (scan, raster) in new (ScanSide? Scan, Raster? Pixels)[] { (project.Top, top), (project.Bottom, bottom) })
        {
            if (scan is null || raster is null) continue;
            BoardFinder.BoardMask(raster, out var corners);
            // The reach is in scan pixels: 0.5 mm at 600 dpi is 0.5 × 600 / 25.4 ≈ 11.8 px. Only
            // the bounding box is compared, side by side.
            if (scan.Outline.Count > 0 && Same(scan.Outline.Select(s => s.ToPoint()).ToList(), corners, OutlineMovedMm * scan.Dpi / 25.4)) continue;
            scan.Outline = corners.Select(Spot.Of).ToList();
            // The colours are found again only for a scan that had them, since they depend on the
            // outline.
            if (scan.Colours is not null) scan.Colours = CopperFinder.Colours(raster, scan);
            outline = true;
        }
        // Everything on the board is moved only when an outline changed. It goes from the frame
        // before to the new one.
        if (outline) { Remap(project, BoardFrame.Of(before), BoardFrame.Of(project), swapped: false); notes.Add("the board's outline"); }

        bool Same(List<Point> kept, IReadOnlyList<Point> found, double reach)
            => Math.Abs(kept.Min(p => p.X) - found.Min(p => p.X)) <= reach
            && Math.Abs(kept.Max(p => p.X) - found.Max(p => p.X)) <= reach
            && Math.Abs(kept.Min(p => p.Y) - found.Min(p => p.Y)) <= reach
            && Math.Abs(kept.Max(p => p.Y) - found.Max(p => p.Y)) <= reach;
        }

        // The gaps are written as text so the ones before and after FindGaps can be compared by
        // value.
        string GapsText() => System.Text.Json.JsonSerializer.Serialize(project.Gaps.Select(m => new[] { (int)m.Side, m.X, m.Y, m.Width, m.Height }));
        if (project.Top?.Colours is not null || project.Bottom?.Colours is not null)
        {
            var gapsBefore = GapsText();
            FindGaps(project, top, bottom);
            if (GapsText() != gapsBefore) notes.Add("the gaps between the edge fingers");
        }

        // FindGaps always raises Finding. When nothing changed, the earlier value is put back, so
        // the project does not read as changed.
        if (notes.Count == 0) { project.Finding = before.Finding; return null; }
        project.Finding = Finding;
        return string.Join(" and ", notes) + " found again";
    }


    /// <summary>Finds each scan's colours, then the gaps between the edge fingers.</summary>
    public static void FindCopper(PcbProject project, Raster? top, Raster? bottom)
    {
        foreach (var (scan, raster) in new (ScanSide? Scan, Raster? Pixels)[] { (project.Top, top), (project.Bottom, bottom) })
        {
            if (scan is null || raster is null) continue;
            scan.Colours = CopperFinder.Colours(raster, scan);
        }
        FindGaps(project, top, bottom);
    }

    /// <summary>Finds the gaps between the edge fingers on each side anew, within the board's outline.</summary>
    public static void FindGaps(PcbProject project, Raster? top, Raster? bottom)
    {
        var frame = BoardFrame.Of(project);
        // All gaps are cleared first. A side that is skipped below ends up with none.
        project.Gaps = [];
        project.Finding = Finding;
        foreach (var (side, scan, raster) in new (Side Side, ScanSide? Scan, Raster? Pixels)[]
            { (Side.Top, project.Top, top), (Side.Bottom, project.Bottom, bottom) })
        {
            // Without a frame for a side, or an outline of at least three points, that side gets
            // no gaps.
            if (scan is null || raster is null || frame?.ToBoard(side) is not { } toBoard) continue;
            if (scan.Outline.Count < 3) continue;
            var points = scan.Outline.Select(p => toBoard.Apply(p.ToPoint())).ToList();
            // The fingers are searched within the outline's bounding box on the drawing, not
            // within the outline's exact shape.
            var outline = new Rect(new Point(points.Min(p => p.X), points.Min(p => p.Y)), new Point(points.Max(p => p.X), points.Max(p => p.Y)));
            project.Gaps.AddRange(CopperFinder.Fingers(raster, toBoard.Inverse(), outline, side, scan.Colours));
        }
    }

    /// <summary>The nets the copper, the holes and the edge fingers make, found if they have not been yet.</summary>
    public NetsFound? Nets() => Nets(Project, true).Nets;

    private (bool Found, NetsFound? Nets) Nets(PcbProject project, bool find)
    {
        var frame = BoardFrame.Of(project);
        var copper = new Dictionary<Side, NetFinder.SideCopper>();
        foreach (var side in new[] { Side.Top, Side.Bottom })
        {
            var (ready, mask) = Copper(project, side, find, false);
            // If either side's copper is not ready, the nets cannot be, so the check stops here.
            if (!ready) return (false, null);
            var scan = side == Side.Top ? project.Top : project.Bottom;
            if (scan is null || mask is null || frame?.ToScan(side) is not { } toScan) continue;
            copper[side] = new(mask, scan.Width, scan.Height, toScan, scan.Dpi);
        }
        // With no copper on either side, there is nothing to find. The result counts as found,
        // with no nets.
        if (copper.Count == 0) return (true, null);
        // The nets are kept while the copper masks, the holes and the fingers
        // stay the same, and found again when they change.
        var top = copper.TryGetValue(Side.Top, out var copperTop) ? copperTop.Mask : null;
        var bottom = copper.TryGetValue(Side.Bottom, out var copperBottom) ? copperBottom.Mask : null;
        var fingers = FingersOf(project);
        // The key holds each hole's place, size and side, and each finger pin's place. Moving or
        // resizing any of them finds the nets again.
        var holes = System.Text.Json.JsonSerializer.Serialize(new object[]
        {
            project.Holes.Select(h => new object[] { h.X, h.Y, h.Size, (object?)h.Only! }),
            fingers.Select(f => new object[] { f.Side, f.At.X, f.At.Y })
        });
        (byte[]? Top, byte[]? Bottom, string Holes, NetsFound Nets)? kept = null;
        bool Known()
        {
            lock (_keep) kept = _nets;
            // This uses reference equality on the byte arrays, as described for _nets. A mask with
            // equal bytes but found again does not count as known.
            return kept is { } k && k.Top == top && k.Bottom == bottom && k.Holes == holes;
        }
        if (Known()) return (true, kept!.Value.Nets);
        if (!find) return (false, null);
        lock (_finding)
        {
        // A search that finished while this call waited for the lock is used instead of searching
        // again.
        if (Known()) return (true, kept!.Value.Nets);
        var nets = NetFinder.Find(project.Holes, copper, fingers);
        lock (_keep) _nets = (top, bottom, holes, nets);
        return (true, nets);
        }
    }

    /// <summary>Each net's name: the one given to it, or one made from its pins.</summary>
    public static string[] NetNames(PcbProject project, NetsFound nets)
    {
        var names = new string[nets.List.Count];
        foreach (var named in project.NetNames)
        {
            // The net most of its spots are over: one name for one net.
            var votes = new Dictionary<int, int>();
            foreach (var spot in named.Holes)
                if (HoleNear(project, spot.ToPoint()) is { } hole && nets.NetOfHole[hole] >= 0)
                    votes[nets.NetOfHole[hole]] = votes.GetValueOrDefault(nets.NetOfHole[hole]) + 1;
            foreach (var finger in named.Fingers)
                if (FingerNear(nets, finger.Side, finger.At) is { } index && nets.NetOfFinger[index] >= 0)
                    votes[nets.NetOfFinger[index]] = votes.GetValueOrDefault(nets.NetOfFinger[index]) + 1;
            // A name goes to the net with the most votes among nets not yet named.
            // OrderByDescending keeps the order of equal counts, so a tie goes to the net voted
            // for first. A name whose spots all miss is dropped.
            if (votes.Where(t => names[t.Key] is null).OrderByDescending(t => t.Value).Select(t => (int?)t.Key).FirstOrDefault() is { } net)
                names[net] = named.Name;
        }
        var pins = Pins(project, nets);
        return names.Select((name, i) => name ?? Unnamed(nets, pins, i)).ToArray();
    }

    // The index of the finger on a side nearest a drawing point, within NameReachMm.
    private static int? FingerNear(NetsFound nets, Side side, Point at)
    {
        int? found = null;
        double reach = NameReachMm;
        for (int i = 0; i < nets.Fingers.Count; i++)
        {
            var distance = (nets.Fingers[i].Item2 - at).Length;
            // The reach shrinks to each match, so the nearest finger on that side wins. A finger
            // exactly at the reach still counts.
            if (nets.Fingers[i].Item1 == side && distance <= reach) { found = i; reach = distance; }
        }
        return found;
    }

    /// <summary>Names a net, or only takes its name away when the name is empty or the one it would have anyway.</summary>
    public static void NameNet(PcbProject project, NetsFound nets, int net, string name)
    {
        // The net's holes and fingers by where they are on the drawing.
        var holes = nets.List[net].Holes.Select(i => project.Holes[i].At).ToList();
        var fingers = nets.List[net].Fingers.Select(f => nets.Fingers[f]).ToList();
        // Any name on one of the net's spots goes, so that no spot names two nets.
        project.NetNames.RemoveAll(named =>
            named.Holes.Any(spot => holes.Any(h => (h - spot.ToPoint()).Length <= NameReachMm))
            || named.Fingers.Any(spot => fingers.Any(f => f.Item1 == spot.Side && (f.Item2 - spot.At).Length <= NameReachMm)));
        name = name.Trim();
        // An empty name, or one the net would get anyway, is not stored. The net then keeps
        // following its number or its pins when they change.
        if (name.Length == 0 || name == Numbered(net) || name == Unnamed(nets, Pins(project, nets), net)) return;
        project.NetNames.Add(new()
        {
            Name = name,
            Holes = holes.Select(Spot.Of).ToList(),
            Fingers = fingers.Select(f => new FingerSpot { Side = f.Item1, X = Math.Round(f.Item2.X, 3), Y = Math.Round(f.Item2.Y, 3) }).ToList()
        });
    }

    /// <summary>The pins in a net by part, and how many vias it has.</summary>
    public static string NetPins(PcbProject project, NetsFound nets, int net)
    {
        var inHoles = Parts.PinsOfHoles(project);
        var names = Pins(project, nets)[net].Select(p => p.Part.Name + " pin " + p.Pin.Number).ToList();
        // A hole in the net that no part pin is in counts as a via. When there are none, nothing
        // is added: 1 gives "1 via", 2 gives "2 vias".
        if (nets.List[net].Holes.Count(h => inHoles[h] is null) is > 0 and var vias)
            names.Add($"{vias} {(vias == 1 ? "via" : "vias")}");
        return string.Join(", ", names);
    }

    /// <summary>
    /// What a net is called when it has neither a given name nor a pin: a
    /// number, the same for the same net for as long as the copper is what
    /// it was.
    /// </summary>
    public static string Numbered(int net) => $"Net {net + 1}";

    /// <summary>Each net's parts' pins, the holes' and the fingers'.</summary>
    private static List<(Part Part, Pin Pin)>[] Pins(PcbProject project, NetsFound nets)
    {
        var holes = Parts.PinsOfHoles(project);
        var fingers = Parts.FingerPins(project);
        // Finger indexes past the list of finger pins are skipped, so fingers with no pin add
        // nothing.
        return [.. nets.List.Select(net => net.Holes.Select(h => holes[h]).OfType<(Part Part, Pin Pin)>()
            .Concat(net.Fingers.Where(f => f < fingers.Count).Select(f => fingers[f]))
            .OrderBy(p => p.Part.Name, NaturalComparer.Instance).ThenBy(p => p.Pin.Number, NaturalComparer.Instance).ToList())];
    }

    /// <summary>
    /// The name of a net no name was given to: the signal of one of its C64
    /// port's pins, else one made from its first pin, else its number.
    /// </summary>
    private static string Unnamed(NetsFound nets, List<(Part Part, Pin Pin)>[] pins, int net) =>
        pins[net].Where(p => p.Part.Type == Parts.C64Port && Parts.C64Signals.GetValueOrDefault(p.Pin.Number) is not null)
            .Select(p => Parts.C64Signals.GetValueOrDefault(p.Pin.Number)).FirstOrDefault(s => s is not null)
        ?? (pins[net].Count > 0 ? $"Net-({pins[net][0].Part.Name}-Pad{pins[net][0].Pin.Number})" : Numbered(net));

    /// <summary>The index of the complete hole at a drawing point, if there is one.</summary>
    private static int? HoleNear(PcbProject project, Point at)
    {
        int? found = null;
        double reach = NameReachMm;
        for (int i = 0; i < project.Holes.Count; i++)
            if (project.Holes[i].Only is null && (project.Holes[i].At - at).Length is var distance && distance <= reach)
            { found = i; reach = distance; }
        return found;
    }

    /// <summary>
    /// Moves every stroke of the crayon from one frame of scans into another,
    /// for when the board's turn is changed after the crayon has been drawn:
    /// points are pixels of a scan, and a frame moves both at once. A stroke
    /// on a scan the other frame has nothing behind is lost.
    /// </summary>
    public static void KeepStrokes(PcbProject before, PcbProject after)
    {
        var from = BoardFrame.Of(before);
        var to = BoardFrame.Of(after);
        var kept = new List<Stroke>();
        foreach (var stroke in after.Strokes)
        {
            var scan = stroke.Side == Side.Top ? before.Top : before.Bottom;
            var next = stroke.Side == Side.Top ? after.Top : after.Bottom;
            // A stroke is kept only if its side shows the same file before and after, and both
            // frames reach that side.
            if (scan is null || next is null || !string.Equals(scan.Path, next.Path, StringComparison.OrdinalIgnoreCase)
                || from?.ToScan(stroke.Side) is not { } toScan || to?.ToBoard(stroke.Side) is not { } toBoard) continue;
            // Points go from the drawing to scan pixels through the old frame, then back to the
            // drawing through the new frame, so they stay on the same pixels.
            stroke.Points = stroke.Points.Select(p => Spot.Of(toBoard.Apply(toScan.Apply(p.ToPoint())))).ToList();
            kept.Add(stroke);
        }
        after.Strokes = kept;
    }

    /// <summary>The colour around one point of a scan, if the point is on it.</summary>
    public Bgr? Sample(Side side, Point onScan)
    {
        var raster = Pixels(side);
        if (raster is null) return null;
        int x = (int)onScan.X, y = (int)onScan.Y;
        return x < 0 || y < 0 || x >= raster.Width || y >= raster.Height ? null : CopperFinder.Around(raster, x, y);
    }

    /// <summary>Reads a scan and its pixels, whichever side, and finds the board on it.</summary>
    public static (ScanSide Scan, Raster Pixels) Take(string path, CancellationToken cancel = default)
    {
        var file = new FileInfo(path);
        var header = ImageFile.Header(path);
        // The whole scan, at full size.
        var pixels = ImageFile.ReadColour(path, int.MaxValue);
        // A header with no usable dpi (1 or less) is taken as 600 dpi.
        var dpi = header.DpiX > 1 ? header.DpiX : 600;
        cancel.ThrowIfCancellationRequested();
        var found = BoardFinder.Find(pixels, dpi, cancel);
        return (new()
        {
            Path = file.FullName,
            Length = file.Length,
            Written = file.LastWriteTimeUtc,
            Width = pixels.Width,
            Height = pixels.Height,
            Dpi = dpi,
            Turn = Math.Round(found.Turn, 4),
            Outline = found.Outline.Select(Spot.Of).ToList(),
            Holes = found.Holes.Select(Spot.Of).ToList()
        }, pixels);
    }

    /// <summary>Lines the bottom scan up with the top one by what was found on each.</summary>
    public static SidesLinedUp LineUpSides(ScanSide top, Raster topPixels, ScanSide bottom, Raster bottomPixels,
        CancellationToken cancel = default)
        => From(LineUp.Find(topPixels, top.Dpi, top.Found, bottomPixels, bottom.Dpi, bottom.Found, cancel), byHand: false);

    /// <summary>
    /// Lines the scans up by the points marked on each, with the holes found
    /// on both, and gives the guesses the line-up makes as well.
    /// </summary>
    public static (SidesLinedUp Lined, double[] Guesses) LineUpByHand(
        ScanSide top, ScanSide bottom, IReadOnlyList<Point> topPoints, IReadOnlyList<Point> bottomPoints)
    {
        var (result, guesses) = LineUp.ByHand(topPoints, bottomPoints, bottom.Width, top.Found.Holes, bottom.Found.Holes, top.Dpi);
        return (From(result, byHand: true), guesses);
    }

    private static SidesLinedUp From(LineUpResult r, bool byHand)
    {
        var linedUp = new SidesLinedUp();
        // Rounding to 9 places keeps the written project stable, so a line-up found again does not
        // mark the project unsaved through tiny float noise.
        linedUp.BottomToTop = r.BottomToTop.ToArray().Select(v => Math.Round(v, 9)).ToArray();
        linedUp.Matched = r.Matched;
        linedUp.ErrorMm = Math.Round(r.ErrorMm, 4);
        linedUp.Good = r.Good;
        linedUp.ByHand = byHand;
        return linedUp;
    }

    /// <summary>
    /// A copy of a project with its top and bottom scans swapped, and
    /// everything on the board moved to match.
    /// </summary>
    public static PcbProject Swapped(PcbProject project)
    {
        var swapped = ProjectStore.Parse(ProjectStore.Write(project));
        (swapped.Top, swapped.Bottom) = (swapped.Bottom, swapped.Top);
        if (swapped.LinedUp is { } old && swapped.Top is not null && swapped.Bottom is not null)
        {
            // The line-up is turned round along with the scans.
            swapped.LinedUp.BottomToTop = old.Move.Inverse().ToArray().Select(v => Math.Round(v, 9)).ToArray();
        }
        else swapped.LinedUp = null;
        // The frames of the unswapped and swapped projects are passed, so everything moves into
        // the new frame.
        Remap(swapped, BoardFrame.Of(project), BoardFrame.Of(swapped), swapped: true);
        return swapped;
    }

    /// <summary>
    /// Puts everything attached to the board back where it was on it, after
    /// the board is moved from one frame of scans into another, swapped or
    /// not: strokes, gaps, holes and the side they belong to, vias, names and
    /// parts.
    /// </summary>
    private static void Remap(PcbProject next, BoardFrame? before, BoardFrame? after, bool swapped)
    {
        // When swapped, what was on the top belongs to the bottom and the other way round.
        Side Turned(Side side) => swapped ? side == Side.Top ? Side.Bottom : Side.Top : side;
        // A point that cannot be moved, because no side is shared, stays where it was.
        Spot Moved(Spot p) => Workbench.Moved(p.ToPoint(), before, after, swapped) is { } q ? Spot.Of(q) : p;
        foreach (var stroke in next.Strokes) { stroke.Side = Turned(stroke.Side); stroke.Points = stroke.Points.Select(Moved).ToList(); }
        foreach (var gap in next.Gaps)
        {
            gap.Side = Turned(gap.Side);
            // Two opposite corners are moved, and the box is rebuilt from them. A swap can mirror
            // the board, so the moved corners can end up in any order.
            var corners = new[] { new Point(gap.X, gap.Y), new Point(gap.X + gap.Width, gap.Y + gap.Height) }
                .Select(p => Workbench.Moved(p, before, after, swapped) is { } q ? q : p).ToList();
            gap.X = Math.Round(corners.Min(p => p.X), 3); gap.Y = Math.Round(corners.Min(p => p.Y), 3);
            gap.Width = Math.Round(Math.Abs(corners[1].X - corners[0].X), 3);
            gap.Height = Math.Round(Math.Abs(corners[1].Y - corners[0].Y), 3);
        }
        foreach (var hole in next.Holes)
        {
            if (Workbench.Moved(hole.At, before, after, swapped) is { } q) { hole.X = Math.Round(q.X, 3); hole.Y = Math.Round(q.Y, 3); }
            if (hole.Only is { } one) hole.Only = Turned(one);
        }
        next.Vias = [.. next.Vias.Select(Moved)];
        foreach (var named in next.NetNames)
        {
            named.Holes = [.. named.Holes.Select(Moved)];
            foreach (var spot in named.Fingers)
            {
                if (Workbench.Moved(spot.At, before, after, swapped) is { } q) { spot.X = Math.Round(q.X, 3); spot.Y = Math.Round(q.Y, 3); }
                spot.Side = Turned(spot.Side);
            }
        }
        foreach (var part in next.Parts)
        {
            Parts.Move(part, p => Workbench.Moved(p, before, after, swapped));
            foreach (var pin in part.Pins) if (pin.Finger is { } f) pin.Finger = Turned(f);
        }
    }

    /// <summary>
    /// Where a point of the drawing moved to, through the first side both
    /// frames have a scan for. Null where there is none.
    /// </summary>
    private static Point? Moved(Point at, BoardFrame? from, BoardFrame? to, bool swapped)
    {
        // The side is read through the old frame and looked up in the new frame as the side it
        // becomes. The first side both frames have decides.
        if (from is null || to is null) return null;
        foreach (var side in new[] { Side.Top, Side.Bottom })
        {
            var becomes = swapped ? side == Side.Top ? Side.Bottom : Side.Top : side;
            if (from.ToScan(side) is not { } was || to.ToBoard(becomes) is not { } now) continue;
            return now.Apply(was.Apply(at));
        }
        return null;
    }

    /// <summary>
    /// Finds the holes, unless the project has two scans that have not been
    /// lined up well.
    /// </summary>
    public static List<Hole> FindHoles(PcbProject project, Raster? top, Raster? bottom)
        => project is { Top: not null, Bottom: not null, LinedUp: not { Good: true } }
            ? [] : HoleFinder.Find(project, top, bottom);

    /// <summary>
    /// Puts a hole with its size where somebody clicked, makes a pad there a
    /// hole, or takes a hole away.
    /// </summary>
    public static string HoleClicked(PcbProject project, Point at, double size)
    {
        if (project.Holes.Where(h => (h.At - at).Length <= HoleReachMm).MinBy(h => (h.At - at).Length) is { } near)
        {
            // A pad made into a hole by hand belongs to both sides.
            if (near.Only is not null) { near.Only = null; return "Pad made a hole"; }
            project.Holes.Remove(near);
            // Via marks within 0.5 mm of a removed hole go with it, so no via is left without a
            // hole.
            project.Vias.RemoveAll(v => (v.ToPoint() - near.At).Length <= 0.5);
            return "Hole taken away";
        }
        var hole = new Hole { X = Math.Round(at.X, 3), Y = Math.Round(at.Y, 3), Size = size };
        project.Holes.Add(hole);
        return "Hole added";
    }

    /// <summary>What a click for a via did.</summary>
    public enum ViaDone { Added, Marked, Unmarked, Refused }

    /// <summary>
    /// Where somebody clicked for a via: adds one where there is no hole,
    /// unmarks a via already there, or marks the hole a via, taking it off
    /// the part pin it was, if a part has it and lets it go.
    /// </summary>
    public static (ViaDone Done, Part? Part, Part? NewPart, string? Error) ViaClicked(PcbProject project, Point at, double size)
    {
        if (project.Holes.Where(h => (h.At - at).Length <= HoleReachMm).MinBy(h => (h.At - at).Length) is not { } near)
        {
            var made = new Hole { X = Math.Round(at.X, 3), Y = Math.Round(at.Y, 3), Size = size };
            project.Holes.Add(made);
            // A new via is both a hole and a via mark at the same point.
            project.Vias.Add(Spot.Of(made.At));
            return (ViaDone.Added, null, null, null);
        }
        if (Parts.IsVia(project, near.At))
        {
            project.Vias.RemoveAll(v => (v.ToPoint() - near.At).Length <= 0.5);
            return (ViaDone.Unmarked, null, null, null);
        }
        Part? part = null, moved = null;
        // A hole on a part pin must be unpinned first. If the part refuses, nothing is changed and
        // its error is returned.
        if (Parts.PinsOfHoles(project)[project.Holes.IndexOf(near)] is { } on)
        {
            var split = Parts.Unpin(project, on.Item1, on.Item2);
            if (split.Part is null) return (ViaDone.Refused, on.Item1, null, split.Error);
            part = on.Item1; moved = split.Part;
        }
        // A marked via goes through both sides.
        near.Only = null;
        project.Vias.Add(Spot.Of(near.At));
        return (ViaDone.Marked, part, moved, null);
    }

    /// <summary>
    /// A point moved onto the nearest hole found on a scan, if one is within
    /// 1.5 mm, and left where it is otherwise.
    /// </summary>
    public static Point Snap(ScanSide side, Point at)
    {
        if (side.Holes.Count == 0) return at;
        var (hole, distance) = LineUp.Nearest(at, side.Found.Holes);
        // The reach is 1.5 mm in scan pixels: at 600 dpi, 1.5 × 600 / 25.4 ≈ 35.4 px.
        return distance <= 1.5 * side.Dpi / 25.4 ? hole : at;
    }

    /// <summary>Whether a scan under a project is still the one it was, as far as its size and time can say.</summary>
    public static string? Check(ScanSide side, string name)
    {
        if (!File.Exists(side.Path)) return $"The {name} scan is gone: {side.Path}";
        var file = new FileInfo(side.Path);
        // A write time within 2 seconds of the one kept counts as the same. A different length
        // always counts as changed.
        return file.Length != side.Length || Math.Abs((file.LastWriteTimeUtc - side.Written).TotalSeconds) > 2
            ? $"The {name} scan has changed since the project was saved: {side.Path}"
            : null;
    }
}
