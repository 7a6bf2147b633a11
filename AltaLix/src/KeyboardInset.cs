// KeyboardInset.cs - keeps a page clear of the keyboard.
using System;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using UIKit;

namespace AltaLix;

public static class KeyboardInset
{
    // Lift a page's bottom while the keyboard shows, so it no longer covers the
    // Send button. iOS does not resize the page for the keyboard by itself,
    // so inset the page by the part the keyboard hides while it shows.
    public static void Attach(ContentPage page)
    {
        NSObject change = default!, hide = default!;
        page.Appearing += (_, _) =>
        {
            // ??= keeps a page that appears again from adding a second pair of observers;
            // Disappearing disposes them and resets both to null, so the next Appearing subscribes
            // afresh.
            change ??= UIKeyboard.Notifications.ObserveWillChangeFrame((_, e) => Fit(page, e.FrameEnd));
            hide ??= UIKeyboard.Notifications.ObserveWillHide((_, _) => Set(page, 0));
        };
        // Drop the lift on leaving, so the page doesn't come back still raised for a keyboard that
        // is gone.
        page.Disappearing += (_, _) => { change?.Dispose(); hide?.Dispose(); change = hide = null!; Set(page, 0); };
    }

    // Lift by exactly the slice of the page that is now hidden. The keyboard frame is
    // in screen coordinates, while this page is laid out in whatever bounds its own
    // host gave it - on an iPad that is a sheet rather than the full screen, and then
    // only a fraction of the keyboard overlaps it. Measuring from the screen edge
    // overshoots, so the whole page slides up and its top (the navigation bar) goes
    // off-screen. Measuring in the page's own coordinates works for both.
    private static void Fit(ContentPage page, CoreGraphics.CGRect keyboard)
    {
        // Before the handler exists or the view is in a window there is nothing to measure
        // against, so the padding is left as it is.
        if (page.Handler?.PlatformView is not UIView view || view.Window is null) return;
        var inView = view.ConvertRectToView(view.Bounds, null);
        // With a page bottom at 900 and the keyboard top at 640, the lift is 260. A keyboard lying
        // wholly below the page gives a negative value, which is clamped to 0.
        var hidden = inView.Bottom - keyboard.Top;
        Set(page, Math.Max(0, (double)hidden));
    }

    private static void Set(ContentPage page, double bottom)
    {
        // Changes under half a point are ignored, so repeated frame notifications for the same
        // spot don't reset Padding and trigger another layout.
        if (Math.Abs(page.Padding.Bottom - bottom) > 0.5)
            page.Padding = new Thickness(page.Padding.Left, page.Padding.Top, page.Padding.Right, bottom);
    }
}
