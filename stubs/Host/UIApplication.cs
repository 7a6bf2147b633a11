// Stand-in for UIKit's UIApplication.Main (not available on Linux): runs the app headless on a main
// thread of its own (the rest of UIApplication is in stubs/UIKit).
using System.Runtime.ExceptionServices;
using Foundation;
using Microsoft.Maui;
using Stubs;

namespace UIKit;

public partial class UIApplication
{
    /// <summary>Starts the main thread, creates the delegate there and launches it; then returns only
    /// to rethrow what made the launch fail.</summary>
    public static void Main(string[] args, string? principalClassName, Type delegateType)
    {
        var stop = Headless.Begin(delegateType.Assembly);
        Exception? failed = null;
        Headless.Loop.Dispatch(() =>
        {
            try
            {
                var appDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateType)!;
                appDelegate.FinishedLaunching(SharedApplication, new NSDictionary());
                Headless.Launched();
            }
            catch (Exception e) { failed = e; stop.Set(); }
        });
        stop.Wait();
        if (failed != null) ExceptionDispatchInfo.Capture(failed).Throw();
    }
}
