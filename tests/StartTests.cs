using AltaLix;
using Microsoft.Maui.Controls;

namespace Tests;

/// <summary>J1: the app starts through its own start path and shows the discussion.</summary>
public sealed class StartTests
{
    [Fact]
    public async Task StartShowsTheDiscussionInsideTheShellAndAsksForKeysOnce()
    {
        await TheApp.Ready();
        // No AI is ready on a first run: the keys sheet came up by itself, over the discussion.
        Assert.Single(TheApp.ModalsAtStart.OfType<KeysPage>());
        var (title, tabs, page) = await TheApp.Run(() => (Application.Current!.Windows[0].Title,
            Shell.Current.Items[0].Items.Select(t => t.Title).ToList(), Shell.Current.CurrentPage));
        Assert.Equal("ZenrilioAI", title);
        Assert.Equal(["Discussion", "Discussions", "Settings"], tabs);
        var discussion = Assert.IsType<DiscussionPage>(page);

        // The empty state: the invitation and three starters.
        var empty = await TheApp.Run(() => TheApp.All<CollectionView>(discussion).Select(c => c.EmptyView).OfType<View>()
            .First(v => TheApp.Texts(v).Any(t => t.StartsWith("Ask"))));
        var texts = await TheApp.TextsOf(empty);
        Assert.Contains("Ask the AIs together, and see where they agree.", texts);
        Assert.Equal(3, await TheApp.Run(() => TheApp.All<Border>(empty).Count()));

        // Once only: coming back to the discussion doesn't bring it up again.
        await TheApp.Run(() => Shell.Current.GoToAsync("//discussions"));
        await TheApp.Run(() => Shell.Current.GoToAsync("//discussion"));
        await TheApp.Settle();
        Assert.Empty(await TheApp.Run(() => Shell.Current.Navigation.ModalStack.ToList()));
    }
}
