/*
 * Renders system symbol images by name into PNG files in the app cache and returns them as MAUI
 * image sources. The public methods choose a fixed color or a light/dark pair and hand off to
 * Draw, or to DrawBadged for toolbar items that may carry a dot. Both renderers end in AsFile,
 * which writes each distinct name, size, color and variant once and reuses that file on later
 * calls.
 */
using CoreGraphics;
using UIKit;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace AltaLix;

public static partial class Icons
{
    public static ImageSource Sf(string name, double size = 20) => Draw(name, size, null);
    public static ImageSource Sf(string name, double size, Color color) => Draw(name, size, color);

    /// <summary>
    /// Both theme variants are rendered up front, so the button can swap sources when the app theme
    /// changes without drawing again.
    /// </summary>
    public static void Tinted(ImageButton button, string name, double size, Theme.Pair color)
        => button.SetAppTheme(ImageButton.SourceProperty, Draw(name, size, color.Light), Draw(name, size, color.Dark));

    public static Image Tinted(Image image, string name, double size, Theme.Pair color)
    {
        image.SetAppTheme(Image.SourceProperty, Draw(name, size, color.Light), Draw(name, size, color.Dark));
        return image;
    }

    public static void Colored(ToolbarItem item, string name, double size, Theme.Pair color, bool dot)
        => item.SetAppTheme(MenuItem.IconImageSourceProperty,
            DrawBadged(name, size, color.Light, dot), DrawBadged(name, size, color.Dark, dot));

    /// <summary>
    /// If the symbol name is unknown this falls back to Draw, so no dot is drawn in that case.
    /// </summary>
    private static ImageSource DrawBadged(string name, double size, Color color, bool withDot)
    {
        var style = UIImageSymbolConfiguration.Create((nfloat)size, UIImageSymbolWeight.Semibold);
        var symbol = UIImage.GetSystemImage(name, style);
        if (symbol == null) return Draw(name, size, color);
        symbol = symbol.ApplyTintColor(UIColor.FromRGBA(color.Red, color.Green, color.Blue, color.Alpha),
            UIImageRenderingMode.AlwaysOriginal);
        // With size 20 the dot is 8.4 points wide, the canvas grows by 4.2 in each direction, the
        // symbol sits 4.2 down, and the dot fills the top-right corner.
        var dot = (nfloat)(size * 0.42);
        var canvas = new CGSize(symbol.Size.Width + dot / 2, symbol.Size.Height + dot / 2);
        var drawn = new UIGraphicsImageRenderer(canvas).CreateImage(ctx =>
        {
            symbol.Draw(new CGPoint(0, dot / 2));
            if (!withDot) return;
            UIColor.FromRGB(255, 59, 48).SetFill();   // systemRed
            UIBezierPath.FromOval(new CGRect(canvas.Width - dot, 0, dot, dot)).Fill();
        }).ImageWithRenderingMode(UIImageRenderingMode.AlwaysOriginal);
        // The key always ends in "dot" or "plain", so badged icons never share a file with Draw's
        // output or with each other.
        return AsFile(drawn, $"{name}-{size}-{color.ToArgbHex()}-{(withDot ? "dot" : "plain")}");
    }

    private static ImageSource Draw(string name, double size, Color color)
    {
        var style = UIImageSymbolConfiguration.Create((nfloat)size, UIImageSymbolWeight.Semibold);
        var image = UIImage.GetSystemImage(name, style);
        // An unknown symbol name yields a question-mark glyph instead of an image.
        if (image == null) return new FontImageSource { Glyph = "?", Size = size };
        // A null color keeps the image as a template; otherwise the color is baked into the
        // pixels.
        image = color == null
            ? image.ImageWithRenderingMode(UIImageRenderingMode.AlwaysTemplate)
            : image.ApplyTintColor(UIColor.FromRGBA(color.Red, color.Green, color.Blue, color.Alpha), UIImageRenderingMode.AlwaysOriginal);
        var drawn = new UIGraphicsImageRenderer(image.Size).CreateImage(_ => image.Draw(CGPoint.Empty));
        if (color == null) drawn = drawn.ImageWithRenderingMode(UIImageRenderingMode.AlwaysTemplate);
        return AsFile(drawn, $"{name}-{size}-{color?.ToArgbHex() ?? "template"}");
    }

    private static ImageSource AsFile(UIImage drawn, string key)
    {
        var folder = Path.Combine(FileSystem.CacheDirectory, "icons");
        // Dots in symbol names and sizes, and the '#' from the hex color, are replaced to keep the
        // file name plain. The screen scale is appended, for example "@3x".
        var path = Path.Combine(folder, $"{key.Replace('.', '_').Replace('#', 'c')}@{(int)Math.Round(drawn.CurrentScale)}x.png");
        // An existing file is reused as is and never rewritten.
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            // Writing to a temporary file and then moving it keeps a half-written PNG from ever
            // sitting under the final name.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, drawn.AsPNG().ToArray());
            File.Move(temp, path, overwrite: true);
        }
        return ImageSource.FromFile(path);
    }
}
