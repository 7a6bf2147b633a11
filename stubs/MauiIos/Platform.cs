// Stand-in for MAUI's iOS-only platform helpers (only in MAUI's iOS/Mac Catalyst assemblies): only the members ZenrilioAI uses.
using Microsoft.Maui.Graphics;
using UIKit;

namespace Microsoft.Maui.Platform
{
    public static class ColorExtensions
    {
        public static UIColor ToPlatform(this Color color) => UIColor.FromRGBA(color.Red, color.Green, color.Blue, color.Alpha);
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class PlatformUIKitExtensions
    {
        extension(Platform)
        {
            /// <summary>The view controller on top in the app's window: its root's last presented one.
            /// Null when no MAUI window has a UIKit window behind it, as when running with no screen.</summary>
            public static UIViewController? GetCurrentUIViewController()
            {
                var windows = Microsoft.Maui.Controls.Application.Current?.Windows ?? [];
                var top = windows.Select(w => (w.Handler?.PlatformView as UIWindow)?.RootViewController).FirstOrDefault(r => r != null);
                while (top?.PresentedViewController is { } shown) top = shown;
                return top;
            }
        }
    }
}
