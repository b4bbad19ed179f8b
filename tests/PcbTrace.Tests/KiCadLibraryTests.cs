using PcbTrace.Infrastructure;

namespace PcbTrace.Tests;

public class KiCadLibraryTests
{
    /// <summary>
    /// R_0_1 sits inside R, so the library holds only R and C; the cache test expects exactly these
    /// two names, sorted.
    /// </summary>
    const string Symbol = "(kicad_symbol_lib\n\t(symbol \"R\"\n\t\t(symbol \"R_0_1\")\n\t)\n\t(symbol \"C\")\n)\n";

    [Fact]
    public void Libraries_ReadTheNewestTableWithItsVariablesAndNestedTables()
    {
        using var folder = new Folder();
        string symbols = Path.GetDirectoryName(folder.Write("share/symbols/Device.kicad_sym", Symbol))!;
        folder.Write("own/Mine.kicad_sym", Symbol);
        folder.Write("common/Common.kicad_sym", Symbol);
        folder.Write("docs/10.0/3rdparty/Extra.kicad_sym", Symbol);
        string settings = Path.Combine(folder.Root, "settings");
        // Only the newest version folder (10.0) is read, so this older table's "Old" must not
        // appear.
        folder.Write("settings/8.0/sym-lib-table", "(sym_lib_table (lib (name \"Old\")(type \"KiCad\")(uri \"${KICAD8_SYMBOL_DIR}/Device.kicad_sym\")))");
        // Backslashes are doubled so a Windows path stays valid JSON.
        folder.Write("settings/10.0/kicad_common.json", "{\"environment\":{\"vars\":{\"COMMON\":\"" + Path.Combine(folder.Root, "common").Replace("\\", "\\\\") + "\"}}}");
        // "Device" repeats a name from the outer table and is not added again; only "Common" comes
        // through, after the outer entries.
        folder.Write("settings/10.0/nested-table", "(sym_lib_table\n (lib (name \"Device\")(type \"KiCad\")(uri \"${COMMON}/Common.kicad_sym\"))\n (lib (name \"Common\")(type \"KiCad\")(uri \"${COMMON}/Common.kicad_sym\")))");
        // Off (disabled), Unset (unknown variable), Gone (missing file) and Legacy (other type)
        // are all left out. Mine stays, marked hidden.
        folder.Write("settings/10.0/sym-lib-table", """
            (sym_lib_table
              (version 7)
              (lib (name "Device")(type "KiCad")(uri "${KICAD10_SYMBOL_DIR}/Device.kicad_sym")(options "")(descr ""))
              (lib (name "Mine")(type "KiCad")(uri "$(MINE)/Mine.kicad_sym")(hidden))
              (lib (name "Off")(type "KiCad")(uri "${KICAD10_SYMBOL_DIR}/Device.kicad_sym")(disabled))
              (lib (name "Unset")(type "KiCad")(uri "${NOWHERE}/Device.kicad_sym"))
              (lib (name "Gone")(type "KiCad")(uri "${KICAD10_SYMBOL_DIR}/Gone.kicad_sym"))
              (lib (name "Legacy")(type "Legacy")(uri "${KICAD10_SYMBOL_DIR}/Device.kicad_sym"))
              (lib (name "Extra")(type "KiCad")(uri "${KICAD10_3RD_PARTY}/Extra.kicad_sym"))
              (lib (name "Nested")(type "Table")(uri "nested-table"))
            )
            """);
        // Only MINE resolves, so ${NOWHERE} stays unset.
        string? Environment(string name) => name == "MINE" ? Path.Combine(folder.Root, "own") : null;

        // The docs folder is where ${KICAD10_3RD_PARTY} finds 10.0/3rdparty.
        var libraries = KiCadLibrary.Libraries(symbols, settings, Path.Combine(folder.Root, "docs"), Environment);

        Assert.Equal(["Device", "Mine", "Extra", "Common"], libraries.Select(l => l.Name));
        Assert.Equal(Path.Combine(symbols, "Device.kicad_sym"), libraries[0].Path);
        Assert.Equal([false, true, false, false], libraries.Select(l => l.Hidden));
    }

    [Fact]
    public void Libraries_WithNoTable_AreTheFolderFiles()
    {
        using var folder = new Folder();
        folder.Write("symbols/b.kicad_sym", Symbol);
        folder.Write("symbols/A.kicad_sym", Symbol);
        // With no settings folder, every .kicad_sym file in the folder is a library, and other
        // files are ignored.
        folder.Write("symbols/notes.txt", "");

        var libraries = KiCadLibrary.Libraries(Path.Combine(folder.Root, "symbols"), Path.Combine(folder.Root, "settings"), folder.Root, _ => null);

        Assert.Equal(["A", "b"], libraries.Select(l => l.Name));
    }

    [Fact]
    public void IsSymbolFolder_OnlyForAFolderHoldingSymbolLibraries()
    {
        using var folder = new Folder();
        folder.Write("symbols/Device.kicad_sym", Symbol);
        folder.Write("other/readme.txt", "");

        Assert.True(KiCadLibrary.IsSymbolFolder(Path.Combine(folder.Root, "symbols")));
        Assert.False(KiCadLibrary.IsSymbolFolder(Path.Combine(folder.Root, "other")));
        // A missing folder gives false rather than an error.
        Assert.False(KiCadLibrary.IsSymbolFolder(Path.Combine(folder.Root, "missing")));
    }

    [Fact]
    public void Load_ReadsTheNames_KeepsThem_AndReadsAgainAfterAChange()
    {
        using var folder = new Folder();
        string library = folder.Write("symbols/Device.kicad_sym", Symbol);
        string symbols = Path.GetDirectoryName(library)!, cache = Path.Combine(folder.Root, "cache", "names.txt");

        Assert.Equal(["Device:C", "Device:R"], KiCadNames.Load(symbols, cache));

        // What the cache holds under the same mark is taken as it is, without reading the library.
        string[] kept = File.ReadAllLines(cache);
        File.WriteAllLines(cache, [kept[0], "Device:Kept"]);
        Assert.Equal(["Device:Kept"], KiCadNames.Load(symbols, cache));

        // Changing the library changes its mark, so the stale cached names are dropped.
        File.WriteAllText(library, Symbol.Replace("(symbol \"C\")", "(symbol \"C\")\n\t(symbol \"L\")"));
        Assert.Equal(["Device:C", "Device:L", "Device:R"], KiCadNames.Load(symbols, cache));
    }
}
