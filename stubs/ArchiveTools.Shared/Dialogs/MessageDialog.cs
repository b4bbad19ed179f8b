// Stands in for the maker's shared library ArchiveTools.Shared (not served by any registry):
// a message, and a question with up to three answers named by the caller.
using System.Windows;
using System.Windows.Controls;

namespace ArchiveTools.Shared.Dialogs;

/// <summary>What a question was answered with; closing it is Cancel.</summary>
public enum Answer
{
    Yes,
    No,
    Cancel,
}

public static class MessageDialog
{
    /// <summary>A message with a heading, closed with OK.</summary>
    public static void Show(Window? owner, string title, string heading, string text) =>
        Dialog(owner, title, heading, text, ("OK", Answer.Yes));

    /// <summary>A question; a null word leaves its button out.</summary>
    public static Answer Ask(Window? owner, string title, string heading, string text, string yes, string? no, string? cancel)
    {
        var buttons = new List<(string, Answer)> { (yes, Answer.Yes) };
        if (no is not null) buttons.Add((no, Answer.No));
        if (cancel is not null) buttons.Add((cancel, Answer.Cancel));
        return Dialog(owner, title, heading, text, [.. buttons]);
    }

    private static Answer Dialog(Window? owner, string title, string heading, string text, params (string Word, Answer Answer)[] buttons)
    {
        Answer answer = Answer.Cancel;
        var window = new Window
        {
            Title = title, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            MaxWidth = 560, ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        if (owner is not null && owner.IsLoaded) window.Owner = owner;
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (word, meant) in buttons)
        {
            var button = new Button { Content = word, MinWidth = 80, Margin = new Thickness(6, 0, 0, 0), IsDefault = meant == Answer.Yes, IsCancel = meant == Answer.Cancel };
            button.Click += delegate { answer = meant; window.Close(); };
            row.Children.Add(button);
        }
        window.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) },
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) },
                row,
            },
        };
        window.ShowDialog();
        return answer;
    }
}
