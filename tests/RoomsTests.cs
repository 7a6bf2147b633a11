/*
 * Drives the rooms feature end to end through the UI. Helpers open the rooms sheet as the newest
 * modal by tapping the room pill, tap its cards by their accessibility description, type and send
 * on the discussion page, and read a room's transcript from the engine. Each test first readies
 * the app with its AIs, then changes rooms through the sheet or the engine. It then checks which
 * AIs each room holds, which room is current, which messages landed where, and what a reload from
 * the saved file gives back.
 */
using System.Text.Json.Nodes;
using AltaLix;
using Microsoft.Maui.Controls;
using Stubs;
using SymposiumAI;

namespace Tests;

/// <summary>J8: rooms, through RoomsPage (opened from the room pill) and DiscussionPage, against the stand-in server.</summary>
public sealed class RoomsTests
{
    /// <summary>Taps the room pill and returns the rooms sheet.</summary>
    static async Task<RoomsPage> Sheet(DiscussionPage page)
    {
        // The pill is found by the prefix of its semantic description, so changing the "Room: "
        // wording breaks every rooms test; First throws if no pill is shown.
        await TheApp.Run(() => Headless.Tap(TheApp.All<Border>(page).First(b => SemanticProperties.GetDescription(b)?.StartsWith("Room: ") == true)));
        await TheApp.Settle();
        // The sheet is taken to be the top modal, and the cast throws if anything else was pushed
        // over it.
        return await TheApp.Run(() => (RoomsPage)Shell.Current.Navigation.ModalStack[^1]);
    }

    /// <summary>Taps the sheet's card whose description starts with <paramref name="text"/>.</summary>
    static async Task Tap(Page sheet, string text)
    {
        // This is a prefix match with First, so when two cards share a prefix, the earlier one in
        // the tree is tapped.
        await TheApp.Run(() => Headless.Tap(TheApp.All<Border>(sheet).First(b => SemanticProperties.GetDescription(b)?.StartsWith(text) == true)));
        await TheApp.Settle();
    }

    /// <summary>Types and sends on the page, and waits for the answers.</summary>
    static async Task Type(DiscussionPage page, string text)
    {
        await TheApp.Run(() =>
        {
            // The text is set and Send is invoked inside one Run, so the send reads the new text
            // without any keyboard events.
            TheApp.All<Editor>(page).First(e => e.Placeholder?.StartsWith("Message") == true).Text = text;
            TheApp.All<ImageButton>(page).First(b => SemanticProperties.GetDescription(b) == "Send").SendClicked();
        });
        // This waits on the engine's Busy flag rather than on the UI, so every answer is in
        // Messages before the caller reads them.
        await TheApp.Until(() => !Engine.Symposium.Busy, "the answers");
        await TheApp.Settle();
    }

    /// <summary>
    /// Chat messages give only their speaker and other kinds give their text, so a question and one
    /// answer read as [question, AI name].
    /// </summary>
    static Task<List<string>> Said(string room) => TheApp.Run(() =>
        Engine.Symposium.Messages.Where(m => m.Room == room).Select(m => m.Kind == MessageKind.Chat ? m.Speaker : m.Text).ToList());

