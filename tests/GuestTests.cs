/*
 * Plays a guest's browser against the app's local sharing server. Each test opens the Invite page
 * from the discussion, joins with the shown code over HTTP, and checks what the guest can say,
 * send and read, and how the host removes or forgets devices. The constructor makes the server
 * advertise a loopback address so the test's HttpClient can reach it. OpenInviteAsync first stops
 * any sharing and closes modals left open by an earlier test, and each test ends by tapping Stop
 * sharing. A joined guest's requests carry the key returned by /join in an X-Key header.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AltaLix;
using Microsoft.Maui.Controls;
using Stubs;
using SymposiumAI;

namespace Tests;

/// <summary>J14: guests on the same network, through the Invite page and a browser's requests on loopback.</summary>
public sealed class GuestTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this runs before every test; it is why the
    /// advertised address begins with 127.0.0.1.
    /// </summary>
    public GuestTests() => Environment.SetEnvironmentVariable("ZENRILIO_SHARE_ADDRESS", "127.0.0.1");

    static async Task<(DiscussionPage, InvitePage)> OpenInviteAsync()
    {
        // A failed test before may have left the invite open.
        await TheApp.Run(async () => { await Engine.StopSharingAsync(); while (Shell.Current.Navigation.ModalStack.Count > 0) await Shell.Current.Navigation.PopModalAsync(); });
        var discussion = await TheApp.Run(() => (DiscussionPage)Shell.Current.CurrentPage);
        // The invite control is the Border whose accessibility description starts with Invite.
        await TheApp.Run(() => Headless.Tap(TheApp.All<Border>(discussion).First(b => SemanticProperties.GetDescription(b)?.StartsWith("Invite") == true)));
        await TheApp.Settle();
        // After the tap has settled, the invite page is the topmost modal.
        return (discussion, await TheApp.Run(() => (InvitePage)Shell.Current.Navigation.ModalStack[^1]));
    }

    /// <summary>
    /// Taps the Border whose accessibility description equals the action's label exactly; First
    /// throws if none matches.
    /// </summary>
    static Task TapAsync(Page page, string action) =>
        TheApp.Run(() => Headless.Tap(TheApp.All<Border>(page).First(b => SemanticProperties.GetDescription(b) == action)));

    static async Task<HttpClient> JoinAsync(string code, string name = "Ana")
    {
        // The host must already be sharing, since the client is aimed at the address it
        // advertises.
        var web = new HttpClient { BaseAddress = new Uri(Engine.Host!.Address) };
        var joined = await web.PostAsJsonAsync("/join", new { code, name });
        Assert.Equal(HttpStatusCode.OK, joined.StatusCode);
        // The /join response is JSON with a key property; sending it as X-Key on every later
        // request identifies the device.
        web.DefaultRequestHeaders.Add("X-Key", JsonDocument.Parse(await joined.Content.ReadAsStringAsync()).RootElement.GetProperty("key").GetString());
        return web;
    }

    [Fact]
    public async Task GuestJoinsTalksSendsAFileAndIsRemoved()
    {
        await TheApp.Ready("Claude");
        var (discussion, invite) = await OpenInviteAsync();
        var (address, code) = await TheApp.Run(() => (Engine.Host!.Address, Engine.Host.Code));
        Assert.StartsWith("http://127.0.0.1:", address);
        var texts = await TheApp.TextsOf(invite);
        Assert.Contains(address, texts);
        // The code is shown split after its third character, so a code of 123456 appears as "123
        // 456".
        Assert.Contains($"{code[..3]} {code[3..]}", texts);
        Assert.True(await TheApp.Run(() => TheApp.All<Image>(invite).Any(i => i.Source is not null)), "the QR code");

        // The page, a wrong code refused, the right one lets Ana in.
        var web = new HttpClient { BaseAddress = new Uri(address) };
        Assert.Contains("Type the code", await web.GetStringAsync("/"));
        // The wrong code is 000000 unless that happens to be the real code, in which case 1 is
        // sent, so the code is always wrong.
        Assert.Equal(HttpStatusCode.Forbidden, (await web.PostAsJsonAsync("/join", new { code = code == "000000" ? "1" : "000000", name = "Ana" })).StatusCode);
        var ana = await JoinAsync(code);
        await TheApp.Settle();
        // The guest's name and the on-the-page marker must both appear among the invite page's
        // texts.
        Assert.Superset(new HashSet<string> { "Ana", "On the page now" }, (await TheApp.TextsOf(invite)).ToHashSet());
        // The discussion page shows how many guests are present.
        Assert.Contains("1 here", await TheApp.TextsOf(discussion));

        // Ana's message joins the discussion as hers, is answered, and she sees both.
        Assert.True((await ana.PostAsync("/say", new StringContent("Which database suits a small bookshop?"))).IsSuccessStatusCode);
        var all = await TheApp.Rows(discussion);
        // The wait skips every row before the guest's first one, so only an AI reply that comes
        // after it counts.
        await TheApp.Until(() => all.SkipWhile(r => r.Who != "Ana").Any(r => r.Who == "Claude"), "Ana answered");
        var rows = await TheApp.Run(() => all.ToList());
        var said = rows.FindIndex(r => r.Who == "Ana" && r.Kind == MessageKind.Human);
        // The guest's message is logged as a human message, but the name is not treated as the
        // host's own.
        Assert.True(said >= 0 && !Engine.IsMine("Ana"));
        Assert.Contains(rows.Skip(said), r => r.Kind == MessageKind.Chat && r.Who == "Claude");
        // since=0 asks for the state from the beginning, so both the question and the reply's
        // speaker appear in it.
        var state = await ana.GetStringAsync("/state?since=0");
        Assert.Contains("small bookshop", state);
        Assert.Contains("\"Claude\"", state);

        // Her file goes to the host, who adds it.
        Headless.Answer("Add to the discussion");
        // The upload is answered with 202 Accepted, and the test then waits for a row that names
        // the file.
        Assert.Equal(HttpStatusCode.Accepted, (await ana.PostAsync("/file?name=notes.txt", new ByteArrayContent("Opening hours: 9-5"u8.ToArray()))).StatusCode);
        await TheApp.Until(() => all.Any(r => r.Who == "Ana" && r.Text.Contains("notes.txt")), "Ana's file added");
        // The prompt gives the size as 1 KB for these 18 bytes.
        Assert.Contains(Headless.Shown, s => s.StartsWith("Ana sent notes.txt (1 KB)"));
        var shared = await TheApp.Run(() => all.Last(r => r.Who == "Ana"));
        // Attach.Links parses the attachment links out of the row text; exactly one file is
        // expected, and its stored copy under AttachmentsFolder holds the bytes that were sent.
        var file = Assert.Single(Attach.Links(shared.Text).Files);
        Assert.Equal("Opening hours: 9-5", File.ReadAllText(Path.Combine(Engine.AttachmentsFolder, file.File)));

        // Remove: her page closes, her device is refused, the code changes.
        Headless.Answer("Remove");
        // The confirmation is preset to Remove before the button is clicked.
        await TheApp.Run(() => TheApp.All<Button>(invite).First(b => b.Text == "Remove").SendClicked());
        await TheApp.Settle();
        // After removal the guest's key is refused with 403, the join code is replaced, and the
        // invite page shows that nobody has joined.
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.GetAsync("/state")).StatusCode);
        Assert.NotEqual(code, Engine.Host!.Code);
        Assert.Contains("Nobody has joined yet.", await TheApp.TextsOf(invite));

        await TapAsync(invite, "Stop sharing");
        await TheApp.Settle();
        // Stopping clears Engine.Host, closes every modal and shuts the listener, so even a plain
        // page request fails to connect.
        Assert.Null(Engine.Host);
        Assert.Empty(await TheApp.Run(() => Shell.Current.Navigation.ModalStack.ToList()));
        await Assert.ThrowsAsync<HttpRequestException>(() => web.GetAsync("/"));
    }

    [Fact]
    public async Task DeviceIsRememberedUntilForgottenAndWrongCodesChangeTheCode()
    {
        await TheApp.Ready("Claude");
        var (_, invite) = await OpenInviteAsync();
        // The guest joins and sharing stops; the device's key is then checked once sharing starts
        // again.
        var ana = await JoinAsync(Engine.Host!.Code);
        await TapAsync(invite, "Stop sharing");
        await TheApp.Settle();

        // Shared again: Ana's device needs no code, until every device is forgotten.
        (_, invite) = await OpenInviteAsync();
        var code = Engine.Host!.Code;
        // The key from the earlier session works on the new one with no code.
        Assert.True((await ana.GetAsync("/state")).IsSuccessStatusCode);
        Headless.Answer("Forget");
        // "Forget all devices", confirmed, revokes every key and replaces the code.
        await TapAsync(invite, "Forget all devices");
        await TheApp.Settle();
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.GetAsync("/state")).StatusCode);
        // The left argument is read before the assignment runs, so this compares the old code with
        // the new one and keeps the new one in code for the checks below.
        Assert.NotEqual(code, code = Engine.Host!.Code);

        // A name taken by the host or an AI is refused; ten wrong codes, and the code changes.
        var web = new HttpClient { BaseAddress = new Uri(Engine.Host.Address) };
        // With the right code, a name that matches an AI's except for letter case is rejected with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await web.PostAsJsonAsync("/join", new { code, name = "claude" })).StatusCode);
        // Ten failed joins in a row; afterwards the code must be different.
        for (int i = 0; i < 10; i++)
            await web.PostAsJsonAsync("/join", new { code = "x", name = "Bo" });
        Assert.NotEqual(code, Engine.Host.Code);
        await TapAsync(invite, "Stop sharing");
        await TheApp.Settle();
    }

    /// <summary>A guest writes to the main room, the one guests read, and only where the licence lets the user write.</summary>
    [Fact]
    public async Task AGuestsMessageGoesToTheMainRoomAndNotPastTheLicence()
    {
        await TheApp.Ready("Claude", "GPT");
        var (_, invite) = await OpenInviteAsync();
        var ana = await JoinAsync(Engine.Host!.Code);
        // Opens a breakout room with only the second AI and makes it the current room; its Id is
        // kept to check that nothing lands there.
        var notes = await TheApp.Run(() => Engine.Symposium.CurrentRoom = Engine.Symposium.OpenBreakout(Engine.Agents.Where(a => a.Name == "GPT"), "Notes").Id);
        Assert.True((await ana.PostAsync("/say", new StringContent("Which shelf layout suits a small shop?"))).IsSuccessStatusCode);
        // Waits until an AI reply appears after the guest's message in the log.
        await TheApp.Until(() => Engine.Symposium.Messages.SkipWhile(m => m.Speaker != "Ana").Any(m => m.Speaker == "Claude"), "Ana answered");
        var log = await TheApp.Run(() => Engine.Symposium.Messages.ToList());
        // The guest's message is in the main room even though the host's current room is the
        // breakout, and the breakout holds no message at all.
        Assert.Equal(Symposium.MainRoom, log.Single(m => m.Speaker == "Ana").Room);
        Assert.DoesNotContain(log, m => m.Room == notes);

        // Five trial discussions used: a new one refuses Ana's message and file with the licence's reason, and no AI is asked.
        var used = Enumerable.Range(1, 5).Select(i => $"guest-trial-{i}.json").ToList();
        // Counting five file names uses up the trial, and the new discussion opened next is one
        // the licence blocks.
        await TheApp.Run(() => { used.ForEach(Licence.Count); Engine.NewDiscussion(); });
        try
        {
            var said = await ana.PostAsync("/say", new StringContent("And for a bakery?"));
            // The refusal is 409 Conflict with the licence's reason as the body, and the file
            // upload gets the same wording.
            Assert.Equal(HttpStatusCode.Conflict, said.StatusCode);
            Assert.StartsWith("That's the 5 trial discussions.", await said.Content.ReadAsStringAsync());
            var sent = await ana.PostAsync("/file?name=notes.txt", new ByteArrayContent("Opening hours: 9-5"u8.ToArray()));
            Assert.StartsWith("That's the 5 trial discussions.", await sent.Content.ReadAsStringAsync());
            await TheApp.Settle();
            // Neither request added a message, so no AI was asked.
            Assert.Empty(await TheApp.Run(() => Engine.Symposium.Messages.ToList()));
        }
        finally { await TheApp.Run(() => used.ForEach(Licence.Uncount)); }
        await TapAsync(invite, "Stop sharing");
        await TheApp.Settle();
    }

    /// <summary>Report.cs: a guest's message is reported by e-mail, and "Report and remove" removes the guest.</summary>
    [Fact]
    public async Task ReportAndRemoveMailsTheMessageAndRemovesTheGuest()
    {
        await TheApp.Ready("Claude");
        var (discussion, invite) = await OpenInviteAsync();
        var ana = await JoinAsync(Engine.Host!.Code);
        await ana.PostAsync("/say", new StringContent("Buy cheap pills here"));
        var rows = await TheApp.Rows(discussion);
        await TheApp.Until(() => rows.Any(r => r.Who == "Ana"), "Ana's message");
        var row = await TheApp.Run(() => rows.First(r => r.Who == "Ana"));

        // The confirmation is preset to report the message and also remove the guest.
        Headless.Answer("Report and remove Ana");
        await TheApp.Run(() => MessageCell.Act!(row, "report"));
        await TheApp.Settle();
        // Reporting opens a mailto link to Report.Address with the message URL-encoded, so the
        // spaces in the text appear as %20.
        Assert.Contains(Headless.Opened, u => u.StartsWith("mailto:" + Report.Address) && u.Contains("cheap%20pills"));
        // Report and remove leaves the host with no guests.
        Assert.Empty(Engine.Host!.Guests());
        await TapAsync(invite, "Stop sharing");
        await TheApp.Settle();
    }
}
