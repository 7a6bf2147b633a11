/*
 * Tests the referee's board and the AIs' step lists by driving the real UI: each test readies a
 * set of AIs, opens the board from the discussion's toolbar, acts through its pickers and buttons,
 * then checks both the shown texts and the state in Engine.Symposium. Open and Close are used as a
 * pair, because the board is either a BoardPage pushed on the Shell or a pane inside the current
 * page, and Close has to undo whichever one Open produced. Engine calls are wrapped in TheApp.Run
 * and followed by Settle or Until, so assertions see the finished round rather than one still
 * running. Results are also checked on disk under AppData.Folder.
 */
using System.Text.Json.Nodes;
using AltaLix;
using Microsoft.Maui.Controls;
using Stubs;
using SymposiumAI;

namespace Tests;

/// <summary>J9: the referee's board and the AIs' step lists, through the board (BoardPage, or the pane on a wide window).</summary>
public sealed class BoardTests
{
    /// <summary>Opens the board from the discussion's Board icon, as the user does, and gives its view.</summary>
    static async Task<BoardView> Open()
    {
        var discussion = await TheApp.Discussion();
        await TheApp.Run(() => TheApp.Toolbar(discussion, "Board"));
        await TheApp.Settle();
        // Single with IsVisible finds the one board on show, whether it is a BoardPage or a pane;
        // it throws if none or several are visible.
        return await TheApp.Run(() => TheApp.All<BoardView>(Shell.Current.CurrentPage).Single(v => v.IsVisible));
    }

    /// <summary>Leaves the board: back from its page, or the icon again closes the pane.</summary>
    static async Task Close()
    {
        await TheApp.Run(async () =>
        {
            // A pushed BoardPage is popped; otherwise the same toolbar icon is pressed again,
            // which toggles the pane closed.
            if (Shell.Current.CurrentPage is BoardPage) await Shell.Current.Navigation.PopAsync();
            else TheApp.Toolbar(Shell.Current.CurrentPage, "Board");
        });
        await TheApp.Settle();
    }

    [Fact]
    public async Task RefereeSumsUpEachRoundOnTheBoardSeenWhenShownAndRefreshed()
    {
        await TheApp.Ready("Claude", "GPT", "Gemini");
        var board = await Open();
        // The answer is queued before the tap, so the sheet the picker opens is answered with
        // Gemini.
        Headless.Answer("Gemini");
        await TheApp.Run(() => Headless.Tap(TheApp.All<SheetPicker>(board).Single()));
        await TheApp.Settle();
        Assert.Equal("Gemini", await TheApp.Run(() => Engine.Symposium.Referee?.Name));
        Assert.Contains("No board yet: it appears after the next round of answers.", await TheApp.TextsOf(board));

        // The referee no longer answers; after the round its board shows where each stands and what waits, with refs.
        await TheApp.Run(() => Engine.SendAsync("Should the bookshop use Postgres or SQLite?", false));
        // Rounds finish asynchronously, so this waits for the board to exist, then settles so the
        // view has redrawn it.
        await TheApp.Until(() => Engine.Symposium.Board is not null, "a board");
        await TheApp.Settle();
        // Only Claude and GPT posted chat messages: the referee no longer answers.
        Assert.Equal(["Claude", "GPT"], await TheApp.Run(() => Engine.Symposium.Messages.Where(m => m.Kind == MessageKind.Chat).Select(m => m.Speaker).ToList()));
        var texts = await TheApp.TextsOf(board);
        Assert.Contains(texts, t => t.StartsWith("Gemini's board at ") && t.EndsWith(", covering messages up to #2."));
        Assert.Contains(texts, t => t.StartsWith("Claude: [Claude · ") && t.EndsWith("  #1"));
        Assert.Contains(texts, t => t.StartsWith("GPT: [GPT · ") && t.EndsWith("  #2"));
        Assert.Contains("Should the bookshop use Postgres or SQLite?\n   → Postgres  (mostly suggested)\n   – SQLite  #0 #1 #2", texts);
        Assert.Contains("• Postgres: every AI  #1 #2", texts);
        // The board was on screen when it was made, so it is not flagged unseen.
        Assert.False(await TheApp.Run(() => Engine.BoardUnseen));
        var title = Path.GetFileNameWithoutExtension(await TheApp.Run(() => Engine.File!));
        // Boards are kept in referee-boards.json, keyed by the discussion file's name without its
        // extension.
        Assert.Equal("Should the bookshop use Postgres or SQLite?",
            (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(AppData.Folder, "referee-boards.json")))![title]!["waiting"]![0]!["question"]);

        // A board made while the board is away stays unseen until it is shown; an option one AI names alone is disputed.
        await Close();
        await TheApp.Run(() => Engine.SendAsync("@GPT what about SQLite backups?", false));
        await TheApp.Until(() => Engine.Symposium.Board!.UpTo == 5, "the second board");
        await TheApp.Settle();
        // This board was made while the board was closed, so it stays unseen until Open shows it.
        Assert.True(await TheApp.Run(() => Engine.BoardUnseen));
        board = await Open();
        Assert.False(await TheApp.Run(() => Engine.BoardUnseen));
        Assert.Contains("• SQLite: GPT only  #4", await TheApp.TextsOf(board));

        // Refresh asks the referee again.
        var before = await TheApp.Run(() => Engine.Symposium.Board);
        await TheApp.Press(board, "Refresh");
        // Inequality here is by reference, so any new board object counts as refreshed.
        await TheApp.Until(() => Engine.Symposium.Board != before, "a refreshed board");

