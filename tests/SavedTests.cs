/*
 * Exercises saved discussions from the Discussions tab. List rows are read from the
 * CollectionView's ItemsSource, and a row's actions are reached by building a cell from the list's
 * ItemTemplate, binding it to the row, and invoking the matching swipe item. Discussions are
 * created by sending through the engine, then renamed, deleted, restored, shared and opened. The
 * checks cover both the on-screen text and the files under AppData.Folder: per-title analyses, the
 * referee-boards JSON keyed by title, and the Deleted folder with its index.json. Dialogs are
 * answered ahead of time with Headless.Answer, and TheApp.Settle runs after each action.
 */
using System.Text.Json.Nodes;
using AltaLix;
using Microsoft.Maui.Controls;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using Stubs;
using UIKit;

namespace Tests;

/// <summary>J12: saved discussions through DiscussionsPage, RenamePage and RecentlyDeletedPage.</summary>
public sealed class SavedTests
{
    /// <summary>
    /// The rows reflect any search text currently in the SearchBar.
    /// </summary>
    static Task<List<DiscussionsView.Row>> Rows(Page page) =>
        TheApp.Run(() => TheApp.All<CollectionView>(page).Single().ItemsSource.Cast<DiscussionsView.Row>().ToList());

    /// <summary>Swipes the row open and picks one of its actions, as the cell the list builds offers them.</summary>
    static async Task Act(Page page, DiscussionsView.Row row, string action)
    {
        // The swipe item is invoked directly through ISwipeItem.OnInvoked, with no swipe gesture;
        // Single throws if the action is missing or offered twice.
        await TheApp.Run(() => ((Microsoft.Maui.ISwipeItem)TheApp.All<SwipeView>(Cell(page, row)).Single().RightItems.OfType<SwipeItem>()
            .Single(i => i.Text == action)).OnInvoked());
        await TheApp.Settle();
    }

    static View Cell(Page page, DiscussionsView.Row row)
    {
        // This is a fresh cell from the template rather than the one on screen, bound to the row
        // so its actions see that row as the list would give it.
        var cell = (View)TheApp.All<CollectionView>(page).Single().ItemTemplate.CreateContent();
        cell.BindingContext = row;
        return cell;
    }

    /// <summary>
    /// Gives the top modal page if there is one, otherwise the shell's current page.
    /// </summary>
    static Task<Page> Current() => TheApp.Run(() => Shell.Current.Navigation.ModalStack.LastOrDefault() ?? Shell.Current.CurrentPage);

