// Stands in for the maker's shared library ArchiveTools.Shared (not served by any registry):
// the tool's start, its identity, its folder, its settings file, its log and its version.
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>Who the tool is: its code name, the name shown, its folder's name and its product key.</summary>
public sealed record ToolIdentity(string Name, string Title, string Folder, string Product);

/// <summary>The colour scheme a tool's windows are drawn in.</summary>
public enum ColorScheme
{
    /// <summary>As Windows is set.</summary>
    System,
    Light,
    Dark,
}

/// <summary>What every tool's settings carry.</summary>
public interface IToolSettings
{
    ColorScheme ColorScheme { get; set; }
}

/// <summary>The tool's start: who it is, its settings, and how they are saved.</summary>
public static class Tool
{
    private static Func<IToolSettings>? _settings;
    private static Action? _save;

    /// <summary>The identity the tool started with.</summary>
    internal static ToolIdentity? Identity { get; private set; }

    /// <summary>Whether <see cref="Start"/> has run.</summary>
    public static bool Started => Identity is not null;

    /// <summary>The settings in use, as the tool hands them.</summary>
    internal static IToolSettings? Settings => _settings?.Invoke();

    public static void Start(ToolIdentity identity, Func<IToolSettings> settings, Action save)
    {
        Identity = identity;
        _settings = settings;
        _save = save;
    }

    /// <summary>Writes the settings back, where the tool has started.</summary>
    public static void SaveSettings() => _save?.Invoke();
}

/// <summary>The tool's own folder under the user's local application data.</summary>
public static class AppPaths
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Tool.Identity?.Folder ?? Assembly.GetEntryAssembly()?.GetName().Name ?? "ArchiveTools");

    public static string CacheDirectory => Path.Combine(Root, "cache");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(CacheDirectory);
    }
}

/// <summary>Where the log is written.</summary>
public static class AppLogs
{
    /// <summary>The log file's path; a rolling sink puts the date before the extension.</summary>
    public static string RollingFile => Path.Combine(AppPaths.Root, "logs", (Tool.Identity?.Folder ?? "tool") + "-.log");
}

/// <summary>The running tool's version.</summary>
public static class AppVersion
{
    public static string Current { get; } =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0";
}

/// <summary>
/// Stand-in for the maker's update check: there is no update server here, so nothing is asked
/// and nothing is installed.
/// </summary>
public static class AppUpdates
{
    public static void OnStartup() =>
        System.Diagnostics.Trace.WriteLine("No update server: the update check is not made.");
}

/// <summary>Settings kept as JSON in the tool's folder.</summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string File => Path.Combine(AppPaths.Root, "settings.json");

    /// <summary>The saved settings; a new set where there are none or they cannot be read.</summary>
    public static T Load<T>() where T : new()
    {
        try
        {
            if (System.IO.File.Exists(File))
                return JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(File), Options) ?? new T();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.WriteLine("Settings not read: " + e.Message);
        }
        return new T();
    }

    public static void Save<T>(T settings)
    {
        Directory.CreateDirectory(AppPaths.Root);
        string temporary = File + ".tmp";
        System.IO.File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
        System.IO.File.Move(temporary, File, true);
    }
}
