/*
 * Drives the discussion engine and its page on the app's main thread, and checks how a round of AI
 * replies unfolds. The tests cover who answers and in what order, how hand-offs and repeated
 * questions are handled, how stopping works, how a failure is reported and asked again, and that
 * each message is saved. Every engine or UI access goes through TheApp.Run, and each test begins
 * with TheApp.Ready naming the AIs it needs. Tests that change shared engine settings (rotation,
 * hand-off limit, nothing-to-add) set them back at the end, because later tests start from the
 * same engine.
 */
using AltaLix;
using Microsoft.Maui.Controls;
using Stubs;
using SymposiumAI;

namespace Tests;

/// <summary>J3/J4: the discussion's turns, through DiscussionPage and the engine, against the stand-in server.</summary>
public sealed class DiscussionTests
{
    /// <summary>Sends as the user and returns what followed the message: AI replies by name, others as "Kind:text".</summary>
    static async Task<List<string>> Send(string text)
    {
        // The count before sending is the index the user's own message will take, so skipping one
        // past it leaves only what came after. With 4 messages already, the user's message lands
        // at index 4 and the result starts at index 5.
        int from = await TheApp.Run(() => Engine.Symposium.Messages.Count);
        await TheApp.Run(() => Engine.SendAsync(text, false));
        return await TheApp.Run(() => Engine.Symposium.Messages.Skip(from + 1)
            .Select(m => m.Kind == MessageKind.Chat ? m.Speaker : $"{m.Kind}:{m.Text}").ToList());
    }

    /// <summary>
    /// Types into the Message editor and taps Send as a user would, then watches the rows the page
    /// shows rather than the engine's log.
    /// </summary>
    [Fact]
    public async Task TypedMessageIsAnsweredInTurnOnThePageAndSaved()
    {
        await TheApp.Ready("Claude", "GPT");
        // Rotation is on, and the waits below expect the first-listed AI to write first and the
        // second after it.
        await TheApp.Run(() => Engine.SetRotateFirst(true));
        var page = await TheApp.Discussion();
        var rows = await TheApp.Rows(page);
        using (TheApp.Slow(20))
        {
            await TheApp.Run(() =>
            {
                TheApp.All<Editor>(page).First(e => e.Placeholder == "Message").Text = "How should a small team plan its week?";
                TheApp.All<ImageButton>(page).First(b => SemanticProperties.GetDescription(b) == "Send").SendClicked();
            });
            // Each reply grows in a live row under "X is writing…", then stays as the message.
            await TheApp.Until(() => TheApp.Texts(page).Contains("Claude is writing…") && rows.Any(r => r is { Live: true, Who: "Claude", Text.Length: > 0 }), "Claude writing");
            await TheApp.Until(() => TheApp.Texts(page).Contains("GPT is writing…") && rows.Any(r => r is { Live: true, Who: "GPT", Text.Length: > 0 }), "GPT writing");
            // The round is over when the engine is no longer busy and there are three rows (the
            // user's message and one per AI), none still live.
            await TheApp.Until(() => !Engine.Symposium.Busy && rows.Count == 3 && !rows.Any(r => r.Live), "the end of the round");
        }
        Assert.Equal([await TheApp.Run(() => Engine.Symposium.UserName), "Claude", "GPT"], rows.Select(r => r.Who));
        Assert.Equal([MessageKind.Human, MessageKind.Chat, MessageKind.Chat], rows.Select(r => r.Kind));
        // A reply begins with the speaker and model in brackets, then quotes the question.
        Assert.StartsWith("[GPT · ", rows[2].Text);
        Assert.Contains("On “How should a small team plan its week?”", rows[2].Text);
        // Once the round is over, the element holding the "is writing…" label is hidden.
        Assert.False(await TheApp.Run(() => TheApp.All<Label>(page).First(l => l.Text?.EndsWith("is writing…") == true).Parent is VisualElement { IsVisible: true }));

        // Saved as soon as it was sent, and after each message: the file holds all three.
        var file = await TheApp.Run(() => Engine.File);
        // The file is named after the first message, with .json added.
        Assert.Equal("How should a small team plan its week?.json", Path.GetFileName(file));
        var saved = await TheApp.Run(() => Engine.SavedDiscussions().Single(d => d.File == file));
        // Three counts the user's message and both replies.
        Assert.Equal(3, saved.Messages);
        Assert.Contains(rows[2].Text, saved.All);
    }

