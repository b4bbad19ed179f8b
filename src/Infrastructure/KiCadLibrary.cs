using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog;

namespace PcbTrace.Infrastructure;

/// <summary>A symbol library: a <c>.kicad_sym</c> file, or a folder of them one file to a symbol.
/// </summary>
public sealed record SymbolLibrary(string Name, string Path, bool Hidden = false)
{
    public bool IsFolder => Directory.Exists(Path);

    /// <summary>The <c>.kicad_sym</c> files in it.</summary>
    public IEnumerable<string> Files()
    {
        // A library that is a file yields itself, and one whose path is gone yields nothing rather
        // than failing.
        if (!IsFolder) return File.Exists(Path) ? [Path] : [];
        return Directory.EnumerateFiles(Path, "*.kicad_sym").Order(StringComparer.OrdinalIgnoreCase);
    }
}

public static partial class KiCadLibrary
{
    /// <summary>Find KiCad's symbol libraries on this machine, or <c>null</c> if they are not there.</summary>
    public static string? FindInstalled()
    {
        // Only the Program Files folder is looked in; a KiCad installed elsewhere is found only by
        // choosing its folder.
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "KiCad");
        if (!Directory.Exists(installed)) return null;

        // The newest installed version, by its own folder's number, not this culture's ordering of text.
        return Directory.EnumerateDirectories(installed)
            .Select(folder => (folder, version: Version.TryParse(Path.GetFileName(folder), out var v) ? v : null))
            .Where(f => f.version is not null)
            .OrderByDescending(f => f.version)
            .Select(f => Path.Combine(f.folder, "share", "kicad", "symbols"))
            .FirstOrDefault(IsSymbolFolder);
    }

    /// <summary>The folder of the symbol libraries to use: the chosen one, or <c>null</c> to find it.
    /// </summary>
    public static string? Symbols(string chosen) => chosen.Length > 0 ? chosen : FindInstalled();

    /// <summary>Is <paramref name="folder"/> a folder of <c>.kicad_sym</c> files?</summary>
    public static bool IsSymbolFolder(string folder) =>
        Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.kicad_sym").Any();

    /// <summary>The <c>.kicad_sym</c> files of a folder, one library to a file, none for no folder.
    /// </summary>
    public static List<SymbolLibrary> InFolder(string? folder)
    {
        // No folder and a missing folder both give an empty list, so callers need not check for
        // null.
        if (folder is null || !Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, "*.kicad_sym").Order(StringComparer.OrdinalIgnoreCase)
            .Select(file => new SymbolLibrary(Path.GetFileNameWithoutExtension(file), file))
            .ToList();
    }

    /// <summary>The libraries the KiCad that has the symbol folder has out: its <c>sym-lib-table</c>,
    /// beside the others' settings, where a KiCad 8 and a KiCad 10 of one folder each have their own.
    /// One that is off, one with its file or folder not there, or one whose kind is not read, is left
    /// out, the left outs and why going onto <see cref="Log"/>; and if there is no table, the folder's
    /// files are the libraries.
    /// </summary>
    public static List<SymbolLibrary> Libraries(string symbols,
        string? settings = null, string? documents = null, Func<string, string?>? environment = null)
    {
        // Where the settings are, how KiCad 10 keeps them; where the documents are, for the libraries
        // with a folder of their own; and the environment, which they may be off. All made for the
        // tests to be made off, a real run never gives these.
        settings ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "kicad");
        documents ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "KiCad");
        environment ??= Environment.GetEnvironmentVariable;

        // With no table in any numbered settings folder, every file of the symbol folder is taken
        // as a library.
        var table = Table(settings);
        if (table is null) return InFolder(symbols);

        // Variables are read from the same version's settings as the table, so an older KiCad's
        // values are not mixed in.
        var variables = Variables(table.Value.version, settings, documents, symbols, environment);
        var libraries = new List<SymbolLibrary>();
        // The set of names is shared through nested tables, so a name seen first in an outer table
        // wins over a later one.
        Read(table.Value.path, variables, libraries, new HashSet<string>(StringComparer.Ordinal), 0);
        Log.Information("KiCad's symbol library table {Table}: {Count} libraries", table.Value.path,
            libraries.Count);
        return libraries;
    }

    /// <summary>The newest version of KiCad that has a symbol library table, and its table's path.
    /// </summary>
    private static (string path, string version)? Table(string settings)
    {
        // Only folders whose names parse as versions count, so "10.0" is newer than "8.0" where
        // ordinal text order would put "8.0" first.
        if (!Directory.Exists(settings)) return null;
        return Directory.EnumerateDirectories(settings)
            .Select(folder => (folder, version: Version.TryParse(Path.GetFileName(folder), out var v) ? v : null))
            .Where(f => f.version is not null && File.Exists(Path.Combine(f.folder, "sym-lib-table")))
            .OrderByDescending(f => f.version)
            .Select(f => ((string path, string version)?)(Path.Combine(f.folder, "sym-lib-table"), Path.GetFileName(f.folder)))
            .FirstOrDefault();
    }

    /// <summary>The value of a name in a library's expression: of a variable, found from the
    /// environment first, then KiCad's own setting of it, then the value KiCad has there; the symbol
    /// folder for a numbered symbol folder variable before all else.
    /// </summary>
    private static Func<string, string?> Variables(
        string version, string settings, string documents, string? symbols,
        Func<string, string?> environment)
    {
        // KiCad's own settings of these: under <c>environment.vars</c> of its common settings.
        var own = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // A missing or unreadable common settings file leaves only the environment and the
            // fallbacks below.
            var file = Path.Combine(settings, version, "kicad_common.json");
            if (File.Exists(file))
            {
                using var json = JsonDocument.Parse(File.ReadAllText(file));
                if (json.RootElement.TryGetProperty("environment", out var environmentOfKiCad) &&
                    environmentOfKiCad.ValueKind == JsonValueKind.Object &&
                    environmentOfKiCad.TryGetProperty("vars", out var vars) &&
                    vars.ValueKind == JsonValueKind.Object)
                    foreach (var variable in vars.EnumerateObject())
                        if (variable.Value.ValueKind == JsonValueKind.String &&
                            variable.Value.GetString() is { Length: > 0 } value)
                            own[variable.Name] = value;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException) { Log.Warning(exception, "KiCad's path variables not read from {Settings}", settings); }

        // The folder above the symbol folder, where KiCad's templates are.
        var share = symbols is null ? null : Path.GetDirectoryName(Path.GetFullPath(symbols));
        // Order matters: a numbered symbol folder variable always means the folder in use, even if
        // the environment names another KiCad's.
        return name =>
        {
            if (symbols is not null && Numbered().Match(name) is { Success: true } by &&
                by.Groups[2].Value == "SYMBOL_DIR")
                return symbols;

            // An empty environment value falls through, as if unset.
            if (environment(name) is { Length: > 0 } environmentValue) return environmentValue;
            if (own.TryGetValue(name, out var fromOwn)) return fromOwn;

            // For example, KICAD9_3RD_PARTY becomes documents\9.0\3rdparty.
            var match = Numbered().Match(name);
            if (!match.Success)
                return name == "KICAD_USER_TEMPLATE_DIR" ? Path.Combine(documents, version, "template") : null;

            return match.Groups[2].Value switch
            {
                "SYMBOL_DIR" => symbols,
                "3RD_PARTY" => Path.Combine(documents, match.Groups[1].Value + ".0", "3rdparty"),
                "TEMPLATE_DIR" when share is not null => Path.Combine(share, "template"),
                _ => null,
            };
        };
    }

    /// <summary>
    /// Group 1 is the version number, group 2 the kind of folder.
    /// </summary>
    [GeneratedRegex(@"^KICAD(\d+)_(SYMBOL_DIR|3RD_PARTY|TEMPLATE_DIR)$")]
    private static partial Regex Numbered();

    /// <summary>A name written as <c>${NAME}</c>, or as <c>$(NAME)</c> on Windows.</summary>
    [GeneratedRegex(@"\$\{([^}]+)\}|\$\(([^)]+)\)")]
    private static partial Regex Variable();

    /// <summary>Read a <c>sym-lib-table</c>'s libraries into <paramref name="libraries"/>, and those of
    /// the tables it names, eight deep at most; of a name that comes twice the first is kept.
    /// </summary>
    private static void Read(string table, Func<string, string?> variables, List<SymbolLibrary> libraries,
        HashSet<string> names, int depth)
    {
        Sx tree;
        try { tree = Sx.Parse(File.ReadAllText(table)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            IndexOutOfRangeException) { Log.Warning(exception, "KiCad's symbol library table {Table} not read", table); return; }

        foreach (var entry in tree.All("lib"))
        {
            string Name()
            {
                // A list with a head and at least one value is needed; anything shorter gives an
                // empty name and the entry is skipped.
                var n = entry.One("name"); return n is { Items.Count: > 1 } ? n.Text(0) : "";
            }
            var name = Name();
            var type = entry.One("type") is { Items.Count: > 1 } t ? t.Text(0) : "";
            var uri = entry.One("uri") is { Items.Count: > 1 } u ? u.Text(0) : "";
            // Entries with no name or uri, or marked disabled, are skipped without a log line.
            if (name.Length == 0 || uri.Length == 0 || entry.One("disabled") is not null) continue;

            // The path, with the names it has in it taken from KiCad's settings of them.
            string? missing = null;
            // Unknown names are left as written, and only the first is reported, so one entry logs
            // one warning.
            var rendered = Variable().Replace(uri, match =>
            {
                var variable = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                if (variables(variable) is { } value) return value;
                missing ??= variable;
                return match.Value;
            });
            if (missing is not null) { Log.Warning("KiCad library {Library} left out: ${{{Variable}}} is not set", name, missing); continue; }

            string path;
            // A relative path is taken against the table's own folder, not the working folder.
            try { path = Path.GetFullPath(rendered, Path.GetDirectoryName(table)!); }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
            { Log.Warning("KiCad library {Library} left out: {Uri} is no path", name, rendered); continue; }

            switch (type)
            {
                // A nested table past depth 8 falls to the default case and is logged as an unread
                // type, which stops a loop of tables.
                case "Table" when depth < 8:
                    if (File.Exists(path)) Read(path, variables, libraries, names, depth + 1);
                    else Log.Warning("KiCad library table {Library} left out: {Path} is not there", name, path);
                    break;
                case "KiCad":
                    if (File.Exists(path) || Directory.Exists(path))
                    { if (names.Add(name)) libraries.Add(new SymbolLibrary(name, path, entry.One("hidden") is not null)); }
                    else Log.Warning("KiCad library {Library} left out: {Path} is not there", name, path);
                    break;
                default:
                    Log.Warning("KiCad library {Library} left out: its type {Type} is not read", name, type);
                    break;
            }
        }
    }
}
