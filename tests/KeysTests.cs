using AltaLix;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using SymposiumAI;

namespace Tests;

/// <summary>Each company's API through ApiConnector, against the stand-in server.</summary>
public sealed class KeysTests
{
    // The app's fixture starts the stand-in server and points ZENRILIO_API_BASE at it.
    public KeysTests() => TheApp.Server.ToString();

    [Theory]
    [InlineData("Claude")]     // Anthropic Messages
    [InlineData("GPT")]        // OpenAI Chat Completions
    [InlineData("Gemini")]     // Gemini streamGenerateContent
    public async Task StreamedReplyArrivesWhole(string ai)
    {
        var seen = new List<string>();
        AgentStream.Sink.Value = seen.Add;
        var reply = await new ApiConnector(ai, () => TheApp.Key)
            .AskAsync("Which database suits a small bookshop?", "", AgentAccess.None, default);
        AgentStream.Sink.Value = null;

        Assert.StartsWith($"[{ai} · {reply.Model}] On “Which database suits a small bookshop?”", reply.Text);
        Assert.True(seen.Count > 3, "it came in pieces");
        Assert.All(seen.Zip(seen.Skip(1)), p => Assert.StartsWith(p.First, p.Second));
        Assert.Equal(reply.Text, seen[^1]);
    }

    [Theory]
    [InlineData("Gemini", "Google refused this key: API key not valid. Please pass a valid API key.")]   // a 400 that is a key
    [InlineData("Mistral", "Mistral refused this key: Unauthorized.")]   // the reason at the top level
    public async Task BadKeyIsRefusedWithTheServersReason(string ai, string refusal)
    {
        Assert.StartsWith(refusal, await ApiConnector.CheckKeyAsync(ai, "wrong-key-0000"));
        var failed = await Assert.ThrowsAsync<AgentException>(() =>
            new ApiConnector(ai, () => "wrong-key-0000").AskAsync("Hello?", "", AgentAccess.None, default));
        Assert.Contains("refused the key", failed.Message);
    }

    /// <summary>J2 on a first run: a bad key is refused with the company's reason and kept nowhere; a good one is kept
    /// and enables Start; Remove in Settings forgets it.</summary>
    [Fact]
    public async Task KeysPageChecksTheKeyAndSettingsRemovesIt()
    {
        await TheApp.Ready();
        var page = new KeysPage(true);
        await TheApp.Run(() => Shell.Current.Navigation.PushModalAsync(page));
        var (entry, start) = await TheApp.Run(() => (TheApp.All<Entry>(page).First(e => e.Placeholder == "Paste your Anthropic key"),
            TheApp.All<Button>(page).First(b => b.Text == "Start a discussion")));
        Assert.False(start.IsEnabled);

        await TheApp.Run(() => { entry.Text = "wrong-key-0000"; entry.SendCompleted(); });
        await TheApp.Settle();
        Assert.Contains(await TheApp.TextsOf(page), t => t.StartsWith("Anthropic refused this key"));
        Assert.Null(await SecureStorage.Default.GetAsync("apikey_Anthropic"));
        Assert.False(start.IsEnabled);

        await TheApp.Run(() => { entry.Text = TheApp.Key; entry.SendCompleted(); });
        await TheApp.Settle();
        Assert.Contains("✓ Claude is ready.", await TheApp.TextsOf(page));
        Assert.True(start.IsEnabled);
        Assert.Equal(["Claude"], await TheApp.Run(() => Engine.ShownNames.ToList()));
        await TheApp.Run(() => start.SendClicked());
        await TheApp.Settle();

        // Settings: Remove, confirmed, forgets the key and Claude leaves.
        var settings = await TheApp.Tab("settings");
        await TheApp.Settle();
        Stubs.Headless.Answer("Remove");
        await TheApp.Run(() => TheApp.All<Button>(settings).First(b => b.Text == "Remove" && b.IsVisible).SendClicked());
        await TheApp.Settle();
        Assert.False(await TheApp.Run(() => Engine.HasKey(Engine.Anthropic)));
        Assert.Empty(await TheApp.Run(() => Engine.ShownNames.ToList()));
        await TheApp.Tab("discussion");
    }
}
