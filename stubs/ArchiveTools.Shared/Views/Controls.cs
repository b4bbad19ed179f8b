// Stands in for the maker's shared library ArchiveTools.Shared (not served by any registry):
// the menu button, the hint mark and the searching combo box.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

namespace ArchiveTools.Shared.Views;

/// <summary>A menu button: its items open under it when it is clicked.</summary>
[ContentProperty(nameof(Items))]
public class ShellMenu : Button
{
    private readonly ContextMenu _menu = new() { Placement = PlacementMode.Bottom };

    /// <summary>What the menu has to say, for the window's status line.</summary>
#pragma warning disable CS0067 // None of this stand-in's items has anything to say.
    public event Action<string>? Said;
#pragma warning restore CS0067

    public ShellMenu()
    {
        Content = "\u2630";
        Padding = new Thickness(8, 2, 8, 2);
        _menu.PlacementTarget = this;
        Click += delegate { _menu.IsOpen = true; };
    }

    public ItemCollection Items => _menu.Items;
}

/// <summary>A small mark whose tooltip is a hint.</summary>
public class HintMark : Label
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(HintMark),
        new PropertyMetadata("", (o, e) => ((HintMark)o).ToolTip = e.NewValue));

    public HintMark()
    {
        Content = "?";
        Padding = new Thickness(4, 0, 4, 0);
        SetResourceReference(ForegroundProperty, "AccentBrush");
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}

/// <summary>An editable combo box whose list narrows to the items holding what is typed.</summary>
public class SearchComboBox : ComboBox
{
    // Each box lists the items given through a view of its own, so its search narrows its own list
    // and not the source's default view, which every box on the same list shares.
    static SearchComboBox() => ItemsSourceProperty.OverrideMetadata(typeof(SearchComboBox),
        new FrameworkPropertyMetadata(null, null, (box, given) => given is IList list ? new ListCollectionView(list) : given));

    public SearchComboBox()
    {
        IsEditable = true;
        IsTextSearchEnabled = false;
        // A view of its own would otherwise choose its current item, the first, for the box.
        IsSynchronizedWithCurrentItem = false;
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        string typed = Text ?? "";
        // A choice from the list puts its text in the box: that is no search.
        if (SelectedItem is not null && Equals(SelectedItem.ToString(), typed)) return;
        Items.Filter = typed.Length == 0 ? null
            : item => item?.ToString()?.Contains(typed, StringComparison.OrdinalIgnoreCase) == true;
        if (IsKeyboardFocusWithin) IsDropDownOpen = true;
    }
}
