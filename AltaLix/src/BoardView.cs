/*
 * Shows the referee's latest board as labelled sections, a picker that chooses which shown AI
 * referees, and one card per step list left in the chat. Start subscribes to the engine's events
 * and calls OnReloaded to catch up; Stop drops the subscriptions again. The picker lists "None"
 * followed by a snapshot of Engine.ShownAgents, so picker index i maps to _choices[i - 1], and
 * _filling mutes the change handler whenever the code sets the index itself. Show and ShowSteps
 * rebuild their stacks from scratch each time, and taps on ticks, Copy and the small buttons go
 * back to the engine.
 */
using SymposiumAI;

namespace AltaLix;

/// <summary>
/// What AIs are saying, followed live: who backs which option on which issue,
/// and what is still waiting for an answer. It refreshes when the referee has
/// produced a new board, and the Refresh button asks the referee for a new one.
/// </summary>
public sealed class BoardView : ContentView
{
    readonly SheetPicker _referee;
    readonly Label _status;
    readonly VerticalStackLayout _board;
    readonly VerticalStackLayout _steps;
    readonly Button _refresh;
    /// <summary>
    /// _filling is true only while the code sets the picker's items or index, so ChooseAsync
    /// ignores those changes; _visible is true between Start and Stop and decides whether a pushed
    /// board counts as seen.
    /// </summary>
    bool _filling, _visible;
    /// <summary>
    /// Replaced together with the picker's items in FillReferees, because picker index minus one
    /// indexes this list.
    /// </summary>
    IReadOnlyList<Agent> _choices = [];

