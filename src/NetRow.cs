namespace PcbTrace;

/// <summary>One net of the loaded job, as listed on the Nets tab.</summary>
public sealed class NetRow
{
    /// <summary>
    /// Nets are matched by this number; only the name can be edited after load.
    /// </summary>
    public int Net { get; init; }
    public int Pins { get; init; }
    public string Name { get; set; } = "";
}