    [Fact]
    public async Task ANewRoomWithOneAiIsAnsweredOnlyThereAndOnlyOnWhatWasSaidThere()
    {
        await TheApp.Ready("Claude", "GPT");
        // This is switched on before anything is sent, so the NothingNew check on the room's
        // answer below has something to detect.
        await TheApp.Run(() => Engine.SetNothingToAdd(true));
        var page = await TheApp.Discussion();
        const string Q = "Which colour suits a bakery sign?";
        await Type(page, Q);

        var sheet = await Sheet(page);
        await Tap(sheet, "New room…");
        // Choosing an AI that isn't chosen yet puts it in the new room, and the asserts below show
        // it also leaves the main room.
        await Tap(sheet, "Claude, not chosen");
        await TheApp.Run(() =>
        {
            // The name is padded with spaces, and the assert on Name shows the sheet trims them.
            TheApp.All<Entry>(sheet).Single().Text = "  Signs ";
            TheApp.All<Button>(sheet).First(b => b.Text == "Open room").SendClicked();
        });
        await TheApp.Settle();
        // Opening the room makes it current, so CurrentRoom is how the test finds it.
        var room = await TheApp.Run(() => Engine.Symposium.GetRoom(Engine.Symposium.CurrentRoom)!);
        Assert.Equal("Signs", room.Name);
        Assert.Equal(["Claude"], room.Ais);
        Assert.Equal(["GPT"], await TheApp.Run(() => Engine.Symposium.GetRoom(Symposium.MainRoom)!.Ais.ToList()));

        // The same question again: the main room's answers aren't in Claude's prompt here, so it answers anew.
        await Type(page, Q);
        var rows = await TheApp.Rows(page);
        // The room's transcript holds only the question sent there and the one AI's answer.
        Assert.Equal([Q, "Claude"], await Said(room.Id));
        Assert.False(Symposium.NothingNew(rows[^1].Text));
        // The page shows only the current room's two rows, although the main room holds three
        // messages.
        Assert.Equal(2, rows.Count);
        Assert.Equal([Q, "Claude", "GPT"], await Said(Symposium.MainRoom));

        // An AI whose key is added now, after the sheet listed the rooms, joins the main room.
        await TheApp.Run(async () => Assert.Null(await Engine.AddKeyAsync(Engine.Vendors.Single(v => v.AiName == "Gemini"), TheApp.Key)));
        // AddKeyAsync gives null when it succeeds, and the new AI is added to the main room after
        // the one already there.
        Assert.Equal(["GPT", "Gemini"], await TheApp.Run(() => Engine.Symposium.GetRoom(Symposium.MainRoom)!.Ais.ToList()));
    }

    [Fact]
    public async Task SeparateGivesOneRoomPerAiAndSendToEachRoomHasEachAnswered()
    {
        await TheApp.Ready("Claude", "GPT");
        var page = await TheApp.Discussion();
        // Separate gives each ready AI a room of its own, so two AIs give two open rooms, and the
        // first becomes current.
        await Tap(await Sheet(page), "Separate: each AI on its own");
        var open = await TheApp.Run(() => Engine.Symposium.Rooms.Open.ToList());
        Assert.Equal([["Claude"], ["GPT"]], open.Select(r => r.Ais.ToList()));
        // The rooms made by one Separate tap all carry the same Group.
        Assert.Single(open.Select(r => r.Group).Distinct());
        Assert.Equal(open[0].Id, await TheApp.Run(() => Engine.Symposium.CurrentRoom));
        // The pattern checks in one expression that the switch is on and that its container is
        // visible.
        Assert.True(await TheApp.Run(() => TheApp.All<Switch>(page).Single(s => SemanticProperties.GetDescription(s) == "Send to each room")
            is { IsToggled: true, Parent: VisualElement { IsVisible: true } }));

        await Type(page, "How long should a first date last?");
        Assert.Equal(["How long should a first date last?", "Claude"], await Said(open[0].Id));
        Assert.Equal(["How long should a first date last?", "GPT"], await Said(open[1].Id));
        // With send to each room on, the message reaches every open room, and the main room stays
        // empty.
        Assert.Empty(await Said(Symposium.MainRoom));
    }

    [Fact]
    public async Task CloseTakesYouAndItsAiBackToTheMainRoomAndTogetherClosesTheRest()
    {
        await TheApp.Ready("Claude", "GPT");
        var page = await TheApp.Discussion();
        await Tap(await Sheet(page), "Separate: each AI on its own");
        await Type(page, "Is tea better than coffee?");

        var sheet = await Sheet(page);
        // The answer is set before the Close tap, so the confirmation it raises is accepted with
        // "Close room".
        Headless.Answer("Close room");
        // Close is the button inside the current room's card, found by its "you're here"
        // description.
        await TheApp.Run(() => TheApp.All<Button>(TheApp.All<Border>(sheet).First(b => SemanticProperties.GetDescription(b)!.StartsWith("Claude, you're here")))
            .Single(b => b.Text == "Close").SendClicked());
        await TheApp.Settle();
        Assert.Contains("What was said there stays there, and Claude goes back to the main room.", Headless.Shown[^1]);
        Assert.Equal(Symposium.MainRoom, await TheApp.Run(() => Engine.Symposium.CurrentRoom));
        Assert.Equal(["Claude"], await TheApp.Run(() => Engine.Symposium.GetRoom(Symposium.MainRoom)!.Ais.ToList()));
        // A closed room keeps its messages; Rooms.All with the shown names includes closed rooms,
        // which are picked out by Closed.
        Assert.Equal(["Is tea better than coffee?", "Claude"], await Said(await TheApp.Run(() => Engine.Symposium.Rooms.All(Engine.ShownNames).First(r => r.Closed).Id)));
        // Back in the main room the page is empty, because the question only went into the
        // separate rooms.
        Assert.Empty(await TheApp.Rows(page));

        await Tap(await Sheet(page), "Everyone together");
        // Everyone together closes the remaining open room and returns both AIs to the main room.
        Assert.Empty(await TheApp.Run(() => Engine.Symposium.Rooms.Open.ToList()));
        Assert.Equal(["Claude", "GPT"], await TheApp.Run(() => Engine.Symposium.GetRoom(Symposium.MainRoom)!.Ais.ToList()));
    }

