using UIKit;

namespace AltaLix;

public static class MauiProgram
{
    /// <summary>Builds the app, with the guarded native views and the selectable text in place of the stock handlers.</summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>().ConfigureMauiHandlers(handlers =>
        {
            handlers.AddHandler<Layout, SafeLayoutHandler>();
            handlers.AddHandler<ContentView, SafeContentViewHandler>();
            handlers.AddHandler<Border, SafeBorderHandler>();
            handlers.AddHandler<SelectableText, SelectableTextHandler>();
        });
        return builder.Build();
    }

    /// <summary>The UICollectionView inside a CollectionView's native view, depth first; null when there is none yet.</summary>
    public static UICollectionView? FindCollectionView(UIView root)
    {
        if (root is UICollectionView found) return found;
        foreach (var child in root.Subviews)
            if (FindCollectionView(child) is { } inner) return inner;
        return null;
    }
}
