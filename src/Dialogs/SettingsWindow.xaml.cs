using ArchiveTools.Shared.Views;
using Microsoft.Win32;
using PcbTrace.Infrastructure;
using System;
using System.Windows;

namespace PcbTrace.Dialogs;

/// <summary>
/// The Settings window — the chrome around the shared <see cref="SettingsPages"/>
/// control, over the app's own settings.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        var settings = App.Settings;
        // The combo's item order must match the Units enum, Millimetres first, since the index is
        // cast straight across in both directions.
        UnitsBox.SelectedIndex = (int)settings.Units;
        SymbolsBox.Text        = settings.KiCadSymbols;
        ShowSymbols();
        TracesBox.IsChecked    = settings.PcbTraces;
        CopperBox.IsChecked    = settings.PcbCopper;
    }

    /// <summary>Open the window to one of its named pages.</summary>
    internal void ShowPage(string name) => Pages.Show(name);


    /// <summary>
    /// Quotes are stripped because a path pasted from Explorer often comes wrapped in them; an
    /// empty result means no folder was chosen.
    /// </summary>
    private string ChosenSymbols => SymbolsBox.Text.Trim().Trim('"');

    /// <summary>Say where the chosen folder stands.</summary>
    private void ShowSymbols()
    {
        string folder = ChosenSymbols;
        if (folder.Length > 0)
        {
            // A chosen folder that is not really KiCad's would be a silent
            // failure, so it is said here rather than discovered empty.
            SymbolsStatus.Text = KiCadLibrary.IsSymbolFolder(folder)
                ? "KiCad's symbols are read from this folder."
                : "This folder holds no KiCad symbol libraries (.kicad_sym).";
        }
        else
        {
            // With no folder chosen, the installed KiCad's folder is shown instead, or a note that
            // the app falls back to its own symbols.
            string? installed = KiCadLibrary.FindInstalled();
            SymbolsStatus.Text = installed is null
                ? "KiCad is not installed here. Without its symbols PCB Trace draws its own."
                : "Found: " + installed;
        }
    }

    private void OnSymbolsChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => ShowSymbols();

    private void OnBrowseSymbols(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose KiCad's symbols folder",
        };

        string current = ChosenSymbols;
        // An empty box starts browsing at the installed KiCad, if any; a path that no longer
        // exists is not passed to the dialog.
        if (current.Length == 0) current = KiCadLibrary.FindInstalled() ?? "";
        if (current.Length > 0 && System.IO.Directory.Exists(current))
            dialog.InitialDirectory = current;

        if (dialog.ShowDialog(this) == true)
            SymbolsBox.Text = dialog.FolderName;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var settings = App.Settings;
        // A SelectedIndex of -1, with nothing selected, is clamped to 0, Millimetres, so the cast
        // always lands on a defined value.
        settings.Units       = (Units)Math.Clamp(UnitsBox.SelectedIndex, 0, 1);
        settings.KiCadSymbols = ChosenSymbols;
        settings.PcbTraces   = TracesBox.IsChecked == true;
        settings.PcbCopper   = CopperBox.IsChecked == true;

        // The shared pages keep their own state before the settings are written to disk.
        Pages.Keep();

        App.SaveSettings();
        DialogResult = true;
    }
}
