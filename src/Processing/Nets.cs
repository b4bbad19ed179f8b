using System.Windows;
using PcbTrace.Model;

namespace PcbTrace.Processing;

/// <summary>
/// One side's copper, pieces joined where two of them meet: whatever one net
/// carries on a side, and what lies between the nets.
/// </summary>
public sealed class SideNets
{
    /// <summary>The picture's width in dots.</summary>
    public required int Width { get; init; }
    /// <summary>Its height in dots.</summary>
    public required int Height { get; init; }
    /// <summary>What each dot belongs to: 0 for the substrate, 1.. a copper's piece.</summary>
    public required int[] Pieces { get; init; }
    /// <summary>Each piece's net.</summary>
    public required int[] NetOf { get; init; }

    /// <summary>The net at a dot, or -1 outside the picture.</summary>
    public int At(int x, int y)
        => x < 0 || y < 0 || x >= Width || y >= Height ? -1 : NetOf[Pieces[y * Width + x]];

    /// <summary>Where a dot is copper.</summary>
    public bool Copper(int x, int y)
        => x >= 0 && y >= 0 && x < Width && y < Height && Pieces[y * Width + x] != 0;
}

/// <summary>A net of one board: the holes it lands on, and its fingers.</summary>
public sealed record Net(IReadOnlyList<int> Holes, IReadOnlyList<int> Fingers)
{
    /// <summary>Holes and fingers together.</summary>
    public int Pins => Holes.Count + Fingers.Count;
}

/// <summary>One board's nets, and where each hole and finger lies.</summary>
public sealed class NetsFound
{
    /// <summary>
    /// Each finger is listed by its side and its position in board millimetres.
    /// </summary>
    public IReadOnlyList<(Side Side, Point Mm)> Fingers { get; init; }
        = Array.Empty<(Side Side, Point Mm)>();
    /// <summary>
    /// NetOfFinger runs parallel to Fingers, giving each finger's index in List.
    /// </summary>
    public int[] NetOfFinger { get; init; } = Array.Empty<int>();
    /// <summary>
    /// A net's place in List is its number, and NetOfFinger and NetOfHole point into it.
    /// </summary>
    public required IReadOnlyList<Net> List { get; init; }
    public required IReadOnlyDictionary<Side, SideNets> Sides { get; init; }
    /// <summary>
    /// NetOfHole gives, for each hole, the index of its net in List.
    /// </summary>
    public required int[] NetOfHole { get; init; }
}
