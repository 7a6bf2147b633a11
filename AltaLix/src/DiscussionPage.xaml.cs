/*
 * Builds a chat screen in code and keeps it in step with the engine's events. The constructor
 * assembles the top strip (posture chip, room pill and invite chip), the message list, the "is
 * writing" line, the mention pills, the send-to-each switch, the attachment tray and the message
 * box, then MacLayout puts a resizable discussions sidebar and board pane on either side. Reload
 * fills the bound `_rows` collection for the shown room. OnMessage, OnLive and Flush merge
 * incoming messages and the reply being written into those rows, and OnSpeaking swaps send for
 * stop. Attachments collect in `_attached` through Allowed and then Add, and SendAsync folds them
 * into the text before handing it to the engine.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CoreFoundation;
using Foundation;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using SymposiumAI;
using UIKit;

namespace AltaLix;

/// <summary>The discussion: the messages, the writing line, the room's
/// mentions and the message box, with the discussions sidebar and the board
/// beside them on a wide window.</summary>
public sealed partial class DiscussionPage : ContentPage
{
    /// <summary>
    /// The list's EmptyView; Reload replaces its Content with EmptyState, so the placeholder
    /// matches the room being shown.
    /// </summary>
    private readonly ContentView _empty = new();
    /// <summary>
    /// The rows bound to the list, in the order shown; when a reply is being written its live row
    /// is kept last, and Flush inserts ahead of it.
    /// </summary>
    private readonly ObservableCollection<MessageRow> _rows = new();
    /// <summary>
    /// Messages for the shown room waiting for the 100 ms flush timer, so a burst of them is added
    /// to the list in one go.
    /// </summary>
    private readonly List<ChatMessage> _pending = new();
    private readonly CollectionView _list;
    private readonly Editor _input;
    private readonly ImageButton _send;
    private readonly ImageButton _stop;
    private readonly ImageButton _attach;
    private readonly HorizontalStackLayout _tray;
    private readonly ScrollView _trayView;
    /// <summary>
    /// The attachments for the next message; ShowTray mirrors this list in the tray, and SendAsync
    /// empties it only when it sends the typed text.
    /// </summary>
    private readonly List<Attached> _attached = new();
    private readonly Label _writing;
    private readonly Ellipse _dot;
    private readonly HorizontalStackLayout _writingLine;
    private readonly Button _stopAfter;
    /// <summary>
    /// Fires every 100 ms while messages are pending; Flush stops it, so it runs only between the
    /// first pending message and the next flush.
    /// </summary>
    private readonly IDispatcherTimer _flush;
    /// <summary>
    /// The room id that the rows belong to; Reload sets it from the symposium's current room, and
    /// messages for any other room are ignored by OnMessage and OnLive.
    /// </summary>
    private string _shown = "main";
    private readonly HorizontalStackLayout _mentions = new() { Spacing = 8, Padding = new Thickness(16, 4) };
    /// <summary>
    /// The signature of the mention pills last drawn; while it is null the first ShowMentions
    /// always draws them.
    /// </summary>
    private string? _mentionsFor;
    private readonly Label _roomName;
    private readonly Border _hereChip;
    private readonly Label _hereText;
    private readonly Label _postureText;
    private readonly Border _postureChip;
    private readonly Border _pill;
    private readonly Switch _each;
    private readonly HorizontalStackLayout _eachLine;

    /// <summary>Starters for an empty discussion: three are picked at random,
    /// and tapping one puts it in the box without sending it.</summary>
    private static readonly string[] Examples =
    [
        "What's the most effective way to learn a new skill in 30 days?",
        "Is it better to pay off debt first or start saving? Explain the trade-offs.",
        "What makes a team meeting worth everyone's time?",
        "How should I choose between two job offers?",
        "What are the pros and cons of working four days a week?",
        "What's the best way to prepare for a difficult conversation?",
        "How much sleep do adults really need, and why?",
        "Should a small business build its own app or use an off-the-shelf tool?",
        "What's a sensible way to start running if I've never exercised?",
        "How do you decide whether an idea is worth pursuing?",
        "What's the clearest way to explain compound interest to a teenager?",
        "Is multitasking ever a good idea?",
        "How should I organise my week to get my most important work done?",
        "What's the most useful habit for keeping a home tidy?",
        "What's the simplest reliable way to back up my photos and important files?",
        "How can I tell if advice I read online is trustworthy?",
        "What should I look for when buying a laptop for everyday work?",
        "How do I give feedback that people actually act on?",
    ];

    /// <summary>The @name tags at the front of a message.</summary>
    private static readonly Regex MentionTag = new(@"^(@\w+\s*)+", RegexOptions.Compiled);

    /// <summary>That many of the suggestions, in random order.</summary>
    private static IEnumerable<string> PickExamples(int count) =>
        Examples.OrderBy(_ => Random.Shared.Next()).Take(count);

    // The board's toolbar icon: plain while there's no board, tinted once
    // there is one, and marked while a change to it hasn't been seen.
    private readonly ToolbarItem _boardItem;
    /// <summary>
    /// Starts at -1 so the first UpdateBoardIcon never matches a real state and always sets the
    /// icon and its description.
    /// </summary>
    private int _boardState = -1;              // 0 none, 1 board, 2 board updated
    private const string BoardButtonId = "ZenrilioBoardButton";
    private void UpdateBoardIcon()
    {
        // No board and no step lists gives 0; otherwise an unseen change gives 2, and anything
        // else gives 1. For example, a null board with one step list and BoardUnseen set gives 2.
        int state = Engine.Symposium.Board == null && Engine.Symposium.StepLists.Count == 0 ? 0
            : Engine.BoardUnseen ? 2 : 1;
        // An unchanged state returns at once, so the icon isn't reset and no further native bar
        // passes are scheduled.
        if (_boardState == state) return;
        _boardState = state;
        if (state == 0)
        {
            // Clears any binding left on the icon property by the tinted state, so the plain icon
            // set next isn't overridden by it.
            _boardItem.RemoveBinding(MenuItem.IconImageSourceProperty);
            _boardItem.IconImageSource = Icons.Sf("checklist", 20);
        }
        else
        {
            // The last argument marks the icon only while a board change hasn't been seen, which
            // is state 2.
            Icons.Colored(_boardItem, "checklist.checked", 20, Theme.Accent, state == 2);
            // Once the icon is tinted, the native bar item must draw in its own colours rather
            // than the bar's tint, which KeepOwnColours arranges.
            KeepOwnColours();
        }
        // Each icon change runs the left-button pass again, so the "new discussion" button and the
        // centred title are put back in place.
        PlaceNewOnLeft();
        SemanticProperties.SetDescription(_boardItem, state switch
        {
            0 => "Board, none yet",
            1 => "Board",
            _ => "Board, updated",
        });
    }

    /// <summary>
    /// Builds the whole page in code. Reload and UpdateSend run last, because they touch the list,
    /// the room pill, the mention strip and the send button, all of which must already exist.
    /// </summary>
    public DiscussionPage()
    {
        Title = "Discussion";
        Theme.Bg(this, Theme.Page);
        // The Board item toggles the pane on a wide window and pushes a board page otherwise; its
        // AutomationId is how the native passes find it in the bar.
        _boardItem = new ToolbarItem("Board", null, async () => await OpenBoardAsync())
        {
            IconImageSource = Icons.Sf("checklist", 20),
            AutomationId = BoardButtonId,
        };
        ToolbarItems.Add(_boardItem);
        ToolbarItems.Add(new ToolbarItem("Analysis", null, async () => await Navigation.PushAsync(new AnalysisPage()))
        {
            IconImageSource = Icons.Sf("text.magnifyingglass", 20),
        });
        // The Context item carries its own AutomationId, so KeepOwnColours can find its native
        // counterpart while suggestions are waiting.
        _contextItem = new ToolbarItem("Context", null, async () => await Navigation.PushAsync(new ContextPage()))
        {
            IconImageSource = Icons.Sf("note.text", 20),
            AutomationId = ContextButtonId,
        };
        ToolbarItems.Add(_contextItem);
        // The context icon is tinted again whenever the engine reports a change to the context.
        Engine.ContextChanged += UpdateContextIcon;
        SharedInbox.Arrived += TakeShared;
        // These message-cell hooks are static, so the page that set them most recently receives
        // the actions from every cell.
        MessageCell.Act = ActAsync;
        // The share targets are the open rooms except the one shown, as id and name pairs, worked
        // out afresh each time a cell asks.
        MessageCell.ShareTargets = () => OpenRooms().Where(r => r.Id != _shown).Select(r => (r.Id, r.Name)).ToList();

        // The strip above the list: posture, room and invite.
        _postureText = Capsule.Text(false);
        _postureChip = Capsule.Make(LayoutOptions.Start, new View[] { _postureText, Capsule.Chevron() });
        var controls = new TapGestureRecognizer();
        controls.Tapped += async (_, _) => await OpenControlsAsync();
        _postureChip.GestureRecognizers.Add(controls);
        // The posture label is filled as soon as it exists; ControlsChanged and Reloaded keep it
        // current afterwards.
        ShowPosture();
        _roomName = Capsule.Text(true);
        // Long room names are capped at 200 wide, so the centred pill leaves room for the chips on
        // either side.
        _roomName.MaximumWidthRequest = 200;
        _pill = Capsule.Make(LayoutOptions.Center, new View[] { _roomName, Capsule.Chevron() });
        var inviteIcon = Icons.Tinted(new Microsoft.Maui.Controls.Image { WidthRequest = 22, HeightRequest = 22, VerticalOptions = LayoutOptions.Center },
            "person.badge.plus", 18, Theme.Accent);
        _hereText = Capsule.Text(false);
        // The guest count stays hidden until ShowHere sees at least one guest.
        _hereText.IsVisible = false;
        _hereChip = Capsule.Make(LayoutOptions.End, new View[] { inviteIcon, _hereText });
        SemanticProperties.SetDescription(_hereChip, "Invite people on your Wi-Fi");
        var invite = new TapGestureRecognizer();
        invite.Tapped += async (_, _) => await OpenInviteAsync();
        _hereChip.GestureRecognizers.Add(invite);
        var rooms = new TapGestureRecognizer();
        rooms.Tapped += async (_, _) => await OpenRoomsAsync();
        _pill.GestureRecognizers.Add(rooms);

        // The switch starts on, but its line only shows when ShowRoomState finds more than one
        // open room in the shown room's group.
        _each = new Switch { IsToggled = true, Scale = 0.8, VerticalOptions = LayoutOptions.Center };
        Theme.Color(_each, Switch.OnColorProperty, Theme.Accent);
        _eachLine = new HorizontalStackLayout
        {
            Spacing = 2, Padding = new Thickness(10, 0, 16, 0), IsVisible = false,
            Children =
            {
                _each,
                Theme.Fg(new Label { Text = "Send to each room", FontSize = 13, FontFamily = null, VerticalTextAlignment = TextAlignment.Center }, Theme.Muted),
            },
        };
        SemanticProperties.SetDescription(_each, "Send to each room");

        _list = new CollectionView
        {
            ItemsSource = _rows,
            SelectionMode = SelectionMode.None,
            ItemTemplate = new DataTemplate(() => new MessageCell()),
            ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepItemsInView,
            EmptyView = _empty,
        };
        // Every scroll recomputes whether the reader is near the end. Scrolling up stops the list
        // following new text, and coming back within 44 points of the end resumes it.
        _list.Scrolled += (_, _) => Follow(AtBottom());
        // The native collection view exists only once the handler is set, so the keyboard and
        // bottom-following setup waits for this event.
        _list.HandlerChanged += (_, _) => DismissKeyboardOnTap();

        _dot = new Ellipse { WidthRequest = 8, HeightRequest = 8, VerticalOptions = LayoutOptions.Center };
        _writing = Theme.Fg(new Label { FontSize = 13, FontFamily = null, VerticalTextAlignment = TextAlignment.Center }, Theme.Muted);
        _stopAfter = new Button
        {
            Text = StopAfterText, FontSize = 13, FontFamily = null,
            BackgroundColor = Colors.Transparent, Padding = new Thickness(6, 0),
            MinimumHeightRequest = 0, HeightRequest = 26,
            Margin = new Thickness(6, 0, 0, 0), VerticalOptions = LayoutOptions.Center,
        };
        Theme.Color(_stopAfter, Button.TextColorProperty, Theme.Accent);
        SemanticProperties.SetDescription(_stopAfter, "Stop after this one: the AI answering finishes, nobody after it goes");
        // Once tapped, the button stays disabled with muted text until OnSpeaking finds nothing
        // busy and restores it.
        _stopAfter.Clicked += (_, _) =>
        {
            Engine.Symposium.StopAfterThisOne();
            _stopAfter.Text = "Stopping after this one…";
            _stopAfter.IsEnabled = false;
            Theme.Color(_stopAfter, Button.TextColorProperty, Theme.Muted);
        };
        // The writing line starts hidden; OnSpeaking shows it only while an AI is named as
        // speaking.
        _writingLine = new HorizontalStackLayout
        {
            Spacing = 8, Padding = new Thickness(20, 4), IsVisible = false,
            Children = { _dot, _writing, _stopAfter },
        };

        // The message box: paperclip, text, and send or stop.
        _input = new Editor
        {
            Placeholder = "Message", AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 36, MaximumHeightRequest = 124,
            FontSize = 16, FontFamily = null,
            BackgroundColor = Colors.Transparent, VerticalOptions = LayoutOptions.Center,
        };
        // Theme.Color returns the editor it was given, so the text colour and the placeholder
        // colour are set in one chain.
        Theme.Color(Theme.Color(_input, Editor.TextColorProperty, Theme.Text), Editor.PlaceholderColorProperty, Theme.Muted);
        // Each edit re-checks whether there is anything to send, which enables or dims the send
        // button.
        _input.TextChanged += (_, _) => UpdateSend();
        _send = IconButton("arrow.up.circle.fill", Theme.Accent, "Send");
        _send.Clicked += async (_, _) => await SendAsync();
        // Stop shares a grid cell with send and starts hidden; OnSpeaking shows exactly one of the
        // two.
        _stop = IconButton("stop.circle.fill", Theme.Text, "Stop");
        _stop.IsVisible = false;
        // Stop halts the AIs at once, unlike stop-after, which lets the current answer finish.
        _stop.Clicked += (_, _) => Engine.Symposium.Stop();
        _attach = new ImageButton
        {
            WidthRequest = 34, HeightRequest = 34, Padding = 0, BackgroundColor = Colors.Transparent,
            Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 0, 2),
        };
        Icons.Tinted(_attach, "plus.circle", 22, Theme.Muted);
        SemanticProperties.SetDescription(_attach, "Add a picture or file");
        // The native menu needs the platform button, so it is attached once the handler exists.
        _attach.HandlerChanged += (_, _) => AttachNativeMenu();
        // The click handler offers the same sources as an action sheet.
        _attach.Clicked += async (_, _) => await AttachSheetAsync();
        _tray = new HorizontalStackLayout { Spacing = 8, Padding = new Thickness(16, 4) };
        // The tray's scroller stays hidden until ShowTray has at least one attachment to show.
        _trayView = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal, HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = _tray, IsVisible = false,
        };
        var box = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 2, Padding = new Thickness(4, 2, 4, 2),
        };
        box.Add(_attach, 0, 0);
        box.Add(_input, 1, 0);
        // Send and stop sit in the same cell, aligned to the bottom, so they stay beside the last
        // line as the editor grows.
        box.Add(new Grid { VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 0, 2), Children = { _send, _stop } }, 2, 0);
        var composer = Theme.Color(Theme.Bg(new Border
        {
            StrokeThickness = 1, Margin = new Thickness(12, 2, 12, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            Content = box,
        }, Theme.Surface), Border.StrokeProperty, Theme.Line);

        // There are seven rows: the top strip, the list (which takes the rest of the height), the
        // writing line, the mentions, the send-to-each line, the tray and the message box.
        var page = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };
        // The equal star columns on either side keep the room pill centred, however wide the
        // posture and invite chips are.
        var top = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 6, Padding = new Thickness(12, 6, 12, 2),
        };
        top.Add(_postureChip, 0, 0);
        top.Add(_pill, 1, 0);
        top.Add(_hereChip, 2, 0);
        page.Add(top, 0, 0);
        page.Add(_list, 0, 1);
        page.Add(_writingLine, 0, 2);
        page.Add(new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal, HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = _mentions,
        }, 0, 3);
        page.Add(_eachLine, 0, 4);
        page.Add(_trayView, 0, 5);
        page.Add(composer, 0, 6);
        // Pasting pictures needs the native text view, which exists only after the handler is set.
        _input.HandlerChanged += (_, _) => AcceptPastedPictures();

        // MacLayout also creates the sidebar, the board pane and its handle, which the board
        // methods later dereference with the `!` operator.
        Content = MacLayout(page);
        // KeyboardInset.Attach is given the page, presumably to adjust the layout for the
        // on-screen keyboard; its own code isn't shown.
        KeyboardInset.Attach(this);

        // The flush timer batches messages: the first pending message starts it, and 100 ms later
        // Flush adds everything gathered.
        _flush = Dispatcher.CreateTimer();
        _flush.Interval = TimeSpan.FromMilliseconds(100);
        _flush.Tick += (_, _) => Flush();
        Engine.MessageAdded += OnMessage;
        Engine.LiveChanged += OnLive;
        Engine.Reloaded += Reload;
        Engine.Speaking += OnSpeaking;
        Engine.BoardStateChanged += UpdateBoardIcon;
        // A request to show a message number scrolls to it without being awaited.
        Engine.ShowMessage += number => _ = GoToAsync(number);
        Engine.RoomsChanged += ShowRoomState;
        Engine.AisChanged += ShowRoomState;
        Engine.TakesPartChanged += ShowRoomState;
        Engine.SharingChanged += ShowHere;
        Engine.ControlsChanged += ShowPosture;
        // Reloaded has several subscribers: the rows, the posture and, from MacLayout, the
        // step-list count and the sidebar.
        Engine.Reloaded += ShowPosture;
        Engine.SharingStoppedInBackground += async () => await DisplayAlertAsync("Sharing stopped",
            "ZenrilioAI went to the background, so sharing stopped and guests' pages closed. Tap Invite to share again.", "OK");
        // The engine asks the page before a file sent by a guest is added.
        Engine.GuestFile = OfferGuestFileAsync;
        // The first fill of the rows, the empty state and the controls; UpdateSend then dims send
        // while the box is empty.
        Reload();
        UpdateSend();
    }

    /// <summary>The board opens as a pane on a wide window, as a page otherwise.</summary>
    private async Task OpenBoardAsync()
    {
        // At 1100 wide or more the board opens as a pane beside the discussion, and tapping again
        // closes it.
        if (Width >= BoardRoom)
        {
            ShowBoardPanel(!_boardPanel!.IsVisible);
            return;
        }
        await Navigation.PushAsync(new BoardPage());
    }

    /// <summary>
    /// At this width the sidebar, the discussion and the board pane all fit; narrower windows close
    /// the pane.
    /// </summary>
    private const double BoardRoom = 1100;      // the window this wide also holds the board pane

    // Beside the discussion on a wide window: the discussions sidebar and the
    // board pane, each with a handle to resize it.
    private DiscussionsView? _sidebar;
    /// <summary>
    /// MacLayout creates the pane and both handles, so they are null only before it runs.
    /// </summary>
    private BoardView? _boardPanel;
    private View? _boardLine;
    /// <summary>
    /// A one-shot timer, reused, that reloads the sidebar shortly after the user sends a message.
    /// </summary>
    private IDispatcherTimer? _sidebarSoon;
    /// <summary>
    /// The default widths, used when nothing is saved in Preferences and restored by a double tap
    /// on a handle.
    /// </summary>
    private const double SidebarWidth = 290;
    private const double BoardWidth = 340;

    /// <summary>Puts the discussions sidebar and the board pane beside the
    /// discussion, each behind a resizing handle, and wires the Mac's menu
    /// commands.</summary>
    private View MacLayout(View discussion)
    {
        // The tab bar is hidden on this page.
        Shell.SetTabBarIsVisible(this, false);
        // Each panel's width comes back from Preferences under its own key, defaulting to the
        // standard widths.
        _sidebar = new DiscussionsView
        {
            Sidebar = true,
            WidthRequest = Preferences.Default.Get("sidebar_width", SidebarWidth),
        };
        // The board pane starts hidden; ShowBoardPanel shows it together with its handle.
        _boardPanel = new BoardView
        {
            WidthRequest = Preferences.Default.Get("board_width", BoardWidth),
            IsVisible = false,
        };
        // The discussion takes what the sidebar and the board pane leave.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        // The columns are sidebar, sidebar handle, discussion, board handle and board pane, and
        // only the discussion column stretches.
        grid.Add(_sidebar, 0);
        grid.Add(discussion, 2);
        grid.Add(_boardPanel, 4);
        // The sidebar handle keeps at least 200 and leaves 420 for the discussion plus the pane if
        // it is open; side 1 means dragging right widens it. For example, a 1400 window with a 340
        // pane allows up to 640.
        grid.Add(Splitter(_sidebar, "sidebar_width", SidebarWidth, 200, () => Width - 420 - (_boardPanel?.IsVisible == true ? _boardPanel.WidthRequest : 0), 1), 1);
        // The board handle uses side -1 because the pane is on the right, so dragging left widens
        // it. For example, a 1400 window with a 290 sidebar allows the pane up to 690, and at
        // least 280.
        _boardLine = Splitter(_boardPanel, "board_width", BoardWidth, 280, () => Width - 420 - (_sidebar?.WidthRequest ?? 0), -1);
        _boardLine.IsVisible = false;
        grid.Add(_boardLine, 3);
        // A narrower window closes the board pane and keeps the sidebar within
        // what's left.
        SizeChanged += (_, _) =>
        {
            // For example, a 900 window with a chosen width of 290 leaves a limit of 480, so the
            // sidebar keeps 290; a 600 window leaves 180, which the floor lifts to 200.
            if (Width < BoardRoom && _boardPanel?.IsVisible == true) ShowBoardPanel(false);
            double most = Width - 420 - (_boardPanel?.IsVisible == true ? _boardPanel.WidthRequest : 0);
            double chosen = Preferences.Default.Get("sidebar_width", SidebarWidth);
            if (_sidebar is not null) _sidebar.WidthRequest = Math.Max(200, Math.Min(chosen, most));
        };
        // Changes to the step lists may open or close the pane by themselves.
        Engine.StepsChanged += PanelFollowsSteps;
        // Resetting the count means a loaded discussion that already has step lists counts as
        // "lists appeared", so the pane can open for it.
        Engine.Reloaded += () => { _stepLists = 0; PanelFollowsSteps(); };
        Engine.Reloaded += _sidebar.Reload;
        // The sidebar's preview is refreshed a beat after the user's own message.
        Engine.MessageAdded += m =>
        {
            // Only the user's own messages schedule a refresh of the sidebar.
            if (m.Kind != MessageKind.Human) return;
            _sidebarSoon ??= Dispatcher.CreateTimer();
            _sidebarSoon.Interval = TimeSpan.FromSeconds(1.5);
            _sidebarSoon.IsRepeating = false;
            // Removing the handler before adding it keeps exactly one Tick handler on the reused
            // timer.
            _sidebarSoon.Tick -= SidebarTick;
            _sidebarSoon.Tick += SidebarTick;
            // Stopping and then starting restarts the 1.5 s wait, so quick successive messages
            // give a single reload, 1.5 s after the last one.
            _sidebarSoon.Stop();
            _sidebarSoon.Start();
        };
        _sidebar.Reload();

        // The Mac send command works only while the message box has focus and no modal page is on
        // top.
        MacCommands.CanSend = () => _input.IsFocused && Navigation.ModalStack.Count == 0;
        MacCommands.Send = () => SendAsync();
        MacCommands.NewDiscussion = NewDiscussion;
        MacCommands.Find = _sidebar.FocusSearch;
        MacCommands.Board = () => _ = OpenBoardAsync();
        // Settings selects the shell section whose own route is "settings" or that contains
        // content with that route, and does nothing when there is no current shell item.
        MacCommands.Settings = () =>
        {
            var shellItem = Shell.Current?.CurrentItem;
            if (shellItem is null) return;
            var settings = shellItem.Items.FirstOrDefault(i => i.Route == "settings" || i.Items.Any(s => s.Route == "settings"));
            // Only when it isn't showing already.
            if (settings is not null && shellItem.CurrentItem != settings)
                shellItem.CurrentItem = settings;
        };
        return grid;
    }

    /// <summary>A handle between panels: dragging it changes the panel's width,
    /// which is remembered in Preferences, and double-tapping it restores the
    /// standard width. It lights up while dragged or hovered.</summary>
    private View Splitter(View panel, string key, double standard, double least, Func<double> most, int side)
    {
        // The visible line is half a point wide, while the transparent handle around it is 9 wide
        // with negative margins, so it overlaps both neighbours and sits above them at ZIndex 1.
        var line = new BoxView { WidthRequest = 0.5, HorizontalOptions = LayoutOptions.Center };
        Theme.Color(line, BoxView.ColorProperty, Theme.Line);
        var handle = new Grid { WidthRequest = 9, Margin = new Thickness(-4, 0), BackgroundColor = Colors.Transparent, ZIndex = 1 };
        handle.Add(line);
        // The panel's width when the drag began; running updates are measured from it.
        double start = 0;
        void change(double width)
        {
            // Math.Clamp throws when the minimum is above the maximum, so the maximum is lifted to
            // at least `least`. For example, with least 200 and most() 150 the width becomes 200.
            // The result is rounded to a whole point.
            panel.WidthRequest = Math.Round(Math.Clamp(width, least, Math.Max(least, most())));
        }
        void highlight(bool active)
        {
            line.WidthRequest = active ? 2 : 0.5;
            Theme.Color(line, BoxView.ColorProperty, active ? Theme.Accent : Theme.Line);
        }
        var drag = new PanGestureRecognizer();
        drag.PanUpdated += (_, e) =>
        {
            switch (e.StatusType)
            {
                // For example, a sidebar starting at 290 dragged 40 to the right becomes 330; the
                // board pane, with side -1, starting at 340 and dragged 40 to the left becomes
                // 380.
                case GestureStatus.Started: start = panel.WidthRequest; highlight(true); break;
                case GestureStatus.Running: change(start + side * e.TotalX); break;
                // Any other status, which covers completing and cancelling, ends the highlight and
                // saves the width reached.
                default: highlight(false); Preferences.Default.Set(key, panel.WidthRequest); break;
            }
        };
        handle.GestureRecognizers.Add(drag);
        var reset = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
        // The double tap restores the standard width, still clamped to the current limits, and
        // saves it.
        reset.Tapped += (_, _) => { change(standard); Preferences.Default.Set(key, panel.WidthRequest); };
        handle.GestureRecognizers.Add(reset);
        // Hovering lights the handle, so it can be seen before it is dragged.
        var hover = new PointerGestureRecognizer();
        hover.PointerEntered += (_, _) => highlight(true);
        hover.PointerExited += (_, _) => highlight(false);
        handle.GestureRecognizers.Add(hover);
        SemanticProperties.SetDescription(handle, "Drag to resize the panel");
        return handle;
    }

    /// <summary>
    /// A named method rather than a lambda, so the timer's Tick can unsubscribe it before
    /// subscribing it again.
    /// </summary>
    private void SidebarTick(object? sender, EventArgs e) => _sidebar?.Reload();

    // The board pane opens by itself when the first step list appears, and
    // closes when the last one is gone.
    private void PanelFollowsSteps()
    {
        // The pane opens only when the lists go from none to some, and closes only when they go
        // from some to none. So a pane the user closed while lists remain isn't reopened by later
        // changes. Nothing happens while a referee is set or the window is under 1100.
        int lists = Engine.Symposium.StepLists.Count;
        if (Engine.Symposium.Referee is null && Width >= BoardRoom)
        {
            if (lists > 0 && _stepLists == 0 && _boardLine?.IsVisible != true) ShowBoardPanel(true);
            else if (lists == 0 && _stepLists > 0 && _boardLine?.IsVisible == true) ShowBoardPanel(false);
        }
        // The count is recorded on every call, even when the window is narrow, so the next change
        // is judged against what is there now.
        _stepLists = lists;
    }

    /// <summary>
    /// The pane and its handle are shown and hidden together. Start and Stop are called on the
    /// pane, and the board icon is refreshed.
    /// </summary>
    private void ShowBoardPanel(bool show)
    {
        _boardPanel!.IsVisible = _boardLine!.IsVisible = show;
        if (show) _boardPanel.Start(); else _boardPanel.Stop();
        UpdateBoardIcon();
    }

    /// <summary>How many step lists there were when the panel last followed a
    /// change: what decides whether the pane opens or closes on its own.</summary>
    private int _stepLists;

    /// <summary>The invitation shown in an empty discussion, naming the AIs
    /// that take part: the first three and "the others" when there are more.</summary>
    private static string AskLine()
    {
        // With none: "Ask the AIs together…". With ["A"]: "Ask A anything.". With ["A","B","C"]:
        // "Ask A, B and C together…". With five names: "Ask A, B, C and the others together…".
        var shown = Engine.ShownAgents.Select(a => a.Name).ToList();
        if (shown.Count <= 1)
            return shown.Count == 1 ? $"Ask {shown[0]} anything." : "Ask the AIs together, and see where they agree.";
        string names = shown.Count > 3
            ? string.Join(", ", shown.Take(3)) + " and the others"
            : string.Join(", ", shown.Take(shown.Count - 1)) + " and " + shown[^1];
        return $"Ask {names} together, and see where they agree.";
    }

    // The nav bar's context icon is tinted while suggestions for the standing
    // context wait; a "new discussion" button sits on the left.
    private ToolbarItem _contextItem;
    /// <summary>
    /// Whether context suggestions are waiting; it decides the context icon's tint and whether
    /// KeepOwnColours touches that item.
    /// </summary>
    private bool _contextWaiting;
    private const string NewButtonId = "ZenrilioNewButton";
    private const string ContextButtonId = "ZenrilioContextButton";
    /// <summary>
    /// Static, so the keys page is offered at most once per run of the app, whichever instance of
    /// the page appears first.
    /// </summary>
    private static bool _keysAsked;
    /// <summary>
    /// The registration of the contentSize observer; KeepBottom sets it once and never replaces it.
    /// </summary>
    private IDisposable? _sizeWatch;
    /// <summary>
    /// Set while a follow-the-end pass is queued, so several size changes in one turn of the main
    /// loop give one scroll.
    /// </summary>
    private bool _followQueued;
    /// <summary>
    /// The keyboard-dismissing tap on the native list; while it is set, DismissKeyboardOnTap does
    /// nothing.
    /// </summary>
    private UITapGestureRecognizer? _tapToDismiss;

    /// <summary>The navigation bars in or under a view.</summary>
    internal static IEnumerable<UINavigationBar> Bars(UIView view) =>
        view is UINavigationBar bar ? [bar] : view.Subviews.SelectMany(Bars);

    /// <summary>Keeps the tinted board and context icons in their own colours
    /// rather than the bar's tint.</summary>
    private void KeepOwnColours()
    {
        // Passes at 50, 300 and 800 ms, so native bar items that appear some time after the
        // toolbar changes are still found.
        foreach (int delay in new[] { 50, 300, 800 })
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(delay), () =>
            {
                // A page that isn't in a window has no bars to search, so that pass is skipped.
                if (Handler?.PlatformView is not UIView view || view.Window is not { } window) return;
                foreach (var bar in Bars(window))
                    foreach (var navItem in bar.Items ?? [])
                        foreach (var item in navItem.RightBarButtonItems ?? [])
                        {
                            // The board item is changed only while there is a board (state above
                            // 0), and the context item only while suggestions wait; other items
                            // keep the bar's tint.
                            if ((item.AccessibilityIdentifier == BoardButtonId && _boardState > 0)
                                || (item.AccessibilityIdentifier == ContextButtonId && _contextWaiting))
                            {
                                // AlwaysOriginal draws the image in its own colours instead of the
                                // tint; an image already in that mode is left alone, so repeated
                                // passes change nothing.
                                if (item.Image is { } image && image.RenderingMode != UIImageRenderingMode.AlwaysOriginal)
                                    item.Image = image.ImageWithRenderingMode(UIImageRenderingMode.AlwaysOriginal);
                            }
                        }
            });
    }

    /// <summary>Puts a "new discussion" button on the left of the nav bar, and
    /// an empty title view so the title keeps to the middle.</summary>
    private void PlaceNewOnLeft()
    {
        // The same three delayed passes as KeepOwnColours, since the nav item this needs may not
        // exist yet.
        foreach (int delay in new[] { 50, 300, 800 })
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(delay), () =>
            {
                if (Handler?.PlatformView is not UIView view || view.Window is not { } window) return;
                foreach (var bar in Bars(window))
                    foreach (var navItem in bar.Items ?? [])
                    {
                        // Only once the board's icon is actually in place.
                        if ((navItem.RightBarButtonItems ?? []).Any(i => i.AccessibilityIdentifier == BoardButtonId))
                        {
                            SharpenIcons(navItem, window);
                            // The empty title view is set only when there is none, and it keeps
                            // the title to the middle.
                            navItem.TitleView ??= new UIView();
                            // The identifier check stops each pass from adding a second "new
                            // discussion" button.
                            if (navItem.LeftBarButtonItem?.AccessibilityIdentifier != NewButtonId)
                            {
                                // The accent's light and dark colours are converted once, and the
                                // dynamic colour picks between them each time the interface style
                                // changes.
                                var light = Microsoft.Maui.Platform.ColorExtensions.ToPlatform(Theme.Accent.Light);
                                var dark = Microsoft.Maui.Platform.ColorExtensions.ToPlatform(Theme.Accent.Dark);
                                navItem.LeftBarButtonItem = new UIBarButtonItem(
                                    UIImage.GetSystemImage("plus.bubble", UIImageSymbolConfiguration.Create(20, UIImageSymbolWeight.Semibold))!,
                                    UIBarButtonItemStyle.Plain, (_, _) => NewDiscussion())
                                {
                                    AccessibilityIdentifier = NewButtonId, AccessibilityLabel = "New discussion",
                                    TintColor = new UIColor(t => t.UserInterfaceStyle == UIUserInterfaceStyle.Dark ? dark : light),
                                };
                            }
                        }
                    }
            });
    }

    /// <summary>Redraws any toolbar icon drawn at a lower scale than the
    /// screen's, keeping its rendering mode.</summary>
    private static void SharpenIcons(UINavigationItem navItem, UIWindow window)
    {
        // A button image is redrawn only when its scale is below the screen's, for example scale 1
        // on a scale-2 screen; equal or higher scales are skipped.
        nfloat scale = window.TraitCollection.DisplayScale;
        foreach (var item in navItem.RightBarButtonItems ?? [])
        {
            if (item.Image is not { } image || image.CGImage is null || !(image.CurrentScale < scale))
                continue;
            // The same bitmap is wrapped again at the screen's scale, and the original rendering
            // mode is reapplied to the new image.
            var redrawn = UIImage.FromImage(image.CGImage, scale, image.Orientation);
            item.Image = redrawn.ImageWithRenderingMode(image.RenderingMode);
        }
    }

    /// <summary>
    /// Runs on every context change but acts only when the waiting state flips, then sets the icon,
    /// its description and the left-button pass.
    /// </summary>
    private void UpdateContextIcon()
    {
        // A null context or pending list counts as nothing waiting.
        bool waiting = (Engine.Symposium.Context?.Pending?.Count ?? 0) > 0;
        if (waiting == _contextWaiting) return;
        _contextWaiting = waiting;
        if (waiting)
        {
            Icons.Colored(_contextItem, "note.text", 20, Theme.Accent, true);
            KeepOwnColours();
        }
        else
        {
            _contextItem.RemoveBinding(MenuItem.IconImageSourceProperty);
            _contextItem.IconImageSource = Icons.Sf("note.text", 20);
        }
        SemanticProperties.SetDescription(_contextItem, waiting ? "Context, suggestions waiting" : "Context");
        PlaceNewOnLeft();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // When no AI is ready, the keys page is pushed once, through a dispatch so that it comes
        // after this page has appeared.
        if (!_keysAsked && !Engine.AnyAiReady)
        {
            _keysAsked = true;
            Dispatcher.Dispatch(async () => await Navigation.PushModalAsync(new KeysPage(true)));
        }
        PlaceNewOnLeft();
        // The list's native setup is attempted again here in case the handler arrived before the
        // page appeared; it runs only once.
        DismissKeyboardOnTap();
        UpdateBoardIcon();
        UpdateContextIcon();
        // Anything shared while the page was away is taken in now.
        if (SharedInbox.Waiting) TakeShared();
        // The colour passes run again on appearing while either icon is tinted.
        if (_boardState > 0 || _contextWaiting) KeepOwnColours();
    }

    /// <summary>What the list shows while the room is empty: a note in a side
    /// room, the invitation and three example starters in the main one.</summary>
    private View EmptyState()
    {
        // A side room gets a single note. A main room, or a room the lookup doesn't find, gets the
        // invitation and three random starters.
        var room = Engine.Symposium.GetRoom(Engine.Symposium.CurrentRoom);
        if (room is not null && !room.IsMain)
            return Theme.Fg(new Label
            {
                Text = $"{room.Name}: a room of its own. What's said here stays here unless you share it.",
                FontSize = 15, FontFamily = null, HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center, Margin = new Thickness(32, 48),
            }, Theme.Muted);
        var stack = new VerticalStackLayout
        {
            Spacing = 8, Padding = new Thickness(32, 48, 32, 0),
            VerticalOptions = LayoutOptions.Center,
        };
        stack.Add(Theme.Fg(new Label
        {
            Text = AskLine(), FontSize = 17, FontFamily = null,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8),
        }, Theme.Text));
        stack.Add(Theme.Fg(new Label
        {
            Text = "Or try one of these:", FontSize = 13, FontFamily = null,
            HorizontalTextAlignment = TextAlignment.Center,
        }, Theme.Muted));
        // New starters are drawn each time the empty state is rebuilt, which happens on every
        // Reload.
        foreach (string example in PickExamples(3))
        {
            var starter = new Border
            {
                StrokeThickness = 1, Padding = new Thickness(14, 9),
                StrokeShape = new RoundRectangle { CornerRadius = 14 },
                BackgroundColor = Colors.Transparent,
                Content = Theme.Fg(new Label
                {
                    Text = example, FontSize = 14, FontFamily = null, FontAttributes = FontAttributes.Italic,
                    LineBreakMode = LineBreakMode.WordWrap,
                }, Theme.Muted),
            };
            Theme.Color(starter, Border.StrokeProperty, Theme.Line);
            SemanticProperties.SetDescription(starter, $"Suggestion: {example}");
            var drop = new TapGestureRecognizer();
            // Tapping a starter replaces the box's text and puts the cursor at the end without
            // sending, so it can still be edited.
            drop.Tapped += (_, _) =>
            {
                _input.Text = example;
                PutCursorAtEnd();
            };
            starter.GestureRecognizers.Add(drop);
            stack.Add(starter);
        }
        return stack;
    }

    /// <summary>A round icon button tinted in the given colour: send and stop.</summary>
    private static ImageButton IconButton(string symbol, Theme.Pair color, string name)
    {
        // Send and stop share this 34-point transparent button with a 30-point tinted symbol and a
        // spoken name.
        var button = new ImageButton { WidthRequest = 34, HeightRequest = 34, Padding = 0, BackgroundColor = Colors.Transparent, Aspect = Aspect.AspectFit };
        Icons.Tinted(button, symbol, 30, color);
        SemanticProperties.SetDescription(button, name);
        return button;
    }

    /// <summary>Whether the message being sent goes to each room of the group.</summary>
    private bool _sendingToEach;

    /// <summary>
    /// The row for the reply being written in this room, or null; OnLive creates and updates it,
    /// and OnMessage or RevealAsync turns it into the finished message.
    /// </summary>
    private MessageRow? _live;
    /// <summary>
    /// Whether new text should keep the list at its end; scrolling, sending, GoToAsync and Reload
    /// all set it.
    /// </summary>
    private bool _atBottom = true;

    /// <summary>Shows the current room of the discussion afresh: its messages,
    /// its empty state, and the state of the controls.</summary>
    private void Reload()
    {
        // The pending messages are cleared, so messages gathered for the previous room never flush
        // into this one.
        _empty.Content = EmptyState();
        _pending.Clear();
        _live = null;
        _shown = Engine.Symposium.CurrentRoom;
        // Each row's Number is the message's index in the whole log, not its position in the room.
        // For example, with a log of [main, side, main] and main shown, the rows are numbered 0
        // and 2.
        var rows = Engine.Symposium.Messages.Select((m, i) => (m, i))
            .Where(x => x.m.Room == _shown).Select(x => Row(x.m, x.i)).ToList();
        _rows.Clear();
        foreach (var r in rows) _rows.Add(r);
        // A fresh room starts at its end and follows new text.
        Follow(true);
        JumpToEnd();
        // Passing null hides the writing line and resets send, stop and the room controls.
        OnSpeaking(null);
        ShowRoomState();
        UpdateBoardIcon();
    }

    /// <summary>
    /// The rooms for the shown AI names, without closed ones; share targets and the send-to-each
    /// check use this list.
    /// </summary>
    private static IReadOnlyList<Room> OpenRooms() =>
        Engine.Symposium.Rooms.All(Engine.ShownNames).Where(r => !r.Closed).ToList();

    private static Room RoomOf(string id) => Engine.Symposium.GetRoom(id);

    /// <summary>
    /// Refreshes the room pill, its spoken description, the send-to-each line, the placeholder and
    /// the mention pills for the shown room.
    /// </summary>
    private void ShowRoomState()
    {
        var room = RoomOf(_shown);
        // Only while a message goes to each room and the AIs are busy does the pill name the room
        // being answered instead of the shown one.
        var answering = _sendingToEach && Engine.Symposium.Busy ? RoomOf(Engine.Symposium.AnsweringRoom) : null;
        _roomName.Text = answering is not null ? $"{answering.Name} · answering" : room.Name;
        SemanticProperties.SetDescription(_pill, $"Room: {_roomName.Text}. Tap to see the rooms.");
        // The line shows for an open room with a group that has at least one other open room in
        // it.
        _eachLine.IsVisible = room is { Closed: false, Group: { } group } && OpenRooms().Count(r => r.Group == group) > 1;
        // A closed room says so in the placeholder; a side room names its AIs joined by "and".
        _input.Placeholder = room.Closed ? "This room is closed" : room.IsMain ? "Message" : $"Message {string.Join(" and ", room.Ais)}";
        ShowMentions(room);
    }

    private void ShowMentions(Room room)
    {
        // The names keep the order of the shown names, and only those in the room count, ignoring
        // case.
        var names = Engine.ShownNames.Where(n => room.Ais.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
        // The signature marks left-out AIs, so "A,B-off" differs from "A,B", and bringing B back
        // redraws the pills.
        var signature = string.Join(",", names.Select(n => IsOff(n) ? $"{n}-off" : n));
        if (signature == _mentionsFor) return;   // nothing changed: the pills stay
        _mentionsFor = signature;
        _mentions.Children.Clear();
        // "all" comes first only when more than one AI in the room is switched on. With A on and B
        // off, the row is just @A and a dimmed @B.
        foreach (var name in (names.Count(n => !IsOff(n)) > 1 ? new[] { "all" } : []).Concat(names))
        {
            var color = name == "all" ? Theme.Accent : Theme.For(name, MessageKind.Chat);
            var tag = Theme.Fg(new Label { Text = $"@{name}", FontSize = 13, FontFamily = null, VerticalTextAlignment = TextAlignment.Center }, color);
            var pill = new Border
            {
                StrokeThickness = 1, Padding = new Thickness(name == "all" ? 12 : 6, 4, 12, 4),
                StrokeShape = new RoundRectangle { CornerRadius = 15 },
                MinimumHeightRequest = 30, BackgroundColor = Colors.Transparent,
                Content = Logos.With(name, tag, 20, 5),
            };
            Theme.Color(pill, Border.StrokeProperty, color);
            bool off = name != "all" && IsOff(name);
            if (off)
            {
                // A left-out AI stays in the row, dimmed.
                tag.Opacity = 0.4;
                Theme.Color(pill, Border.StrokeProperty, Theme.Line);
            }
            var select = new TapGestureRecognizer();
            // Tapping a left-out AI's pill brings it back; tapping any other pill, including
            // "all", adds its tag to the message.
            select.Tapped += (_, _) => { if (off) TakesPart(name, true); else Mention(name); };
            pill.GestureRecognizers.Add(select);
            // The long-press menu is built when it opens, so it offers "leave out" or "bring back"
            // according to the AI's state at that moment.
            if (name != "all")
                NativeMenu.Attach(pill, () => IsOff(name)
                    ? new[] { new NativeMenu.Item($"Bring {name} back", "person.crop.circle.badge.plus", () => TakesPart(name, true)) }
                    : new[] { new NativeMenu.Item($"Leave {name} out", "person.crop.circle.badge.minus", () => TakesPart(name, false)) });
            SemanticProperties.SetDescription(pill, off ? $"{name}, left out. Tap to bring {name} back." : $"@{name}");
            _mentions.Add(pill);
        }
    }

    /// <summary>Whether the AI of that name is switched off.</summary>
    internal static bool IsOff(string name) => Engine.AgentNamed(name) is { } agent && !agent.Enabled;

    /// <summary>Brings an AI into the discussion or leaves it out; its tag
    /// stays in the strip either way.</summary>
    private void TakesPart(string name, bool on)
    {
        // An unknown name does nothing, and a known one is switched, noted in the discussion and
        // reflected in the strip.
        var agent = Engine.AgentNamed(name);
        if (agent is null) return;
        Engine.SetTakesPart(agent, on);
        Engine.Symposium.Note(on ? $"{name} is back in the discussion." : $"{name} is left out until you bring it back (tap its button).");
        ShowRoomState();
    }

    /// <summary>
    /// The rooms sheet opens as a page sheet and calls GoToRoom with the room chosen.
    /// </summary>
    private async Task OpenRoomsAsync()
    {
        var sheet = new RoomsPage(GoToRoom);
        Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(
            sheet.On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(),
            Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.PageSheet);
        await Navigation.PushModalAsync(sheet);
    }

    /// <summary>Shows the room chosen on the rooms sheet, with a tap of
    /// feedback when it's another one.</summary>
    private void GoToRoom(string roomId)
    {
        // The comparison is made before Reload replaces the shown room with the symposium's
        // current one.
        bool moved = roomId != _shown;
        Reload();
        // A haptic failure is ignored.
        if (moved) try { HapticFeedback.Default.Perform(HapticFeedbackType.Click); } catch (Exception) { }
    }

    /// <summary>
    /// A row takes the message's speaker, time, text, kind and model name, with `number` as its
    /// place in the log.
    /// </summary>
    private static MessageRow Row(ChatMessage m, int number) => new()
    {
        Number = number, Who = m.Speaker, At = m.At, Text = m.Text, Kind = m.Kind,
        Model = Engine.ModelFor(m),
    };
    /// <summary>
    /// Searching from the end by reference finds a newly added message quickly. A message that
    /// isn't found gets the last index, so in a log of 10 it gets 9.
    /// </summary>
    private static int NumberOf(ChatMessage m)
    {
        var log = Engine.Symposium.Messages;
        for (int i = log.Count - 1; i >= 0; i--) if (ReferenceEquals(log[i], m)) return i;
        return log.Count - 1;
    }

    private void OnMessage(ChatMessage m)
    {
        // A message in another room isn't shown here.
        if (m.Room != _shown) return;
        // The reply in progress becomes the message in place.
        var live = _live;
        if (live is not null && live.Who == m.Speaker)
        {
            // Pending messages arrived before this reply, so they are inserted ahead of it before
            // it stops being live.
            Flush();               // anything sent first stays first
            live.Live = false; live.Number = NumberOf(m); live.At = m.At;
            live.Text = m.Text; live.Kind = m.Kind; live.Model = Engine.ModelFor(m) ?? live.Model;
            _live = null;
            live.Update();
            return;
        }
        // Other messages are gathered and added together on the timer.
        if (Reveals(m)) { Flush(); _ = RevealAsync(m); } else { _pending.Add(m); if (!_flush.IsRunning) _flush.Start(); }
    }

    /// <summary>A reply from an AI whose connection doesn't stream is revealed
    /// word by word rather than appearing all at once, unless it has nothing
    /// new to say.</summary>
    private static bool Reveals(ChatMessage m) =>
        m.Kind == MessageKind.Chat && m.Text.Length > 0
        && !SymposiumAI.Symposium.NothingNew(m.Text)
        && Engine.AgentNamed(m.Speaker) is { } a && !Engine.Connection(a).Streams;

    /// <summary>Shows the reply in growing parts, cut at spaces, then as the
    /// message itself.</summary>
    private async Task RevealAsync(ChatMessage m)
    {
        // The revealed row is live, with no Number, until the last step, so GoToAsync can't scroll
        // to it yet.
        var row = new MessageRow { Who = m.Speaker, Kind = MessageKind.Chat, Live = true, At = m.At, Model = Engine.ModelFor(m) };
        _rows.Add(row);
        string text = m.Text;
        int at = 0;
        // It takes 23 steps of 35 ms, about 0.8 s. Each step shows up to the first space at or
        // after step/24 of the text, and never goes back. For 240 characters, step 1 looks from 10
        // and step 2 from 20.
        for (int step = 1; step < 24; step++)
        {
            await Task.Delay(35);
            // Reload empties the rows, so a missing row means another room or discussion is
            // showing and the reveal ends there.
            if (!_rows.Contains(row)) return;   // switched discussions: the message loads if it was kept
            // The product is taken as a long, so the length times the step can't overflow an int.
            int next = text.IndexOf(' ', Math.Max(at, (int)((long)text.Length * step / 24)));
            // With no space left, the whole text is shown.
            at = next < 0 ? text.Length : next;
            row.Text = text[..at];
            row.Update();
        }
        await Task.Delay(35);
        if (!_rows.Contains(row)) return;
        // The last step shows the full text and gives the row its number and final kind, keeping
        // the earlier model name when the lookup returns null.
        row.Live = false;
        row.Number = NumberOf(m);
        row.Text = m.Text;
        row.Kind = m.Kind;
        row.Model = Engine.ModelFor(m) ?? row.Model;
        row.Update();
    }

    /// <summary>The reply being written: added as a live row, updated in place,
    /// and removed when nothing is being written in this room.</summary>
    private void OnLive()
    {
        // The engine's live value is deconstructed into the writing AI and its text; no live
        // value, or a reply for another room, removes the live row.
        if (Engine.Live is not (var a, var text) || Engine.Symposium.AnsweringRoom != _shown)
        {
            if (_live is not null) { _rows.Remove(_live); _live = null; }
            return;
        }
        // A new writer gets a new live row at the end, after the pending messages are flushed so
        // they stay above it.
        if (_live is null || _live.Who != a.Name)
        {
            Flush();
            _live = new MessageRow { Who = a.Name, Kind = MessageKind.Chat, Live = true,
                Text = text, Model = Engine.ModelName(a), At = DateTime.Now };
            _rows.Add(_live);
            return;
        }
        // Otherwise only the text changes in place, and the end is followed only while the reader
        // is there.
        _live.Text = text; _live.Update();
        if (_atBottom) KeepBottom();
    }

    /// <summary>Adds the gathered messages, ahead of a reply still being written.</summary>
    private void Flush()
    {
        // Stopping the timer here covers both the timer's own tick and the direct calls.
        _flush.Stop();
        if (_pending.Count == 0) return;
        foreach (var m in _pending)
        {
            // For example, rows [x, live] with two pending messages become [x, p1, p2, live].
            var row = Row(m, NumberOf(m));
            // A reply still being written stays at the bottom.
            if (_live is not null) _rows.Insert(_rows.IndexOf(_live), row);
            else _rows.Add(row);
        }
        _pending.Clear();
    }

    /// <summary>
    /// Only records the choice; the bottom-following code reads it.
    /// </summary>
    private void Follow(bool atBottom) => _atBottom = atBottom;

    /// <summary>Scrolls to a message of this room, leaving the board page first
    /// if it's showing.</summary>
    private async Task GoToAsync(int number)
    {
        // A board page on top is popped first, so the discussion is visible when the jump happens.
        if (Navigation.NavigationStack.LastOrDefault() is BoardPage) await Navigation.PopAsync();
        // Only a finished row with that number can be reached; a number not in this room finds
        // nothing.
        var row = _rows.FirstOrDefault(r => r.Number == number && !r.Live);
        if (row is null) return;   // a reply being written, or not in this room
        // Following stops, so new text doesn't pull the list back down from the message just
        // shown.
        Follow(false);
        _list.ScrollTo(row, null, ScrollToPosition.Start, animate: true);
    }

    /// <summary>
    /// Dispatched, so the scroll happens after the rows just added are in the list.
    /// </summary>
    private void JumpToEnd()
    {
        if (_rows.Count > 0) Dispatcher.Dispatch(() => _list.ScrollTo(_rows.Count - 1, position: ScrollToPosition.End, animate: false));
    }

    /// <summary>The handler's UICollectionView, or null when there isn't one.</summary>
    private UICollectionView? Native() =>
        _list.Handler?.PlatformView is UIView root ? MauiProgram.FindCollectionView(root) : null;

    // Near the end rather than at it: within a line (44 points).
    private bool AtBottom()
    {
        // Without a native view the list counts as at the end. For example, an offset of 1300,
        // bounds of 700 and a bottom inset of 20 reach 1980, which is at least 2000 − 44, so it is
        // at the end.
        var scroll = Native();
        return scroll is null
            || scroll.ContentOffset.Y + scroll.Bounds.Height - scroll.AdjustedContentInset.Bottom >= scroll.ContentSize.Height - 44;
    }

    /// <summary>Watches the content's height and, while the end is being
    /// followed, scrolls back to it, once per pass of the main loop.</summary>
    private void KeepBottom()
    {
        // One observer is registered per page, and only once the native list exists.
        if (_sizeWatch is not null) return;
        if (Native() is { } scroll)
            _sizeWatch = scroll.AddObserver("contentSize", NSKeyValueObservingOptions.New,
                _ =>
                {
                    // Many size changes in one turn of the main loop queue a single follow.
                    if (_followQueued) return;
                    _followQueued = true;
                    DispatchQueue.MainQueue.DispatchAsync(() => { _followQueued = false; FollowEnd(scroll); });
                });
    }

    /// <summary>
    /// Runs on the main queue after the content size changes.
    /// </summary>
    private void FollowEnd(UICollectionView scroll)
    {
        // Not while the reader is scrolling, nor without a window.
        if (!_atBottom || scroll.Window is null || scroll.Dragging || scroll.Decelerating) return;
        try
        {
            // The offset that shows the end: for content 2000, inset 20 and bounds 700 it is 1320.
            // The list moves only when the offset is more than half a point short of it.
            nfloat bottom = scroll.ContentSize.Height + scroll.AdjustedContentInset.Bottom - scroll.Bounds.Height;
            if (bottom > scroll.ContentOffset.Y + 0.5)
                scroll.ContentOffset = new CoreGraphics.CGPoint(scroll.ContentOffset.X, bottom);
        }
        catch (Exception) { }
    }

    /// <summary>Tapping the chat puts the keyboard away without swallowing the
    /// tap, and dragging down puts it away interactively.</summary>
    private void DismissKeyboardOnTap()
    {
        // Runs once, and only once the native list exists.
        if (_tapToDismiss is not null || Native() is not { } view) return;
        // Dragging the list down takes the keyboard down with the finger.
        view.KeyboardDismissMode = UIScrollViewKeyboardDismissMode.Interactive;
        // Leaves 8 points above the first message and 14 below the last.
        view.ContentInset = new UIEdgeInsets(8, 0, 14, 0);
        KeepBottom();
        // The tap doesn't cancel touches, so the cells still get their taps while the keyboard
        // goes away.
        _tapToDismiss = new UITapGestureRecognizer(() => _input.Unfocus()) { CancelsTouchesInView = false };
        view.AddGestureRecognizer(_tapToDismiss);
    }

    /// <summary>Shows who is writing, with a pulsing dot in their colour, and
    /// swaps send for stop while the AIs are busy.</summary>
    private void OnSpeaking(Agent? a)
    {
        // Busy counts either the symposium's own state or an AI named as speaking, so stop shows
        // in both cases.
        bool busy = Engine.Symposium.Busy || a is not null;
        _writingLine.IsVisible = a is not null;
        if (a is not null)
        {
            var color = Theme.For(a.Name, MessageKind.Chat);
            _dot.SetAppThemeColor(Microsoft.Maui.Controls.Shapes.Shape.FillProperty, color.Light, color.Dark);
            string room = Engine.Symposium.AnsweringRoom;
            // A reply for another room names that room in the writing line.
            _writing.Text = room == _shown ? $"{a.Name} is writing…" : $"{a.Name} is writing in \"{RoomOf(room).Name}\"…";
            Pulse();
        }
        else _dot.AbortAnimation("pulse");
        // Once nothing's busy, the stop-after control is ready for the next time.
        if (!busy)
        {
            _stopAfter.Text = StopAfterText;
            _stopAfter.IsEnabled = true;
            Theme.Color(_stopAfter, Button.TextColorProperty, Theme.Accent);
        }
        _send.IsVisible = !busy;
        _stop.IsVisible = busy;
        UpdateSend();
        // The room pill may show or drop the answering room as busyness changes, so the room state
        // is refreshed as well.
        ShowRoomState();
    }

    /// <summary>The dot fades out and back while the writing line shows; a
    /// running pulse is left alone.</summary>
    private void Pulse()
    {
        // A pulse already running is left as is, so repeated calls don't stack animations.
        if (_dot.AnimationIsRunning("pulse")) return;
        var pulse = new Animation
        {
            { 0, 0.5, new Animation(v => _dot.Opacity = v, 1, 0.25, Easing.SinInOut) },
            { 0.5, 1, new Animation(v => _dot.Opacity = v, 0.25, 1, Easing.SinInOut) },
        };
        // One cycle takes 1.2 s, fading from 1 to 0.25 and back, and it repeats only while the
        // writing line is visible.
        pulse.Commit(_dot, "pulse", 16, 1200, repeat: () => _writingLine.IsVisible);
    }

    /// <summary>
    /// Send is enabled by any text that isn't just whitespace, or by at least one attachment;
    /// otherwise it is dimmed to 0.3.
    /// </summary>
    private void UpdateSend()
    {
        bool empty = string.IsNullOrWhiteSpace(_input.Text) && _attached.Count == 0;
        _send.IsEnabled = !empty;
        _send.Opacity = empty ? 0.3 : 1;
    }

    /// <summary>Adds "@name" after the tags at the start of the message, unless
    /// the name is tagged already, and keeps the cursor where it was in the
    /// text.</summary>
    private void Mention(string name)
    {
        string text = _input.Text ?? "";
        string tag = $"@{name}";
        // A tag counts as present at the start or after whitespace, ignoring case, and not when a
        // word character or hyphen follows. So "@Ann-Marie" doesn't count as "@Ann".
        if (Regex.IsMatch(text, @"(^|\s)" + Regex.Escape(tag) + @"(?![\w-])", RegexOptions.IgnoreCase))
        {
            _input.Focus();
            return;
        }
        // The insertion point follows any leading whitespace and tags that each end in whitespace:
        // in "@A hello" it is 3.
        int start = Regex.Match(text, @"^\s*(@[\w-]+\s+)*").Length;
        int cursor = Math.Clamp(_input.CursorPosition, 0, text.Length);
        string tagged = tag + " ";
        // For example, "@A hello" with B becomes "@A @B hello".
        _input.Text = text[..start] + tagged + text[start..];
        // An empty or whitespace-only box puts the cursor after the new tag.
        if (text.Trim().Length == 0)
        {
            PutCursorAtEnd();
            return;
        }
        // A cursor at or past the insertion point moves by the tag's length, so 8 in "@A hello"
        // becomes 11; a cursor before it stays put.
        int keep = cursor >= start ? cursor + tagged.Length : cursor;
        _input.Focus();
        // The cursor is set on the next dispatch, after the focus and the new text are in place.
        Dispatcher.Dispatch(() =>
        {
            _input.CursorPosition = keep;
            _input.SelectionLength = 0;
        });
    }

    /// <summary>
    /// Focuses the box and, on the next dispatch, puts the cursor after the last character with
    /// nothing selected.
    /// </summary>
    private void PutCursorAtEnd()
    {
        _input.Focus();
        Dispatcher.Dispatch(() =>
        {
            _input.CursorPosition = _input.Text?.Length ?? 0;
            _input.SelectionLength = 0;
        });
    }

    /// <summary>Sends what's typed with its attachments, or a given text on its
    /// own, unless there's nothing to send or the AIs are still busy.</summary>
    private async Task SendAsync(string? asked = null)
    {
        // A given text is sent on its own, with no attachments, and leaves the box and the tray
        // untouched.
        string text = (asked ?? _input.Text)?.Trim() ?? "";
        var attached = asked is null ? _attached.ToList() : new List<Attached>();
        // Nothing is sent when it is empty, or at all while the AIs are busy, because && binds
        // tighter than ||.
        if (text.Length == 0 && attached.Count == 0 || Engine.Symposium.Busy) return;
        _input.Unfocus();
        try { HapticFeedback.Default.Perform(HapticFeedbackType.Click); } catch (Exception) { }
        // A refusal returns before the box is cleared, so what was typed stays.
        if (Engine.LicenceRefuses()) return;
        if (asked is null)
        {
            _input.Text = "";
            _attached.Clear();
            ShowTray();
        }
        // The attachments are folded into the text the engine receives.
        text = Attach.Compose(text, attached);
        Follow(true);
        JumpToEnd();
        // Sending to each room applies only to typed text, with the line showing and the switch
        // on.
        bool each = asked is null && _eachLine.IsVisible && _each.IsToggled;
        _sendingToEach = each;
        try
        {
            await Engine.SendAsync(text, each);
        }
        catch (Exception e)
        {
            // A failure becomes a note in the discussion rather than an error on screen.
            Engine.Symposium.Note("Something went wrong sending that: " + e.Message);
        }
        finally
        {
            // Whatever the outcome, each-room sending ends, pending messages are added and the
            // controls return to idle.
            _sendingToEach = false;
            Flush();
            OnSpeaking(null);
        }
    }

    /// <summary>Where a picture or file can come from, in the order offered.</summary>
    private const string FromLibrary = "Photo Library";
    /// <summary>
    /// These labels are both what the menu and sheet show and the keys AddFromAsync switches on.
    /// </summary>
    private const string FromCamera = "Take Photo";
    private const string FromFiles = "Choose File";
    private const string FromClipboard = "Paste Picture";

    // Taking a photo isn't offered.
    private static bool CanTakePhoto => false;

    /// <summary>
    /// Sources that don't apply are dropped as null, so with no camera the order is library, files,
    /// clipboard.
    /// </summary>
    private string[] Sources() => [.. new[] { FromLibrary, CanTakePhoto ? FromCamera : null, FromFiles, FromClipboard }.Where(s => s is not null)];

    /// <summary>Gives the paperclip a menu of the sources that opens on a tap,
    /// in a fixed order.</summary>
    private void AttachNativeMenu()
    {
        // Runs when the button's handler changes, and only for a native UIButton.
        if (_attach.Handler?.PlatformView is not UIButton button) return;
        var icons = new Dictionary<string, string>
            { [FromLibrary] = "photo.on.rectangle", [FromCamera] = "camera", [FromFiles] = "folder", [FromClipboard] = "doc.on.clipboard" };
        // Each menu action waits 300 ms on the main thread before opening the chosen source.
        button.Menu = UIMenu.Create([.. Sources().Select(s => UIAction.Create(s,
            UIImage.GetSystemImage(icons[s])!, null, _ => MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(300);
                await AddFromAsync(s);
            })))]);
        // The menu opens on a plain tap rather than a long press.
        button.ShowsMenuAsPrimaryAction = true;
        // The fixed order is set only where the system version supports it.
        if (OperatingSystem.IsIOSVersionAtLeast(16) || OperatingSystem.IsMacCatalystVersionAtLeast(16))
            button.PreferredMenuElementOrder = UIContextMenuConfigurationElementOrder.Fixed;
    }

    /// <summary>The sources as an action sheet, for a click on the paperclip.</summary>
    private async Task AttachSheetAsync()
    {
        // Cancel, or dismissing the sheet, adds nothing.
        string? choice = await DisplayActionSheetAsync("Add to your message", "Cancel", null, Sources());
        if (choice is not null and not "Cancel") await AddFromAsync(choice);
    }

    /// <summary>Adds from the source chosen: each picture or file goes through Allowed, then Add.</summary>
    private async Task AddFromAsync(string source)
    {
        switch (source)
        {
            // With 7 attached the picker allows 3; with 10 it still allows 1.
            case FromLibrary:
                // At most what a message can still carry, and one (a limit of 0 is none) so that a full tray says why.
                foreach (var (name, bytes) in await Attach.PickPhotosOnMacAsync(Math.Max(1, 10 - _attached.Count)))
                    await AddPictureAsync(() => Task.FromResult<Stream>(new MemoryStream(bytes)), name);
                break;
            case FromFiles:
                // Each file is checked by the kind its name implies before it is saved.
                foreach (var file in await Attach.PickFilesOnMacAsync())
                    if (await Allowed(Attachments.Of(file.FileName), file.FileName)) await Add(() => Attach.SaveFileAsync(file));
                break;
            case FromClipboard:
                await PasteAsync();
                break;
        }
    }

    /// <summary>Whatever another app sent in through Share: the discussion is
    /// brought to the front and each file is added as a picture or a file.</summary>
    private bool _takingShared;
    /// <summary>
    /// `_takingShared` stops a second share arriving mid-way from running alongside; the first run
    /// takes everything in the inbox.
    /// </summary>
    private async void TakeShared()
    {
        if (_takingShared) return;
        _takingShared = true;
        try
        {
            var shellItem = Shell.Current?.CurrentItem;
            if (shellItem is not null)
            {
                // Bringing this page forward means bringing its tab.
                var tab = shellItem.Items.FirstOrDefault(i => i.Items.Any(s => ((IShellContentController)s).Page == this));
                // The tab is switched only when another one is showing.
                if (tab is not null && !ReferenceEquals(shellItem.CurrentItem, tab)) shellItem.CurrentItem = tab;
            }
            // Pages pushed on top are popped without animation, so the message box is in view.
            if (Navigation.NavigationStack.Count > 1) await Navigation.PopToRootAsync(animated: false);
            // Each shared folder is marked done after all its files have been tried, including
            // files that were refused.
            foreach (var (folder, files) in SharedInbox.Take())
            {
                foreach (var (path, name) in files)
                {
                    // Pictures go through the picture path, which opens the file only once it is
                    // allowed.
                    if (SharedInbox.IsPicture(name))
                        await AddPictureAsync(() => Task.FromResult<Stream>(File.OpenRead(path)), name);
                    else if (await Allowed(Attachments.Of(name), name))
                    {
                        await Add(() => Attach.SaveFileAsync(new FileResult(path) { FileName = name }));
                    }
                }
                SharedInbox.Done(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File errors stop the rest of the share and are reported in an alert.
            await DisplayAlertAsync("ZenrilioAI", $"What you shared couldn't be added: {ex.Message}", "OK");
        }
        finally { _takingShared = false; }
    }

    /// <summary>The picture's stream is opened only once it's allowed.</summary>
    private async Task AddPictureAsync(Func<Task<Stream>> open, string name)
    {
        // Refused pictures are never opened.
        if (!await Allowed(Attachments.Kind.Picture, name)) return;
        // The stream is opened inside the save, on the worker thread, and disposed once the save
        // finishes.
        await Add(async () => { await using var s = await open(); return await Attach.SavePictureAsync(s, name); });
    }

    /// <summary>Whether one more of these may be attached; if not, says why.</summary>
    private async Task<bool> Allowed(Attachments.Kind kind, string name)
    {
        // A null refusal means allowed; any text is shown to the user as the reason.
        string? refusal = Attach.Refuse(_attached, kind, name);
        if (refusal is null) return true;
        await DisplayAlertAsync("ZenrilioAI", refusal, "OK");
        return false;
    }

    /// <summary>The save done on a worker thread, then shown in the tray.</summary>
    private async Task Add(Func<Task<Attached>> save)
    {
        // An InvalidOperationException from the save is shown to the user; the tray is redrawn
        // either way.
        try { _attached.Add(await Task.Run(save)); }
        catch (InvalidOperationException e) { await DisplayAlertAsync("ZenrilioAI", e.Message, "OK"); }
        ShowTray();
    }

    /// <summary>Adds the picture on the clipboard, or says there isn't one.</summary>
    private async Task PasteAsync()
    {
        // Without a picture, or one that gives no PNG bytes, the user is told how to copy one.
        var image = UIPasteboard.General.HasImages ? UIPasteboard.General.Image : null;
        if (image?.AsPNG()?.ToArray() is not { } png)
        {
            await DisplayAlertAsync("ZenrilioAI", "There's no picture on the clipboard. Copy one first (in Photos: Share › Copy).", "OK");
            return;
        }
        // The PNG bytes are added under the name "pasted.jpg".
        await AddPictureAsync(() => Task.FromResult<Stream>(new MemoryStream(png)), "pasted.jpg");
    }

    private void ShowTray()
    {
        // The tray is rebuilt from scratch on each change.
        _tray.Children.Clear();
        // A copy of the list: removing an attachment changes it.
        foreach (var a in _attached.ToList())
        {
            // A picture shows a 56-point thumbnail, and any other file shows its name truncated in
            // the middle.
            View content = a.Picture
                ? new Microsoft.Maui.Controls.Image { Source = ImageSource.FromFile(a.Path), Aspect = Aspect.AspectFill, WidthRequest = 56, HeightRequest = 56 }
                : Theme.Fg(new Label { Text = $"📎 {a.Name}", FontSize = 14, FontFamily = null, MaxLines = 1, LineBreakMode = LineBreakMode.MiddleTruncation, MaximumWidthRequest = 180, VerticalTextAlignment = TextAlignment.Center, Padding = new Thickness(10, 0, 28, 0), HeightRequest = 56 }, Theme.Text);
            var chip = Theme.Color(Theme.Bg(new Border
            {
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Content = content,
            }, Theme.Card), Border.StrokeProperty, Theme.Line);
            // The remove button in the chip's corner.
            var remove = new Border
            {
                WidthRequest = 22, HeightRequest = 22, StrokeThickness = 0, StrokeShape = new Ellipse(),
                Padding = 0, BackgroundColor = Color.FromRgba(0, 0, 0, 0.6),
                Content = new Label { Text = "✕", FontSize = 11, FontFamily = null, TextColor = Colors.White,
                    HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center },
                HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(0, 4, 4, 0),
            };
            SemanticProperties.SetDescription(remove, $"Remove {a.Name}");
            var drop = new TapGestureRecognizer();
            // Removing drops the attachment from the list, discards its saved copy and rebuilds
            // the tray.
            drop.Tapped += (_, _) => { _attached.Remove(a); Attach.Discard(a); ShowTray(); };
            remove.GestureRecognizers.Add(drop);
            _tray.Children.Add(new Grid { Children = { chip, remove } });
        }
        // The tray shows only while something is attached, and the send button is re-checked.
        _trayView.IsVisible = _attached.Count > 0;
        UpdateSend();
    }

    /// <summary>Lets a picture be pasted straight into the message box; text
    /// pastes as before.</summary>
    private void AcceptPastedPictures()
    {
        // Only a native UITextView can take the paste configuration.
        if (_input.Handler?.PlatformView is not UITextView view) return;
        // The image type is added to whatever types the view already accepts, without a duplicate.
        view.PasteConfiguration = new UIPasteConfiguration((view.PasteConfiguration?.AcceptableTypeIdentifiers ?? [])
            .Concat(new[] { "public.image" }).Distinct().ToArray());
        // The delegate is kept in a field, so the page holds a reference to it.
        _paste = new PictureFromPaste(this);
        view.PasteDelegate = _paste;
    }

    /// <summary>
    /// The paste delegate installed on the message box.
    /// </summary>
    private PictureFromPaste? _paste;

    /// <summary>Takes a pasted picture as an attachment; anything with text, or
    /// that isn't a picture, gets the default paste.</summary>
    internal sealed class PictureFromPaste(DiscussionPage page) : UITextPasteDelegate
    {
        /// <summary>
        /// Called for each pasted item.
        /// </summary>
        public override void TransformPasteItem(IUITextPasteConfigurationSupporting textPasteConfigurationSupporting, IUITextPasteItem item)
        {
            var provider = item.ItemProvider;
            // Anything offering plain text, or that can't load as an image, is pasted as usual.
            if (provider.HasItemConformingTo("public.plain-text") || !provider.CanLoadObject(typeof(UIImage)))
            {
                item.SetDefaultResult();
                return;
            }
            // The picture is loaded asynchronously and added as an attachment back on the main
            // thread.
            item.SetNoResult();   // nothing default-pasted alongside it
            provider.LoadObject<UIImage>((image, _) => MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (image?.AsPNG()?.ToArray() is { } png)
                    await page.AddPictureAsync(() => Task.FromResult<Stream>(new MemoryStream(png)), "pasted.jpg");
            }));
        }
    }

    /// <summary>
    /// The stop-after button's resting label, restored by OnSpeaking when nothing is busy.
    /// </summary>
    private const string StopAfterText = "Stop after this one";

    /// <summary>
    /// The discussion controls open as a page sheet over the discussion.
    /// </summary>
    private async Task OpenControlsAsync()
    {
        var sheet = new ControlsPage();
        Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(
            sheet.On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(),
            Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.PageSheet);
        await Navigation.PushModalAsync(sheet);
    }

    /// <summary>
    /// The posture chip's label and spoken description.
    /// </summary>
    private void ShowPosture()
    {
        // Without a symposium, the engine's own posture is named.
        string posture = DiscussionControls.PostureName(Engine.Symposium?.Posture ?? Engine.Posture);
        _postureText.Text = posture;
        SemanticProperties.SetDescription(_postureChip, $"Posture: {posture}. Tap for the discussion controls.");
    }

    /// <summary>
    /// The invite sheet opens as a page sheet.
    /// </summary>
    private async Task OpenInviteAsync()
    {
        var sheet = new InvitePage();
        Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(
            sheet.On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(),
            Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.PageSheet);
        await Navigation.PushModalAsync(sheet);
    }

    /// <summary>
    /// The invite chip shows the guest count and names it in its description: one guest gives "1
    /// here" and "1 guest".
    /// </summary>
    private void ShowHere()
    {
        int here = Engine.Host?.Here.Count ?? 0;
        _hereText.IsVisible = here > 0;
        _hereText.Text = $"{here} here";
        SemanticProperties.SetDescription(_hereChip, here > 0
            ? $"Invite. {here} {(here == 1 ? "guest" : "guests")} on the shared page."
            : "Invite people on your Wi-Fi");
    }

    /// <summary>A guest's file is added only once the host accepts it.</summary>
    private async Task OfferGuestFileAsync(string guest, string file, byte[] bytes)
    {
        // Under 1 MiB the size is given in whole KB, at least 1, so 500 bytes show as "1 KB";
        // 2,500,000 bytes show as "2.4 MB".
        string size = bytes.Length < 1_048_576 ? $"{Math.Max(1, bytes.Length / 1024)} KB" : $"{bytes.Length / 1024.0 / 1024.0:0.0} MB";
        // With no cancel or destructive button, any answer other than adding, including dismissing
        // the sheet, declines the file with a note.
        string answer = await DisplayActionSheetAsync($"{guest} sent {file} ({size})", null, null, "Add to the discussion", "Decline");
        if (answer == "Add to the discussion") await Engine.AddGuestFileAsync(guest, file, bytes);
        else Engine.Symposium.Note($"{file}, from {guest}, wasn't added (it was discarded).");
    }

    /// <summary>
    /// Carries out an action chosen on a message cell: copy, select, share, "into:" a room, report
    /// or again.
    /// </summary>
    private async Task ActAsync(MessageRow r, string action)
    {
        switch (action)
        {
            case "copy":
                // The plain text, trimmed, is copied.
                await Clipboard.Default.SetTextAsync(DiscussionFiles.Plain(r.Text).Trim());
                break;
            case "select":
                await Navigation.PushModalAsync(new NavigationPage(new SelectTextPage(r)));
                break;
            case "share":
                await ShareSheet.TextAsync(Attach.Words(r.Text),
                    r.Kind == MessageKind.Human ? "Your message" : $"{r.Who}'s reply");
                break;
            default:
                if (action.StartsWith("into:"))
                {
                    // The text after "into:" is the target room's id; ShareInto is run inside
                    // Engine.ChangeRooms with this message's number.
                    string target = action["into:".Length..], name = RoomOf(target).Name, note =
                        Engine.ChangeRooms(() => Engine.Symposium.ShareInto(target, [r.Number]));
                    // A note returned by ChangeRooms is shown in place of the success message.
                    await DisplayAlertAsync("ZenrilioAI", note ?? $"Shared into \"{name}\".", "OK");
                }
                else switch (action)
                {
                    case "report": await Report.AskAsync(this, r); break;
                    case "again":
                        // Asking again is refused while the AIs are busy.
                        if (Engine.Symposium.Busy) await DisplayAlertAsync("ZenrilioAI", "Wait for the AIs to finish, or Stop, first.", "OK");
                        else
                        {
                            var log = Engine.Symposium.Messages;
                            // The prompt is the last human message in this room before the reply.
                            // With "@A @B why?" and a reply from C, it sends "@C why?".
                            var prompt = log.Take(Math.Min(r.Number, log.Count))
                                .LastOrDefault(m => m.Kind == MessageKind.Human && m.Room == _shown);
                            if (prompt is not null) await SendAsync(
                                $"@{r.Who} {MentionTag.Replace(prompt.Text, "").Trim()}");
                        }
                        break;
                }
                break;
        }
    }

    /// <summary>Saves the discussion and starts a new one; not while the AIs are
    /// busy.</summary>
    private async void NewDiscussion()
    {
        // Starting a new discussion is refused while the AIs are busy.
        if (Engine.Symposium.Busy)
        {
            await DisplayAlertAsync("ZenrilioAI", "Wait for the AIs to finish, or Stop, first.", "OK");
            return;
        }
        // Asked only once the user has written something in this discussion.
        bool has = Engine.Symposium.Messages.Any(m => m.Kind == MessageKind.Human);
        // A discussion with no human message is replaced without asking.
        if (has && await DisplayAlertAsync("Start a new discussion?", "This one is saved: you can open it again from Discussions.", "New discussion", "Cancel") != true)
            return;
        // The current discussion is saved before the new one starts.
        Engine.SaveNow();
        Engine.NewDiscussion();
    }
}
