/*
 * Shows and edits two standing notes, the device's note and the open discussion's own note, along
 * with the AIs' pending suggestions for the device note. Approving a suggestion appends its text
 * to the device editor, and both approving and rejecting record its id in memory. Nothing is
 * stored until Save: it writes the device note with every decided id and writes the discussion
 * note only if its text changed. The back button goes through LeaveAsync, which asks before
 * discarding anything that Changed reports.
 */
using Markdig;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using SymposiumAI;

namespace AltaLix;

/// <summary>The standing context: who the user is, their situation and anything else an AI should be
/// aware of in every discussion.
///
/// Whatever an AI thinks belongs here is suggested, never added. A suggestion is shown in full and
/// applies only when the user approved it, and they approve it by pressing a button.
///
/// There are two notes: this device's, which every discussion gets, and one for the open discussion
/// alone, which comes after it and wins where they differ. Only the device's note gets the AIs'
/// suggestions.</summary>
public sealed class ContextPage : ContentPage
{
    // Past this and the page says so: the note goes with every message, so a very long one costs every
    // discussion from then on, and the page should not let that happen by accident.
    const int LongContext = 6000;

    /// <summary>
    /// Null when the device has no standing context: Save then returns without storing anything,
    /// and a warning is inserted into the page.
    /// </summary>
    readonly StandingContext? _context;
    readonly StandingContext? _own;
    readonly Editor _text;
    readonly Editor _ownText;
    readonly Label _size;
    readonly Label _ownSize;
    /// <summary>
    /// Ids the user decided during this visit, kept apart from the store until Save passes both
    /// sets together; each suggestion's buttons disable after one press, so an id lands in only one
    /// set.
    /// </summary>
    readonly HashSet<string> _approved = [];
    readonly HashSet<string> _rejected = [];
    /// <summary>
    /// Texts as opened, the baseline that Changed compares against; both become "" when there is no
    /// note.
    /// </summary>
    readonly string _saved;
    readonly string _ownSaved;

