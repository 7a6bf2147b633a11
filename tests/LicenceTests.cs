/*
 * Exercises the licence through the Settings tab and the discussion. It checks keys that must be
 * refused without anything being stored, the trial's count of five discussions and its hand-off
 * cap of three, and the free taste, whose replies go through a separate taste server. Keys are
 * built locally from a JSON payload and a made-up signature, so each one fails with its own
 * reason. Tests that change the licence's counts or mode undo the change in finally blocks,
 * because the licence state outlives each test.
 */
using System.Text;
using AltaLix;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Stubs.Server;
using SymposiumAI;

namespace Tests;

/// <summary>J13: the licence key, the trial and the free taste.</summary>
public sealed class LicenceTests
{
    /// <summary>Waits until the discussion holds <paramref name="n"/> answers or failed answers.</summary>
    static async Task Answered(int n)
    {
        // Chat and error messages are counted together, so a refused answer also counts; once n
        // are present the UI is allowed to settle.
        await TheApp.Until(() => Engine.Symposium.Messages.Count(m => m.Kind is MessageKind.Chat or MessageKind.Error) >= n, n + " answers");
        await TheApp.Settle();
    }

    /// <summary>A well-formed key for <paramref name="product"/>: its payload and a signature no one made.</summary>
    static string Key(string product)
    {
        // URL-safe Base64 without padding: '=' is dropped, and '+' and '/' become '-' and '_'.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var payload = $$"""{"name":"Ada","email":"ada@example.com","issued":"2025-03-01","products":["{{product}}"]}""";
        // The key is the prefix, the encoded payload, a dot, then the encoded 64-byte signature.
        // The line break and spaces after the dot are part of the string, and the expected reasons
        // show that such keys are still read far enough to judge their signature or product.
        return "DAI1-" + B64(Encoding.UTF8.GetBytes(payload)) + ".\n  " + B64(Enumerable.Repeat((byte)0x5a, 64).ToArray());
    }

    [Fact]
    public async Task KeysMalformedBadlySignedOrForAnotherProductAreRefusedAndNothingIsKept()
    {
        await TheApp.Ready("Claude");
        var settings = await TheApp.Tab("settings");
        await TheApp.Run(() => TheApp.All<Button>(settings).First(b => b.Text == "Enter key…").SendClicked());
        await TheApp.Settle();
        // The key sheet is pushed as a NavigationPage modal; the as-cast gives null if the top
        // page is something else, and the next check catches that.
        var sheet = await TheApp.Run(() => ((NavigationPage)Shell.Current.Navigation.ModalStack[^1]).CurrentPage as LicenceKeyPage);
        Assert.NotNull(sheet);
        // Each of the four keys is expected to be refused with its own reason.
        foreach (var (key, why) in new[]
        {
            ("ABCD-1234", "That isn't a ZenrilioAI key: keys start with DAI1-."),
            ("DAI1-not a key", "That key is incomplete or damaged."),
            (Key("zenrilio1"), "That key's signature doesn't match DistillAI's"),
            (Key("notes2"), "That key is for another DistillAI product (notes2), not this one."),
        })
        {
            await TheApp.Run(() =>
            {
                TheApp.All<Editor>(sheet).Single().Text = key;
                TheApp.All<Button>(sheet).Single(b => b.Text == "Use this key").SendClicked();
            });
            // Waits for a text starting with the expected reason; the reason also serves as the
            // wait's label.
            await TheApp.Until(() => TheApp.Texts(sheet).Any(t => t.StartsWith(why)), why);
            // After each refusal, neither secure storage nor Licence.Current holds a key.
            Assert.Null(await SecureStorage.Default.GetAsync("zenrilio_licence_key"));
            Assert.Null(Licence.Current);
        }
        await TheApp.Run(() => TheApp.Toolbar(sheet, "Cancel"));
        await TheApp.Settle();
        // Cancel completes Entered with null.
        Assert.Null(await sheet.Entered);
        Assert.Contains("Trial", await TheApp.TextsOf(settings));
        await TheApp.Tab("discussion");
    }

