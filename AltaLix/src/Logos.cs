using System.Reflection;
using Microsoft.Maui.Controls.Shapes;

namespace AltaLix;

/// <summary>
/// Who made the model doing the work — small logos shown beside each engine's name. Marks are
/// embedded resources, with an optional dark variant.
/// </summary>
public static class Logos
{
    static readonly Assembly Here = typeof(Logos).Assembly;

    /// <summary>
    /// Engine names outside this list get no logo.
    /// </summary>
    static string? FileOf(string ai) => ai switch
    {
        "Claude" => "claude", "GPT" => "chatgpt", "Gemini" => "gemini", "Grok" => "grok",
        "Perplexity" => "perplexity", "Mistral" => "mistral", "DeepSeek" => "deepseek",
        _ => null,
    };

    static ImageSource? Source(string file, bool dark)
    {
        // The themed file is tried first, then the plain one, so a single image can serve both
        // themes.
        foreach (var name in new[] { $"brand.{file}-{(dark ? "dark" : "light")}.png", $"brand.{file}.png" })
            if (Here.GetManifestResourceInfo(name) != null)
                return ImageSource.FromStream(() => Here.GetManifestResourceStream(name)!);
        return null;
    }

    /// The logo alone, or null when that engine has no embedded mark.
    public static Image? For(string ai, double size = 20)
    {
        // A light or plain mark is required; without one there is no logo.
        if (FileOf(ai) is not { } file || Source(file, false) is not { } light) return null;
        var img = new Image { WidthRequest = size, HeightRequest = size, Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.Center };
        // The dark theme falls back to the light mark when no dark variant is embedded.
        img.SetAppTheme(Image.SourceProperty, light, Source(file, true) ?? light);
        SemanticProperties.SetDescription(img, "");
        return img;
    }

    public static View With(string ai, View name, double size = 20, double spacing = 6)
    {
        // Without a logo the name view is returned as is, not wrapped.
        if (For(ai, size) is not { } img) return name;
        name.VerticalOptions = LayoutOptions.Center;
        return new HorizontalStackLayout { Spacing = spacing, Children = { img, name } };
    }
}
