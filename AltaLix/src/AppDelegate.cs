/*
 * Sets up the app's launch, URL handling, crash logging and Mac menu bar, and loads an updater
 * plug-in. The delegate builds the MAUI app, then starts MacUpdater once the base launch is done.
 * Share URLs and foreground events both lead to SharedInbox.Poke. Menu and key commands carry
 * custom selectors that are routed to MacCommands delegates or to MacUpdater. MacUpdater sends raw
 * objc_msgSend calls to a class loaded from a bundle inside the app. Until Start runs and
 * succeeds, its updater stays null, so CanCheck is false and Check does nothing.
 */
using Foundation;
using System.Runtime.InteropServices;
using UIKit;

namespace AltaLix;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    public override bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
    {
        // The base launch runs first so the MAUI app exists before the updater starts; its result
        // is passed back unchanged.
        var ok = base.FinishedLaunching(application, launchOptions);
        MacUpdater.Start();
        return ok;
    }

    // What the share extension left in the shared inbox is taken when the app comes to the front, and when the
    // extension opens the app with zenrilioai://share.
    public AppDelegate() => App.Foreground += front => { if (front) SharedInbox.Poke(); };

    public override bool OpenUrl(UIApplication app, NSUrl url, NSDictionary options)
    {
        // Comparing with `!= true` also sends a URL whose AbsoluteString is null to the base
        // handler.
        if (url.AbsoluteString?.StartsWith("zenrilioai://share", StringComparison.OrdinalIgnoreCase) != true)
            return base.OpenUrl(app, url, options);
        SharedInbox.Poke();
        return true;
    }

    // So a crash leaves the reason in a file that the next launch can find.
    // MarshalManagedException is the one that fires when a C# exception escapes into UIKit;
    // UnhandledException covers the rest.
    static AppDelegate()
    {
        // Being in the static constructor, both handlers are added once per process, before any
        // instance is made.
        ObjCRuntime.Runtime.MarshalManagedException += (_, e) => Remember(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Remember(e.ExceptionObject as Exception);
    }

    /// <summary>
    /// Each crash overwrites the same file, so only the latest one is kept; a null exception writes
    /// just the timestamp. The empty catch stops a failed write from raising a second exception
    /// while handling the first.
    /// </summary>
    static void Remember(Exception? ex)
    {
        try
        {
            File.WriteAllText(Path.Combine(AppData.Folder, "last-crash.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{ex}");
        }
        catch { }
    }

    // Add items to the menu bar: new items, new keystrokes.
    public override void BuildMenu(IUIMenuBuilder builder)
    {
        base.BuildMenu(builder);
        // BuildMenu is also called for menu systems other than the main one, such as context
        // menus; only the menu bar is changed.
        if (builder.System != UIMenuSystem.MainSystem) return;

        var settings = UIKeyCommand.Create("Settings…", null, new ObjCRuntime.Selector("zenrilioSettings:"), ",", UIKeyModifierFlags.Command, null);
        builder.InsertSiblingMenuAfter(UIMenu.Create("", null, UIMenuIdentifier.None, UIMenuOptions.DisplayInline, [settings]), (string)UIMenuIdentifier.About.GetConstant());

        var updates = UICommand.Create("Check for Updates…", null, new ObjCRuntime.Selector("zenrilioUpdates:"), null);
        // This is also inserted directly after About, so it sits above the Settings group added
        // just before.
        builder.InsertSiblingMenuAfter(UIMenu.Create("", null, UIMenuIdentifier.None, UIMenuOptions.DisplayInline, [updates]), (string)UIMenuIdentifier.About.GetConstant());

        var @new = UIKeyCommand.Create("New Discussion", null, new ObjCRuntime.Selector("zenrilioNew:"), "n", UIKeyModifierFlags.Command, null);
        builder.InsertChildMenuAtStart(UIMenu.Create("", null, UIMenuIdentifier.None, UIMenuOptions.DisplayInline, [@new]), (string)UIMenuIdentifier.File.GetConstant());
        // The system Find submenu is removed; Command-F then belongs only to the Find Discussions
        // command added at the end of Edit.
        builder.RemoveMenu((string)UIMenuIdentifier.Find.GetConstant());

        var find = UIKeyCommand.Create("Find Discussions…", null, new ObjCRuntime.Selector("zenrilioFind:"), "f", UIKeyModifierFlags.Command, null);
        builder.InsertChildMenuAtEnd(UIMenu.Create("", null, UIMenuIdentifier.None, UIMenuOptions.DisplayInline, [find]), (string)UIMenuIdentifier.Edit.GetConstant());
    }

    /// <summary>
    /// This is built on first access and cached, so every read of KeyCommands returns the same
    /// instance.
    /// </summary>
    UIKeyCommand? _send;
    public override UIKeyCommand[]? KeyCommands
    {
        get
        {
            if (_send == null)
            {
                // Plain Return with no modifier flags (0).
                _send = UIKeyCommand.Create((NSString)"\r", 0, new ObjCRuntime.Selector("zenrilioSend:"));
                // Lets Return reach zenrilioSend: ahead of the system's own handling of that key.
                _send.WantsPriorityOverSystemBehavior = true;
            }
            return [_send];
        }
    }

    /// <summary>
    /// UIKit uses this to enable or disable each command. Send is enabled only when
    /// MacCommands.CanSend is set and returns true, so a null delegate disables it. Updates follow
    /// whether the plug-in loaded and says it can check.
    /// </summary>
    public override bool CanPerform(ObjCRuntime.Selector action, NSObject? withSender) => action.Name switch
    {
        "zenrilioSend:" => MacCommands.CanSend?.Invoke() == true,
        "zenrilioNew:" or "zenrilioFind:" or "zenrilioSettings:" => true,
        "zenrilioUpdates:" => MacUpdater.CanCheck,
        _ => base.CanPerform(action, withSender),
    };

    /// <summary>
    /// Each export calls its MacCommands delegate only if it is set; if it is unset, the command
    /// does nothing.
    /// </summary>
    [Export("zenrilioSend:")]     public void Send(NSObject? sender)           => MacCommands.Send?.Invoke();
    [Export("zenrilioNew:")]      public void NewDiscussion(NSObject? sender)  => MacCommands.NewDiscussion?.Invoke();
    [Export("zenrilioFind:")]     public void FindDiscussions(NSObject? sender)=> MacCommands.Find?.Invoke();
    [Export("zenrilioSettings:")] public void Settings(NSObject? sender)       => MacCommands.Settings?.Invoke();
    [Export("zenrilioUpdates:")]  public void CheckForUpdates(NSObject? sender)=> MacUpdater.Check();
}

/// <summary>The updater, loaded from the plug-in bundle inside the app.</summary>
public static class MacUpdater
{
    /// <summary>
    /// Holds why the updater can't be used, or the plug-in's own startProblem string, which may be
    /// null.
    /// </summary>
    public static string Problem { get; private set; } = "not started";

    /// <summary>
    /// The same objc_msgSend entry point is bound three times, once for each return type and
    /// argument shape used below.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    static extern nint IntPtr_objc_msgSend(nint receiver, nint selector);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool bool_objc_msgSend(nint receiver, nint selector);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    static extern void void_objc_msgSend_IntPtr(nint receiver, nint selector, nint arg);

    /// <summary>
    /// This stays null until Start loads the plug-in and gets its shared object.
    /// </summary>
    static NSObject? _updater;

    public static void Start()
    {
        try
        {
            // The plug-in is looked up inside the app bundle, under Contents/PlugIns.
            var path = Path.Combine(NSBundle.MainBundle.BundlePath, "Contents", "PlugIns", "ZenrilioUpdater.bundle");
            var bundle = NSBundle.FromPath(path);
            if (bundle == null || !bundle.Load()) { Problem = "couldn't load " + path; return; }
            var cls = ObjCRuntime.Class.GetHandle("ZenrilioUpdater");
            if (cls == IntPtr.Zero) { Problem = "no ZenrilioUpdater class"; return; }
            // Sends the class method "shared" to the loaded class and wraps the returned pointer
            // as an NSObject.
            _updater = ObjCRuntime.Runtime.GetNSObject(IntPtr_objc_msgSend(cls, ObjCRuntime.Selector.GetHandle("shared")));
            Problem = _updater == null ? "no updater" : ObjCRuntime.Runtime.GetNSObject<NSString>(IntPtr_objc_msgSend(_updater.Handle, ObjCRuntime.Selector.GetHandle("startProblem")))?.ToString();
        }
        catch (Exception e) { Problem = e.Message; }
    }

    public static bool CanCheck => _updater != null && bool_objc_msgSend(_updater.Handle, ObjCRuntime.Selector.GetHandle("canCheckForUpdates"));

    public static void Check()
    {
        // The selector is sent only after the updater reports it can check.
        if (CanCheck) _updater?.PerformSelector(new ObjCRuntime.Selector("checkForUpdates"));
    }
}