        // A referee whose connection has a problem: the board says why.
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH points at an empty folder, so no programs are found; with Claude on its
        // subscription, the board reports that Claude Code isn't installed.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory("no-programs-").FullName);
        await TheApp.Run(() => Engine.SetUsesSubscription(Engine.AgentNamed("Claude")!, true));
        Headless.Answer("Claude");
        await TheApp.Run(() => Headless.Tap(TheApp.All<SheetPicker>(board).Single()));
        // The texts are captured first, then the subscription and PATH are put back before
        // asserting, so a failed assertion doesn't leave them changed for later tests.
        texts = await TheApp.TextsOf(board);
        await TheApp.Run(() => Engine.SetUsesSubscription(Engine.AgentNamed("Claude")!, false));
        Environment.SetEnvironmentVariable("PATH", path);
        Assert.Contains(texts, t => t.StartsWith("Claude Code isn't installed on this Mac."));
        await Close();
    }

    [Fact]
    public async Task StepsInAReplyBecomeAListThatTicksShowsAgainLinksAndClears()
    {
        await TheApp.Ready("Claude", "GPT");
        // Asked after a first exchange, which names no steps and gives no list.
        await TheApp.Run(() => Engine.SendAsync("What steps does good tea take?", false));
        // @Claude addresses Claude alone. Messages 0 to 2 are the first question and its two
        // answers, 3 is this question and 4 is Claude's reply, hence a Source of 4.
        await TheApp.Run(() => Engine.SendAsync("@Claude give me the steps to brew tea: warm the pot, add `two spoons` of leaves, then pour boiling water", false));
        var list = await TheApp.Run(() => Assert.Single(Engine.Symposium.StepLists));
        Assert.Equal(("Brew tea", "Claude", "You", 4), (list.Title, list.By, list.For, list.Source));
        Assert.Equal(["Warm the pot", "Add two spoons of leaves", "Pour boiling water"], list.Steps.Select(s => s.Do));
        var reply = await TheApp.Run(() => Engine.Symposium.Messages[4].Text);
        // ForChat renders the list under its title and leaves out the STEPS block that the raw
        // reply carries.
        Assert.Contains("\n\n📋 **Brew tea**\n\n1. Warm the pot\n", Steps.ForChat(reply, list.For));
        Assert.DoesNotContain("STEPS", Steps.ForChat(reply, list.For));

        var board = await Open();
        Assert.Contains("📋 Brew tea  · 0 of 3 done", await TheApp.TextsOf(board));
        Assert.Contains("two spoons", await TheApp.TextsOf(board));
        // Ticking the first box moves the count from 0 to 1 of 3.
        await TheApp.Press(board, "☐");
        Assert.Contains("📋 Brew tea  · 1 of 3 done", await TheApp.TextsOf(board));
        // Kept with the discussion, ticks and all.
        var saved = SymposiumAI.Symposium.FromJson(JsonNode.Parse(File.ReadAllText(await TheApp.Run(() => Engine.File!)))!.AsObject(), null);
        Assert.Equal([true, false, false], saved.StepLists.Single().Steps.Select(s => s.Done));

        await TheApp.Press(board, "Show again");
        var again = await TheApp.Run(() => Engine.Symposium.Messages[^1]);
        Assert.Equal(MessageKind.Sys, again.Kind);
        // A ticked step is struck through and marked ✓; the code span in step 2 is shown as a
        // fenced block indented under that step.
        Assert.Equal("📋 **Brew tea**\n\n1. ~~Warm the pot~~ ✓\n2. Add two spoons of leaves\n   ```\n   two spoons\n   ```\n3. Pour boiling water", again.Text);

        int shown = -1;
        Action<int> show = n => shown = n;
        // The handler records the index that the link asks to show; it is removed afterwards so
        // later tests aren't affected.
        await TheApp.Run(() => Engine.ShowMessage += show);
        await TheApp.Press(board, "Claude ↗");
        await TheApp.Settle();
        await TheApp.Run(() => Engine.ShowMessage -= show);
        // 4 is the index of Claude's reply, the list's source.
        Assert.Equal(4, shown);
        Assert.IsNotType<BoardPage>(await TheApp.Run(() => Shell.Current.CurrentPage));

        // After the link the board may still be a visible pane (wide window) or be gone with its
        // page, in which case it is opened again.
        board = await TheApp.Run(() => TheApp.All<BoardView>(Shell.Current.CurrentPage).SingleOrDefault(v => v.IsVisible)) ?? await Open();
        await TheApp.Press(board, "Clear");
        Assert.Empty(await TheApp.Run(() => Engine.Symposium.StepLists));
        Assert.DoesNotContain(await TheApp.TextsOf(board), t => t.StartsWith("📋"));
        await Close();
    }

    [Fact]
    public async Task RefereeIsRefusedWhenNoOtherAiWouldBeLeftToDiscuss()
    {
        await TheApp.Ready("Claude");
        var board = await Open();
        Headless.Answer("Claude");
        await TheApp.Run(() => Headless.Tap(TheApp.All<SheetPicker>(board).Single()));
        await TheApp.Settle();
        // With one AI taking part, making it referee would leave nobody to discuss, so the request
        // is refused.
        Assert.Contains("Referee\nClaude can't referee: no other AI would be left to discuss. Let another AI take part first.\n[OK]", Headless.Shown);
        Assert.Null(await TheApp.Run(() => Engine.Symposium.Referee));
        // The picker returns to index 0, the choice with no referee.
        Assert.Equal(0, await TheApp.Run(() => TheApp.All<SheetPicker>(board).Single().SelectedIndex));
        await Close();
    }
}
