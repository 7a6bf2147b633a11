/*
 * Builds the settings cards for the licence and the free taste, and keeps them in step with
 * licence state. Each public section makes an empty stack and fills it through a local show
 * routine that clears and rebuilds it on the main thread. Listen ties that routine to
 * Licence.Changed while the view is loaded. Fill picks one of three licence cards from Licence
 * state, and Card lays out a title row, a text and action buttons. Button handlers open the key
 * sheet, confirm removal or switch the taste, and taste switches then unwind navigation back to
 * the discussion.
 */
using SymposiumAI;

namespace AltaLix;

public static class LicenceViews
{
    public static View LicenceSection(Page page)
    {
        var body = new VerticalStackLayout { Spacing = 8 };
        // Rebuilds are queued on the UI thread, so show can be called from anywhere; clearing
        // first keeps each rebuild to one card.
        void show() => MainThread.BeginInvokeOnMainThread(() =>
        {
            body.Children.Clear();
            Fill(page, body);
        });
        // Fills the stack at once so it has content before it is loaded; Listen calls show again
        // on Loaded.
        show();
        // Between Loaded and Unloaded, every Licence.Changed rebuilds the whole section.
        Listen(body, show);
        return body;
    }

    static void Fill(Page page, VerticalStackLayout body)
    {
        // The refused test must come before the plain key test: a key that is present but refused
        // gets the warning card with the reason, not the bought card.
        if (Licence.Current is { } k && Licence.Refused is { } why)
            body.Children.Add(Card("Key not in use", why + " Key for " + k.Name + ".", "Back on the trial",
                warn: true,
                Act("Enter key…", () => EnterKeyAsync(page)),
                Act("Buy ($4.99, once)", Buy)));
        else if (Licence.Current is { } current)
            body.Children.Add(Card("Bought",
                $"Thank you. ZenrilioAI 1.x is yours: no limit on discussions or hand-offs. Key for {current.Name} ({current.Email}), from {current.IssuedUtc:d MMM yyyy}." +
                    (current.Covers("suite1") ? " It's a DalneVia Suite key." : ""),
                "ZenrilioAI 1.x",
                warn: false,
                Act("Remove key", () => RemoveKeyAsync(page))));
        else
        {
            // Left drives three things together: at 0 the text says all trial discussions are
            // used, the state reads "Used" and it takes the error colour; above 0, for example 2,
            // it reads "2 left" in the muted colour.
            var status = Licence.Status(Engine.File);
            body.Children.Add(Card(
                "Trial",
                status.Left > 0
                    ? $"{status.Left} of 5 trial discussions left, with up to 3 hand-offs each. A discussion counts once an AI answers in it, " +
                      "and the trial ones can carry on afterwards. Everything else works in full."
                    : "All 5 trial discussions are used. They can carry on, and every discussion stays readable; new ones need ZenrilioAI bought.",
                status.Left > 0 ? $"{status.Left} left" : "Used",
                warn: status.Left == 0,
                Act("Buy ($4.99, once)", Buy),
                Act("Enter key…", () => EnterKeyAsync(page))));

            // The taste offer is only ever added below the trial card, never for a current key,
            // refused or not.
            if (Licence.TasteOffered)
                body.Children.Add(TryItFree(page));
        }
    }

    /// <summary>Free taste status card in Settings.</summary>
    public static View TasteSection(Page page)
    {
        var body = new VerticalStackLayout { Spacing = 8 };
        void show() => MainThread.BeginInvokeOnMainThread(() =>
        {
            body.Children.Clear();
            // Only this card goes into the section; it is rebuilt in full on each show.
            body.Children.Add(Card(
                    "Free taste",
                    $"GPT, Gemini and Mistral, answered with DalneVia's keys through ZenrilioAI's server, which passes your messages to OpenAI, " +
                        $"Google and Mistral and doesn't keep them. Up to 3 discussions and " +
                        $"60 replies on this {Device}" +
                        (Licence.TasteLeft is int left ? $": {left} replies left." : ".") +
                        (Licence.Website ? " Your own AIs (Claude, GPT, Gemini with your plans or keys, and more) come back when you leave the taste; then your next 5 discussions are free, and it's $4.99 once."
                         : " Your own AIs (Claude, GPT, Gemini and more, with your keys) come back when you leave the taste; then your next 5 discussions are free, and you can unlock ZenrilioAI in Settings."),
                    $"{Licence.TasteDiscussions.Count} of 3 used",
                    warn: false,
                    Act("Use my own AIs…", () => LeaveTasteAsync(page))));
        });
        show();
        Listen(body, show);
        // The refresh is started but not awaited, so the section returns at once with the values
        // already known. Newer values reach the card only if Licence.Changed is raised while it is
        // loaded.
        Licence.RefreshTasteAsync();
        return body;
    }