    [Fact]
    public async Task DiscussionsAreListedSearchedRenamedDeletedAndRestored()
    {
        await TheApp.Ready("Claude");
        await TheApp.Run(() => Engine.SendAsync("Which tea suits a rainy morning, and is elderflower better steeped cold?", false));
        // The saved file's name without its extension is the discussion's title.
        var tea = Path.GetFileNameWithoutExtension(await TheApp.Run(() => Engine.File!));
        // The answer is set before NewDiscussion so its confirmation is accepted.
        Headless.Answer("New discussion");
        await TheApp.Run(() => MacCommands.NewDiscussion());
        await TheApp.Run(() => Engine.SendAsync("How do bicycles stay upright?", false));
        var bikes = Path.GetFileNameWithoutExtension(await TheApp.Run(() => Engine.File!));
        // Its analyses and board are kept beside it by title.
        var boards = Path.Combine(AppData.Folder, "referee-boards.json");
        Directory.CreateDirectory(Path.Combine(AppData.Folder, "analyses"));
        // The analyses file and the board entry are keyed by the first discussion's title, so
        // later asserts can follow them through rename, delete and restore.
        File.WriteAllText(Path.Combine(AppData.Folder, "analyses", tea + ".json"), "[]");
        File.WriteAllText(boards, new JsonObject { [tea] = new JsonObject { ["OnTheTable"] = "tea" } }.ToJsonString());

        var page = await TheApp.Tab("discussions");
        // Superset allows other discussions saved by earlier tests to be listed as well.
        Assert.Superset(new HashSet<string> { tea, bikes }, (await Rows(page)).Select(r => r.Item.Title).ToHashSet());

        // A word of the text only finds that discussion, with the words around it.
        await TheApp.Run(() => TheApp.All<SearchBar>(page).Single().Text = "ELDERFLOWER");
        // The upper-case query still finds the lower-case word, so search ignores case; only one
        // row passes the filter, and its Snippet holds the words around the match.
        var found = Assert.Single(await Rows(page));
        Assert.Equal(tea, found.Item.Title);
        Assert.Contains("and is elderflower better steeped cold?", found.Snippet);

        // Rename: a name in use is refused on the sheet; a free one renames, analyses and board with it.
        await Act(page, found, "Rename");
        var rename = Assert.IsType<RenamePage>(await Current());
        var name = await TheApp.Run(() => TheApp.All<Entry>(rename).Single());
        // The other discussion's title in upper case is refused and Save is disabled, so the name
        // check ignores case.
        await TheApp.Run(() => name.Text = bikes.ToUpperInvariant());
        Assert.Contains($"Another discussion is called \"{bikes.ToUpperInvariant()}\".", await TheApp.TextsOf(rename));
        Assert.False(await TheApp.Run(() => TheApp.All<Button>(rename).Single(b => b.Text == "Save").IsEnabled));
        // The spaces around the new name are trimmed, and Completed submits like Save and closes
        // the sheet.
        await TheApp.Run(() => { name.Text = " Morning tea "; name.SendCompleted(); });
        await TheApp.Settle();
        Assert.IsNotType<RenamePage>(await Current());
        // The search is cleared so the renamed row is listed again.
        await TheApp.Run(() => TheApp.All<SearchBar>(page).Single().Text = "");
        var renamed = (await Rows(page)).Single(r => r.Item.Title == "Morning tea");
        Assert.True(File.Exists(Path.Combine(AppData.Folder, "analyses", "Morning tea.json")));
        // The board entry moved to the new title with its contents unchanged.
        Assert.Equal("tea", (string?)JsonNode.Parse(File.ReadAllText(boards))!["Morning tea"]!["OnTheTable"]);

        // Delete → Recently deleted, 30 days left → Restore: back in the list with what was kept with it.
        Headless.Answer("Delete");
        // The delete confirmation was answered just above, so this deletes at once.
        await Act(page, renamed, "Delete");
        Assert.DoesNotContain("Morning tea", (await Rows(page)).Select(r => r.Item.Title));
        // The board entry goes on delete, but restore brings it back further down, so it is kept
        // with the deleted item.
        Assert.Null(JsonNode.Parse(File.ReadAllText(boards))!["Morning tea"]);
        // The list's footer carries the count of recently deleted discussions and opens them when
        // tapped.
        var footer = await TheApp.Run(() => (View)TheApp.All<CollectionView>(page).Single().Footer);
        Assert.Contains("Recently deleted (1)", await TheApp.TextsOf(footer));
        await TheApp.Run(() => Headless.Tap(TheApp.All<Grid>(footer).Single()));
        await TheApp.Settle();
        var deleted = Assert.IsType<RecentlyDeletedPage>(await Current());
        // A discussion deleted just now shows 30 days left.
        Assert.Superset(new HashSet<string> { "Morning tea", "30 days left" }, await TheApp.Run(() => TheApp.Texts(deleted).ToHashSet()));
        await TheApp.Run(() => TheApp.All<Button>(deleted).Single(b => b.Text == "Restore").SendClicked());
        await TheApp.Settle();
        Assert.Contains("Nothing here.", await TheApp.TextsOf(deleted));
        // The restored discussion is listed again by the engine, with its analyses and board entry
        // back.
        Assert.Contains("Morning tea", (await TheApp.Run(Engine.SavedDiscussions)).Select(d => d.Title));
        Assert.True(File.Exists(Path.Combine(AppData.Folder, "analyses", "Morning tea.json")));
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(boards))!["Morning tea"]);
        // This pops the Recently deleted page back to the list.
        await TheApp.Run(() => Shell.Current.Navigation.PopAsync());

        // Share gives it as readable text; a tap opens it.
        var tea2 = new DiscussionsView.Row((await TheApp.Run(Engine.SavedDiscussions)).Single(d => d.Title == "Morning tea"), null);
        await Act(page, tea2, "Share");
        // Share presents an activity view controller, which becomes the platform's current view
        // controller.
        var sheet = await TheApp.Run(() => Assert.IsType<UIActivityViewController>(Platform.GetCurrentUIViewController()));
        // The shared text is read from the single activity item, and the controller is dismissed
        // before the text is checked.
        var text = ((UIActivityItemSource)sheet.ActivityItems.Single()).GetItemForActivity(sheet, new NSString("")).ToString();
        await TheApp.Run(() => sheet.DismissViewController(false, null));
        // The shared text reads: the title, a blank line, a speaker line, the question, a blank
        // line, then the AI's answer starting with its name.
        Assert.Matches(@"^Morning tea\n\n\w+, [^\n]+:\nWhich tea suits a rainy morning, and is elderflower better steeped cold\?\n\nClaude, ", text);
        // Tapping the cell's first stack layout opens that discussion, so its file and message
        // count become the engine's.
        await TheApp.Run(() => Headless.Tap(TheApp.All<VerticalStackLayout>(Cell(page, tea2)).First()));
        await TheApp.Settle();
        Assert.Equal(tea2.Item.File, await TheApp.Run(() => Engine.File));
        Assert.Equal(tea2.Item.Messages, await TheApp.Run(() => Engine.Symposium.Messages.Count));

        // Delete now and Empty remove them for good.
        foreach (var d in (await TheApp.Run(Engine.SavedDiscussions)).Where(d => d.Title is "Morning tea" || d.Title == bikes))
            Assert.Null(await TheApp.Run(() => Engine.Delete(d.File, d.Title)));
        // The page is pushed directly, since both discussions were deleted through the engine
        // rather than the list.
        deleted = await Headless.RunAsync(async () => { var p = new RecentlyDeletedPage(); await Shell.Current.Navigation.PushAsync(p); return p; });
        Headless.Answer("Delete");
        // Delete now removes the first entry for good, which leaves one; Empty then clears the
        // rest, so only index.json stays in the Deleted folder.
        await TheApp.Run(() => TheApp.All<Button>(deleted).First(b => b.Text == "Delete now").SendClicked());
        await TheApp.Settle();
        Assert.Single(await TheApp.Run(Engine.RecentlyDeleted));
        Headless.Answer("Empty");
        await TheApp.Run(() => TheApp.Toolbar(deleted, "Empty"));
        await TheApp.Settle();
        Assert.Contains("Nothing here.", await TheApp.TextsOf(deleted));
        Assert.Equal(["index.json"], Directory.GetFileSystemEntries(Path.Combine(AppData.Folder, "Deleted")).Select(Path.GetFileName));
        Assert.DoesNotContain(await TheApp.Run(Engine.SavedDiscussions), d => d.Title is "Morning tea" || d.Title == bikes);
        await TheApp.Run(() => Shell.Current.Navigation.PopAsync());
        await TheApp.Tab("discussion");
    }

    [Fact]
    public async Task AnotherDiscussionWontOpenWhileTheAIsAnswerSoTheAnswerIsKept()
    {
        await TheApp.Ready("Claude");
        await TheApp.Run(() => Engine.SendAsync("Where do swallows spend the winter?", false));
        var swallows = new DiscussionsView.Row(await TheApp.Run(() => Engine.SavedDiscussions().Single(d => d.File == Engine.File)), null);
        await TheApp.Run(Engine.NewDiscussion);
        var page = await TheApp.Tab("discussions");
        using (TheApp.Slow(20))
        {
            var asked = TheApp.Run(() => Engine.SendAsync("How do bees find their way home?", false));
            // The tap waits until the engine is answering, so it falls while the second
            // discussion's answer is still coming.
            await TheApp.Until(() => Engine.Symposium.Busy, "Claude answering");
            await TheApp.Run(() => Headless.Tap(TheApp.All<VerticalStackLayout>(Cell(page, swallows)).First()));
            await asked;
        }
        await TheApp.Settle();
        // The refusal is shown as a dialog with the app's title, the message and an OK button.
        Assert.Contains("ZenrilioAI\nThat discussion couldn't be opened: wait for the AIs to finish, or Stop, first.\n[OK]", Headless.Shown);
        var bees = await TheApp.Run(() => Engine.SavedDiscussions().Single(d => d.File == Engine.File));
        // The new discussion was saved under its question with two messages, the question and the
        // kept answer.
        Assert.Equal(("How do bees find their way home?", 2), (bees.Title, bees.Messages));
        await TheApp.Tab("discussion");
    }

    [Fact]
    public async Task DeletingTheOpenOneStartsAfreshRestoreWontTakeANameInUseAndOldOnesGo()
    {
        await TheApp.Ready("Claude");
        await TheApp.Run(() => Engine.SendAsync("Where do swallows spend the winter?", false));
        var file = await TheApp.Run(() => Engine.File!);
        Assert.Null(await TheApp.Run(() => Engine.Delete(file, Path.GetFileNameWithoutExtension(file))));
        // Deleting the open discussion leaves no file and an empty discussion.
        Assert.Null(await TheApp.Run(() => Engine.File));
        Assert.Empty(await TheApp.Run(() => Engine.Symposium.Messages));

        // The name was taken again meanwhile.
        await TheApp.Run(() => Engine.SendAsync("Where do swallows spend the winter?", false));
        // The same question gives the same title, so the file name is in use again.
        Assert.Equal(file, await TheApp.Run(() => Engine.File));
        var item = (await TheApp.Run(Engine.RecentlyDeleted)).Single(d => d.Name == Path.GetFileName(file));
        // Restore gives the refusal text instead of overwriting the file in use.
        Assert.StartsWith("Another discussion is called", await TheApp.Run(() => Engine.Restore(item)));

        // 30 days after it was deleted, it goes for good.
        var index = Path.Combine(AppData.Folder, "Deleted", "index.json");
        var list = JsonNode.Parse(File.ReadAllText(index))!.AsArray();
        // The entry's DeletedAt is moved 30 days back in the index and written back.
        list.Single(d => (string?)d!["Id"] == item.Id)!["DeletedAt"] = DateTime.UtcNow.AddDays(-30);
        File.WriteAllText(index, list.ToJsonString());
        // Reading RecentlyDeleted drops the expired entry, and the next assert shows its folder
        // under Deleted is removed too.
        Assert.DoesNotContain(await TheApp.Run(Engine.RecentlyDeleted), d => d.Id == item.Id);
        Assert.False(Directory.Exists(Path.Combine(AppData.Folder, "Deleted", item.Id)));
    }
}
