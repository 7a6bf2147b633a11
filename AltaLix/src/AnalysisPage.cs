/*
 * Builds the Analysis page. The person picks the rooms, the analysis type, the analyzer, the
 * scope, the depth and whether names are hidden, and every change asks the engine for a fresh plan
 * before Run is enabled. The page keeps its own state: _picked holds room ids, _judges lines up
 * with the analyzer picker, _results lines up with the Results picker, and _running marks a run in
 * progress. OnAppearing reloads the analyzers, the earlier results and the default rooms, then
 * draws the rooms and the plan, because ShowPlan reads all of them. RunAsync sends the request to
 * the engine with a cancellation token, then reloads the results and selects the new one.
 */
using SymposiumAI;
using SymposiumAI.Analysis;

namespace AltaLix;

/// <summary>
/// An **Analysis** reads what the AIs answered in the picked rooms and compares them. The page picks
/// the kind, the analyzer, what it reads and how deeply; the engine plans and runs it.
///
/// The **analyzer** picker lists only the AIs that can answer right now. The plan line shows what will
/// be read, the depth and, when one is known, an estimated cost. It warns when the analyzer also
/// answered in what is being read.
///
/// Earlier results can be shown, rerun or shared into an open room.
/// </summary>
public sealed class AnalysisPage : ContentPage
{
    private readonly SheetPicker _type = new()
    {
        Title = "Type",
        ItemsSource = AnalysisTypes.All.Select(t => t.Name).ToList(),
        SelectedIndex = 0,
    };
    private readonly SheetPicker _judge = new() { Title = "Analyzer" };
    private readonly SheetPicker _scope = new()
    {
        Title = "What it reads",
        ItemsSource = Scopes.Select(s => s.Item1).ToList(),
        SelectedIndex = 0,
    };
    private readonly SheetPicker _depth = new()
    { Title = "Depth",
      ItemsSource = Enum.GetNames<AnalysisDepth>().ToList(),
      SelectedIndex = 0,
    };
    private readonly SheetPicker _earlier = new() { Title = "Result" };
    private readonly Switch _hide = new() { IsToggled = true };
    /// <summary>
    /// Each pair is a picker label and its scope, and Request reads the scope at the picker's
    /// selected index, so the order here must match the picker's ItemsSource.
    /// </summary>
    private static readonly (string, AnalysisScope)[] Scopes =
    {
        ("The first answers to the latest question", AnalysisScope.FirstAnswers),
        ("The whole discussion", AnalysisScope.WholeDiscussion),
    };

