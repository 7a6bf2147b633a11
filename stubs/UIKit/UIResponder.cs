// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// Responders, the application object and keyboard notifications.
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace UIKit;

public class UIResponder : NSObject
{
    readonly List<UIKeyCommand> _keyCommands = [];

    public UIResponder() { }
    public UIResponder(NativeHandle handle) : base(handle) { }

    /// <summary>The next object in the responder chain, or null at its end.</summary>
    public virtual UIResponder? NextResponder => null;

    public virtual bool CanBecomeFirstResponder => false;

    /// <summary>True when this responder accepts becoming first responder.</summary>
    public virtual bool BecomeFirstResponder() => CanBecomeFirstResponder;

    /// <summary>The key commands added with <see cref="AddKeyCommand"/>; null when there are none.</summary>
    public virtual UIKeyCommand[]? KeyCommands => _keyCommands.Count == 0 ? null : [.. _keyCommands];
    public virtual void AddKeyCommand(UIKeyCommand command) => _keyCommands.Add(command);

    /// <summary>Adds to or changes the menus being built; the base leaves them as they are.</summary>
    public virtual void BuildMenu(IUIMenuBuilder builder) { }

    /// <summary>True when this responder has a method exported under the action's selector.</summary>
    public virtual bool CanPerform(Selector action, NSObject? withSender) => ExportedMethod(action.Name) != null;
}

public class UIApplicationOpenUrlOptions : NSObject
{
}

/// <summary>The running application. UIApplication.Main is the host's (another part of this class).</summary>
public partial class UIApplication : UIResponder
{
    static UIApplication? _shared;
    long _lastTask;

    public static UIApplication SharedApplication
    {
        get { lock (typeof(UIApplication)) return _shared ??= new UIApplication(); }
    }

    public static nint BackgroundTaskInvalid => 0;

    /// <summary>What opens a URL on this machine: it answers whether the URL was opened. With none
    /// set, nothing here can open it.</summary>
    public Func<NSUrl, bool>? UrlOpener { get; set; }

    public void OpenUrl(NSUrl url, UIApplicationOpenUrlOptions options, Action<bool>? completion)
    {
        completion?.Invoke(UrlOpener?.Invoke(url) == true);
    }

    /// <summary>Starts a background task: a new id. Nothing here takes the time back, so the expiry handler never runs.</summary>
    public nint BeginBackgroundTask(string? taskName, Action? expirationHandler) => (nint)Interlocked.Increment(ref _lastTask);

    public void EndBackgroundTask(nint taskId) { }
}

public class UIKeyboardEventArgs : EventArgs
{
    /// <summary>The keyboard's frame once it has moved, in screen coordinates.</summary>
    public CGRect FrameEnd { get; }
}

/// <summary>There is no on-screen keyboard here: its notifications are never posted.</summary>
public static class UIKeyboard
{
    public static class Notifications
    {
        public static NSObject ObserveWillChangeFrame(EventHandler<UIKeyboardEventArgs> handler) => new();
        public static NSObject ObserveWillHide(EventHandler<UIKeyboardEventArgs> handler) => new();
    }
}
