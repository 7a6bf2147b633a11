// Stand-in for the person in front of the screen (headless host): starts the app, runs code on its main
// thread, answers alerts and records what was shown and opened. The face tests see.
using System.Reflection;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using UIKit;

namespace Stubs;

public static class Headless
{
    internal static readonly MainLoop Loop = new();
    static readonly object Lock = new();
    static readonly List<string> _shown = [], _opened = [];
    static readonly Queue<string> _answers = new();
    static TaskCompletionSource<Application> _up = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Before anything else, so every element created from here on finds the main thread's dispatcher.
    static Headless() => DispatcherProvider.SetCurrent(Loop);

    public static Application App { get; private set; }
    public static Window Window { get; private set; }
    /// <summary>Alerts, action sheets and prompts shown: title, message, then the buttons as [a] [b].</summary>
    public static IReadOnlyList<string> Shown { get { lock (Lock) return [.. _shown]; } }
    /// <summary>URLs (and files) the app opened through Launcher or Browser.</summary>
    public static IReadOnlyList<string> Opened { get { lock (Lock) return [.. _opened]; } }

    /// <summary>Runs the app's entry point (e.g. Program.Main) on a thread of its own; completes when
    /// its window is up, or fails as the launch did. Forgets earlier answers and records.</summary>
    public static Task<Application> StartAsync(Action main)
    {
        lock (Lock) { _shown.Clear(); _opened.Clear(); _answers.Clear(); }
        var up = _up = new(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try { main(); up.TrySetCanceled(); }
            catch (Exception e) { up.TrySetException(e is TargetInvocationException { InnerException: { } inner } ? inner : e); }
        }) { IsBackground = true, Name = "app" }.Start();
        return up.Task;
    }

    public static Task<T> RunAsync<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Loop.Dispatch(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }
    public static Task RunAsync(Func<Task> work) => RunAsync(async () => { await work(); return true; });
    public static Task<T> RunAsync<T>(Func<T> work) => RunAsync(() => Task.FromResult(work()));
    public static Task RunAsync(Action work) => RunAsync(() => { work(); return true; });

    /// <summary>Waits until the work queued on the main thread has run.</summary>
    public static async Task IdleAsync()
    {
        for (int i = 0; i < 100; i++)
        {
            await RunAsync(() => { });
            if (Loop.Pending == 0) return;
        }
    }

    /// <summary>The answer to the next alert (its accept or cancel text), action sheet (a button) or
    /// prompt (the text typed, or its cancel text). Without one, the cancel choice is taken.</summary>
    public static void Answer(string choice) { lock (Lock) _answers.Enqueue(choice); }

    /// <summary>Taps the view through its tap recognizer (the one for that many taps if there is one).</summary>
    public static void Tap(View view, int taps = 1)
    {
        if (Loop.IsDispatchRequired) { RunAsync(() => Tap(view, taps)).GetAwaiter().GetResult(); return; }
        var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().OrderBy(t => t.NumberOfTapsRequired != taps).FirstOrDefault()
            ?? throw new InvalidOperationException($"{view.GetType().Name} has no tap recognizer");
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(tap, BindingFlags.DoNotWrapExceptions, null, [view, null], null);
    }

    internal static ManualResetEventSlim Begin(Assembly app)
    {
        Essentials.Install(app);
        // The system's part: URLs of the app's own scheme go to its delegate, others to the browser.
        UIApplication.SharedApplication.UrlOpener ??= url =>
        {
            if (url.Scheme == "zenrilioai") Loop.Dispatch(() => MauiUIApplicationDelegate.Current?.OpenUrl(UIApplication.SharedApplication, url, new NSDictionary()));
            else Record(url.ToString());
            return true;
        };
        App = null; Window = null;
        if (_up.Task.IsCompleted) _up = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return new ManualResetEventSlim();
    }

    internal static void Up(Application app, Window window)
    {
        (App, Window) = (app, window);
        Console.WriteLine($"{AppInfo.Current.Name} is running headless (window \"{window.Title}\" up)");
    }

    internal static void Launched()
    {
        if (App == null) throw new InvalidOperationException("The app's delegate finished launching without a window.");
        _up.TrySetResult(App);
    }

    internal static void Record(string url)
    {
        lock (Lock) _opened.Add(url);
        Console.WriteLine("open " + url);
    }

    /// <summary>An exception escaping the app's code on the main thread reaches UIKit: the runtime tells the app.</summary>
    internal static void Fault(Exception e)
    {
        Console.Error.WriteLine("Unhandled on the main thread: " + e);
        ObjCRuntime.Runtime.OnManagedException(e);
    }

    /// <summary>The menu bar as the system builds it: its standard menus, then the app delegate's BuildMenu.</summary>
    public static Task<UIMenu> MainMenuAsync() => RunAsync(() =>
    {
        var builder = UIMenuBuilder.ForMainMenu();
        MauiUIApplicationDelegate.Current!.BuildMenu(builder);
        return builder.Root;
    });

    /// <summary>A key pressed with modifiers ("\r" for Return): the menu bar's key command for it, else one of
    /// the app delegate's KeyCommands, is performed. False when none is there or the delegate can't perform it.</summary>
    public static async Task<bool> PressAsync(string key, UIKeyModifierFlags modifiers = 0)
    {
        static IEnumerable<UIMenuElement> Items(UIMenu m) => m.Children.SelectMany(c => c is UIMenu sub ? Items(sub) : [c]);
        var commands = Items(await MainMenuAsync()).Concat(await RunAsync(() => MauiUIApplicationDelegate.Current!.KeyCommands ?? []));
        return commands.OfType<UIKeyCommand>().FirstOrDefault(c => c.Input == key && c.ModifierFlags == modifiers) is { } command
            && await PerformAsync(command);
    }

    /// <summary>A menu command chosen: sent to the app delegate's method exported for its action, when the
    /// delegate says it can perform it (a disabled item does nothing).</summary>
    public static Task<bool> PerformAsync(UICommand command) => RunAsync(() =>
    {
        var target = MauiUIApplicationDelegate.Current!;
        if (!target.CanPerform(command.Action, command)) return false;
        target.ExportedMethod(command.Action.Name)!.Invoke(target, BindingFlags.DoNotWrapExceptions, null, [command], null);
        return true;
    });

    static string? Show(string cancel, params string?[] lines)
    {
        var shown = string.Join("\n", lines.Where(l => !string.IsNullOrEmpty(l)));
        string? answer;
        lock (Lock)
        {
            _shown.Add(shown);
            answer = _answers.TryDequeue(out var a) ? a : cancel;
        }
        Console.WriteLine($"alert {shown.Replace("\n", " | ")} -> {answer ?? "(none)"}");
        return answer;
    }

    static string Buttons(params IEnumerable<string?> names) => string.Join(" ", names.Where(n => n != null).Select(n => $"[{n}]"));

    internal static bool Ask(AlertArguments a) => Show(a.Cancel, a.Title, a.Message, Buttons(a.Accept, a.Cancel)) is { } s && s == a.Accept;
    internal static string? Ask(ActionSheetArguments a) => Show(a.Cancel, a.Title, Buttons([a.Destruction, .. a.Buttons ?? [], a.Cancel]));
    internal static string? Ask(PromptArguments a) => Show(a.Cancel, a.Title, a.Message, Buttons(a.Accept, a.Cancel)) is { } s && s != a.Cancel ? s : null;
}
