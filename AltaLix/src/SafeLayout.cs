using UIKit;

namespace AltaLix;

/// <summary>Wrappers that keep layout passes on freed native views from taking the app down.</summary>
internal static class SafeLayout
{
    /// <summary>
    /// A detached view is emptied a second later, unless it has come back. After
    /// LayoutSubviews throws once, UIKit still tries to run it on the way out, and what
    /// is left underneath is an ObjC handle rotting in the tree. Detaching hands the
    /// children over in time, so the parent has nothing left to marshal.
    /// </summary>
    public static void Detached(UIView view)
    {
        // Each detach is counted and waits its own second; only the last one's check runs, so a
        // view that came back and left again gets a fresh second. With Enabled off nothing is held
        // or emptied.
        if (!Enabled)
        {
            return;
        }
        Held[view] = Held.GetValueOrDefault(view) + 1;

        CoreFoundation.DispatchQueue.MainQueue.DispatchAfter(
            new CoreFoundation.DispatchTime(CoreFoundation.DispatchTime.Now,
                TimeSpan.FromSeconds(1)),
            () =>
            {
                // A later detach is still waiting for its own second.
                if (--Held[view] > 0)
                {
                    return;
                }
                Held.Remove(view);

                // Only release one that genuinely stayed away. A parked page that
                // comes back must find its children where it left them.
                if (view.Handle == IntPtr.Zero || view.Superview != null || view.Window != null)
                {
                    return;
                }

                // View.Dispose clears the children one at a time, and a label that
                // came back half gone aborts the whole thing with nothing thrown.
                // RemoveFromSuperview does not allocate, and a child whose parent has
                // gone goes by itself.
                foreach (UIView child in view.Subviews)
                {
                    child.RemoveFromSuperview();
                }

                Emptied++;
            });
    }
    /// <summary>
    /// The table holds a strong reference, so a waiting view cannot be collected before its check
    /// runs; the count is its detaches still waiting.
    /// </summary>
    private static readonly Dictionary<UIView, int> Held = [];

    public static bool Enabled { get; set; } = true;
    public static int Skipped { get; private set; }
    public static int Emptied { get; private set; }

    public static void Run(Action layout)
    {
        try
        {
            layout();
        }
        // A freed instance comes back minus the C# state behind it, so the very
        // first property read dies on a null. Swallowing keeps the next layout
        // pass alive; the next pass sets everything anyway.
        catch (ObjCRuntime.RuntimeException ex)
            when (ex.Message.StartsWith("Failed to marshal the Objective-C object",
                StringComparison.Ordinal))
        {
            Skipped++;
            // One UIKit sweep raises this thousands of times a second, and the file
            // grows by hundreds of megabytes before anyone downloads it. Thirty three
            // megabytes accumulated in a minute of idle; the count has the rest.
            if (Skipped <= 20)
            {
                try
                {
                    File.AppendAllText(Path.Combine(AppData.Folder, "layout-skips.txt"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex.Message}\n");
                }
                catch (IOException)
                {
                }
            }
        }
    }
}

/// <summary>
/// A layout view whose layout pass survives running on a freed native object, and
/// which empties itself once it has been detached for good.
/// </summary>
public sealed class SafeLayoutView : Microsoft.Maui.Platform.LayoutView
{
    public override void LayoutSubviews() => SafeLayout.Run(base.LayoutSubviews);

    public override void MovedToSuperview()
    {
        base.MovedToSuperview();
        // MovedToSuperview also runs on attach. Only a removal, with Superview null, starts the
        // countdown.
        if (Superview == null)
        {
            SafeLayout.Detached(this);
        }
    }
}

public sealed class SafeContentView : Microsoft.Maui.Platform.ContentView
{
    public override void LayoutSubviews() => SafeLayout.Run(base.LayoutSubviews);

    public override void MovedToSuperview()
    {
        base.MovedToSuperview();
        if (Superview == null)
        {
            SafeLayout.Detached(this);
        }
    }
}

/// <summary>
/// Creates layouts on the guarded native view instead of the stock one.
/// </summary>
public sealed class SafeLayoutHandler : Microsoft.Maui.Handlers.LayoutHandler
{
    protected override Microsoft.Maui.Platform.LayoutView CreatePlatformView()
    {
        SafeLayoutView view = new();
        // Without CrossPlatformLayout the native view has nothing to measure or arrange its
        // children with.
        view.CrossPlatformLayout = VirtualView;
        return view;
    }
}

public sealed class SafeContentViewHandler : Microsoft.Maui.Handlers.ContentViewHandler
{
    protected override Microsoft.Maui.Platform.ContentView CreatePlatformView()
    {
        SafeContentView view = new();
        view.CrossPlatformLayout = VirtualView;
        return view;
    }
}

/// <summary>
/// Bubbles and bordered buttons are MAUI borders, so they get the same guarded
/// native view.
/// </summary>
public sealed class SafeBorderHandler : Microsoft.Maui.Handlers.BorderHandler
{
    protected override Microsoft.Maui.Platform.ContentView CreatePlatformView()
    {
        SafeContentView view = new();
        view.CrossPlatformLayout = VirtualView;
        return view;
    }
}