    public BoardView()
    {
        _board = new() { Spacing = 6 };
        // Hidden until a list exists, so nothing else on the page moves around
        // for a feature that has not been used yet.
        _steps = new() { Spacing = 10, IsVisible = false };
        _referee = new SheetPicker { Title = "Referee" };
        // The change handler is attached on the next line, so this first fill cannot trigger a
        // referee choice.
        FillReferees();
        _referee.SelectedIndexChanged += async (_, _) => await ChooseAsync();
        _status = Theme.Fg(new Label { Text = "", FontSize = 13, FontFamily = null }, Theme.Muted);
        _refresh = new Button { Text = "Refresh" };
        // The task is not awaited; progress comes back through the Refereeing event, which
        // disables this button while an update runs.
        _refresh.Clicked += (_, _) => Engine.Symposium.UpdateBoardAsync(manual: true);
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16, Spacing = 10,
                Children =
                {
                    _steps,
                    new Label
                    {
                        Text = "The referee leaves the discussion and, after each round, sums it up here " +
                               "(its quick model, no tools).",
                        FontSize = 13, TextColor = Colors.Gray
                    },
                    _referee, _refresh, _status, _board
                }
            }
        };
    }

    // ------------------------------------------------------------ lifecycle

    /// <summary>The page came into view: listen, and show what there is.</summary>
    public void Start()
    {
        _visible = true;
        // Each handler is removed before it is added, so calling Start twice without Stop still
        // leaves one subscription; removing a handler that is not attached does nothing.
        Engine.BoardUpdated -= OnBoard;
        Engine.BoardUpdated += OnBoard;
        Engine.Refereeing -= OnRefereeing;
        Engine.Refereeing += OnRefereeing;
        Engine.Reloaded -= OnReloaded;
        Engine.Reloaded += OnReloaded;
        // A change in the AIs reuses OnReloaded, since it can change the picker's items and where
        // the current referee sits in them.
        Engine.AisChanged -= OnReloaded;
        Engine.AisChanged += OnReloaded;
        Engine.StepsChanged -= ShowSteps;
        Engine.StepsChanged += ShowSteps;
        OnReloaded();
    }

    /// <summary>Left the tab: drop the subscriptions.</summary>
    public void Stop()
    {
        _visible = false;
        Engine.BoardUpdated -= OnBoard;
        Engine.Refereeing -= OnRefereeing;
        Engine.Reloaded -= OnReloaded;
        Engine.AisChanged -= OnReloaded;
        Engine.StepsChanged -= ShowSteps;
    }

    void OnReloaded()
    {
        _filling = true;
        FillReferees();
        // The index is recomputed from the engine's referee after the items are replaced, with
        // _filling set so ChooseAsync does not call SetReferee for a change the user never made.
        _referee.SelectedIndex = RefereeIndex();
        _filling = false;
        Show(Engine.Symposium.Board);
        ShowSteps();
        // The view did not update the board itself: the engine did, and nothing
        // was listening when it did. This is the screen catching up on it.
        Engine.MarkBoardSeen();
    }

    void OnBoard(RefereeBoard b)
    {
        Show(b);
        // A new board only counts as seen while this view is on screen.
        if (_visible)
            Engine.MarkBoardSeen();
    }

    // --------------------------------------------------------- referee picker

    void OnRefereeing(bool on)
    {
        // When refereeing ends, the text is kept if a board exists and cleared otherwise, so a
        // status written by Show survives.
        _status.Text = on ? $"{Engine.Symposium.Referee?.Name} is updating the board…"
                          : Engine.Symposium.Board is null ? "" : _status.Text;
        // While the referee works, this button cannot start a second update.
        _refresh.IsEnabled = !on;
    }

    // "None" first, then the AIs the chat shows.
    void FillReferees()
    {
        _choices = Engine.ShownAgents;
        _referee.ItemsSource = new[] { "None" }.Concat(_choices.Select(a => a.Name)).ToList();
    }

    int RefereeIndex()
    {
        // Falls back to 0, "None", when there is no referee or it is not among the shown agents;
        // with choices [A, B, C] and referee B it returns 1 + 1 = 2.
        if (Engine.Symposium.Referee is not { } r || !_choices.Contains(r)) return 0;
        return 1 + _choices.ToList().IndexOf(r);
    }

    async Task ChooseAsync()
    {
        if (_filling) return;
        // Index 0 ("None") and -1 (nothing selected) both give null; index 2 gives _choices[1],
        // and an index past the end also gives null.
        var r = _referee.SelectedIndex <= 0 ? null : _choices.ElementAtOrDefault(_referee.SelectedIndex - 1);
        try { Engine.SetReferee(r); }
        catch (InvalidOperationException ex)
        {
            if (Shell.Current is { } shell)
                await shell.DisplayAlertAsync("Referee", ex.Message, "OK");
            _filling = true;
            _referee.SelectedIndex = RefereeIndex();
            _filling = false;
            return;
        }
        Show(Engine.Symposium.Board);
        // A referee whose connection has a problem: say why, instead of the
        // board quietly never appearing. Shown after the board, whose status would replace it.
        if (r?.Connector.Problem is { } problem)
            _status.Text = problem;
        else if (r is not null)
            Engine.Symposium.UpdateBoardAsync(manual: false);
    }

    /// <summary>
    /// Clears the board first, then fills it again only when there is a board to show; Refresh is
    /// visible only while a referee is set.
    /// </summary>
    void Show(RefereeBoard? b)
    {
        _board.Children.Clear();
        _refresh.IsVisible = Engine.Symposium.Referee is not null;
        if (Engine.Symposium.Referee is null)
        {
            // With no referee, a board kept from earlier is still drawn, and the status explains
            // that it will not update.
            _status.Text = b is null
                ? "No referee: every ticked AI takes part in the discussion."
                : $"{b.Referee}'s board from {b.At:HH:mm}, kept from earlier. " +
                  "There's no referee now, so it won't update: pick one to carry it on.";
            if (b is not null) Sections(b);
            return;
        }
        if (b is null)
        {
            // Text ending in "…" is the "is updating the board…" message from OnRefereeing, so an
            // update in progress is not replaced by the "no board yet" text.
            if (!(_status.Text ?? "").EndsWith("…", StringComparison.Ordinal))
                _status.Text = "No board yet: it appears after the next round of answers.";
            return;
        }
        // The label shows UpTo minus one, so a board with UpTo 12 reads "covering messages up to
        // #11".
        _status.Text = $"{b.Referee}'s board at {b.At:HH:mm}, covering messages up to #{b.UpTo - 1}.";
        Sections(b);
    }

    void Sections(RefereeBoard b)
    {
        // "On the table" is always drawn; every other section appears only when it has entries.
        Section("On the table");
        Line(b.OnTheTable, []);
        if (b.Positions.Count > 0)
        {
            Section("Where each stands");
            foreach (var p in b.Positions) Line(p.Who + ": " + p.Text, p.Refs);
        }
        if (b.Agreed.Count > 0)
        {
            Section("Agreed");
            foreach (var a in b.Agreed) Line("• " + a.Text, a.Refs);
        }
        if (b.Disputed.Count > 0)
        {
            Section("Disputed");
            foreach (var d in b.Disputed) Line("• " + d.Text, d.Refs);
        }
        if (b.Waiting.Count > 0)
        {
            Section("Waiting for you");
            foreach (var d in b.Waiting)
            {
                // The option at Recommended gets an arrow and a note: Recommended 1 with options X
                // and Y gives "   – X" and "   → Y  (mostly suggested)". An index outside the list
                // gives every option a dash.
                var opts = string.Join("\n", d.Options.Select((o, i) =>
                    $"   {(i == d.Recommended ? "→" : "–")} {o}{(i == d.Recommended ? "  (mostly suggested)" : "")}"));
                Line(d.Question + "\n" + opts, d.Refs);
            }
        }
    }

    void Section(string text) => _board.Children.Add(new Label
    {
        Text = text,
        FontAttributes = FontAttributes.Bold,
        FontSize = 15,
        Margin = new Thickness(0, 8, 0, 0)
    });

    void Line(string text, IReadOnlyList<int> refs) => _board.Children.Add(new Label
    {
        Text = text + (refs.Count > 0 ? "  " + string.Join(" ", refs.Select(r => $"#{r}")) : ""),
        FontSize = 14,
        LineBreakMode = LineBreakMode.WordWrap
    });

    // ---------------------------------------------------------------- steps

    // The numbered instructions the AIs have left in the chat, ticked off as
    // you go. One card per list, hidden while there are none.
    void ShowSteps()
    {
        // Every card is rebuilt on each call, so a tick or clear shows up once the engine raises
        // StepsChanged again.
        _steps.Children.Clear();
        var lists = Engine.Symposium.StepLists;
        foreach (var l in lists) _steps.Children.Add(StepCard(l));
        _steps.IsVisible = lists.Count > 0;
    }

    static View StepCard(StepList list)
    {
        var head = new FormattedString();
        head.Spans.Add(Theme.Color(new Span { Text = "📋 " + list.Title, FontAttributes = FontAttributes.Bold, FontSize = 15 }, Span.TextColorProperty, Theme.Text));
        // The "for …" note appears only when Engine.IsMine says the list is not for this user.
        var forSomeoneElse = !Engine.IsMine(list.For);
        head.Spans.Add(Theme.Color(new Span
        {
            Text = $"  · {list.DoneCount} of {list.Steps.Count} done" + (forSomeoneElse ? $" · for {list.For}" : ""),
            FontSize = 13
        }, Span.TextColorProperty, Theme.Muted));

        var steps = new VerticalStackLayout { Spacing = 8 };
        steps.Children.Add(new Label { FormattedText = head, FontFamily = null, LineBreakMode = LineBreakMode.WordWrap });
        for (int i = 0; i < list.Steps.Count; i++)
            steps.Children.Add(StepRow(list, i));

        var actions = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start, Margin = new Thickness(0, 2, 0, 0) };
        // The link to the source message is added only when Source is zero or more, and it is
        // labelled with By, or "Source" when By is empty.
        if (list.Source >= 0)
            actions.Children.Add(Mini((list.By.Length > 0 ? list.By : "Source") + " ↗", "Show the message this list comes from",
                () => Engine.GoToMessage(list.Source)));
        actions.Children.Add(Mini("Show again", "Post the list again at the bottom of the chat",
            () => Engine.StepAction("again", list, -1)));
        actions.Children.Add(Mini("Clear", "Take this list off the board (the message stays in the discussion)",
            () => Engine.StepAction("clear", list, -1)));
        steps.Children.Add(actions);

        // A list whose steps are all done is dimmed to 0.7 opacity instead of hidden.
        var card = new Border { StrokeThickness = 1, Padding = new Thickness(14, 10), Opacity = list.AllDone ? 0.7 : 1 };
        card.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 };
        card.Content = steps;
        return Theme.Color(Theme.Bg(card, Theme.Card), Border.StrokeProperty, Theme.Accent);
    }

    // The tick is the whole target (not just its character), so it is easy to hit.
    static View StepRow(StepList list, int index)
    {
        var step = list.Steps[index];
        // Done is read once, when the row is built; the row only changes when ShowSteps runs
        // again.
        var done = step.Done;
        var tick = new Button
        {
            Text = done ? "☑" : "☐", FontSize = 20, FontFamily = null, Padding = 0,
            WidthRequest = 30, HeightRequest = 30, BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Start
        };
        Theme.Color(tick, Button.TextColorProperty, Theme.Accent);
        SemanticProperties.SetDescription(tick, done ? $"Step {index + 1}, done. Mark as not done" : $"Step {index + 1}. Mark as done");
        tick.Clicked += (_, _) => Engine.StepAction("tick", list, index);

        var texts = new VerticalStackLayout { Spacing = 6 };
        texts.Children.Add(Theme.Fg(new Label
        {
            Text = $"{index + 1}. {(step.Do.Length > 0 ? step.Do : "Paste:")}",
            FontSize = 14, FontFamily = null, LineBreakMode = LineBreakMode.WordWrap,
            TextDecorations = done ? TextDecorations.Strikethrough : TextDecorations.None,
            Margin = new Thickness(0, 5, 0, 0)
        }, done ? Theme.Muted : Theme.Text));
        if (step.Copy.Length > 0)
        {
            texts.Children.Add(Theme.Bg(new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                Padding = new Thickness(8, 6),
                Content = Theme.Fg(new Label
                {
                    Text = step.Copy, FontFamily = "Menlo", FontSize = 12, LineBreakMode = LineBreakMode.WordWrap
                }, Theme.Text)
            }, Theme.Code));
            var copy = Theme.Bg(new Button
            {
                Text = "Copy", FontSize = 13, FontFamily = null, Padding = new Thickness(14, 3),
                HorizontalOptions = LayoutOptions.Start, TextColor = Colors.White
            }, Theme.Accent);
            SemanticProperties.SetDescription(copy, $"Copy step {index + 1}'s text");
            // The button reads "Copied" for 1.2 seconds; each tap runs its own delay, so an
            // earlier tap's timer can restore "Copy" sooner.
            copy.Clicked += async (_, _) =>
            {
                await Clipboard.Default.SetTextAsync(step.Copy);
                copy.Text = "Copied";
                await Task.Delay(1200);
                copy.Text = "Copy";
            };
            texts.Children.Add(copy);
        }
        // The auto column fits the tick, and the star column gives the text the rest of the width
        // to wrap in.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6
        };
        row.Add(tick, 0, 0);
        row.Add(texts, 1, 0);
        return row;
    }

    /// <summary>
    /// Builds the small outlined buttons on a step card; the hint is what a screen reader speaks
    /// about the action.
    /// </summary>
    static Button Mini(string text, string hint, Action act)
    {
        var b = new Button
        {
            Text = text, FontSize = 13, FontFamily = null, Padding = new Thickness(12, 3),
            Margin = new Thickness(0, 0, 6, 4), BackgroundColor = Colors.Transparent, BorderWidth = 1
        };
        // Theme.Color returns the view it was given, which lets the two colour bindings chain.
        Theme.Color(Theme.Color(b, Button.TextColorProperty, Theme.Text), Button.BorderColorProperty, Theme.Line);
        SemanticProperties.SetHint(b, hint); // a screen-reader hint, not the visible text
        b.Clicked += (_, _) => act();
        return b;
    }
}
