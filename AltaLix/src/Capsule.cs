/*
 * Builds capsule-shaped top-bar buttons. Text and Chevron make accent-coloured pieces, and Make
 * lays whatever views it is given in a horizontal row inside a borderless, surface-coloured
 * rounded border aligned to the requested side.
 */
namespace AltaLix;

/// <summary>
/// The rounded top-bar buttons: an accent label, optionally followed by a chevron, on a surface-coloured capsule.
/// </summary>
internal static class Capsule
{
    public const double Height = 32;
    public const double FontSize = 15;

    /// <summary>
    /// Long labels are cut at the end, so the capsule keeps a single line.
    /// </summary>
    public static Label Text(bool bold) => Theme.Fg(new Label
    {
        FontSize = FontSize,
        FontFamily = null,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
        VerticalTextAlignment = TextAlignment.Center,
        LineBreakMode = LineBreakMode.TailTruncation,
    }, Theme.Accent);

    public static Image Chevron() => Icons.Tinted(new Image { WidthRequest = 11, HeightRequest = 11, VerticalOptions = LayoutOptions.Center },
        "chevron.down", 10, Theme.Accent);

    public static Border Make(LayoutOptions side, params View[] content)
    {
        var row = new HorizontalStackLayout { Spacing = 5, VerticalOptions = LayoutOptions.Center };
        // Views appear left to right in argument order, so a label comes before a chevron.
        foreach (var view in content) row.Children.Add(view);
        // The corner radius of 16 is half of Height, which gives fully round ends; changing Height
        // alone would lose that shape.
        return Theme.Bg(new Border
        {
            StrokeThickness = 0,
            Padding = new Thickness(12, 0),
            HeightRequest = Height,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            HorizontalOptions = side,
            VerticalOptions = LayoutOptions.Center,
            Content = row,
        }, Theme.Surface);
    }
}
