using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace PcbTrace.Model;

/// <summary>One point in board millimetres, as stored in the project file.</summary>
public sealed record Spot(double X, double Y)
{
    /// <summary>A point, rounded to the thousandth.</summary>
    public static Spot Of(Point p) => new(double.Round(p.X, 3), double.Round(p.Y, 3));
    /// <summary>The point, as the drawing code keeps them.</summary>
    public Point ToPoint() => new(X, Y);
}

/// <summary>One scanned side: the image on disk, its size and resolution, and the outline found on it.</summary>
public sealed class ScanSide
{
    /// <summary>
    /// Length and Written are kept beside this so a changed file at the same path can be told
    /// apart.
    /// </summary>
    public string Path { get; set; } = "";
    /// <summary>Size of <see cref="Path"/> when it was stored — whether the file is still the scan that
    /// was looked at.</summary>
    public long Length { get; set; }
    /// <summary>Last write time of <see cref="Path"/> when it was stored.</summary>
    public DateTime Written { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>The scan's resolution.</summary>
    public double Dpi { get; set; }
    /// <summary>The scan's rotation.</summary>
    public double Turn { get; set; }
    public SideColours? Colours { get; set; }
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
    /// <summary>The board outline found on the scan.</summary>
    public List<Spot> Outline { get; set; } = new();
    /// <summary>The holes found on the scan.</summary>
    public List<Spot> Holes { get; set; } = new();

    /// <summary>Outline and holes together.</summary>
    public PcbTrace.Processing.BoardFound Found => new(
        Outline.Select(s => s.ToPoint()).ToList(), Turn, Holes.Select(s => s.ToPoint()).ToList());
}

/// <summary>How the two sides were lined up, and with what error.</summary>
public sealed class SidesLinedUp
{
    /// <summary>Whether the alignment was set by hand.</summary>
    public bool ByHand { get; set; }
    public int Matched { get; set; }
    public double ErrorMm { get; set; }
    public bool Good { get; set; }
    /// <summary>Where the bottom has to move to meet the top.</summary>
    [JsonIgnore]
    public PcbTrace.Processing.Affine Move => PcbTrace.Processing.Affine.FromArray(BottomToTop);

    /// <summary>Where the bottom has to move to meet the top — stored as the transform's numbers.</summary>
    public double[] BottomToTop { get; set; } = PcbTrace.Processing.Affine.Identity.ToArray();
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
}

/// <summary>A hole, in board millimetres — y down, so that it lands where the bitmap does.</summary>
public sealed class Hole
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Size { get; set; }
    /// <summary>The one side the hole belongs to, or null for both.</summary>
    public Side? Only { get; set; }

    /// <summary>
    /// Not stored; the file holds only X and Y.
    /// </summary>
    [JsonIgnore] public Point At => new(X, Y);
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
}

/// <summary>Each side's colours, for the view to tell the copper by.</summary>
public sealed class SideColours
{
    public string Copper { get; set; } = "#000000";
    public string Tin { get; set; } = "#000000";
    public string Board { get; set; } = "#000000";
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
    /// <summary>
    /// Writes red, green, blue as two upper-case hex digits each, the reverse of the byte order Of
    /// reads.
    /// </summary>
    public static string Hex(ArchiveTools.Shared.Processing.Imaging.Bgr c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    public static ArchiveTools.Shared.Processing.Imaging.Bgr Of(string hex)
    {
        // Accepts the string with or without '#'; a non-hex string throws here. For "#FF8000", n
        // is 0xFF8000, so R 255, G 128, B 0.
        int n = Convert.ToInt32(hex.TrimStart('#'), 16);
        // The constructor takes blue first, so the low byte of the hex, its last two digits, goes
        // in as blue.
        return new((byte)(n & 255), (byte)((n >> 8) & 255), (byte)((n >> 16) & 255));
    }
}

/// <summary>One cutting rectangle on a side, in board millimetres.</summary>
public sealed class Gap
{
    public Side Side { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
}

/// <summary>
/// A freehand line — a cut, or a line to fill something in with: the side it was drawn on, its
/// size, and the points it went through, in board millimetres.
/// </summary>
public sealed class Stroke
{
    /// <summary>The side the line was drawn on.</summary>
    public Side Side { get; set; }
    /// <summary>Filled in, rather than a cut.</summary>
    public bool Paint { get; set; }
    public double Size { get; set; }
    public List<Spot> Points { get; set; } = new();
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
}

/// <summary>A net that has a name, with the holes and fingers on it.</summary>
public sealed class NetName
{
    public string Name { get; set; } = "";
    public List<Spot> Holes { get; set; } = new();
    public List<FingerSpot> Fingers { get; set; } = new();
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
}

/// <summary>One pin of a part, in board millimetres (y down).</summary>
public sealed class Pin
{
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>The side whose finger the pin sits on, or null when it is a through-hole pin.</summary>
    public Side? Finger { get; set; }
    public string Number { get; set; } = "";

    [JsonIgnore] public Point At => new(X, Y);
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
}

/// <summary>One part on the board, in board millimetres (y down).</summary>
public sealed class Part
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>The shape the type resolved to.</summary>
    public PartKind Kind { get; set; }
    /// <summary>Number of pin rows.</summary>
    public int Rows { get; set; }
    /// <summary>The part's rotation.</summary>
    public double Angle { get; set; }
    /// <summary>Millimetres between pins.</summary>
    public double Pitch { get; set; }
    public double Span { get; set; }
    public List<Pin> Pins { get; set; } = new();
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
    /// <summary>The drill size for the part's pins.</summary>
    public double Drill { get; set; }
}

/// <summary>One conducting spot on a side, in board millimetres (y down).</summary>
public sealed class FingerSpot
{
    public Side Side { get; set; }
    public double X { get; set; }
    public double Y { get; set; }

    [JsonIgnore] public Point At => new(X, Y);
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
}

/// <summary>The pieces of a trace project: the scans, their alignment, the holes, cuts, nets and parts.</summary>
public sealed class PcbProject
{
    /// <summary>The file format's version.</summary>
    public int Version { get; set; } = 1;
    public ScanSide? Top { get; set; }
    public ScanSide? Bottom { get; set; }
    public SidesLinedUp? LinedUp { get; set; }
    public List<Hole> Holes { get; set; } = new();
    /// <summary>Rectangular cuts.</summary>
    public List<Gap> Gaps { get; set; } = new();
    /// <summary>Freehand cuts and fills, each on the side it was drawn on.</summary>
    public List<Stroke> Strokes { get; set; } = new();
    /// <summary>The vias found on the scans.</summary>
    public List<Spot> Vias { get; set; } = new();
    /// <summary>The nets that have been given a name.</summary>
    public List<NetName> NetNames { get; set; } = new();
    public int Finding { get; set; }
    public List<Part> Parts { get; set; } = new();
    /// <summary>The fields of this that have nowhere of their own, kept for whatever else mentions them.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Kept { get; set; } = new();
}
