namespace PcbTrace;

/// <summary>One part of the loaded job, as listed on the Parts tab.</summary>
public sealed class PartRow
{
    public int Part { get; init; }
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";
    public int Pins { get; init; }
    public string Type { get; init; } = "";
    public IReadOnlyList<string> Types { get; init; } = [];
    /// <summary>
    /// The kind choices come from one shared list, so every row offers the same names.
    /// </summary>
    public IReadOnlyList<string> Kinds => Model.Parts.KindNames;
}
