// KeysPage.cs - paste each AI's own API key.
//
// A ChatGPT Plus account is not a GPT key - that is the
// confusion this screen has to answer up front.
namespace AltaLix;

using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using SymposiumAI;

/// <summary>
/// Builds a screen of vendor cards where the user pastes and checks API keys; the screen closes by
/// popping itself off the modal stack.
/// </summary>
public sealed class KeysPage : ContentPage
{
    /// <summary>
    /// Set once from the constructor argument. It picks the welcome wording, adds the "Not now"
    /// option and lets ShowStart hold Start closed until an AI is ready.
    /// </summary>
    private readonly bool _firstRun;

    /// <summary>
    /// The constructor builds the whole view tree once. Each card then updates its own status label
    /// and re-evaluates the Start button after a key is saved.
    /// </summary>
    public KeysPage(bool firstRun)
    {
        _firstRun = firstRun;
        Title = "AI keys";
        this.Bg(Theme.Page);
        KeyboardInset.Attach(this);

        // The stack is capped at 640 wide so cards don't stretch across a large screen. It sits in
        // a Grid inside the ScrollView.
        var stack = new VerticalStackLayout { Padding = new(Theme.Gutter, 28), Spacing = Theme.Gap, MaximumWidthRequest = 640 };
        (stack.Children).Add(new Label { Text = firstRun ? "Welcome to ZenrilioAI" : "Your AI keys", FontSize = 26, FontAttributes = FontAttributes.Bold }.Fg(Theme.Text));
        (stack.Children).Add(new Label { Text = "ZenrilioAI uses your own AI accounts. Add a key from at least one of these. Usage is billed by them, not us.", FontSize = 17 }.Fg(Theme.Text));
        (stack.Children).Add(new Label { Text = $"A key is a long code you make on the company's site. It stays in this {Engine.DeviceName}'s Keychain and is sent only to that company. ZenrilioAI never shows it again.", FontSize = 13, Margin = new(0, 0, 0, 8) }.Fg(Theme.Muted));

        if (Licence.TasteOffered)
            (stack.Children).Add(LicenceViews.TryItFree(this));

        // Vendors without a More entry are the main ones, listed first. For gives each of them a
        // fixed account, site and note.
        foreach (var v in Engine.Vendors.Where(v => v.More is null))
            (stack.Children).Add(Card(v));

        (stack.Children).Add(new Label { Text = "More AIs", FontSize = 20, FontAttributes = FontAttributes.Bold, Margin = new(0, 14, 0, 0) }.Fg(Theme.Text));
        (stack.Children).Add(new Label { Text = "Each of these joins your discussions once you add a key from its company. Leave out any you don't want: they won't appear.", FontSize = 13 }.Fg(Theme.Muted));
        // The extra vendors come under their own heading, and For takes their details from each
        // vendor's More entry.
        foreach (var v in Engine.MoreVendors)
            (stack.Children).Add(Card(v));

        // The readonly _start is assigned here in the constructor. It must exist before ShowStart
        // runs below.
        _start = new Button { Text = firstRun ? "Start a discussion" : "Done", FontSize = 17, CornerRadius = 12, HeightRequest = 48, Margin = new(0, 14, 0, 0) }
            .Bg(Theme.Accent).Color(Button.TextColorProperty, Theme.OnAccent);
        // Closing saves nothing, because each key is stored by its card's Save as soon as it is
        // checked.
        _start.Clicked += async (_, _) => await Navigation.PopModalAsync();
        (stack.Children).Add(_start);

        // On first run Start can be disabled, so "Not now" gives a way out without adding a key.
        if (firstRun)
        {
            var skip = new Button { Text = "Not now", FontSize = 15, BackgroundColor = Colors.Transparent }.Color(Button.TextColorProperty, Theme.Accent);
            skip.Clicked += async (_, _) => await Navigation.PopModalAsync();
            (stack.Children).Add(skip);
            (stack.Children).Add(new Label { Text = "You can add keys later in Settings.", FontSize = 13, HorizontalTextAlignment = TextAlignment.Center }.Fg(Theme.Muted));
        }

        // Sets the initial state of Start from keys already stored. For example, a returning user
        // with a saved key sees it enabled at once.
        ShowStart();
        Content = new ScrollView { Content = new Grid { stack } };
    }

    private readonly Button _start;

    // Start opens only once someone can actually answer.
    private void ShowStart()
    {
        // Outside first run Start is always enabled. On first run with no AI ready it stays
        // disabled and dimmed to 0.4 opacity.
        var ready = !_firstRun || Engine.AnyAiReady;
        _start.IsEnabled = ready;
        _start.Opacity = ready ? 1.0 : 0.4;
    }

