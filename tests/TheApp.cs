using System.Collections.ObjectModel;
using System.Reflection;
using AltaLix;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Stubs;
using Stubs.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The app, started once for the run through its own start path (Program.Main → UIApplication.Main → AppDelegate →
/// MauiProgram → App), with HOME in a fresh folder and the AI companies' stand-in server behind ZENRILIO_API_BASE.
/// </summary>
public static class TheApp
{
    public const string Key = "test-key-0123456789";
    public static readonly AiServer Server;
    static Task? _up;

    /// <summary>The modal pages the start pushed by itself, before any test touched the app.</summary>
    public static IReadOnlyList<Page> ModalsAtStart { get; private set; } = [];

    static TheApp()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("zenrilio-home-").FullName);
        Server = new AiServer([Key]);
        Environment.SetEnvironmentVariable("ZENRILIO_API_BASE", Server.BaseUrl);
    }

    public static Task StartAsync() => _up ??= Start();

    static async Task Start()
    {
        var main = typeof(AltaLix.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        await Headless.StartAsync(() => main.Invoke(null, [Array.Empty<string>()]));
        await Settle();
        ModalsAtStart = await Headless.RunAsync(() => Shell.Current.Navigation.ModalStack.ToList());
        // Every test starts from the discussion with nothing over it.
        foreach (var _ in ModalsAtStart) await Headless.RunAsync(() => Shell.Current.Navigation.PopModalAsync());
    }

    /// <summary>Lets dispatched work, timers and the AIs' answers run.</summary>
    public static async Task Settle(int ms = 300)
    {
        await Task.Delay(ms);
        await Headless.IdleAsync();
    }

    /// <summary>Waits (about 10 s at most, on the main thread) until <paramref name="done"/>, else fails.</summary>
    public static async Task Until(Func<bool> done, string what)
    {
        for (int i = 0; i < 1000; i++, await Task.Delay(10))
            if (await Run(done)) return;
        Assert.Fail("never: " + what);
    }

    /// <summary>
    /// The app with keys for these AIs only (added and removed through the engine, as Settings does), each taking
    /// part, in a fresh discussion.
    /// </summary>
    public static async Task Ready(params string[] ais)
    {
        await StartAsync();
        await Run(async () =>
        {
            // From the discussion with nothing over it, and the trial's count forgotten (the tests start many discussions).
            while (Shell.Current.Navigation.ModalStack.Count > 0) await Shell.Current.Navigation.PopModalAsync(false);
            await Shell.Current.GoToAsync("//discussion");
            await Shell.Current.Navigation.PopToRootAsync(false);
            foreach (var name in Preferences.Get("trial_discussions", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                Licence.Uncount(name + ".json");
            foreach (var vendor in Engine.Vendors.Concat(Engine.MoreVendors).Distinct())
                if (!ais.Contains(vendor.AiName)) { if (Engine.HasKey(vendor)) Engine.RemoveKey(vendor); }
                else if (!Engine.HasKey(vendor)) Assert.Null(await Engine.AddKeyAsync(vendor, Key));
            foreach (var agent in Engine.Agents) Engine.SetTakesPart(agent, true);
            Engine.NewDiscussion();
        });
        await Settle();
    }

    /// <summary>The page of the tab at <paramref name="route"/>, gone to.</summary>
    public static Task<Page> Tab(string route) => Headless.RunAsync(async () =>
    {
        await Shell.Current.GoToAsync("//" + route);
        return Shell.Current.CurrentPage;
    });

    /// <summary>The Discussion tab's page.</summary>
    public static async Task<DiscussionPage> Discussion() => (DiscussionPage)await Tab("discussion");

    /// <summary>Activates the page's toolbar item named <paramref name="text"/> (on the main thread).</summary>
    public static void Toolbar(Page page, string text) => ((IMenuItemController)page.ToolbarItems.Single(t => t.Text == text)).Activate();

    /// <summary>Presses the button with this text under <paramref name="root"/> (the first, or the one at <paramref name="which"/>).</summary>
    public static Task Press(Element root, string text, int which = 0) =>
        Run(() => All<Button>(root).Where(b => b.Text == text).ElementAt(which).SendClicked());

    /// <summary>The stand-in's replies streamed with <paramref name="ms"/> between pieces until disposed, then as before.</summary>
    public static IDisposable Slow(int ms)
    {
        var before = Server.PieceDelayMs;
        Server.PieceDelayMs = ms;
        return new Undo(() => Server.PieceDelayMs = before);
    }

    sealed class Undo(Action undo) : IDisposable { public void Dispose() => undo(); }

    /// <summary>The rows the discussion's list shows (headless, a CollectionView makes no item views).</summary>
    public static Task<ObservableCollection<MessageRow>> Rows(DiscussionPage page) => Run(() =>
        All<CollectionView>(page).Select(c => c.ItemsSource).OfType<ObservableCollection<MessageRow>>().First());

    public static Task<T> Run<T>(Func<T> work) => Headless.RunAsync(work);
    public static Task Run(Action work) => Headless.RunAsync(work);
    public static Task Run(Func<Task> work) => Headless.RunAsync(work);

    /// <summary>Every element under root (itself included), depth first.</summary>
    public static IEnumerable<Element> All(Element root)
    {
        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var e in All(child)) yield return e;
    }

    public static IEnumerable<T> All<T>(Element root) => All(root).OfType<T>();

    /// <summary><see cref="Texts"/>, read on the main thread.</summary>
    public static Task<List<string>> TextsOf(Element root) => Run(() => Texts(root));

    /// <summary>The texts of every label under root, spans included.</summary>
    public static List<string> Texts(Element root) =>
        [.. All<Label>(root).Select(l => l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text ?? "")];
}
