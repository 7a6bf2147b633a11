/*
 * Builds a tappable card for one AI choice, with a tick icon beside the name and an optional muted
 * detail line. The constructor lays out the row, wires the tap and draws once. After that, every
 * change goes through IsOn, which redraws the tick, border and spoken description before raising
 * Changed.
 */
using Microsoft.Maui.Controls.Shapes;

namespace AltaLix;

/// <summary>An AI choice: a two-line row with a tick, tap to toggle.</summary>
public sealed class AiPick : Border
{
    readonly Image _mark;
    readonly string _name;
    bool _on;

    /// <summary>Raised when the tick changes, after it has been shown.</summary>
    public event Action<bool>? Changed;

    public AiPick(string name, string? detail, bool on)
    {
        _mark = new Image { WidthRequest = 26, HeightRequest = 26, VerticalOptions = LayoutOptions.Center };
        _name = name;
        _on = on;
        StrokeShape = new RoundRectangle { CornerRadius = 12 };
        var text = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Spacing = 1,
            Children =
            {
                Logos.With(name, new Label { Text = name, FontSize = 17, FontAttributes = FontAttributes.Bold, FontFamily = null }.Fg(Theme.For(name)), 22, 8),
            },
        };
        if (detail is not null)
            text.Children.Add(new Label { Text = detail, FontSize = 13, FontFamily = null }.Fg(Theme.Muted));
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            Padding = new Thickness(14, 8),
            MinimumHeightRequest = 52,
        };
        grid.Add(_mark, 0, 0);
        grid.Add(text, 1, 0);
        Content = grid;
        Theme.Bg(this, Theme.Card);
        var tap = new TapGestureRecognizer();
        // Taps go through IsOn, so they get the same redraw and Changed event as setting it in
        // code.
        tap.Tapped += (_, _) => IsOn = !IsOn;
        GestureRecognizers.Add(tap);
        // The first state is written straight to the field, so it must be drawn once here.
        Show();
    }

    /// <summary>The tick: filled and coloured when on.</summary>
    public bool IsOn
    {
        get => _on;
        set
        {
            // Setting the same value returns early, so Changed fires only on a real change.
            if (_on == value) return;
            _on = value;
            Show();
            Changed?.Invoke(value);
        }
    }

    /// <summary>Render the current state.</summary>
    void Show()
    {
        var p = Theme.For(_name);
        Icons.Tinted(_mark, _on ? "checkmark.circle.fill" : "circle", 24, _on ? p : Theme.Muted);
        StrokeThickness = 2;
        Theme.Color(this, StrokeProperty, _on ? p : Theme.Line);
        SemanticProperties.SetDescription(this, _on ? $"{_name}, chosen. Tap to leave out." : $"{_name}, not chosen. Tap to choose.");
    }
}
