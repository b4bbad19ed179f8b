// Stands in for the maker's shared library ArchiveTools.Shared (not served by any registry):
// work run behind a window that shows what it is doing and can cancel it.
using System.Windows;
using System.Windows.Controls;

namespace ArchiveTools.Shared.Dialogs;

/// <summary>What the work is doing, and how far it is where that is known.</summary>
public sealed record ProgressReport(string Status, double? Fraction);

public sealed class ProgressDialog : Window
{
    private readonly Func<IProgress<ProgressReport>, CancellationToken, Task> _work;
    private readonly CancellationTokenSource _cancel = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly ProgressBar _bar = new() { Height = 8, IsIndeterminate = true, Margin = new Thickness(0, 0, 0, 12) };
    private bool _done;

    /// <summary>Whether the work ended by a Cancel.</summary>
    public bool WasCancelled { get; private set; }

    /// <summary>What the work failed with, if it did.</summary>
    public Exception? Error { get; private set; }

    private ProgressDialog(Window? owner, string caption, Func<IProgress<ProgressReport>, CancellationToken, Task> work)
    {
        _work = work;
        Title = caption;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        if (owner is not null && owner.IsLoaded) Owner = owner;
        WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        _status.Text = caption;
        var cancel = new Button { Content = "Cancel", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        cancel.Click += delegate { _cancel.Cancel(); };
        Content = new StackPanel { Margin = new Thickness(16), Children = { _status, _bar, cancel } };
        Loaded += OnLoaded;
        // Closing while the work runs asks it to stop; the window closes when it has.
        Closing += (_, e) => { if (!_done) { _cancel.Cancel(); e.Cancel = true; } };
    }

    /// <summary>A dialog that runs <paramref name="work"/> once shown, with each report's text as its status.</summary>
    public static ProgressDialog WithStatus(Window? owner, string caption, Func<IProgress<ProgressReport>, CancellationToken, Task> work) =>
        new(owner, caption, work);

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Made on the window's thread, so reports from the worker arrive here.
        var progress = new Progress<ProgressReport>(report =>
        {
            _status.Text = report.Status;
            _bar.IsIndeterminate = report.Fraction is null;
            if (report.Fraction is { } fraction) _bar.Value = fraction * _bar.Maximum;
        });
        try { await _work(progress, _cancel.Token); }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested) { WasCancelled = true; }
        catch (Exception error) { Error = error; }
        // A Cancel the work did not act on still counts as cancelled.
        if (_cancel.IsCancellationRequested && Error is null) WasCancelled = true;
        _done = true;
        Close();
    }
}
