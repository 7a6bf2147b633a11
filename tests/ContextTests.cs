using System.Text.Json.Nodes;
using AltaLix;
using Microsoft.Maui.Controls;
using Stubs;
using SymposiumAI;

namespace Tests;

/// <summary>J11: the standing context, through ContextPage and the discussion's context icon.</summary>
public sealed class ContextTests
{
    /// <summary>
    /// The device-wide note, as plain text.
    /// </summary>
    static string NoteFile => Path.Combine(AppData.Folder, "standing-context.md");

    /// <summary>
    /// The icon's semantic description reports whether suggestions are waiting.
    /// </summary>
    static ToolbarItem Icon(Page page) => page.ToolbarItems.Single(t => t.Text == "Context");

    static async Task<ContextPage> Open(DiscussionPage page)
    {
        await TheApp.Run(() => TheApp.Toolbar(page, "Context"));
        await TheApp.Settle();
        return await TheApp.Run(() => (ContextPage)Shell.Current.CurrentPage);
    }

    static Task<List<Editor>> Editors(ContextPage page) => TheApp.Run(() => TheApp.All<Editor>(page).ToList());

    /// <summary>Sends as the user; the AI's reply as the log keeps it.</summary>
    static async Task<string> Send(string text)
    {
        await TheApp.Run(() => Engine.SendAsync(text, false));
        return await TheApp.Run(() => Engine.Symposium.Messages[^1].Text);
    }

    /// <summary>No device note and no pending suggestion, so other tests' replies stay as they were.</summary>
    static Task Forget() => TheApp.Run(() => Engine.Symposium.Context!.Save("", Engine.Symposium.Context.Pending.Select(p => p.Id).ToList()));

    [Fact]
    public async Task SavedNotesReachTheNextPromptsAndTheDiscussionNoteComesWithTheFirstMessage()
    {
        await TheApp.Ready("Claude");
        await Forget();
        try
        {
            var page = await TheApp.Discussion();
            var context = await Open(page);
            // Before the first message the discussion has no note of its own, so only the device's
            // editor is shown.
            Assert.Contains("Send this discussion's first message, then it can have a note of its own.", await TheApp.TextsOf(context));
            Assert.Single(await Editors(context));
            // Nothing changed: back leaves without asking.
            int asked = Headless.Shown.Count;
            // Back goes through the Shell back button command; the count of shown alerts stays the
            // same, which proves no prompt appeared.
            await TheApp.Run(() => Shell.GetBackButtonBehavior(context).Command.Execute(null));
            await TheApp.Settle();
            Assert.Same(page, await TheApp.Run(() => Shell.Current.CurrentPage));
            Assert.Equal(asked, Headless.Shown.Count);

            context = await Open(page);
            var note = (await Editors(context))[0];
            // The trailing newline is dropped when saved, as the file content below shows.
            await TheApp.Run(() => note.Text = "I'm Ada; our bakery sells rye.\n");
            await TheApp.Press(context, "Save");
            await TheApp.Settle();
            Assert.Same(page, await TheApp.Run(() => Shell.Current.CurrentPage));
            Assert.Equal("I'm Ada; our bakery sells rye.", File.ReadAllText(NoteFile));
            Assert.Contains("Bearing in mind “I'm Ada; our bakery sells rye.”.", await Send("What should we bake for the fair?"));

            // After the first message the discussion has a note of its own, after the device's, kept in its file.
            context = await Open(page);
            var editors = await Editors(context);
            // The second editor is the discussion's own note.
            Assert.Equal(2, editors.Count);
            await TheApp.Run(() => editors[1].Text = "Here the fair is on Sunday.");
            await TheApp.Press(context, "Save");
            await TheApp.Settle();
            var saved = JsonNode.Parse(File.ReadAllText((await TheApp.Run(() => Engine.File))!))!;
            Assert.Equal("Here the fair is on Sunday.", (string?)saved["Context"]);
            // The device note comes first, then the discussion's.
            Assert.Contains("Bearing in mind “I'm Ada; our bakery sells rye.”, then “Here the fair is on Sunday.”.", await Send("How many loaves?"));
        }
        finally { await Forget(); }
    }

    [Fact]
    public async Task SuggestionsWaitUntilApprovedOrRejectedAndSaved()
    {
        await TheApp.Ready("Claude");
        await Forget();
        try
        {
            var page = await TheApp.Discussion();
            var reply = await Send("I run a flower shop in York. I am hiring soon. What should I ask?");
            Assert.StartsWith("[Claude · ", reply);
            // The reply's suggestion marker is removed from the logged text and its statements
            // become pending suggestions.
            Assert.DoesNotContain("[context:", reply);
            var pending = await TheApp.Run(() => Engine.Symposium.Context!.Pending.ToList());
            Assert.Equal(["I run a flower shop in York.", "I am hiring soon."], pending.Select(p => p.Text));
            Assert.All(pending, p => Assert.Equal("Claude", p.From));
            Assert.Equal("Context, suggestions waiting", await TheApp.Run(() => SemanticProperties.GetDescription(Icon(page))));

            var context = await Open(page);
            Assert.Contains("Suggestions from the AIs · 2 to review", await TheApp.TextsOf(context));
            await TheApp.Press(context, "Approve");
            await TheApp.Press(context, "Reject", 1);
            // Approving adds the suggestion to the note's editor, one line each; the second one is
            // rejected.
            Assert.Equal("I run a flower shop in York.\n", (await Editors(context))[0].Text);
            // Leaving with changes asks first; without an answer it stays.
            await TheApp.Run(() => Shell.GetBackButtonBehavior(context).Command.Execute(null));
            await TheApp.Settle();
            Assert.StartsWith("Standing context\nLeave without saving?", Headless.Shown[^1]);
            Assert.Same(context, await TheApp.Run(() => Shell.Current.CurrentPage));
            // Both suggestions are still pending: approvals and rejections take effect only on
            // Save.
            Assert.Equal(2, await TheApp.Run(() => Engine.Symposium.Context!.Pending.Count));

            await TheApp.Press(context, "Save");
            await TheApp.Settle();
            Assert.Equal("I run a flower shop in York.", File.ReadAllText(NoteFile));
            Assert.Empty(await TheApp.Run(() => Engine.Symposium.Context!.Pending));
            // With nothing pending, the icon's description goes back to plain "Context".
            Assert.Equal("Context", await TheApp.Run(() => SemanticProperties.GetDescription(Icon(page))));
            // A statement the note already holds isn't suggested again.
            await Send("I run a flower shop in York. Which flowers last longest?");
            Assert.Empty(await TheApp.Run(() => Engine.Symposium.Context!.Pending));
        }
        finally { await Forget(); }
    }
}
