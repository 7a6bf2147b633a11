/*
 * Checks the Settings option that has two AIs answer through command-line programs on the user's
 * own plan. Setup puts the Programs folder, found relative to this source file, first on PATH,
 * readies both AIs and opens Settings. Teardown restores PATH, switches the option off for every
 * agent and clears both signed-in flags. A flag file per program under HOME marks it signed in,
 * SwitchOn flips a Settings switch and waits for its status line, and Ask switches both on, sends,
 * and returns the messages after the question.
 */
using System.Runtime.CompilerServices;
using AltaLix;
using Microsoft.Maui.Controls;
using SymposiumAI;

namespace Tests;

/// <summary>J5, the subscription part: Claude and GPT asked on the user's own plan through the stand-in `claude` and
/// `codex` programs (stubs/Programs, put first on PATH here), switched on in Settings.</summary>
public sealed class SubscriptionTests : IAsyncLifetime
{
    /// <summary>
    /// CallerFilePath gives this source file's compile-time path, and the Programs folder is found
    /// two levels above it.
    /// </summary>
    static readonly string Programs = Path.GetFullPath(Path.Combine(Here(), "..", "..", "stubs", "Programs"));
    static string Here([CallerFilePath] string file = "") => file;
    /// <summary>
    /// The PATH seen when the instance is built is restored in DisposeAsync; xUnit builds a new
    /// instance for each test.
    /// </summary>
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    static string Flag(string exe) => Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".zenrilio-stub", exe + "-signed-in");
    static void SignedIn(string exe, bool yes)
    {
        // The folder is created first because File.Delete throws on a missing directory, though
        // not on a missing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Flag(exe))!);
        if (yes) File.WriteAllText(Flag(exe), ""); else File.Delete(Flag(exe));
    }

    public async Task InitializeAsync()
    {
        // Prepending lets these programs be found before any installed copies with the same names.
        Environment.SetEnvironmentVariable("PATH", Programs + Path.PathSeparator + _path);
        await TheApp.Ready("Claude", "GPT");
        await TheApp.Tab("settings");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        await TheApp.Run(() => { foreach (var a in Engine.Agents) Engine.SetUsesSubscription(a, false); });
        SignedIn("claude", false);
        SignedIn("codex", false);
    }

    /// <summary>Switches "Ask {ai} on my … plan" on in Settings (off first, so it moves), and waits for its status line.</summary>
    static async Task<string> SwitchOn(string ai)
    {
        var (on, status) = await TheApp.Run(() =>
        {
            // The row is found by its label text: the switch is the row's first child, and the
            // status label is the second child of the row's parent.
            var toggle = TheApp.All<HorizontalStackLayout>(Shell.Current.CurrentPage).First(h => TheApp.Texts(h).Any(t => t.StartsWith($"Ask {ai} on my")));
            return ((Switch)toggle.Children[0], (Label)((Layout)toggle.Parent).Children[1]);
        });
        // The switch goes off then on, so it changes even if it was already on and a new check
        // starts.
        await TheApp.Run(() => { on.IsToggled = false; on.IsToggled = true; });
        // The status line begins with "Checking" until the check finishes.
        await TheApp.Until(() => !status.Text.StartsWith("Checking"), ai + " checked");
        return await TheApp.Run(() => status.Text);
    }

    [Fact]
    public async Task SwitchShowsSignedInHowToSignInOrTheProgramsProblem()
    {
        SignedIn("claude", false);
        Assert.Equal("Claude isn't signed in to your Claude plan. Sign in from Terminal (claude auth login), then come back.", await SwitchOn("Claude"));
        SignedIn("claude", true);
        Assert.StartsWith("Claude is signed in to your Claude plan", await SwitchOn("Claude"));

        // Not there at all.
        var empty = Directory.CreateTempSubdirectory("no-programs-").FullName;
        // A PATH holding only an empty folder means neither program can be found.
        Environment.SetEnvironmentVariable("PATH", empty);
        Assert.Equal("Claude Code isn't installed on this Mac. Install it (brew install --cask claude-code, or npm install -g "
            + "@anthropic-ai/claude-code), then sign in from Terminal (claude auth login).", await SwitchOn("Claude"));

        // There, but not marked as a program.
        File.WriteAllText(Path.Combine(empty, "codex"), "#!/bin/sh\n");
        // A file written this way isn't marked executable, so it is found but can't be run.
        Assert.StartsWith($"Codex is on this Mac ({empty}/codex) but can't be run", await SwitchOn("GPT"));
    }

    /// <summary>Sends as the user with both switched on; returns what each AI said, as speaker, kind, text and model label.</summary>
    static async Task<List<(string Who, MessageKind Kind, string Text, string? Model)>> Ask(string text)
    {
        await SwitchOn("Claude");
        await SwitchOn("GPT");
        // The message count is taken before the send, and Skip(from + 1) then passes over the
        // user's own question.
        int from = await TheApp.Run(() => Engine.Symposium.Messages.Count);
        await TheApp.Run(() => Engine.SendAsync(text, false));
        return await TheApp.Run(() => Engine.Symposium.Messages.Skip(from + 1).Select(m => (m.Speaker, m.Kind, m.Text, Engine.ModelFor(m))).ToList());
    }

    [Fact]
    public async Task WithItOnClaudeAnswersThroughClaudeCodeStreamedAndGptThroughCodex()
    {
        SignedIn("claude", true);
        SignedIn("codex", true);
        var seen = new List<(string, string)>();
        // The lock guards the list while the engine raises Streamed.
        void Streamed(Agent a, string text) { lock (seen) seen.Add((a.Name, text)); }
        await TheApp.Run(() => Engine.Symposium.Streamed += Streamed);
        var said = await Ask("Which database suits a small bookshop?");
        // The handler is removed so later sends aren't recorded.
        await TheApp.Run(() => Engine.Symposium.Streamed -= Streamed);

        // Each answer ends by naming the folder it worked in, which is the app data folder's name.
        var folder = $"(Working in {Path.GetFileName(AppData.Folder)}.)";
        Assert.Equal(["Claude", "GPT"], said.Select(m => m.Who));
        Assert.Equal(("[Claude Code · claude-sonnet-4-5-20250929] On “Which database suits a small bookshop?”: what matters most here is "
            + "database, bookshop, which. " + folder, "Claude Sonnet 4.5"), (said[0].Text, said[0].Model));
        Assert.Equal(("[Codex · gpt-5-codex] On “Which database suits a small bookshop?”: what matters most here is database, bookshop, "
            + "which. " + folder, "GPT-5"), (said[1].Text, said[1].Model));
        // Claude's came in growing pieces as the program wrote them; GPT's whole, when Codex was done.
        var pieces = seen.Where(s => s.Item1 == "Claude").Select(s => s.Item2).ToList();
        Assert.True(pieces.Count > 3);
        // Each piece is a prefix of the next, and the last one equals the final message, so the
        // answer grew in place.
        Assert.All(pieces.Zip(pieces.Skip(1)), p => Assert.StartsWith(p.First, p.Second));
        Assert.Equal(said[0].Text, pieces[^1]);
        // The second AI raised no Streamed pieces, because its answer came whole.
        Assert.DoesNotContain(seen, s => s.Item1 == "GPT");
    }

    [Fact]
    public async Task SignedOutProgramSaysHowToSignIn()
    {
        SignedIn("claude", false);
        SignedIn("codex", false);
        var said = await Ask("Hello?");
        // Both answers are errors, and each joins the program's own output with advice on how to
        // sign in.
        Assert.Equal([MessageKind.Error, MessageKind.Error], said.Select(m => m.Kind));
        Assert.Equal("Claude Code couldn't answer: Invalid API key · Please run /login. If it isn't signed in to your plan, sign in "
            + "from Terminal (claude auth login); otherwise try again.", said[0].Text);
        Assert.Equal("Codex couldn't answer: ERROR: Not signed in to ChatGPT. Run codex login. If it isn't signed in to your plan, "
            + "sign in from Terminal (codex login); otherwise try again.", said[1].Text);
    }
}
