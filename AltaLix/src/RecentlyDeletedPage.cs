/*
 * Lists deleted discussions taken from Engine.RecentlyDeleted and lets the user restore each one
 * or remove it for good. Show rebuilds the whole list from the engine after every action (restore,
 * delete, empty), so rows are never patched in place. The Empty toolbar item follows the current
 * count. Row builds one card per item, with buttons made by Small, and EmptyAsync reads the list
 * again when tapped instead of relying on the rows on screen.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Grid = Microsoft.Maui.Controls.Grid;
using Border = Microsoft.Maui.Controls.Border;
using Button = Microsoft.Maui.Controls.Button;

namespace AltaLix;

// Deleted discussions, each with Restore and Delete now; Empty removes them all for good.
public sealed class RecentlyDeletedPage : ContentPage
{
	readonly VerticalStackLayout _body = new() { Spacing = Theme.Gap, Padding = new Thickness(Theme.Gutter, Theme.Space, Theme.Gutter, 32) };
	/// <summary>
	/// Kept as a field so Show can switch it on or off by how many items exist.
	/// </summary>
	readonly ToolbarItem _empty;

	public RecentlyDeletedPage()
	{
		Title = "Recently deleted";
		Theme.Bg(this, Theme.Page);
		_empty = new ToolbarItem("Empty", null, async () => await EmptyAsync());
		ToolbarItems.Add(_empty);
		Content = new ScrollView { Content = _body };
		Show();
	}

	void Show()
	{
		// Clearing first lets Show run again at any time: from the constructor and after each
		// action.
		_body.Children.Clear();
		var items = Engine.RecentlyDeleted();
		_empty.IsEnabled = items.Count > 0;
		_body.Children.Add(Theme.Fg(new Label
		{
			Text = "Deleted discussions stay here for 30 days, with their Analyses, rooms and board, then go for good.",
			FontSize = 13, FontFamily = null, Margin = new Thickness(4, 0, 4, 8)
		}, Theme.Muted));
		// The explanation label stays even when the list is empty; only this placeholder is added.
		if (items.Count == 0)
			_body.Children.Add(Theme.Fg(new Label { Text = "Nothing here.", FontSize = 15, FontFamily = null, Margin = new Thickness(4, 0) }, Theme.Muted));
		foreach (var item in items)
			_body.Children.Add(Row(item));
	}

	View Row(DeletedItem item)
	{
		var grid = new Grid
		{
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
			ColumnSpacing = 2, Padding = new Thickness(14, 8), MinimumHeightRequest = 56
		};

		var texts = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center, Spacing = 2 };
		texts.Children.Add(Theme.Fg(new Label
		{
			Text = item.Title, FontSize = 16, FontFamily = null,
			LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2
		}, Theme.Text));
		texts.Children.Add(Theme.Fg(new Label
		{
			Text = item.DaysLeft == 1 ? "1 day left" : $"{item.DaysLeft} days left",
			FontSize = 13, FontFamily = null
		}, Theme.Muted));
		grid.Add(texts, 0, 0);

		grid.Add(Small("Restore", Theme.Accent, async () =>
		{
			// Restore returns null on success or an error text; Show runs either way, so the list
			// matches the engine's state after a failure too.
			string? error = Engine.Restore(item);
			if (error is not null)
				await DisplayAlertAsync("ZenrilioAI", "It couldn't be restored: " + error, "OK");
			Show();
		}), 1, 0);
		grid.Add(Small("Delete now", Theme.Error, async () =>
		{
			// Cancel returns before the engine is touched.
			if (!await DisplayAlertAsync("Delete \"" + item.Title + "\" now?", "This can't be undone.", "Delete", "Cancel"))
				return;
			// The single item is wrapped in a collection because DeleteForGood takes several at
			// once.
			Engine.DeleteForGood([item]);
			Show();
		}), 2, 0);

		return Theme.Bg(new Border
		{
			StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 12 }, Content = grid
		}, Theme.Card);
	}

	/// <summary>
	/// A text-only button on a clear background, tinted through Theme.Color; the Clicked handler
	/// awaits the given action.
	/// </summary>
	static Button Small(string text, Theme.Pair color, Func<Task> act)
	{
		var b = new Button { Text = text, FontSize = 15, FontFamily = null, BackgroundColor = Colors.Transparent,
			Padding = new Thickness(8, 2), VerticalOptions = LayoutOptions.Center };
		Theme.Color(b, Button.TextColorProperty, color);
		b.Clicked += async (_, _) => await act();
		return b;
	}

	async Task EmptyAsync()
	{
		// Read fresh at tap time, so the count in the prompt is the set that gets deleted.
		var items = Engine.RecentlyDeleted();
		if (items.Count == 0) return;
		// For example, three items give "Delete 3 discussions for good?".
		string count = items.Count == 1 ? "1 discussion" : items.Count + " discussions";
		if (!await DisplayAlertAsync("Delete " + count + " for good?", "This can't be undone.", "Empty", "Cancel"))
			return;
		Engine.DeleteForGood(items);
		Show();
	}
}
