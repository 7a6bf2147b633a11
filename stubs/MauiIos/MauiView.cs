// Stand-in for MAUI's iOS-only platform views (only in MAUI's iOS/Mac Catalyst assemblies): only the members ZenrilioAI uses.
using CoreGraphics;
using UIKit;

namespace Microsoft.Maui.Platform;

/// <summary>A native view that measures and arranges through its cross-platform layout.</summary>
public abstract class MauiView : UIView
{
    public virtual ICrossPlatformLayout? CrossPlatformLayout { get; set; }

    /// <summary>Arranges the layout's children inside the view's bounds.</summary>
    public override void LayoutSubviews()
    {
        base.LayoutSubviews();
        if (CrossPlatformLayout is not { } layout) return;
        var b = Bounds;
        layout.CrossPlatformMeasure((double)b.Width, (double)b.Height);
        layout.CrossPlatformArrange(new Rect(0, 0, (double)b.Width, (double)b.Height));
    }

    public override CGSize SizeThatFits(CGSize size)
    {
        if (CrossPlatformLayout is not { } layout) return base.SizeThatFits(size);
        var measured = layout.CrossPlatformMeasure((double)size.Width, (double)size.Height);
        return new CGSize(measured.Width, measured.Height);
    }
}

public class LayoutView : MauiView { }

public class ContentView : MauiView { }