    private readonly Label _about = new() { FontSize = 13, TextColor = Colors.Gray };
    private readonly Label _plan = new() { FontSize = 13 };
    private readonly Label _result = new() { FontSize = 14, LineBreakMode = LineBreakMode.WordWrap };
    private readonly Label _roomsHint = Theme.Fg(new Label
    { FontSize = 13, IsVisible = false, FontFamily = null }, Theme.Warning);
    private readonly FlexLayout _rooms = new()
    { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
    private readonly Button _run;
    private readonly Button _again;
    private readonly Button _stop;
    private readonly Button _shareInto;
    /// <summary>
    /// Index i here is the analyzer shown at index i in _judge, which is how Judge turns the
    /// picker's selection into an agent.
    /// </summary>
    private List<Agent> _judges = new();
    private List<AnalysisResult> _results = new();
    private CancellationTokenSource? _running;
    // Once someone picks a depth, the recommended depth no longer replaces it.
    private bool _depthTouched;
    /// <summary>
    /// Set while ShowPlan itself changes the depth picker, so the change handler can tell that
    /// change apart from one the person made.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Room ids the person has chosen to read; it starts as a copy of _default.
    /// </summary>
    private readonly HashSet<string> _picked = new();
    private List<string> _default = new();

    public AnalysisPage()
    {
        Title = "Analysis";
        Theme.Bg(this, Theme.Page);
        Theme.Color(_hide, Switch.OnColorProperty, Theme.Accent);
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 8,
                Children =
                {
                    Theme.Fg(new Label { Text = "Reads from (tap a room to add or remove it)", FontSize = 13, FontFamily = null }, Theme.Muted),
                    _rooms,
                    _roomsHint,
                    _type,
                    _about,
                    _judge,
                    _scope,
                    _depth,
                    new HorizontalStackLayout { Spacing = 8, Children = { _hide, new Label { Text = "Hide the AIs' names from the analyzer", FontFamily = null, VerticalTextAlignment = TextAlignment.Center } } },
                    _plan,
                    new HorizontalStackLayout { Spacing = 8, Children = { (_run = new Button { Text = "Run" }), (_stop = Theme.Bg(new Button { Text = "Stop", TextColor = Colors.White, IsVisible = false }, Theme.Error)) } },
                    new Label { Text = "Results", FontAttributes = FontAttributes.Bold, FontSize = 15, Margin = new Thickness(0, 10, 0, 0) },
                    _earlier,
                    new HorizontalStackLayout { Spacing = 8, Children = { (_again = new Button { Text = "Run again" }), (_shareInto = new Button { Text = "Share into…" }) } },
                    _result,
                },
            },
        };
        _shareInto.Clicked += async (_, _) => await ShareIntoAsync();
        _type.SelectedIndexChanged += (_, _) => ShowPlan();
        _judge.SelectedIndexChanged += (_, _) => ShowPlan();
        _scope.SelectedIndexChanged += (_, _) => ShowPlan();
        // A depth change counts as the person's pick only when _filling is false. Either way the
        // plan is recomputed for the new depth.
        _depth.SelectedIndexChanged += (_, _) => { if (!_filling) _depthTouched = true; ShowPlan(); };
        _hide.Toggled += (_, _) => ShowPlan();
        _run.Clicked += async (_, _) => await RunAsync(null);
        _again.Clicked += async (_, _) =>
        {
            // ElementAtOrDefault returns null when nothing is selected (index -1), so Run again
            // then does nothing.
            if (_results.ElementAtOrDefault(_earlier.SelectedIndex) is { } selected)
                await RunAsync(selected);
        };
        _stop.Clicked += (_, _) => _running?.Cancel();
        _earlier.SelectedIndexChanged += (_, _) => ShowEarlier();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Only agents whose connector reports no Problem are offered as analyzers.
        _judges = Engine.Agents.Where(a => a.Connector.Problem == null).ToList();
        _judge.ItemsSource = _judges.Select(a => a.Name).ToList();
        // With no usable agent the index is -1, so Judge returns null and ShowPlan disables Run.
        _judge.SelectedIndex = _judges.Count > 0 ? 0 : -1;
        // Results and default rooms are loaded before ShowRooms and ShowPlan, since both read
        // _picked and ShowPlan also reads _judges.
        FillEarlier(null);
        PickDefaultRooms();
        ShowRooms();
        ShowPlan();
    }

    private void PickDefaultRooms()
    {
        _default = Engine.Symposium.DefaultAnalysisRooms().ToList();
        _picked.Clear();
        _picked.UnionWith(_default);
    }

    /// <summary>
    /// Returns null when the picked set equals the default, whatever the order: default {a,b} with
    /// picked {b,a} gives null, while picked {a} gives a new list [a]. The engine therefore sees a
    /// room list only when the person has changed the selection.
    /// </summary>
    private IReadOnlyCollection<string>? PickedRooms
        => _picked.SetEquals(_default) ? null : [.. _picked];

    private void ShowRooms()
    {
        Symposium symposium = Engine.Symposium;
        _rooms.Children.Clear();
        foreach (Room room in symposium.Rooms.All(Engine.ShownNames))
        {
            bool on = _picked.Contains(room.Id);
            var label = new Label
            {
                Text = room.Closed ? room.Name + " (closed)" : room.Name,
                FontSize = 14, FontFamily = null,
            };
            Theme.Fg(label, on ? Theme.OnAccent : Theme.Text);
            var pill = new Border
            {
                StrokeThickness = on ? 0 : 1, Padding = new Thickness(12, 6),
                Margin = new Thickness(0, 0, 6, 6), Opacity = room.Closed ? 0.55 : 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 15 },
                Content = label,
            };
            Theme.Color(Theme.Bg(pill, on ? Theme.Bubble : Theme.Card), Border.StrokeProperty, Theme.Line);
            SemanticProperties.SetDescription(pill,
                $"{room.Name}{(room.Closed ? ", closed" : "")}: {(on ? "read" : "not read")}. Tap to change.");
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                // Toggles the room. Remove returns false when the id was absent, and in that case
                // it is added.
                if (!_picked.Remove(room.Id)) _picked.Add(room.Id);
                try
                { Microsoft.Maui.Devices.HapticFeedback.Default.Perform(Microsoft.Maui.Devices.HapticFeedbackType.Click); }
                catch (Exception) { }
                // All pills are rebuilt because each pill's colours and description depend on
                // _picked. The plan then follows the new selection.
                ShowRooms();
                ShowPlan();
            };
            pill.GestureRecognizers.Add(tap);
            _rooms.Children.Add(pill);
        }
        // Rooms where the AIs saw each other are only looked up when more than one room is picked.
        // With one room or none, the hint stays empty and hidden.
        IReadOnlyList<string> sawEachOther = _picked.Count > 1 ? symposium.RoomsWhereAisSawEachOther(_picked) : Array.Empty<string>();
        _roomsHint.Text = sawEachOther.Count switch
        {
            0 => "",
            1 => "In " + sawEachOther[0] + " the AIs saw each other's answers, so agreement there may not be separate.",
            _ => "In " + string.Join(" and ", sawEachOther) + " the AIs saw each other's answers, so agreement there may not be separate.",
        };
        _roomsHint.IsVisible = _roomsHint.Text.Length > 0;
    }

    /// <summary>
    /// Math.Max maps an unselected picker (-1) to its first entry. The depth index is cast straight
    /// to AnalysisDepth, so picker positions are taken as the enum's values.
    /// </summary>
    private AnalysisRequest Request()
        => new(AnalysisTypes.All[Math.Max(0, _type.SelectedIndex)],
               Scopes[Math.Max(0, _scope.SelectedIndex)].Item2,
               (AnalysisDepth)Math.Max(0, _depth.SelectedIndex),
               _hide.IsToggled);

    private Agent? Judge => _judges.ElementAtOrDefault(_judge.SelectedIndex);

    /// <summary>
    /// Checks run in this order: analyzer, rooms, plan, recommended depth. Only when all of them
    /// pass is the plan text built and Run enabled.
    /// </summary>
    private void ShowPlan()
    {
        _about.Text = AnalysisTypes.All[Math.Max(0, _type.SelectedIndex)].Description;
        Agent? judge = Judge;
        if (judge == null)
        {
            _plan.Text = "No AI can analyze yet: add at least one API key in Settings.";
            _run.IsEnabled = false;
            return;
        }
        if (_picked.Count == 0)
        {
            _plan.Text = "Pick at least one room to read.";
            Theme.Fg(_plan, Theme.Text);
            _run.IsEnabled = false;
            return;
        }
        AnalysisPlan? plan = Engine.Symposium.PlanAnalysis(judge, Request(), PickedRooms);
        if (plan == null)
        {
            // A non-null PickedRooms means the person changed the rooms, so the message points at
            // the selection rather than at the discussion having no answers yet.
            _plan.Text = PickedRooms != null ? "Pick rooms with at least two answers." : "Nothing to analyse yet: ask something, and analyse once the AIs have answered.";
            Theme.Fg(_plan, Theme.Text);
            _run.IsEnabled = false;
            return;
        }
        // Show the depth the read itself recommends, until the person picks.
        if (!_depthTouched && plan.Recommended != (AnalysisDepth)_depth.SelectedIndex)
        {
            // The early return relies on the depth picker's handler calling ShowPlan again with
            // the new depth. _filling keeps that programmatic change from setting _depthTouched.
            _filling = true;
            _depth.SelectedIndex = (int)plan.Recommended;
            _filling = false;
            return;
        }
        var lines = new List<string>();
        if (!plan.Snapshot.AnswersSawEachOther)
            lines.Add($"Reads: the {_picked.Count} separate rooms' {(Request().Scope == AnalysisScope.FirstAnswers ? "first answers" : "answers")}. They didn't see each other.");
        // The estimated cost part is added only when the plan carries a decimal estimate.
        // Otherwise that sentence is left out.
        lines.Add($"Reads about {plan.EstimatedInputTokens:N0} tokens ({plan.Snapshot.Answers.Count} answer{(plan.Snapshot.Answers.Count == 1 ? "" : "s")}). "
            + $"Depth {plan.Depth} (recommended: {plan.Recommended}), up to {plan.OutputCeiling:N0} tokens of verdict."
            + (plan.EstimatedCostUsd is decimal usd ? $" About ${usd:0.00} at list prices." : ""));
        if (plan.SuggestExhaustive) lines.Add("This is long: Exhaustive gives the analyzer the most room.");
        if (plan.JudgeTookPart)
            lines.Add(judge.Name + " also answered here, so it would analyze its own answers too. Hidden names reduce that, but can't remove it. Another analyzer avoids it.");
        _plan.Text = string.Join("\n", lines);
        // The warning colour marks a plan in which the analyzer also answered in what it reads.
        Theme.Fg(_plan, plan.JudgeTookPart ? Theme.Warning : Theme.Text);
        // While a run is in progress (_running is set), Run stays disabled even though the plan is
        // valid.
        _run.IsEnabled = _running == null;
    }

    private void FillEarlier(AnalysisResult? select)
    {
        // The stored order is reversed, so index 0 of both _results and the picker is the last
        // stored analysis.
        _results = Engine.Symposium.Analyses.Reverse().ToList();
        _earlier.ItemsSource = _results
            .Select(r => $"{r.At:d MMM HH:mm} · {r.Request.Type.Name} · {r.Judge}{(r.RerunOf == null ? "" : " · rerun")}")
            .ToList();
        // Run again, Share into and the Results picker are hidden together whenever there are no
        // results.
        _again.IsVisible = _earlier.IsVisible = _shareInto.IsVisible = _results.Count > 0;
        if (_results.Count == 0)
        {
            _result.Text = "No Analyses in this discussion yet.";
            return;
        }
        // With no result to select, the first entry is chosen. If the result's Id is not found,
        // FindIndex gives -1 and Math.Max turns it into 0.
        _earlier.SelectedIndex = select == null ? 0 : Math.Max(0, _results.FindIndex(r => r.Id == select.Id));
        ShowEarlier();
    }

    private void ShowEarlier()
    {
        if (_results.ElementAtOrDefault(_earlier.SelectedIndex) is not { } analysis) return;
        // RerunOf holds the Id of the analysis this one reran. When that original exists and the
        // two disagree, the disagreement view is shown instead of the plain result.
        AnalysisResult? earlier = analysis.RerunOf == null
            ? null : Engine.Symposium.Analyses.FirstOrDefault(a => a.Id == analysis.RerunOf);
        _result.Text = earlier != null && analysis.DisagreesWith(earlier)
            ? AnalysisText.Disagreement(earlier, analysis)
            : AnalysisText.Format(analysis);
    }

    /// <summary>Shares the selected analysis into an open room as a message.</summary>
    private async Task ShareIntoAsync()
    {
        if (_results.ElementAtOrDefault(_earlier.SelectedIndex) is not { } result) return;
        // Only rooms that are not closed are offered as targets.
        List<Room> rooms = Engine.Symposium.Rooms.All(Engine.ShownNames).Where(r => !r.Closed).ToList();
        string? name = await DisplayActionSheetAsync("Share this Analysis into", "Cancel", null, rooms.Select(r => r.Name).ToArray());
        // The room is found by the name chosen in the sheet. Cancel or a dismissed sheet matches
        // no room and ends here, and if two rooms share a name the first one is used.
        if (rooms.FirstOrDefault(r => r.Name == name) is not { } room) return;
        // ChangeRooms returns an error message or null, and null is reported as success.
        string? err = Engine.ChangeRooms(() => Engine.Symposium.ShareInto(room.Id, result));
        await DisplayAlertAsync("ZenrilioAI",
            err ?? "Shared into \"" + room.Name + "\".", "OK");
    }

    private async Task RunAsync(AnalysisResult? rerun)
    {
        Agent? judge = Judge;
        if (judge == null) return;
        var cts = new CancellationTokenSource();
        // Setting _running lets Stop cancel this run and keeps ShowPlan from re-enabling Run until
        // the finally block clears it.
        _running = cts;
        _again.IsVisible = _shareInto.IsVisible = _results.Count > 0;
        _again.IsEnabled = _shareInto.IsEnabled = false;
        _run.IsVisible = false;
        _stop.IsVisible = true;
        string? failure = null;
        try
        {
            AnalysisResult result = await Engine.RunAnalysisAsync(judge, Request(), rerun, PickedRooms, cts.Token);
            _results.Insert(0, result);
            // FillEarlier reloads the results from the engine and selects the new one by Id.
            FillEarlier(result);
        }
        catch (OperationCanceledException) { _result.Text = "Cancelled."; }
        catch (InvalidOperationException ex) { failure = ex.Message; }
        catch (HttpRequestException ex) { failure = ex.Message; }
        catch (TimeoutException ex) { failure = ex.Message; }
        finally
        {
            _running = null;
            _stop.IsVisible = false;
            _run.IsVisible = true;
            // The plan decides again, since rooms or answers may have changed during the run.
            ShowPlan();
            _again.IsVisible = _shareInto.IsVisible = _results.Count > 0;
            _again.IsEnabled = _shareInto.IsEnabled = true;
            // The token source is disposed only after _running is cleared, so Stop can no longer
            // reach it.
            cts.Dispose();
        }
        // The failure alert comes after the finally block, so the buttons are already restored
        // while the alert is open.
        if (failure != null)
            await DisplayAlertAsync("Analysis failed", failure, "OK");
    }
}
