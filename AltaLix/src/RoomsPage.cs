using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Shapes;
using SymposiumAI;

namespace AltaLix;

// Room management in a sheet. The first level is a list of every room, and tapping one switches
// to it. "New room…" is drawn as a page inside the same sheet, with its own name field and
// Open room button. Separate everyone and Everyone together are actions. An open session room
// has a Close button.
public sealed class RoomsPage : ContentPage
{
    private readonly Action<string> _goTo;
    private readonly VerticalStackLayout _body;
    private bool _closing;

    public RoomsPage(Action<string> goTo)
    {
        _goTo = goTo;

        Title = "Rooms";
        Theme.Bg(this, Theme.Page);
        _body = new VerticalStackLayout { Spacing = Theme.Gap, Padding = new Thickness(Theme.Gutter, Theme.Space, Theme.Gutter, 32) };
        Content = new ScrollView { Content = _body };

        ShowRooms();
    }

    /// <summary>
    /// This reads Engine.Symposium on every use rather than keeping a copy.
    /// </summary>
    private static Symposium S => Engine.Symposium;

    // Every room. The names of the AIs that are shown are passed in (Engine.ShownNames).
    private IReadOnlyList<SymposiumAI.Room> AllRooms() => S.Rooms.All(Engine.ShownNames);

    private void ShowRooms()
    {
        // Both levels draw into the same stack, so it is cleared before each redraw.
        _body.Children.Clear();
        _body.Children.Add(Heading("Rooms", close: true));

        var here = S.CurrentRoom;
        foreach (var room in AllRooms()) _body.Children.Add(RoomRow(room, room.Id == here));

        _body.Children.Add(Section("Change the rooms"));
        _body.Children.Add(Action("Separate: each AI on its own", "person.2.wave.2", Separate));
        _body.Children.Add(Action("New room…", "plus.rectangle.on.rectangle", ShowNewRoom));
        // Bringing everyone together only makes sense when at least one session room is open.
        if (S.Rooms.Open.Count > 0)
            _body.Children.Add(Action("Everyone together", "person.3", Together));

        // Only you move anything between rooms, one message at a time.
        _body.Children.Add(new Label
        {
            Text = "What's said in a room stays there. Only you move anything between rooms: long-press a message and choose “Share into…”",
            FontSize = 13,
            FontFamily = null,
            Margin = new Thickness(4, 8, 4, 0),
        }.Fg(Theme.Muted));
    }

