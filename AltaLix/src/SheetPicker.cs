/*
 * Shows a rounded card row with a title, the chosen item (or "None") and a chevron. Tapping it
 * opens the page's action sheet, and the picked text is mapped back to an index through
 * SelectedIndex. That setter keeps the index within the list and raises SelectedIndexChanged only
 * when the index actually changes.
 */
using Microsoft.Maui.Controls.Shapes;

namespace AltaLix;

/// A bordered row that opens the platform's own choice sheet (an action sheet) to pick one of its items.
public sealed class SheetPicker : ContentView
{
    readonly Label _title, _value;
    IList<string> _items = Array.Empty<string>();
    int _selected = -1;

    public SheetPicker()
    {
        _title = Theme.Fg(new Label { FontSize = 16, FontFamily = Theme.Body, VerticalTextAlignment = TextAlignment.Center,
                                      LineBreakMode = LineBreakMode.TailTruncation }, Theme.Text);
        _value = Theme.Fg(new Label { FontSize = 16, FontFamily = Theme.Body, VerticalTextAlignment = TextAlignment.Center,
                                      HorizontalTextAlignment = TextAlignment.End, LineBreakMode = LineBreakMode.TailTruncation }, Theme.Muted);
        var chev = Theme.Fg(new Label { Text = "›", FontSize = 20, FontFamily = Theme.Body, VerticalTextAlignment = TextAlignment.Center }, Theme.Muted);

        // The middle Star column takes whatever width the title and chevron leave, so a long value
        // truncates there instead of pushing the chevron off.
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                              ColumnSpacing = 8, Padding = new Thickness(14, 10), MinimumHeightRequest = 44 };
        grid.Add(_title, 0, 0); grid.Add(_value, 1, 0); grid.Add(chev, 2, 0);

        Content = Theme.Bg(new Border { StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 12 }, Content = grid }, Theme.Card);

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await ChooseAsync();
        GestureRecognizers.Add(tap);
    }

    public string Title { get => _title.Text; set => _title.Text = value; }

    public IList<string> ItemsSource
    {
        get => _items;
        // A null list becomes empty, and the selection is clamped without raising the event. For
        // example, index 4 with a new three-item list becomes 2, and any empty list gives -1.
        set { _items = value ?? Array.Empty<string>(); _selected = Math.Min(_selected, _items.Count - 1); Show(); }
    }

    /// -1 while nothing is chosen (the row shows "None").
    public int SelectedIndex
    {
        get => _selected;
        // Any out-of-range value becomes -1 (5 with three items gives -1). An unchanged index
        // returns early, so the event is not raised.
        set { var s = value < 0 || value >= _items.Count ? -1 : value; if (s == _selected) return; _selected = s; Show(); SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
    }

    public event EventHandler SelectedIndexChanged;

    void Show() => _value.Text = _selected >= 0 && _selected < _items.Count ? _items[_selected] : "None";

    async Task ChooseAsync()
    {
        // Does nothing with no items, while disabled, or before the view sits in a window with a
        // page.
        if (_items.Count == 0 || !IsEnabled || Window?.Page is not { } page) return;
        var picked = await page.DisplayActionSheetAsync(Title, "Cancel", null, _items.ToArray());
        // A dismissed sheet returns null and gives -1. Duplicate item texts always resolve to the
        // first match.
        var at = picked is null ? -1 : _items.IndexOf(picked);
        if (at >= 0) SelectedIndex = at;
    }
}
