/*
 * Turns a PcbProject to and from indented JSON, writing enums as names and leaving out null
 * values. Save writes the text to a sibling .tmp file and moves it over the target, so the old
 * file stays in place until the new text is fully written.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace PcbTrace.Model;

/// <summary>Reads and writes a trace project file.</summary>
public static class ProjectStore
{
    /// <summary>The project file's extension.</summary>
    public const string Extension = ".pcbtrace";

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Write(PcbProject project) => JsonSerializer.Serialize(project, Options);
    /// <summary>
    /// A JSON document of just null gives an empty project instead of null.
    /// </summary>
    public static PcbProject Parse(string json) => JsonSerializer.Deserialize<PcbProject>(json, Options) ?? new();
    public static PcbProject Read(string path) => Parse(File.ReadAllText(path));

    public static void Save(string path, PcbProject project)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, Write(project));
        File.Move(temp, path, overwrite: true);
    }
}
