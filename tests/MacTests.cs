/*
 * Checks the app's Mac behaviour through the UIKit layer: the menu bar's items and key commands,
 * Return and ⌘N in the discussion, and how a streaming reply's Markdown view is updated in place.
 * It also covers the copy, share, report and select actions on a message, the crash log, and the
 * delayed emptying of SafeLayoutView. Key presses and menu commands go through Headless, which
 * reports whether something handled them, and prompts are answered ahead of time with
 * Headless.Answer.
 */
using AltaLix;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Stubs;
using SymposiumAI;
using UIKit;

namespace Tests;

/// <summary>J15-J17 and the crash log: the Mac's menu bar and keys, message actions, replies as Markdown.</summary>
public sealed class MacTests
{
    [Fact]
    public async Task MenuBarHoldsTheAppsCommandsAndItsKeysReachThePage()
    {
        await TheApp.Ready("Claude");
        var menu = await Headless.MainMenuAsync();
        // Flattens a menu into its items' titles, descending into submenus in order.
        string[] Titles(UIMenu m) => [.. m.Children.SelectMany(c => c is UIMenu sub ? Titles(sub) : [c.Title])];
        Assert.Equal(["Check for Updates…", "Settings…"], Titles((UIMenu)menu.Children[0]));      // under About
        Assert.Equal("New Discussion", Titles((UIMenu)menu.Children[1])[0]);
        Assert.Equal(["Find Discussions…"], Titles((UIMenu)menu.Children[2]));                   // the system's Find gone

        // The updater plug-in isn't in this app: Check for Updates stays disabled, and Problem says why.
        var updates = ((UIMenu)((UIMenu)menu.Children[0]).Children[1]).Children[0];
        // Performing it reports false, because the command is disabled; MacUpdater.Problem starts
        // with the reason the updater couldn't load.
        Assert.False(await Headless.PerformAsync((UICommand)updates));
        Assert.StartsWith("couldn't load ", MacUpdater.Problem);

        // ⌘F focuses the sidebar's search; ⌘, shows Settings.
        var page = await TheApp.Discussion();
        Assert.True(await Headless.PressAsync("f", UIKeyModifierFlags.Command));
        // ⌘F leaves the page's only SearchBar focused.
        Assert.True(await TheApp.Run(() => TheApp.All<SearchBar>(page).Single().IsFocused));
        Assert.True(await Headless.PressAsync(",", UIKeyModifierFlags.Command));
        Assert.IsType<SettingsPage>(await TheApp.Run(() => Shell.Current.CurrentPage));
        // Goes back to the discussion page for later tests.
        await TheApp.Discussion();
    }

    [Fact]
    public async Task ReturnSendsFromTheBoxAndCommandNAsksBeforeLeavingWhatWasWritten()
    {
        await TheApp.Ready("Claude");
        var page = await TheApp.Discussion();
        var box = await TheApp.Run(() => TheApp.All<Editor>(page).First());
        await TheApp.Run(() => box.Text = "Which database suits a bookshop?");
        // Return is not handled while the editor isn't focused, so nothing is sent.
        Assert.False(await Headless.PressAsync("\r"));      // only from the box
        await TheApp.Run(() => box.Focus());
        Assert.True(await Headless.PressAsync("\r"));
        await TheApp.Until(() => Engine.Symposium.Messages.Any(m => m.Kind == MessageKind.Chat), "an answer");
        var sent = await TheApp.Run(() => Engine.Symposium.Messages.ToList());
        Assert.Contains(sent, m => m.Kind == MessageKind.Human && m.Text == "Which database suits a bookshop?");
        Assert.Contains(sent, m => m.Kind == MessageKind.Chat);

        // Something was written: ⌘N asks first, and Cancel keeps the discussion.
        var asked = Headless.Shown.Count;
        Assert.True(await Headless.PressAsync("n", UIKeyModifierFlags.Command));
        await TheApp.Settle();
        Assert.StartsWith("Start a new discussion?", Headless.Shown[asked]);
        Assert.Equal(sent.Count, await TheApp.Run(() => Engine.Symposium.Messages.Count));
        // With "New discussion" preset, the same key replaces the discussion with one that holds
        // none of the user's messages.
        Headless.Answer("New discussion");
        await Headless.PressAsync("n", UIKeyModifierFlags.Command);
        await TheApp.Settle();
        Assert.DoesNotContain(await TheApp.Run(() => Engine.Symposium.Messages.ToList()), m => m.Kind == MessageKind.Human);
        // An empty discussion is left without a question.
        asked = Headless.Shown.Count;
        await Headless.PressAsync("n", UIKeyModifierFlags.Command);
        await TheApp.Settle();
        // No prompt was added, because the new discussion had nothing written in it.
        Assert.Equal(asked, Headless.Shown.Count);
    }