    /// <summary>The "try it free" call to action: the taste button plus a line saying why.</summary>
    public static View TryItFree(Page page)
    {
        // Theme.Bg returns the button it styles, which is why it can wrap the initializer.
        var button = Theme.Bg(new Button
        {
            Text = "Try it free",
            FontSize = 15,
            CornerRadius = 10,
            Padding = new Thickness(16, 0),
            HeightRequest = 40,
            HorizontalOptions = LayoutOptions.Start
        }, Theme.Accent);
        Theme.Color(button, Button.TextColorProperty, Theme.OnAccent);
        // The click handler awaits the whole confirm-and-switch flow.
        button.Clicked += async (_, _) => await EnterTasteAsync(page);
        SemanticProperties.SetDescription(button, "Try ZenrilioAI free, with no AI accounts");

        return Theme.Bg(new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Padding = new Thickness(14, 12),
                Children =
                {
                    Theme.Fg(new Label { Text = "No AI accounts yet?", FontSize = 17, FontAttributes = FontAttributes.Bold }, Theme.Text),
                    Theme.Fg(new Label { Text = "Try ZenrilioAI free: 3 discussions with GPT, Gemini and Mistral, nothing to set up.", FontSize = 15 }, Theme.Text),
                    button
                }
            }
        }, Theme.Card);
    }

    /// <summary>
    /// The returned task is discarded, so the handler does not wait for the browser.
    /// </summary>
    static void Buy() => Launcher.OpenAsync("https://zenrilioai.com/buy/");

    static async Task EnterKeyAsync(Page page)
    {
        var sheet = new LicenceKeyPage();
        // The sheet is wrapped in a NavigationPage so it has a navigation bar of its own while
        // shown modally.
        await page.Navigation.PushModalAsync(new NavigationPage(sheet));
        // Entered completes when the sheet finishes. A null key means nothing was entered, and
        // then no note is posted.
        var key = await sheet.Entered;
        if (key is not null)
            Engine.Symposium.Note("Thank you, " + key.Name + ": ZenrilioAI is yours. No more limit on discussions or hand-offs.");
    }

    static async Task RemoveKeyAsync(Page page)
    {
        // Nothing changes unless the user picks "Remove".
        if (!await page.DisplayAlertAsync(
            "Remove key",
            "Remove your ZenrilioAI key from this Mac? ZenrilioAI goes back to the trial until a key is entered again. Keep the key from your email to enter it again.",
            "Remove", "Cancel"))
            return;
        Licence.Remove();
    }

    static async Task EnterTasteAsync(Page page)
    {
        // While a discussion is busy the tap is ignored silently, before any dialog is shown.
        if (Engine.Symposium.Busy)
            return;
        if (!await page.DisplayAlertAsync(
            "Try ZenrilioAI free",
            "Try ZenrilioAI free, with no AI accounts: 3 discussions with GPT, Gemini and Mistral, answered with DalneVia's keys.\n\n" +
            "Your messages go through ZenrilioAI's server to OpenAI, Google and Mistral to be answered. We don't keep them.\n\n" +
            (Licence.Website ? "ZenrilioAI opens again in the free taste. " : "A new discussion starts in the free taste. ") +
            "Your own AIs come back when you leave it (Settings → Free taste).",
            "Try it free", "Cancel"))
            return;
        // The taste is switched before navigation, so the discussion that is shown next is already
        // in the new mode.
        Licence.SwitchTaste(true);
        await BackToDiscussionAsync(page);
    }

    static async Task LeaveTasteAsync(Page page)
    {
        if (Engine.Symposium.Busy)
            return;
        if (!await page.DisplayAlertAsync(
            "Use my own AIs",
            (Licence.Website ? "ZenrilioAI opens again with your own AIs: Claude, GPT and Gemini with your plans or keys, and any others you add in Settings. " : "A new discussion starts with your own AIs: Claude, GPT, Gemini and the others, once you add their keys in Settings. ") +
            "Your taste discussions stay here to read.\n\n" +
            (Licence.Website ? "Your next 5 discussions are free (the trial), then it's $4.99 once." : "Your next 5 discussions are free (the trial); then you can unlock ZenrilioAI in Settings."),
            "Use my own AIs", "Cancel"))
            return;
        // Same order as entering: switch first, then navigate.
        Licence.SwitchTaste(false);
        await BackToDiscussionAsync(page);
    }

    /// <summary>Closes the settings and goes back to the discussion when the taste changes.</summary>
    static async Task BackToDiscussionAsync(Page page)
    {
        // When Licence.Website is true this returns without touching navigation.
        if (Licence.Website) return;
        // Shell navigation is used when there is a shell; otherwise the calling page's navigation
        // is used.
        var nav = Shell.Current?.Navigation ?? page.Navigation;
        // Modals are popped one at a time until none are left. For example, settings shown modally
        // over a pushed page lose the modal here and the pushed page on the next step.
        while (nav.ModalStack.Count > 0)
            await nav.PopModalAsync();
        if (nav.NavigationStack.Count > 1)
            await nav.PopToRootAsync();
        // The route change is skipped when the shell is already at a location starting with
        // "//discussion".
        if (Shell.Current is { } shell && !shell.CurrentState.Location.OriginalString.StartsWith("//discussion"))
            await shell.GoToAsync("//discussion");
    }

    /// <summary>"Mac" on Catalyst, "device" elsewhere.</summary>
    static string Device => DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst ? "Mac" : "device";

    /// <summary>
    /// Pairs a button label with the work it runs; the two Act overloads let synchronous and
    /// asynchronous handlers share one shape.
    /// </summary>
    sealed record CardAction(string Text, Func<Task> Run);
    static CardAction Act(string text, Func<Task> run) => new(text, run);
    /// <summary>
    /// A synchronous action is wrapped in a task that is already complete, so Card can await every
    /// action the same way.
    /// </summary>
    static CardAction Act(string text, Action run) => new(text, () => { run(); return Task.CompletedTask; });

    static View Card(string title, string text, string state, bool warn, params CardAction[] actions)
    {
        // The star column holds the title and the auto column holds the state, so the state stays
        // right-aligned next to a long title.
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        row.Add(Theme.Fg(new Label { Text = title, FontSize = 17, FontAttributes = FontAttributes.Bold }, Theme.Text), 0, 0);
        row.Add(Theme.Fg(new Label { Text = state, FontSize = 15, VerticalTextAlignment = TextAlignment.Center }, warn ? Theme.Error : Theme.Muted), 1, 0);

        var buttons = new HorizontalStackLayout { Spacing = 8 };
        // Only the first action is filled with the accent colour; the rest are outlined. On the
        // trial card, "Buy" is the filled one; on the refused card, "Enter key…" is.
        var primary = true;
        foreach (var action in actions)
        {
            var button = new Button { Text = action.Text, FontSize = 15, CornerRadius = 10, Padding = new Thickness(14, 0), HeightRequest = 38 };
            if (primary)
            {
                Theme.Color(Theme.Bg(button, Theme.Accent), Button.TextColorProperty, Theme.OnAccent);
            }
            else
            {
                button.BackgroundColor = Colors.Transparent;
                button.BorderWidth = 1;
                Theme.Color(Theme.Color(button, Button.TextColorProperty, Theme.Accent), Button.BorderColorProperty, Theme.Accent);
            }
            // The foreach variable is new on each pass, so each button runs its own action.
            button.Clicked += async (_, _) => await action.Run();
            buttons.Children.Add(button);
            primary = false;
        }

        return Theme.Bg(new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Padding = new Thickness(14, 12),
                Children = { row, Theme.Fg(new Label { Text = text, FontSize = 15 }, Theme.Text), buttons }
            }
        }, Theme.Card);
    }

    static void Listen(View view, Action show)
    {
        // Wrapping show in one delegate instance lets -= remove exactly the handler that += added.
        Action update = () => show();
        view.Loaded += (_, _) =>
        {
            Licence.Changed -= update; // no doubling up when a tab re-enters our visual tree
            Licence.Changed += update;
            // Rebuilds on each load, to pick up changes made while the view was out of the tree.
            show();
        };
        // Unsubscribes on unload, so a detached view is not rebuilt.
        view.Unloaded += (_, _) => Licence.Changed -= update;
    }
}
