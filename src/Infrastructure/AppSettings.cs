using ArchiveTools.Shared.Infrastructure;

namespace PcbTrace.Infrastructure;

/// <summary>
/// The settings the app keeps between runs; each property's initial value is what a new install
/// starts with.
/// </summary>
public sealed class AppSettings : IToolSettings
{
    public ColorScheme ColorScheme { get; set; }

    // Application update checks.
    public bool AutoUpdate { get; set; } = true;
    public DateTime LastUpdateCheck { get; set; }
    public string UpdateChannel { get; set; } = "stable";

    /// <summary>The folder of the installed KiCad's symbol libraries. Empty means found by its own.
    /// </summary>
    public string KiCadSymbols { get; set; } = "";
    public Units Units { get; set; }
    public bool PcbTraces { get; set; } = true;
    public bool PcbCopper { get; set; } = true;

    /// <summary>The brush's and the eraser's sizes in mm.</summary>
    public double BrushSize { get; set; } = 0.2;
    public double EraserSize { get; set; } = 0.2;
}
