namespace AltaLix;

/// <summary>
/// The saved discussions as a page of their own. The list itself is a content view, so it can also be hosted elsewhere.
/// </summary>
public sealed class DiscussionsPage : ContentPage
{
    readonly DiscussionsView _view = new();

    public DiscussionsPage()
    {
        Title = "Discussions";
        Theme.Bg(this, Theme.Page);
        Content = _view;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The list is re-read each time the page appears, so renames and deletions made on other
        // pages show up on return.
        _view.Reload();
    }
}

/// <summary>
/// Saved discussions with a search box. Each row offers Delete, Share and Rename:
///   * swipe left  → SwipeView
///   * tap, hold   → UIContextMenu (UIContextMenuInteraction)
/// </summary>
public sealed class DiscussionsView : ContentView
{
    /// <summary>A sidebar in the split view marks the open row and does not navigate away.</summary>
    public bool Sidebar { get; init; }

    private sealed class DiscussionCell : ContentView
    {
        private readonly DiscussionsView _page;
        public DiscussionCell(DiscussionsView page) => _page = page;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Cells are recycled, so the whole row is rebuilt for each new item. A non-row context
            // leaves the cell empty.
            Content = BindingContext is Row row ? Build(row) : null;
        }

        private View Build(Row row)
        {
            var item = row.Item;
            // The open discussion is found by exact, case-sensitive comparison of file paths.
            var open = Engine.File is { } f && string.Equals(f, item.File, StringComparison.Ordinal);

            var body = new VerticalStackLayout { Padding = new Thickness(16, 10), Spacing = 2 };
            // The background only marks the open row in the sidebar. On a page of its own, the
            // "open now" text is the only sign.
            Theme.Bg(body, open && _page.Sidebar ? Theme.Card : Theme.Page);
            body.Children.Add(Theme.Fg(new Label { Text = item.Title, FontSize = 16, FontFamily = null, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2 }, Theme.Text));
            if (row.Snippet is { } snippet) body.Children.Add(Theme.Fg(new Label { Text = snippet, FontSize = 13, FontFamily = null, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2 }, Theme.Muted));
            body.Children.Add(Theme.Fg(new Label
            {
                Text = $"{item.At:ddd d MMM yyyy, HH:mm} · {item.Messages} messages" + (open ? " · open now" : ""),
                FontSize = 12, FontFamily = null
            }, Theme.Muted));
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) => await _page.OpenAsync(item);
            body.GestureRecognizers.Add(tap);

            // The context menu needs the native view, which exists only once a handler is attached.
            body.HandlerChanged += (_, _) => AttachMenu(body, item);

