using AltaLix;
using Microsoft.Maui.Controls;
using Stubs;
using SymposiumAI;

namespace Tests;

/// <summary>J10: Analysis, through AnalysisPage and the stand-in analyzer.</summary>
public sealed class AnalysisTests
{
    static async Task Ask(string question)
    {
        await TheApp.Run(() => Engine.SendAsync(question, false));
        await TheApp.Settle();
    }

    /// <summary>Opens the page from the discussion's toolbar.</summary>
    static async Task<AnalysisPage> Open()
    {
        var discussion = await TheApp.Discussion();
        await TheApp.Run(() => TheApp.Toolbar(discussion, "Analysis"));
        await TheApp.Settle();
        return await TheApp.Run(() => (AnalysisPage)Shell.Current.CurrentPage);
    }

    static Task Close(AnalysisPage page) => TheApp.Run(() => page.Navigation.PopAsync());
    static Task<Button> ButtonOf(AnalysisPage page, string text) => TheApp.Run(() => TheApp.All<Button>(page).First(b => b.Text == text));

    [Fact]
    public async Task PlanRunStopRerunAndShareThroughThePage()
    {
        await TheApp.Ready("Claude", "GPT");
        await Ask("Which database suits a small bookshop?");
        var page = await Open();
        Assert.Contains(await TheApp.TextsOf(page), t => t.StartsWith("Reads about ") && t.Contains("(2 answers). Depth Quick (recommended: Quick), up to 600 tokens")
            && t.Contains("About $0.01 at list prices.") && t.Contains("Claude also answered here"));

        // Stop ends a run that is under way: nothing is kept.
        var run = await ButtonOf(page, "Run");
        await TheApp.Run(() => { run.SendClicked(); TheApp.All<Button>(page).First(b => b.Text == "Stop").SendClicked(); });
        await TheApp.Settle();
        Assert.Contains("Cancelled.", await TheApp.TextsOf(page));
        Assert.Empty(await TheApp.Run(() => Engine.Symposium.Analyses.ToList()));

        // Names hidden: the analyzer saw AI 1 and AI 2; the result names them again, and is kept beside the discussion.
        await TheApp.Run(run.SendClicked);
        await TheApp.Until(() => TheApp.Texts(page).Any(t => t.StartsWith("Agreement by")), "the analysis shown");
        var shown = await TheApp.TextsOf(page);
        Assert.Contains(shown, t => t.StartsWith("Agreement by Claude") && t.Contains("Holds up best: Claude") && t.Contains("Agree: Claude and GPT both bring up")
            && !t.Contains("AI 1"));
        Assert.Contains(shown, t => t.EndsWith("· Agreement · Claude"));
        var title = await TheApp.Run(() => Path.GetFileNameWithoutExtension(Engine.File!));
        Assert.Contains("\"Strongest\":\"Claude\"", File.ReadAllText(Path.Combine(AppData.Folder, "analyses", title + ".json")));

        // Run again with GPT, names shown: it favours its own answer, so the page says the verdict changed.
        await TheApp.Run(() =>
        {
            TheApp.All<SheetPicker>(page).First(p => p.Title == "Analyzer").SelectedIndex = 1;
            TheApp.All<Switch>(page).Single().IsToggled = false;
            TheApp.All<Button>(page).First(b => b.Text == "Run again").SendClicked();
        });
        await TheApp.Until(() => TheApp.Texts(page).Any(t => t.StartsWith("This run disagrees")), "the rerun shown");
        shown = await TheApp.TextsOf(page);
        Assert.Contains(shown, t => t.StartsWith("This run disagrees with the earlier one: Claude found Claude held up best, GPT now finds GPT does."));
        Assert.Contains(shown, t => t.EndsWith("· Agreement · GPT · rerun"));

        // Share into the main room: it is posted there as a card.
        Headless.Answer("Main room");
        await TheApp.Run((await ButtonOf(page, "Share into…")).SendClicked);
        await TheApp.Settle();
        Assert.Contains("Shared into \"Main room\".", Headless.Shown[^1]);
        var card = await TheApp.Run(() => Engine.Symposium.Messages[^1]);
        Assert.True(card is { Kind: MessageKind.Sys, Room: Symposium.MainRoom } && card.Text.StartsWith("📋 **Analysis** · Agreement by GPT"));
        await Close(page);
    }

    [Fact]
    public async Task PlanNeedsTwoAnswersAndSaysWhoTookPartAndWhichRoomsSawEachOther()
    {
        await TheApp.Ready("Claude");
        await Ask("Is a pen better than a pencil?");
        var page = await Open();
        Assert.Contains("Nothing to analyse yet: ask something, and analyse once the AIs have answered.", await TheApp.TextsOf(page));
        Assert.False(await TheApp.Run(() => TheApp.All<Button>(page).First(b => b.Text == "Run").IsEnabled));
        await Close(page);

        // Asked together, then each AI in a room of its own; Gemini only analyzes.
        await TheApp.Ready("Claude", "GPT", "Gemini");
        await TheApp.Run(() => Engine.SetTakesPart(Engine.AgentNamed("Gemini")!, false));
        await Ask("Is a pen better than a pencil?");
        await TheApp.Run(() => Engine.ChangeRooms(() => Engine.Symposium.CurrentRoom = Engine.Symposium.SeparateEveryone()[0].Id));
        await TheApp.Run(() => Engine.SendAsync("And for drawing?", true));
        await TheApp.Settle();
        page = await Open();
        await TheApp.Run(() => TheApp.All<SheetPicker>(page).First(p => p.Title == "Analyzer").SelectedIndex = 2);
        var plan = (await TheApp.TextsOf(page)).Single(t => t.StartsWith("Reads: "));
        Assert.StartsWith("Reads: the 2 separate rooms' first answers. They didn't see each other.\nReads about ", plan);
        Assert.DoesNotContain("also answered here", plan);

        // Adding the main room, where both answered in turn, warns that agreement there may not be separate.
        await TheApp.Run(() => Headless.Tap(TheApp.All<Border>(page).First(b => TheApp.Texts(b).SequenceEqual(["Main room"]))));
        Assert.Contains("In Main room the AIs saw each other's answers, so agreement there may not be separate.", await TheApp.TextsOf(page));
        await Close(page);
    }
}