    [Fact]
    public async Task TrialCountsDownAsDiscussionsGetAnswersCapsHandOffsAndBlocksTheSixth()
    {
        await TheApp.Ready("Claude");
        // The hand-off cap (DiscussionTests asks with it): the controls offer at most 3, and say why.
        var (most, said) = await TheApp.Run(() =>
        {
            // A fresh ControlsPage is built only to read its one Stepper's Maximum and its texts.
            var controls = new ControlsPage();
            return (TheApp.All<Stepper>(controls).Single().Maximum, TheApp.Texts(controls));
        });
        Assert.Equal(3, most);
        Assert.Contains(said, t => t.EndsWith("The trial allows up to 3. More comes with buying ZenrilioAI."));

        Assert.Contains("5 left", await TheApp.TextsOf(await TheApp.Tab("settings")));
        string? fifth = null;
        // Six discussions are started: the first five are answered and counted, and the sixth is
        // refused.
        for (int i = 1; i <= 6; i++)
        {
            var page = await TheApp.Tab("discussion");
            await TheApp.Run(() =>
            {
                // The first round uses the discussion Ready opened; each later round starts a new
                // one first.
                if (i > 1) Engine.NewDiscussion();
                TheApp.All<Editor>(page).First().Text = $"Trial question number {i}?";
                TheApp.All<ImageButton>(page).Single(b => SemanticProperties.GetDescription(b) == "Send").SendClicked();
            });
            // For the sixth, a count of 0 is always met, so Answered only lets the UI settle.
            await Answered(i < 6 ? 1 : 0);
            var log = await TheApp.Run(() => Engine.Symposium.Messages.ToList());
            if (i == 6)
            {
                // The refused question is not added as a human message, and the last message is
                // the licence's explanation.
                Assert.DoesNotContain(log, m => m.Kind == MessageKind.Human);
                Assert.StartsWith("That's the 5 trial discussions. They stay here to read and can carry on.", log[^1].Text);
                break;
            }
            Assert.Contains(log, m => m.Kind == MessageKind.Chat);
            fifth = await TheApp.Run(() => Engine.File);
            // After discussion i the settings show 5 − i left, for example "3 left" after the
            // second; after the fifth they show "Used".
            Assert.Contains(i < 5 ? $"{5 - i} left" : "Used", await TheApp.TextsOf(await TheApp.Tab("settings")));
        }
        // The fifth discussion, counted, may carry on.
        Assert.Null(await TheApp.Run(() => Licence.Blocked(fifth)));
    }

    [Fact]
    public async Task TasteAsksThroughTheTasteServerAndItsUsedErrorComesBackReworded()
    {
        // The taste server is given the base URL and key of the app's test server, and it is
        // disposed when the test ends.
        using var server = new TasteServer(TheApp.Server.BaseUrl, TheApp.Key);
        await TheApp.Ready();
        // Started in the free taste: what a relaunch with the "taste" preference on gives.
        static Task Taste(bool on) => TheApp.Run(() =>
        {
            // Sets the static Taste property by reflection, then reloads the agents, lets all of
            // them take part and opens a new discussion, so the engine runs as it would in that
            // mode.
            typeof(Licence).GetProperty(nameof(Licence.Taste))!.SetValue(null, on);
            Engine.ReloadAgents();
            foreach (var agent in Engine.Agents) Engine.SetTakesPart(agent, true);
            Engine.NewDiscussion();
        });
        await Taste(true);
        try
        {
            // In the taste, exactly these three AIs are shown.
            Assert.Equal(["GPT", "Gemini", "Mistral"], await TheApp.Run(() => Engine.ShownNames.ToList()));
            // The taste bearer's used count is set two below TasteServer.Replies, so only two
            // replies remain for the three AIs that are asked.
            server.Used[await TheApp.Run(() => Licence.TasteBearer)] = TasteServer.Replies - 2;
            await TheApp.Run(() => Engine.SendAsync("Which database suits a small bookshop?", false));
            await Answered(3);
            var log = await TheApp.Run(() => Engine.Symposium.Messages.ToList());
            // Two replies were left: two AIs answer (from the companies' stand-in, through the taste server) and the
            // third is refused with the taste's words.
            Assert.Equal(2, log.Count(m => m.Kind == MessageKind.Chat && m.Text.StartsWith($"[{m.Speaker} · ")));
            Assert.Contains(log, m => m.Kind == MessageKind.Error && m.Text.StartsWith("That's the free taste's 60 replies on this device."));
            // The taste records this discussion, by its file name without extension, and no other.
            Assert.Equal([Path.GetFileNameWithoutExtension(await TheApp.Run(() => Engine.File))], Licence.TasteDiscussions);
            Assert.Contains(await TheApp.TextsOf(await TheApp.Tab("settings")), t => t.Contains("60 replies on this Mac: 0 replies left."));
        }
        finally
        {
            // Uncounting the file and turning the taste off restore the licence state for later
            // tests.
            await TheApp.Run(() => Licence.Uncount(Engine.File));
            await Taste(false);
            await TheApp.Tab("discussion");
        }
    }
}