            // The icons are white because they sit on a coloured background. That background
            // follows the light or dark appearance.
            SwipeItem Item(string text, string icon, Theme.Pair color, Func<Task> act)
            {
                var swipe = new SwipeItem { Text = text, IconImageSource = Icons.Sf(icon, 18, Colors.White) };
                swipe.SetAppThemeColor(SwipeItem.BackgroundColorProperty, color.Light, color.Dark);
                swipe.Invoked += async (_, _) => await act();
                return swipe;
            }
            return new SwipeView
            {
                Content = body,
                RightItems = new SwipeItems
                {
                    Item("Delete", "trash", Theme.Error, () => _page.ActAsync(item, "delete")),
                    Item("Share", "square.and.arrow.up", Theme.Bubble, () => _page.ActAsync(item, "share")),
                    Item("Rename", "pencil", Theme.Muted, () => _page.ActAsync(item, "rename")),
                }
            };
        }

        private void AttachMenu(View view, Engine.SavedItem item)
        {
            // HandlerChanged also fires when the handler is removed. There is then no native view
            // and nothing to attach to.
            if (view.Handler?.PlatformView is not UIKit.UIView platform) return;
            // Earlier menu interactions are removed so that a re-attached handler does not stack a
            // second menu on the same view. The list is copied first because the interactions
            // change during removal.
            foreach (var interaction in platform.Interactions.OfType<UIKit.UIContextMenuInteraction>().ToList())
                platform.RemoveInteraction(interaction);
            var menu = new RowMenu(_page, item);
            // UIKit holds the interaction's delegate weakly. Without this table the menu could be
            // collected while the row is still on screen. AddOrUpdate replaces the delegate from
            // an earlier attach.
            Menus.AddOrUpdate(platform, menu);
            platform.AddInteraction(new UIKit.UIContextMenuInteraction(menu));
        }
    }

    /// <summary>Keeps each row's menu delegate alive for as long as its native view exists.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UIKit.UIView, RowMenu> Menus = new();

    internal sealed class RowMenu : UIKit.UIContextMenuInteractionDelegate
    {
        private readonly DiscussionsView _page;
        private readonly Engine.SavedItem _item;

        public RowMenu(DiscussionsView page, Engine.SavedItem item) { _page = page; _item = item; }

        /// <summary>
        /// No identifier and no preview provider are given, so UIKit uses its default preview of
        /// the row. The menu is built fresh on each long-press.
        /// </summary>
        public override UIKit.UIContextMenuConfiguration GetConfigurationForMenu(UIKit.UIContextMenuInteraction interaction, CoreGraphics.CGPoint location)
            => UIKit.UIContextMenuConfiguration.Create(null, null, _ => UIKit.UIMenu.Create(
            [
                Action("Rename…", "pencil", "rename"),
                Action("Share", "square.and.arrow.up", "share"),
                Action("Delete", "trash", "delete", destructive: true),
            ]));

        private UIKit.UIAction Action(string title, string symbol, string action, bool destructive = false)
        {
            var menuAction = UIKit.UIAction.Create(title, UIKit.UIImage.GetSystemImage(symbol), null,
                _ => MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // This gives the menu time to close before a sheet or alert is presented over
                    // it.
                    await Task.Delay(400);
                    await _page.ActAsync(_item, action);
                }));
            if (destructive) menuAction.Attributes = UIKit.UIMenuElementAttributes.Destructive;
            return menuAction;
        }
    }

    /// <summary>
    /// A row to show, and the snippet search found inside it, if any.
    /// </summary>
    public sealed record Row(Engine.SavedItem Item, string? Snippet);

    readonly CollectionView _list;
    readonly SearchBar _search;
    readonly Label _empty;
    readonly ContentView _deletedRow = new();

    /// <summary>
    /// The list stays empty until the first Reload.
    /// </summary>
    IReadOnlyList<Engine.SavedItem> _all = [];

    public DiscussionsView()
    {
        _search = new SearchBar { Placeholder = "Search discussions", FontFamily = null, Margin = new Thickness(8, 4, 8, 0) };
        // Filtering runs on every keystroke, not only when search is pressed.
        _search.TextChanged += (_, _) => Filter();
        _search.SearchButtonPressed += (_, _) => _search.Unfocus();

        _empty = Theme.Fg(new Label { Margin = 24, HorizontalTextAlignment = TextAlignment.Center, FontFamily = null }, Theme.Muted);

        _list = new CollectionView
        {
            SelectionMode = SelectionMode.None,    // a tap opens the discussion, it must not also leave a highlight behind
            EmptyView = _empty,
            ItemTemplate = new DataTemplate(() => new DiscussionCell(this)),
            Footer = _deletedRow,
        };

        // Search sits above the list rather than in its header, so it keeps a fixed height while the rows scroll.
        var page = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
        };
        page.Add(_search, 0, 0);
        page.Add(_list, 0, 1);
        Content = page;

        // the deleted row follows deletions made while this view is on screen
        Engine.DeletedChanged += ShowDeletedRow;
    }

    public void FocusSearch() => _search.Focus();

    public void Reload()
    {
        // _all must be refreshed before Filter, which reads it.
        _all = Engine.SavedDiscussions();
        Filter();
        ShowDeletedRow();
    }

    /// <summary>
    /// With text in the box, the list is what the search found and says so when it finds nothing.
    /// </summary>
    private void Filter()
    {
        // Null or whitespace-only text counts as no query and lists every discussion.
        var query = _search.Text?.Trim() ?? "";
        if (query.Length == 0)
        {
            _empty.Text = "No saved discussions yet. Each one is saved here as soon as you send something.";
            _list.ItemsSource = _all.Select(i => new Row(i, null)).ToList();
            return;
        }
        _empty.Text = $"No discussion has \"{query}\" in it.";
        // Find returns null when there is no match, and that row is dropped. It returns an empty
        // string for a match with nothing to quote, and that row is kept without a snippet line.
        _list.ItemsSource = _all.Select(i => (item: i, snippet: SymposiumAI.DiscussionFiles.Find(i.Title, i.All, query)))
                                .Where(x => x.snippet is not null)
                                .Select(x => new Row(x.item, x.snippet!.Length > 0 ? x.snippet : null)).ToList();
    }

    /// <summary>
    /// A row leading to Recently deleted, shown under the list only when something is in there.
    /// </summary>
    private void ShowDeletedRow()
    {
        var count = Engine.RecentlyDeleted().Count;
        // With nothing recently deleted, the footer is left empty rather than hidden.
        if (count == 0) { _deletedRow.Content = null; return; }

        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
            Padding = new Thickness(16, 14),
        };
        row.Add(Icons.Tinted(new Image { WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center }, "trash", 16, Theme.Muted), 0, 0);
        row.Add(Theme.Fg(new Label { Text = $"Recently deleted ({count})", FontSize = 16, FontFamily = null, VerticalTextAlignment = TextAlignment.Center }, Theme.Text), 1, 0);
        row.Add(Theme.Fg(new Label { Text = "›", FontSize = 20, FontFamily = null, VerticalTextAlignment = TextAlignment.Center }, Theme.Muted), 2, 0);
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await Navigation.PushAsync(new RecentlyDeletedPage());
        row.GestureRecognizers.Add(tap);
        // The screen reader reads the row as one element, including the count.
        SemanticProperties.SetDescription(row, $"Recently deleted, {count}");

        _deletedRow.Content = new VerticalStackLayout
        {
            Margin = new Thickness(0, 8, 0, 32),
            Children =
            {
                Theme.Color(new BoxView { HeightRequest = 0.5 }, BoxView.ColorProperty, Theme.Line),
                row,
            },
        };
    }

    /// <summary>
    /// Makes the discussion the current one. In the sidebar the list is refreshed to mark it; otherwise the first tab is shown.
    /// </summary>
    internal async Task OpenAsync(Engine.SavedItem item)
    {
        // Reopen returns null on success and otherwise a reason to show. The list is then left as
        // it was.
        if (Engine.Reopen(item.File) is { } why) { await AlertAsync("ZenrilioAI", $"That discussion couldn't be opened: {why}"); return; }
        // In the sidebar the list is rebuilt so the highlight moves to the newly opened row.
        if (Sidebar) Reload();
        else if (Shell.Current?.CurrentItem is { Items.Count: > 0 } tab) tab.CurrentItem = tab.Items[0];
    }

    internal async Task ActAsync(Engine.SavedItem item, string action)
    {
        switch (action)
        {
            case "rename":
                var rename = new RenamePage(item.File, item.Title);
                Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(rename.On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(),
                      Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.PageSheet);
                // Reloading when the sheet disappears picks up the new title however the sheet is
                // closed.
                rename.Disappearing += (_, _) => Reload();
                await Navigation.PushModalAsync(rename);
                break;
            case "share":
                if (Engine.ShareText(item.File, item.Title) is { } content)
                    await ShareSheet.TextAsync(content, item.Title);
                else await AlertAsync("ZenrilioAI", "That discussion couldn't be read.");
                break;
            case "delete":
                // Without a shell there is no prompt and nothing is deleted. Cancel also returns
                // without reloading.
                if (Shell.Current is not { } shell || !await shell.DisplayAlertAsync($"Delete \"{item.Title}\"?", "It stays in Recently deleted for 30 days.", "Delete", "Cancel")) return;
                // The list is reloaded even when deletion fails, so it shows what is actually
                // stored. The Recently deleted count is refreshed along with it.
                if (Engine.Delete(item.File, item.Title) is { } why) await AlertAsync("ZenrilioAI", $"It couldn't be deleted: {why}");
                Reload();
                break;
        }
    }

    // Alerts go through the shell, so they show whether this view is on its own page or in a sidebar pane.
    private static Task AlertAsync(string title, string message)
        => Shell.Current?.DisplayAlertAsync(title, message, "OK") ?? Task.CompletedTask;
}