    public ContextPage()
    {
        _context = Engine.Symposium.Context;
        _own = Engine.Symposium.DiscussionContext;
        _saved = _context?.Text ?? "";
        _ownSaved = _own?.Text ?? "";
        Title = "Context";
        Shell.SetTabBarIsVisible(this, false);
        this.Bg(Theme.Page);
        KeyboardInset.Attach(this);

        var stack = new VerticalStackLayout
        {
            Padding = new Thickness(Theme.Gutter, Theme.Gap, Theme.Gutter, 28),
            Spacing = Theme.Gap,
            MaximumWidthRequest = 900,
        };

        // What applies everywhere.
        var device = DeviceInfo.Platform == DevicePlatform.MacCatalyst ? "Mac" : "iPhone";
        stack.Children.Add(Heading("Standing context", $"for every discussion on this {device}"));
        stack.Children.Add(Muted("Each AI is sent it in full with every message. Keep it to what lasts: who you are, products, decisions, rules, open items. Dated status belongs in the discussion."));
        (_text, _size) = NoteBox(_saved, "For example: I'm Alex, I run a small design studio. Our clients are…", 240);
        stack.Children.Add(Boxed(_text));
        stack.Children.Add(_size);

        // This discussion only. No suggestion box of its own: the AIs' suggestions go to the note above.
        stack.Children.Add(Heading("For this discussion", "only"));
        (_ownText, _ownSize) = NoteBox(_ownSaved, "For example: in this discussion we're planning the launch; the budget is fixed.", 120);
        if (_own == null)
        {
            stack.Children.Add(Muted("Send this discussion's first message, then it can have a note of its own."));
        }
        else
        {
            stack.Children.Add(Muted("Sent after the note above, in this discussion only. Where the two differ, this one applies here. Only you write it: the AIs' suggestions go to the note above."));
            stack.Children.Add(Boxed(_ownText));
            stack.Children.Add(_ownSize);
        }
        ShowSize();

        var save = new Button { Text = "Save", FontFamily = null, HorizontalOptions = LayoutOptions.Start, Padding = new Thickness(24, 8), TextColor = Colors.White }.Bg(Theme.Accent);
        save.Clicked += async (_, _) => await SaveAsync();
        stack.Children.Add(save);

        // Only the device note's pending proposals are listed; the discussion note never receives
        // any.
        var suggested = _context?.Pending ?? [];
        stack.Children.Add(new Label { Text = suggested.Count == 0 ? "Suggestions from the AIs · none" : $"Suggestions from the AIs · {suggested.Count} to review", FontSize = 17, FontAttributes = FontAttributes.Bold, FontFamily = null, Margin = new Thickness(0, 8, 0, 0) }.Fg(Theme.Text));
        if (suggested.Count == 0)
            stack.Children.Add(new Label { Text = "No suggestions. When an AI thinks something belongs in the note, it suggests it here, and nothing is used until you approve it.", FontSize = 13, FontFamily = null }.Fg(Theme.Muted));
        foreach (var proposal in suggested)
            stack.Children.Add(Suggestion(proposal));

        // Index 2 is right after the heading and the explanatory line, so the warning appears
        // above the device editor.
        if (_context == null)
            stack.Children.Insert(2, new Label { Text = "There's no standing context on this device.", FontSize = 13, FontFamily = null }.Fg(Theme.Error));

        Content = new ScrollView { Content = stack };
        // Replacing the back command routes the system back action through LeaveAsync instead of
        // popping straight away.
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(async () => await LeaveAsync()) });
    }

    /// <summary>
    /// Makes line-ending and edge-whitespace differences count as no edit: "a\r\nb  " and "a\nb"
    /// both become "a\nb".
    /// </summary>
    static string Normal(string? text) => (text ?? "").Replace("\r\n", "\n").Trim();

    /// <summary>
    /// Any approve or reject counts as a change even if the text ends up identical, because the
    /// decision itself is only kept by saving.
    /// </summary>
    bool Changed => Normal(_text.Text) != Normal(_saved) || Normal(_ownText.Text) != Normal(_ownSaved) || _approved.Count > 0 || _rejected.Count > 0;

    void ShowSize()
    {
        foreach (var (editor, label) in new[] { (_text, _size), (_ownText, _ownSize) })
        {
            // Counts the normalized text, so trailing spaces and newlines don't count; 6,000 stays
            // muted and 6,001 turns the label to the error colour.
            int length = Normal(editor.Text).Length;
            label.Text = $"{length:N0} characters. Aim for under {LongContext:N0}.";
            label.Fg(length > LongContext ? Theme.Error : Theme.Muted);
        }
    }

    static View Heading(string title, string after) => new HorizontalStackLayout
    {
        Spacing = 8,
        Margin = new Thickness(0, 6, 0, 0),
        Children =
        {
            new Label { Text = title, FontSize = 20, FontAttributes = FontAttributes.Bold, FontFamily = null }.Fg(Theme.Text),
            new Label { Text = after, FontSize = 13, FontFamily = null, VerticalTextAlignment = TextAlignment.End, Margin = new Thickness(0, 0, 0, 2) }.Fg(Theme.Muted),
        }
    };

    static Label Muted(string text) => new Label { Text = text, FontSize = 13, FontFamily = null }.Fg(Theme.Muted);

    (Editor, Label) NoteBox(string text, string placeholder, double height)
    {
        var editor = new Editor { Text = text, Placeholder = placeholder, AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = height, FontSize = 16, FontFamily = null, BackgroundColor = Colors.Transparent };
        editor.Color(Editor.TextColorProperty, Theme.Text).Color(Editor.PlaceholderColorProperty, Theme.Muted);
        // Subscribed after the initializer sets Text, so building the editor does not trigger
        // ShowSize; later edits, including approvals, refresh the count.
        editor.TextChanged += (_, _) => ShowSize();
        return (editor, new Label { FontSize = 13, FontFamily = null });
    }

    /// <summary>A text box boxed in, so it reads as one.</summary>
    static View Boxed(Editor editor) => new Border
    {
        StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
        Padding = new Thickness(10, 6),
        Content = editor
    }.Bg(Theme.Card).Color(Border.StrokeProperty, Theme.Line);

    View Suggestion(ContextProposal proposal)
    {
        var state = new Label { FontSize = 13, FontFamily = null, VerticalTextAlignment = TextAlignment.Center }.Fg(Theme.Muted);
        var approve = new Button { Text = "Approve", FontFamily = null, Padding = new Thickness(16, 4), TextColor = Colors.White }.Bg(Theme.Accent);
        var reject = new Button { Text = "Reject", FontFamily = null, Padding = new Thickness(16, 4), BackgroundColor = Colors.Transparent };
        reject.BorderWidth = 1;
        reject.Color(Button.TextColorProperty, Theme.Text).Color(Button.BorderColorProperty, Theme.Line);

        var text = new Label { Text = proposal.Text.Trim(), FontSize = 15, FontFamily = null, LineBreakMode = LineBreakMode.WordWrap }.Fg(Theme.Text);

        void Done(string what)
        {
            // Both buttons are disabled so a suggestion can be decided only once per visit, which
            // also keeps an id out of both sets.
            approve.IsEnabled = reject.IsEnabled = false;
            text.Opacity = 0.6;
            state.Text = what;
        }

        approve.Clicked += (_, _) =>
        {
            // Trailing whitespace is cut so the suggestion starts on its own line: "Hi\n\n" plus
            // "New" gives "Hi\nNew\n", and an empty note gives "New\n".
            var note = (_text.Text ?? "").TrimEnd();
            _text.Text = (note.Length > 0 ? note + "\n" : "") + proposal.Text.Trim() + "\n";
            // The proposal stays pending in the store until Save hands this id over; leaving
            // without saving drops the decision.
            _approved.Add(proposal.Id);
            Done("Approved: added to the end of the note. Save to keep it.");
        };
        reject.Clicked += (_, _) =>
        {
            _rejected.Add(proposal.Id);
            Done("Rejected. Save to remove it.");
        };

        var buttons = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { approve, reject, state }
        };

        return new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(14, 10),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new Label { Text = $"{proposal.From} · {proposal.At:d MMM, HH:mm}", FontSize = 13, FontAttributes = FontAttributes.Bold, FontFamily = null }.Fg(Theme.For(proposal.From, MessageKind.Chat)),
                    text,
                    buttons,
                }
            }
        }.Bg(Theme.Card);
    }

    async Task SaveAsync()
    {
        if (_context == null)
            return;
        try
        {
            // The device text is written even when unchanged, because this call is also what
            // passes every decided id to the store.
            _context.Save(Normal(_text.Text), _approved.Concat(_rejected));
            // The discussion note is written only when it exists and its normalized text differs,
            // and it never carries proposal ids.
            if (_own != null && Normal(_ownText.Text) != Normal(_ownSaved))
                _own.Save(Normal(_ownText.Text), []);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            await DisplayAlertAsync("Standing context", "The standing context couldn't be saved: " + error.Message, "OK");
            return;
        }
        // Reached only after a successful write, before the page closes.
        Engine.OnContextDecided();
        await Navigation.PopAsync();
    }

    async Task LeaveAsync()
    {
        // The alert returns false for "Stay", which keeps the page open; when nothing changed, the
        // page pops without asking.
        if (Changed && !await DisplayAlertAsync("Standing context", "Leave without saving? The note and the suggestions stay as they were.", "Leave", "Stay"))
            return;
        await Navigation.PopAsync();
    }
}
