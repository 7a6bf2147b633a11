// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// Responders, the application object and keyboard notifications.
using System.Reflection;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace UIKit;

public class UIResponder : NSObject
{
    static UIResponder? _first;
    readonly List<UIKeyCommand> _keyCommands = [];

    public UIResponder() { }
    public UIResponder(NativeHandle handle) : base(handle) { }

    /// <summary>The next object in the responder chain, or null at its end.</summary>
    public virtual UIResponder? NextResponder => null;

    public virtual bool CanBecomeFirstResponder => false;
    public virtual bool IsFirstResponder => _first == this;

    /// <summary>Takes over as first responder when this responder accepts it.</summary>
    public virtual bool BecomeFirstResponder()
    {
        if (!CanBecomeFirstResponder) return false;
        _first = this;
        return true;
    }

    public virtual bool ResignFirstResponder()
    {
        Interlocked.CompareExchange(ref _first, null, this);
        return true;
    }

    /// <summary>The key commands added with <see cref="AddKeyCommand"/>; null when there are none.</summary>
    public virtual UIKeyCommand[]? KeyCommands => _keyCommands.Count == 0 ? null : [.. _keyCommands];
    public virtual void AddKeyCommand(UIKeyCommand command) => _keyCommands.Add(command);

    /// <summary>Adds to or changes the menus being built; the base leaves them as they are.</summary>
    public virtual void BuildMenu(IUIMenuBuilder builder) { }

    /// <summary>True when this responder has a method exported under the action's selector.</summary>
    public virtual bool CanPerform(Selector action, NSObject? withSender) =>
        GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Any(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == action.Name);
}

public class UIApplicationOpenUrlOptions : NSObject
{
    public bool UniversalLinksOnly { get; set; }
}

/// <summary>The running application. UIApplication.Main is the host's (another part of this class).</summary>
public partial class UIApplication : UIResponder
{
    static UIApplication? _shared;
    readonly Dictionary<nint, Action?> _tasks = [];
    nint _lastTask;

    public static UIApplication SharedApplication
    {
        get { lock (typeof(UIApplication)) return _shared ??= new UIApplication(); }
        internal set { lock (typeof(UIApplication)) _shared = value; }
    }

    public static nint BackgroundTaskInvalid => 0;

    /// <summary>What opens a URL on this machine: it answers whether the URL was opened. With none
    /// set, nothing here can open it.</summary>
    public Func<NSUrl, bool>? UrlOpener { get; set; }

    public void OpenUrl(NSUrl url, UIApplicationOpenUrlOptions options, Action<bool>? completion)
    {
        var opened = !options.UniversalLinksOnly && UrlOpener?.Invoke(url) == true;
        completion?.Invoke(opened);
    }

    /// <summary>Starts a background task; its id stays valid until <see cref="EndBackgroundTask"/>.</summary>
    public nint BeginBackgroundTask(string? taskName, Action? expirationHandler)
    {
        lock (_tasks)
        {
            _tasks[++_lastTask] = expirationHandler;
            return _lastTask;
        }
    }

    public void EndBackgroundTask(nint taskId)
    {
        lock (_tasks) _tasks.Remove(taskId);
    }

    /// <summary>The ids of the background tasks not yet ended.</summary>
    public nint[] BackgroundTasks { get { lock (_tasks) return [.. _tasks.Keys]; } }

    /// <summary>The system taking back the background time: each open task's expiry handler runs.</summary>
    public void ExpireBackgroundTasks()
    {
        Action?[] handlers;
        lock (_tasks) handlers = [.. _tasks.Values];
        foreach (var h in handlers) h?.Invoke();
    }
}

public class UIKeyboardEventArgs(CGRect frameEnd) : EventArgs
{
    /// <summary>The keyboard's frame once it has moved, in screen coordinates.</summary>
    public CGRect FrameEnd { get; } = frameEnd;
}

public static class UIKeyboard
{
    public static readonly NSString WillChangeFrameNotification = new("UIKeyboardWillChangeFrameNotification");
    public static readonly NSString WillHideNotification = new("UIKeyboardWillHideNotification");

    static readonly List<(string Name, EventHandler<UIKeyboardEventArgs> Handler)> Observers = [];

    /// <summary>Tells the observers of the notification (as the system does when the keyboard moves).</summary>
    public static void Post(NSString name, UIKeyboardEventArgs args)
    {
        EventHandler<UIKeyboardEventArgs>[] handlers;
        lock (Observers) handlers = [.. Observers.Where(o => o.Name == name.ToString()).Select(o => o.Handler)];
        foreach (var h in handlers) h(null, args);
    }

    public static class Notifications
    {
        public static NSObject ObserveWillChangeFrame(EventHandler<UIKeyboardEventArgs> handler) => Observe(WillChangeFrameNotification, handler);
        public static NSObject ObserveWillHide(EventHandler<UIKeyboardEventArgs> handler) => Observe(WillHideNotification, handler);

        static NSObject Observe(NSString name, EventHandler<UIKeyboardEventArgs> handler)
        {
            var entry = (name.ToString(), handler);
            lock (Observers) Observers.Add(entry);
            return new Observer(() => { lock (Observers) Observers.Remove(entry); });
        }
    }

    /// <summary>The observation token: disposing it stops the observation.</summary>
    sealed class Observer(Action stop) : NSObject
    {
        protected override void Dispose(bool disposing)
        {
            stop();
            base.Dispose(disposing);
        }
    }
}
