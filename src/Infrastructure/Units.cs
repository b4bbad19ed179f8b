using System.Text.Json;

namespace PcbTrace.Infrastructure;

/// <summary>
/// The units dimensions are shown and entered in.
/// </summary>
public enum Units
{
    /// <summary>
    /// The order matters because the settings combo box's index is cast to this enum.
    /// </summary>
    Millimetres,
    Mils,
}