    /// <summary>The controls mark and change the open discussion's posture, the one its AIs are asked with.</summary>
    [Fact]
    public async Task TheControlsShowAndChangeTheOpenDiscussionsPosture()
    {
        await TheApp.Ready("Claude");
        await TheApp.Run(() => Engine.SetPosture("balanced"));
        await Send("Is tea better than coffee?");
        var file = await TheApp.Run(() => Engine.File);
        await TheApp.Run(() => { Engine.NewDiscussion(); Engine.SetPosture("critical"); Engine.Reopen(file); });
        var controls = await TheApp.Run(() => new ControlsPage());
        var critical = await TheApp.Run(() => TheApp.All<Border>(controls).Single(b => SemanticProperties.GetDescription(b) == "Critical"));
        Assert.True(await TheApp.Run(() => TheApp.All<Border>(controls).Any(b => SemanticProperties.GetDescription(b) == "Balanced, chosen")));
        await TheApp.Run(() => Headless.Tap(critical));
        Assert.Equal("critical", await TheApp.Run(() => Engine.Symposium.Posture));
    }

    /// <summary>
    /// Mentions pick who answers and in what order; without mentions, the rotation setting decides
    /// the order of the round.
    /// </summary>
    [Fact]
    public async Task MentionsChooseWhoAnswersInTheirOrderElseTheFirstRotates()
    {
        await TheApp.Ready("Claude", "GPT", "Gemini");
        await TheApp.Run(() => Engine.SetRotateFirst(true));
        // Only the two mentioned AIs answer, in the order they were written, even though the
        // second-mentioned one comes first in the list.
        Assert.Equal(["GPT", "Claude"], await Send("@GPT @Claude which database suits a bookshop?"));
        // @all brings in all three, and with rotation on the expected order is not the listed one.
        Assert.Equal(["GPT", "Gemini", "Claude"], await Send("@all how should it be backed up?"));
        await TheApp.Run(() => Engine.SetRotateFirst(false));
        // With rotation off and no mention, every AI answers in the order passed to Ready.
        Assert.Equal(["Claude", "GPT", "Gemini"], await Send("What would it cost?"));
        // Rotation is turned back on for later tests.
        await TheApp.Run(() => Engine.SetRotateFirst(true));
    }

    [Fact]
    public async Task HandOffsStopAtTheTrialCapOfThree()
    {
        await TheApp.Ready("Claude", "GPT");
        // The limit is set to 10, yet four replies come back: the mentioned AI plus three
        // hand-offs, so the trial's cap of three wins over the setting.
        await TheApp.Run(() => Engine.SetHandOffLimit(10));
        const string Relay = "@Claude pass the floor to GPT, then hand it to Claude.";
        Assert.Equal(["Claude", "GPT", "Claude", "GPT"], await Send(Relay));
        var last = await TheApp.Run(() => Engine.Symposium.Messages[^1].Text);
        // The last reply holds no line that starts with a mention, so it hands the floor to
        // nobody.
        Assert.DoesNotContain("\n@", last);

        await TheApp.Run(() => Engine.SetHandOffLimit(0));
        // With a limit of 0, only the mentioned AI answers and the hand-off in the request is not
        // followed.
        Assert.Equal(["Claude"], await Send(Relay));
        // The limit goes back to 3 for later tests.
        await TheApp.Run(() => Engine.SetHandOffLimit(3));
    }

    [Fact]
    public async Task ARepeatedQuestionGetsNothingToAddOnlyWhileThatIsOn()
    {
        await TheApp.Ready("Claude", "GPT");
        // With the option on, the repeated question still gets a reply from both AIs, but both are
        // the kind Symposium.NothingNew recognises.
        await TheApp.Run(() => Engine.SetNothingToAdd(true));
        const string Question = "Which laptop suits travelling writers?";
        await Send(Question);
        var again = await Send(Question);
        Assert.Equal(2, again.Count);
        Assert.All(await TheApp.Run(() => Engine.Symposium.Messages.TakeLast(2).ToList()), m => Assert.True(Symposium.NothingNew(m.Text)));
        await TheApp.Run(() => Engine.SetNothingToAdd(false));
        // With the option off, the same question gets full answers again, none of them recognised
        // as nothing new.
        await Send(Question);
        Assert.All(await TheApp.Run(() => Engine.Symposium.Messages.TakeLast(2).ToList()), m => Assert.False(Symposium.NothingNew(m.Text)));
        await TheApp.Run(() => Engine.SetNothingToAdd(true));
    }

