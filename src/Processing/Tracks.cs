using System.Windows;
using ArchiveTools.Shared.Processing.Imaging;

namespace PcbTrace.Processing;

/// <summary>
/// Net numbers group copper that is electrically joined.
/// </summary>
public sealed record Track(IReadOnlyList<Point> Points, double Width, int Net);
public sealed record CopperArea(IReadOnlyList<Point> Outline, IReadOnlyList<Point> Filled, int Net);

/// <summary>A pad's own copper: its centre, radius and corner outline, with its net.</summary>
public sealed record PadShape(Point At, double Radius, IReadOnlyList<Point> Corners, int Net);

/// <summary>All of one side's copper, as lightweight geometry.</summary>
public sealed record SideTracks(
    IReadOnlyList<Track> Tracks,
    IReadOnlyList<CopperArea> Zones,
    IReadOnlyList<CopperArea> Shapes);