    [Fact]
    public async Task StreamingReplyGrowsInPlaceThenSettlesToTheFinishedMarkdown()
    {
        await TheApp.Ready("Claude");
        const string start = "# Plan\n\n- one\n- two\n\nFirst **step**.\n\n", table = "| a | b |\n| --- | --- |\n| 1 | 2 |\n";
        await TheApp.Run(() =>
        {
            var row = new MessageRow { Who = "Claude", Kind = MessageKind.Chat, Live = true, Text = "# Plan\n\n- one\n" };
            // Given the row as BindingContext, the cell renders it; its Content is kept to check
            // later that it is reused.
            var cell = new MessageCell { BindingContext = row };
            var live = cell.Content;
            // The second child of the cell's layout is the Markdown body.
            var body = (Layout)((Layout)live).Children[1];
            var heading = body.Children[0];
            row.Text = start + "| a | b |\n| -";           // a table not settled yet is held back
            row.Update();
            // Only the heading, the list and the paragraph are shown: each list item appears as a
            // bullet and its text, and the bold markers are gone.
            Assert.Equal(["Plan", "•", "one", "•", "two", "First step."], TheApp.Texts((Element)body));
            Assert.Same(heading, body.Children[0]);         // the unchanged heading wasn't rebuilt
            row.Text = start + table + "\nDone [draft.";
            // Once the row is marked not live, the full text renders: the table appears, and the
            // unclosed link bracket shows as plain text.
            row.Live = false;
            row.Update();
            // The cell keeps the same content view rather than replacing it.
            Assert.Same(live, cell.Content);
            // The body's texts match a fresh MarkdownView.Render of the final text.
            Assert.Equal(TheApp.Texts((Element)MarkdownView.Render(row.Text, Theme.Text)), TheApp.Texts((Element)body));
            Assert.Equal(5, body.Children.Count);
            Assert.Equal("Done [draft.", TheApp.Texts((Element)body)[^1]);
            // The heading and the table's header cells are bold down to their words.
            Assert.Equal(["Plan", "a", "b"], TheApp.All<Label>((Element)body)
                .Where(l => l.FormattedText is { Spans.Count: > 0 } f && f.Spans.All(s => s.FontAttributes.HasFlag(FontAttributes.Bold)))
                .Select(l => TheApp.Texts(l).Single()));
        });
    }

    [Fact]
    public async Task CopyPutsThePlainTextOnTheClipboardAndShareReportAndSelectTakeTheMessage()
    {
        await TheApp.Ready("Claude");
        var page = await TheApp.Discussion();
        var row = new MessageRow { Who = "Claude", Kind = MessageKind.Chat, Text = "## Yes\n\nUse **SQLite** (`sqlite3`), see [docs](https://sqlite.org).\n\n| a | b |\n| - | - |\n| 1 | 2 |" };
        await TheApp.Run(() => MessageCell.Act!(row, "copy"));
        // Copy strips the Markdown: heading marks, bold and code marks go, a link becomes its text
        // with the URL in brackets, and table rows become tab-separated lines without the
        // separator row.
        Assert.Equal("Yes\n\nUse SQLite (sqlite3), see docs (https://sqlite.org).\n\na\tb\n1\t2", await Clipboard.Default.GetTextAsync());

        await TheApp.Run(() => MessageCell.Act!(row, "share"));
        // Share presents a UIActivityViewController whose one item gives the raw Markdown and a
        // subject naming the speaker; it is dismissed afterwards.
        var sheet = await TheApp.Run(() => Assert.IsType<UIActivityViewController>(Platform.GetCurrentUIViewController()));
        var item = (UIActivityItemSource)sheet.ActivityItems.Single();
        Assert.Equal(row.Text, item.GetItemForActivity(sheet, new NSString("")).ToString());
        Assert.Equal("Claude's reply", item.GetSubjectForActivity(sheet, new NSString("")));
        await TheApp.Run(() => sheet.DismissViewController(false, null));

        Headless.Answer("Report");
        await TheApp.Run(() => MessageCell.Act!(row, "report"));
        // Report opens a mailto link whose subject is URL-encoded.
        Assert.StartsWith("mailto:support@reports.example?subject=ZenrilioAI%3A%20reporting%20a%20reply%20from%20Claude", Headless.Opened[^1]);

        await TheApp.Run(() => MessageCell.Act!(row, "select"));
        // Select opens SelectTextPage inside a NavigationPage modal, which is popped afterwards.
        Assert.IsType<SelectTextPage>(await TheApp.Run(() => ((NavigationPage)page.Navigation.ModalStack[^1]).CurrentPage));
        await TheApp.Run(() => page.Navigation.PopModalAsync());
    }

    [Fact]
    public async Task AnExceptionThatEscapesLeavesTheCrashLog()
    {
        await TheApp.StartAsync();
        // The exception is thrown inside a main-thread callback with nothing to catch it, and the
        // crash log in AppData.Folder must then name its type and message.
        MainThread.BeginInvokeOnMainThread(() => throw new InvalidOperationException("escaped"));
        await TheApp.Settle();
        Assert.Contains("InvalidOperationException: escaped", File.ReadAllText(Path.Combine(AppData.Folder, "last-crash.txt")));

        // A guarded view that leaves, comes back and leaves again gets a fresh second before it is emptied.
        var (parent, view) = await TheApp.Run(() =>
        {
            // The view gets one subview and is removed from its parent once.
            var (parent, view) = (new UIView(), new SafeLayoutView());
            view.AddSubview(new UIView());
            parent.AddSubview(view);
            view.RemoveFromSuperview();
            return (parent, view);
        });
        // The view is re-added at about 0.5 s and removed again, then checked about 0.7 s later.
        // That is 1.2 s after the first removal but only 0.7 s after the second, so the subview is
        // still there only if the wait restarted at the second removal.
        await Task.Delay(500);
        await TheApp.Run(() => { parent.AddSubview(view); view.RemoveFromSuperview(); });
        await Task.Delay(700);
        Assert.Single(await TheApp.Run(() => view.Subviews));
    }
}