    private View RoomRow(SymposiumAI.Room room, bool current)
    {
        // Humans are listed first, then AIs, as one comma-separated line.
        var names = string.Join(", ", room.Humans.Concat([.. room.Ais]));

        // The name row, with who's in it underneath (greyed when closed).
        var name = new Label
        {
            Text = room.Name,
            FontSize = 17,
            FontFamily = null,
            FontAttributes = current ? FontAttributes.Bold : FontAttributes.None,
            LineBreakMode = LineBreakMode.TailTruncation,
        }.Fg(current ? Theme.Accent : Theme.Text);
        var who = new Label
        {
            Text = room.Closed ? $"Closed · {names}" : names,
            FontSize = 13,
            FontFamily = null,
            LineBreakMode = LineBreakMode.TailTruncation,
        }.Fg(Theme.Muted);

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Padding = new Thickness(14, 10),
            MinimumHeightRequest = 52,
        };
        grid.Add(new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { name, who } }, 0, 0);

        // The current room carries a tick when it is the main room or closed. Any open session
        // room bears a Close button. Tapping the row switches to it, and closing is a control
        // of its own.
        if (current && (room.IsMain || room.Closed))
        {
            grid.Add(Icons.Tinted(new Image { WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center },
                "checkmark", 17, Theme.Accent), 1, 0);
        }
        else if (!room.IsMain && !room.Closed)
        {
            var close = new Button
            {
                Text = "Close", FontSize = 15, FontFamily = null, Padding = new Thickness(10, 2),
                BackgroundColor = Colors.Transparent, VerticalOptions = LayoutOptions.Center,
            };
            close.Color(Button.TextColorProperty, Theme.Error);
            close.Clicked += async (_, _) => await CloseAsync(room);
            grid.Add(close, 1, 0);
        }

        var card = new Border
        {
            StrokeThickness = current ? 1.5 : 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = grid,
            Opacity = room.Closed ? 0.45 : 1,
        };
        Theme.Bg(card, Theme.Card).Color(Border.StrokeProperty, Theme.Accent);
        // This reads as "name[, closed][, you're here]. members", so a closed current room gives
        // "Name, closed, you're here. A, B".
        SemanticProperties.SetDescription(card, $"{room.Name}{(room.Closed ? ", closed" : "")}{(current ? ", you're here" : "")}. {names}");

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await GoToAsync(room.Id);
        card.GestureRecognizers.Add(tap);

        return card;
    }

    // Changing the rooms can be refused, so the rooms only change when Engine.ChangeRooms goes
    // through. A refusal is shown and the page keeps how it was. Returns whether the change stood.
    private async Task<bool> DoAsync(Action change)
    {
        var refusal = Engine.ChangeRooms(change);
        if (refusal == null) return true;
        await DisplayAlertAsync("ZenrilioAI", refusal, "OK");
        return false;
    }

    // Switching to the room that's already current changes nothing. Either way the sheet closes
    // on that room.
    private async Task GoToAsync(string roomId)
    {
        // Tapping the room you're already in skips DoAsync, so it can't be refused and the sheet
        // simply closes.
        if (roomId != S.CurrentRoom && !await DoAsync(() => S.CurrentRoom = roomId)) return;
        await CloseSheetAsync(roomId);
    }

    private async void Separate()
    {
        // This starts empty so the Count check holds even if the lambda never assigned it.
        IReadOnlyList<SymposiumAI.Room> rooms = Array.Empty<SymposiumAI.Room>();
        if (!await DoAsync(() => rooms = S.SeparateEveryone())) return;
        // Moving into the first new room is a separate change. When SeparateEveryone returns no
        // rooms, the current room is left as it was.
        if (rooms.Count > 0) Engine.ChangeRooms(() => S.CurrentRoom = rooms[0].Id);
        await CloseSheetAsync(S.CurrentRoom);
    }

    private async void Together()
    {
        if (!await DoAsync(S.Together)) return;
        await CloseSheetAsync(S.CurrentRoom);
    }

    // Closing asks first and says what's about to happen. If you were in the room you closed,
    // the sheet closes on the room you're in now. Otherwise the list is redrawn.
    private async Task CloseAsync(SymposiumAI.Room room)
    {
        if (!await DisplayAlertAsync($"Close \"{room.Name}\"?",
                $"What was said there stays there, and {string.Join(" and ", room.Ais)} {(room.Ais.Count == 1 ? "goes" : "go")} back to the main room.",
                "Close room", "Cancel")) return;

        // This is read before the close, because CloseRoom may move the current room. Afterwards
        // S.CurrentRoom is the room you end up in.
        var wasHere = S.CurrentRoom == room.Id;
        if (!await DoAsync(() => S.CloseRoom(room.Id))) return;
        if (wasHere)
            await CloseSheetAsync(S.CurrentRoom);
        else
        {
            // The chat is pointed at the current room again even though you stayed, and the list
            // is rebuilt so the closed room shows as closed.
            _goTo(S.CurrentRoom);
            ShowRooms();
        }
    }

    private void ShowNewRoom()
    {
        _body.Children.Clear();
        _body.Children.Add(Heading("New room", close: false));
        _body.Children.Add(new Label { Text = "Tap the AIs to bring into the room.", FontSize = 15, FontFamily = null, Margin = new Thickness(4, 0) }
            .Fg(Theme.Muted));

        var picks = new List<(Agent Agent, AiPick Pick)>();
        // The referee is never offered, and neither is any AI that isn't shown.
        foreach (var a in S.Agents.Where(a => a != S.Referee && Engine.Shown(a)))
        {
            // An AI already in a breakout shows that room.
            var breakout = S.Rooms.BreakoutOf(a.Name);
            var where = breakout != null ? $"now in \"{breakout.Name}\"" : "now in the main room";
            var pick = new AiPick(a.Name, where, false);
            _body.Children.Add(pick);
            picks.Add((a, pick));
        }

        var referee = S.Referee;
        if (referee != null)
            _body.Children.Add(new Label { Text = $"{referee.Name} is the referee, and stays in the main room.", FontSize = 13, FontFamily = null, Margin = new Thickness(4, 0) }
                .Fg(Theme.Muted));

        // An empty field passes no name.
        var name = new Entry
        {
            Placeholder = "Name (optional)", FontSize = 17, FontFamily = null,
            BackgroundColor = Colors.Transparent, ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
        };
        name.Color(Entry.TextColorProperty, Theme.Text).Color(Entry.PlaceholderColorProperty, Theme.Muted);
        _body.Children.Add(new Border
            {
                StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(10, 2), Content = name, Margin = new Thickness(0, 8, 0, 0),
            }
            .Bg(Theme.Card));

        // Dimmed and disabled until at least one AI is picked.
        var open = new Button { Text = "Open room", FontSize = 17, FontFamily = null, CornerRadius = 12, HeightRequest = 48,
            Margin = new Thickness(0, 14, 0, 0), IsEnabled = false };
        open.Bg(Theme.Accent).Color(Button.TextColorProperty, Theme.OnAccent);
        foreach (var (_, pick) in picks)
            pick.Changed += _ =>
            {
                // This re-checks every pick on each toggle, so turning one off keeps the button
                // enabled while another is still on.
                open.IsEnabled = picks.Any(p => p.Pick.IsOn);
                open.Opacity = open.IsEnabled ? 1 : 0.4;
            };
        // This matches the initial IsEnabled = false. Afterwards the Changed handler keeps opacity
        // and IsEnabled in step.
        open.Opacity = 0.4;
        open.Clicked += async (_, _) =>
        {
            var ais = picks.Where(p => p.Pick.IsOn).Select(p => p.Agent).ToList();
            // Whitespace-only input becomes null, so no name is passed. Otherwise the text is
            // trimmed: "  Ideas " is passed as "Ideas".
            var title = string.IsNullOrWhiteSpace(name.Text) ? null : name.Text.Trim();
            SymposiumAI.Room? room = null;
            // The new room is only captured inside the change. The ! below relies on DoAsync
            // returning true only after that change went through.
            if (!await DoAsync(() => room = S.OpenBreakout(ais, title))) return;
            Engine.ChangeRooms(() => S.CurrentRoom = room!.Id);
            await CloseSheetAsync(S.CurrentRoom);
        };
        _body.Children.Add(open);

        var back = new Button { Text = "Back to rooms", FontSize = 17, FontFamily = null, BackgroundColor = Colors.Transparent };
        back.Color(Button.TextColorProperty, Theme.Accent);
        back.Clicked += (_, _) => ShowRooms();
        _body.Children.Add(back);
    }

    // A heading label, with a Done button that closes the sheet when asked for.
    private View Heading(string text, bool close)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Margin = new Thickness(4, 0, 0, 8),
        };
        grid.Add(new Label
        {
            Text = text, FontSize = 22, FontAttributes = FontAttributes.Bold, FontFamily = null,
            VerticalTextAlignment = TextAlignment.Center,
        }.Fg(Theme.Text));
        if (close)
        {
            var done = new Button
            {
                Text = "Done", FontSize = 17, FontAttributes = FontAttributes.Bold, FontFamily = null,
                BackgroundColor = Colors.Transparent, Padding = new Thickness(8, 0),
            };
            done.Color(Button.TextColorProperty, Theme.Accent);
            done.Clicked += async (_, _) => await CloseSheetAsync();
            grid.Add(done, 1, 0);
        }
        return grid;
    }

    private static Label Section(string text)
        => new Label { Text = text.ToUpperInvariant(), FontSize = 13, FontFamily = null, Margin = new Thickness(4, 14, 0, 0) }
            .Fg(Theme.Muted);

    private static View Action(string text, string symbol, Action act)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            Padding = new Thickness(14, 12),
            MinimumHeightRequest = 48,
        };
        grid.Add(Icons.Tinted(new Image { WidthRequest = 24, HeightRequest = 22, VerticalOptions = LayoutOptions.Center },
            symbol, 17, Theme.Accent), 0, 0);
        grid.Add(new Label { Text = text, FontSize = 17, FontFamily = null, VerticalTextAlignment = TextAlignment.Center }
            .Fg(Theme.Accent), 1, 0);

        var card = new Border { StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 12 }, Content = grid };
        Theme.Bg(card, Theme.Card);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => act();
        card.GestureRecognizers.Add(tap);
        SemanticProperties.SetDescription(card, text);
        return card;
    }

    // The sheet pops once, then the chat shows the room it was switched to, if any.
    private async Task CloseSheetAsync(string? roomId = null)
    {
        // Several controls can call this (Done, a row tap, the actions), and a quick second tap
        // could pop a second page. The flag is never reset because the page is gone once popped,
        // so any later call does nothing, not even the room switch.
        if (_closing) return;
        _closing = true;
        // The pop comes first, and only then does the chat switch. A call without a room id just
        // dismisses the sheet.
        await Navigation.PopModalAsync();
        if (roomId != null) _goTo(roomId);
    }

    // The sheet gets medium and large detents and a grabber.
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // This is deferred with Dispatch so the platform view has a window when it runs. If there
        // is none yet, nothing changes.
        Dispatcher.Dispatch(() =>
        {
            var window = (Handler?.PlatformView as UIKit.UIView)?.Window;
            var vc = window?.RootViewController;
            if (vc == null) return;
            while (vc.PresentedViewController != null) vc = vc.PresentedViewController;
            var sheet = vc.SheetPresentationController;
            sheet?.AnimateChanges(() =>
            {
                sheet.Detents =
                [
                    UIKit.UISheetPresentationControllerDetent.CreateMediumDetent(),
                    UIKit.UISheetPresentationControllerDetent.CreateLargeDetent(),
                ];
                sheet.PrefersGrabberVisible = true;
            });
        });
    }
}