    [Fact]
    public async Task StopAfterThisOneLetsItFinishAndStopCutsItShort()
    {
        await TheApp.Ready("Claude", "GPT");
        // Rotation is off so that the first-listed AI answers first and the waits below can name
        // it.
        await TheApp.Run(() => Engine.SetRotateFirst(false));
        var page = await TheApp.Discussion();
        using (TheApp.Slow(30))
        {
            // The send is started without being awaited, so the buttons can be pressed while the
            // round is under way.
            var sending = TheApp.Run(() => Engine.SendAsync("What is a fair way to split chores?", false));
            await TheApp.Until(() => Engine.Live is { Agent.Name: "Claude" }, "Claude writing");
            // "Stop after this one" lets the current reply finish and asks no further AI.
            await TheApp.Run(() => TheApp.All<Button>(page).First(b => b.Text == "Stop after this one").SendClicked());
            await sending;
            var log = await TheApp.Run(() => Engine.Symposium.Messages.ToList());
            Assert.Equal("Claude", log[^1].Speaker);
            // The whole reply is kept, and the message before it is the user's, so the second AI
            // never spoke.
            Assert.EndsWith("chores, split.", log[^1].Text);
            Assert.Equal(MessageKind.Human, log[^2].Kind);

            sending = TheApp.Run(() => Engine.SendAsync("And who cooks on weekdays?", false));
            // The wait needs some streamed text, so Stop interrupts a reply that is in progress.
            await TheApp.Until(() => Engine.Live is { Agent.Name: "Claude", Text.Length: > 0 }, "Claude writing");
            // Stop cuts the reply short: the partial text stays as a chat message without its
            // final words, a note saying who was stopped follows it, and the engine is no longer
            // busy.
            await TheApp.Run(() => TheApp.All<ImageButton>(page).First(b => SemanticProperties.GetDescription(b) == "Stop").SendClicked());
            await sending;
            log = await TheApp.Run(() => Engine.Symposium.Messages.ToList());
            Assert.Equal("You stopped Claude.", log[^1].Text);
            Assert.Equal(MessageKind.Chat, log[^2].Kind);
            Assert.DoesNotContain("weekdays, cooks.", log[^2].Text);
            Assert.False(await TheApp.Run(() => Engine.Symposium.Busy));
        }
    }

    [Fact]
    public async Task AFailedAnswerSaysWhyAndCanBeAskedAgain()
    {
        await TheApp.Ready("Claude", "GPT");
        var page = await TheApp.Discussion();
        // The API base is pointed at port 1 on loopback, where the expected error shows the
        // connection failing; the finally block restores the saved value even if sending throws.
        var server = Environment.GetEnvironmentVariable("ZENRILIO_API_BASE");
        Environment.SetEnvironmentVariable("ZENRILIO_API_BASE", "http://127.0.0.1:1");
        List<string> replies;
        try { replies = await Send("@Claude what should I read next, as @GPT said?"); }
        finally { Environment.SetEnvironmentVariable("ZENRILIO_API_BASE", server); }
        // A single row comes back, an error naming the service that couldn't be reached.
        Assert.StartsWith("Error:Couldn't reach Anthropic (api.anthropic.com)", Assert.Single(replies));

        // "Ask Claude again" from the failed row's menu: only the tags at the front are swapped.
        var rows = await TheApp.Rows(page);
        await TheApp.Until(() => rows.Any(r => r.Kind == MessageKind.Error), "the error row");
        // MessageCell.Act runs a row-menu action; "again" on the error row sends the question
        // anew.
        await TheApp.Run(() => MessageCell.Act!(rows.Last(r => r.Kind == MessageKind.Error), "again"));
        var log = await TheApp.Run(() => Engine.Symposium.Messages.ToList());
        // The resent message keeps the mention inside the text unchanged, and the reply after it
        // is a chat message from the AI mentioned at the front.
        Assert.Equal("@Claude what should I read next, as @GPT said?", log[^2].Text);
        Assert.Equal(("Claude", MessageKind.Chat), (log[^1].Speaker, log[^1].Kind));
    }
}