    /// <summary>
    /// Refresh and Save are local functions that share this card's status label, entry and Add
    /// button, so each card updates only its own controls.
    /// </summary>
    private View Card(Engine.Vendor v)
    {
        var where = For(v);
        var p = Theme.For(v.AiName, MessageKind.Chat);

        var status = new Label { FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation };

        var entry = new Entry { Placeholder = $"Paste your {v.Name} key", IsPassword = true,
            IsSpellCheckEnabled = false, IsTextPredictionEnabled = false, FontSize = 15, ClearButtonVisibility = ClearButtonVisibility.WhileEditing }
            .Color(Entry.TextColorProperty, Theme.Text).Color(Entry.PlaceholderColorProperty, Theme.Muted);

        // Derives the status and placeholder from Engine.HasKey. It runs once at build time and
        // again after each successful save.
        void Refresh()
        {
            var has = Engine.HasKey(v);
            status.Text = has ? (v.More is null ? $"✓ {v.AiName} is ready." : $"✓ {v.AiName} is ready, and in the room.") : "No key yet.";
            status.Fg(has ? Theme.Gpt : Theme.Muted);
            entry.Placeholder = has ? $"Paste a new {v.Name} key to replace it" : $"Paste your {v.Name} key";
        }

        var add = new Button { Text = "Add", FontSize = 15, CornerRadius = 10, Padding = new(16, 0), HeightRequest = 40 }
            .Bg(Theme.Accent).Color(Button.TextColorProperty, Theme.OnAccent);

        async Task Save()
        {
            var text = entry.Text ?? "";
            // Text that is empty or only whitespace is rejected before anything is sent.
            if (text.Trim().Length == 0) { status.Text = "Paste the key in the box first."; status.Fg(Theme.Error); return; }
            // The box is cleared before the check, so a failed key must be pasted again.
            entry.Text = ""; entry.Unfocus();
            // Add stays disabled while the check is awaited and is re-enabled whatever the
            // outcome.
            add.IsEnabled = false;
            status.Text = $"Checking the key with {v.Name}…"; status.Fg(Theme.Muted);
            var err = await Engine.AddKeyAsync(v, text);
            add.IsEnabled = true;
            // A non-null result is the message to show. Refresh is skipped so that message stays
            // visible.
            if (err is not null) { status.Text = err; status.Fg(Theme.Error); return; }
            Refresh();
            // Saving the first key on first run is what enables Start.
            ShowStart();
        }
        add.Clicked += async (_, _) => await Save();
        // The keyboard's own Go/Return saves it too: a paste is usually followed
        // by Enter, and a screen reader user should not have to find Add once a
        // key is pasted in.
        entry.Completed += async (_, _) => await Save();

        Refresh();

        var getKey = new Label { Text = $"Get a key at {where.Site} ›", FontSize = 15 }.Fg(Theme.Accent);
        var tap = new TapGestureRecognizer();
        // The key page opens in the external browser, outside the app.
        tap.Tapped += async (_, _) => await Browser.Default.OpenAsync(where.Url, BrowserLaunchMode.External);
        getKey.GestureRecognizers.Add(tap);
        SemanticProperties.SetDescription(getKey, $"Get a {v.Name} key at {where.Site}");

        // The entry takes the remaining width and Add only what it needs.
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        row.Add(entry, 0, 0); row.Add(add, 1, 0);

        var body = new VerticalStackLayout { Spacing = 6, Padding = new(14, 12) };
        (body.Children).Add(Logos.With(v.AiName, new Label { FormattedText = new FormattedString { Spans = {
            new Span { Text = v.AiName, FontSize = 17, FontAttributes = FontAttributes.Bold }.Color(Span.TextColorProperty, p),
            new Span { Text = $"  with a key from {where.Account}", FontSize = 13 }.Color(Span.TextColorProperty, Theme.Muted),
        } } }, 22, 8));
        (body.Children).Add(getKey);
        // The note line appears only when the vendor's details include one.
        if (where.Note is not null) (body.Children).Add(new Label { Text = where.Note, FontSize = 13 }.Fg(Theme.Muted));
        (body.Children).Add(row);
        (body.Children).Add(status);

        return new Border { StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 12 }, Content = body }.Bg(Theme.Card);
    }

    private sealed record Where(string Account, string Site, string Url, string? Note);

    /// <summary>
    /// A More entry supplies its own account, note and key page, and its Site is that URL's host.
    /// Of the remaining vendors, any that is neither Anthropic nor OpenAI falls through to the
    /// Google details.
    /// </summary>
    static Where For(Engine.Vendor v)
        => v.More is { } entry
            ? new($"your {entry.Vendor} account", new Uri(entry.KeyPage).Host, entry.KeyPage, entry.Note)
            : v == Engine.Anthropic
                ? new("your Anthropic account", "console.anthropic.com", "https://console.anthropic.com/settings/keys", "A Claude plan doesn't include a key: API use is billed separately.")
                : v == Engine.OpenAi
                    ? new("your OpenAI account", "platform.openai.com", "https://platform.openai.com/api-keys", "A ChatGPT plan doesn't include a key: API use is billed separately.")
                : new("your Google account", "aistudio.google.com", "https://aistudio.google.com/apikey", "Google has a free tier: a good place to start.");

    private async void Skip(object? sender, EventArgs e) => await Navigation.PopModalAsync();
    private async void Done(object? sender, EventArgs e) => await Navigation.PopModalAsync();
}
