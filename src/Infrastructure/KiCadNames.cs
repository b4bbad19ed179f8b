using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PcbTrace.Infrastructure;

public static class KiCadNames
{
    /// <summary>The names of the symbols of a folder of KiCad <c>.kicad_sym</c> files, one file to a
    /// library, as <c>library:symbol</c>, each once.</summary>
    public static List<string> Read(string? folder) => Read(KiCadLibrary.InFolder(folder));

    /// <summary>The names of the symbols of the libraries that are not hidden, as <c>library:symbol</c>,
    /// each once, in order.</summary>
    public static List<string> Read(IReadOnlyList<SymbolLibrary> libraries)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Hidden libraries still count toward the cache mark but add no names.
        foreach (var library in libraries.Where(l => !l.Hidden))
            foreach (var file in library.Files())
                try
                {
                    // Only a top-level symbol line, one tab in, is read; sub-symbols are indented
                    // deeper and so are not listed.
                    foreach (var line in File.ReadLines(file))
                        if (line.StartsWith("\t(symbol \"", StringComparison.Ordinal) &&
                            Name(line, "\t(symbol \"".Length) is { } name)
                            names.Add(library.Name + ":" + name);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                { Serilog.Log.Warning(exception, "KiCad library {Library} not read from {File}", library.Name, file); }
        var list = names.ToList();
        // Duplicates are gone through the ordinal set, then ordered without case, so "R" and "r"
        // both stay, side by side.
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    /// <summary>The symbol's name from the line from <paramref name="start"/> to its closing quote; an
    /// escaped character is itself, and an empty name or one with no closing quote is none.</summary>
    private static string? Name(string line, int start)
    {
        StringBuilder name = new();
        for (var i = start; i < line.Length; i++)
            if (line[i] == '\\' && i + 1 < line.Length) name.Append(line[++i]);
            else if (line[i] == '"') return name.Length > 0 ? name.ToString() : null;
            else name.Append(line[i]);
        return null;
    }

    /// <summary>The names of a folder's symbols, kept between runs in <paramref name="cache"/>; as soon
    /// as any of the files has changed, they are all read and kept again.</summary>
    public static List<string> Load(string? folder, string cache) =>
        Load(KiCadLibrary.InFolder(folder), cache);

    /// <summary>The names of a set of libraries' symbols, kept between runs as
    /// <see cref="Load(string, string)"/> does, under a stamp of the libraries' files.</summary>
    public static List<string> Load(IReadOnlyList<SymbolLibrary> libraries, string cache)
    {
        // The mark is worked out before the cache is read, so any change to the files misses it.
        var stamp = Mark(libraries);
        try
        {
            if (File.Exists(cache)) using (StreamReader reader = new(cache))
            {
                // The first line holds the mark; every line after it is one name.
                if (reader.ReadLine() == stamp)
                {
                    List<string> names = [];
                    while (reader.ReadLine() is { } name) names.Add(name);
                    return names;
                }
            }
        }
        catch (IOException exception) { Serilog.Log.Warning(exception, "KiCad names not read from {Cache}", cache); }

        var read = Read(libraries);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            // Writing to a side file and moving it over means a failed write never leaves a half
            // cache that a later run would trust.
            var next = cache + ".tmp";
            File.WriteAllLines(next, new[] { stamp }.Concat(read));
            File.Move(next, cache, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Serilog.Log.Warning(exception, "KiCad names not kept in {Cache}", cache); }
        return read;
    }

    /// <summary>A mark of the files the symbols are read from, so a new library or changed data misses
    /// the cache.</summary>
    private static string Mark(IReadOnlyList<SymbolLibrary> libraries)
    {
        // Version 2: a library may be a folder, so this mark adds its own and reads through Files().
        var text = new StringBuilder("2");
        foreach (var library in libraries)
        {
            var files = library.Files().Select(f => new FileInfo(f)).ToList();
            // A hidden library is marked with "*", so hiding or showing one changes the mark even
            // with its files the same.
            text.Append('|').Append(library.Name).Append(library.Hidden ? "*" : "").Append('=').Append(library.Path)
                .Append(',').Append(files.Count.ToString(CultureInfo.InvariantCulture))
                .Append(',').Append(files.Sum(f => f.Length).ToString(CultureInfo.InvariantCulture))
                .Append(',').Append(files.Select(f => f.LastWriteTimeUtc.Ticks).DefaultIfEmpty(0L).Max()
                    .ToString(CultureInfo.InvariantCulture));
        }
        // The hash keeps the first cache line short, however many libraries there are.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