    [Fact]
    public async Task AMessageSharedIntoAnotherRoomAppearsThereAndRoomsComeBackWithTheDiscussion()
    {
        await TheApp.Ready("Claude", "GPT");
        var page = await TheApp.Discussion();
        // The @-mention addresses the second AI, and its answer, the page's last row, is kept to
        // be shared later.
        await Type(page, "@GPT Which city has the best trams?");
        var reply = (await TheApp.Rows(page))[^1];
        await Tap(await Sheet(page), "Separate: each AI on its own");
        // After Separate the current room belongs to the first AI, and ShareTargets leaves it out,
        // listing only the main room and the other AI's room.
        var (claude, targets) = await TheApp.Run(() => (Engine.Symposium.CurrentRoom, MessageCell.ShareTargets!()));
        Assert.Equal(["Main room", "GPT"], targets.Select(t => t.Title));

        // The action string "into:" followed by a room id shares the message into that room.
        await TheApp.Run(() => MessageCell.Act!(reply, "into:" + claude));
        await TheApp.Settle();
        Assert.Contains("Shared into \"Claude\".", Headless.Shown[^1]);
        var rows = await TheApp.Rows(page);
        // The shared copy is the room's only row, headed by its origin room and speaker in
        // italics, and the next asserts show it holds the reply and counts as the user's.
        Assert.StartsWith("*Shared from “Main room” · GPT:*", Assert.Single(rows).Text);
        Assert.Contains(reply.Text, rows[0].Text);
        Assert.True(await TheApp.Run(() => Engine.IsMine(rows[0].Who)));

        // This rebuilds the discussion from its saved file, so rooms, the current room and the
        // shared message must all have been written there.
        var back = await TheApp.Run(() => Symposium.FromJson(JsonNode.Parse(File.ReadAllText(Engine.File!))!.AsObject(), null));
        Assert.Equal(claude, back.CurrentRoom);
        // Rooms.All lists the main room first, then one room per AI in the order given.
        Assert.Equal(["Main room", "Claude", "GPT"], back.Rooms.All(["Claude", "GPT"]).Select(r => r.Name));
        Assert.Equal(["Claude"], back.GetRoom(claude)!.Ais);
        Assert.Equal(rows[0].Text, back.Messages.Last(m => m.Room == claude).Text);
    }

    [Fact]
    public async Task AChangeWhileTheAisAreAnsweringIsRefusedWithItsReason()
    {
        await TheApp.Ready("Claude", "GPT");
        var page = await TheApp.Discussion();
        // Slow keeps the send running while the sheet is used, and the using block ends that
        // before the final check.
        using (TheApp.Slow(50))
        {
            // The send isn't awaited here, so the sheet is opened and tapped while the AIs are
            // still answering.
            var sending = TheApp.Run(() => Engine.SendAsync("What makes a good museum?", false));
            var sheet = await Sheet(page);
            await Tap(sheet, "Separate: each AI on its own");
            Assert.Contains("The rooms can't change while the AIs are answering: wait for them to finish, or Stop, first.", Headless.Shown[^1]);
            Assert.Empty(await TheApp.Run(() => Engine.Symposium.Rooms.Open.ToList()));
            // The sheet is closed before the send is awaited.
            await TheApp.Run(() => sheet.Navigation.PopModalAsync());
            await sending;
        }
        // ChangeRooms gives the refusal text as its result, and closing the main room is refused
        // even when no AI is answering.
        Assert.Equal("The main room stays open.", await TheApp.Run(() => Engine.ChangeRooms(() => Engine.Symposium.CloseRoom(Symposium.MainRoom))));
    }
}
