/*
 * Modal page that renames one discussion file. Each edit runs Check, which asks
 * DiscussionFiles.NameProblem about the typed name in the discussions folder and then shows the
 * problem text and enables or dims Save to match. Both the Save button and the keyboard's Done key
 * go through SaveAsync. It checks again and then calls Engine.Rename. The page closes only when
 * the rename succeeds, and otherwise stays open showing the error. On appearing it selects the
 * name and asks the iOS sheet for its medium height.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Border = Microsoft.Maui.Controls.Border;
using Button = Microsoft.Maui.Controls.Button;

namespace AltaLix;

public sealed class RenamePage : ContentPage
{
	/// <summary>
	/// The discussion's file, passed both to the name check and to the rename; the title only seeds
	/// the entry.
	/// </summary>
	readonly string _file;
	readonly Entry _name;
	readonly Label _problem;
	readonly Button _save;

	public RenamePage(string file, string title)
	{
		_file = file;
		Title = "Rename";
		Theme.Bg(this, Theme.Page);

		_name = new Entry { Text = title, FontSize = 17, FontFamily = null, ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
			ReturnType = ReturnType.Done, BackgroundColor = Colors.Transparent };
		Theme.Color(_name, Entry.TextColorProperty, Theme.Text);
		// Live validation, so Save is enabled or dimmed while typing.
		_name.TextChanged += (_, _) => Check();
		_name.Completed += async (_, _) => await SaveAsync();
		_problem = Theme.Fg(new Label { FontSize = 13, FontFamily = null, Margin = new Thickness(4, 0) }, Theme.Error);

		_save = new Button { Text = "Save", FontSize = 17, FontAttributes = FontAttributes.Bold, FontFamily = null,
			BackgroundColor = Colors.Transparent, Padding = new Thickness(8, 0) };
		Theme.Color(_save, Button.TextColorProperty, Theme.Accent);
		_save.Clicked += async (_, _) => await SaveAsync();

		var cancel = new Button { Text = "Cancel", FontSize = 17, FontFamily = null, BackgroundColor = Colors.Transparent,
			Padding = new Thickness(8, 0) };
		Theme.Color(cancel, Button.TextColorProperty, Theme.Accent);
		cancel.Clicked += async (_, _) => await Navigation.PopModalAsync();

		var heading = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
			Margin = new Thickness(0, 0, 0, 8) };
		heading.Add(cancel, 0, 0);
		heading.Add(Theme.Fg(new Label { Text = "Rename", FontSize = 17, FontAttributes = FontAttributes.Bold, FontFamily = null,
			HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center }, Theme.Text), 1, 0);
		heading.Add(_save, 2, 0);

		Content = new VerticalStackLayout
		{
			Spacing = Theme.Gap, Padding = new Thickness(Theme.Gutter, Theme.Space, Theme.Gutter, 32),
			Children =
			{
				heading,
				Theme.Bg(new Border { StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 12 },
					Padding = new Thickness(10, 2), Content = _name }, Theme.Card),
				_problem,
				Theme.Fg(new Label { Text = "The name shows in Discussions and on your guests' page. The PC uses the same name if you move the discussion there.",
					FontSize = 13, FontFamily = null, Margin = new Thickness(4, 0) }, Theme.Muted)
			}
		};
		// Runs once at start so an invalid starting title begins with Save disabled and its
		// problem shown.
		Check();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// Selects the whole name after a short delay, so typing replaces it; a 12-character title
		// gives cursor 0 and selection length 12.
		Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(350), () =>
		{
			_name.Focus();
			_name.CursorPosition = 0;
			_name.SelectionLength = _name.Text?.Length ?? 0;
		});
		// Half height: a field and the keyboard, not a body of text, so the medium detent fits.
		Dispatcher.Dispatch(() =>
		{
			// Nothing to adjust until the page has a UIKit platform view.
			if (Handler?.PlatformView is not UIKit.UIView root) return;
			var vc = root.Window?.RootViewController;
			while (vc?.PresentedViewController is { } p) vc = p;
			if (vc?.SheetPresentationController is { } sheet)
				sheet.Detents = [UIKit.UISheetPresentationControllerDetent.CreateMediumDetent()];
		});
	}

	bool Check()
	{
		// A null entry text is checked as an empty name.
		string? problem = SymposiumAI.DiscussionFiles.NameProblem(_name.Text ?? "", Engine.DiscussionsFolder, _file);
		_problem.Text = problem ?? "";
		_problem.IsVisible = problem is not null;
		_save.IsEnabled = problem is null;
		// Dims Save to 40% while a problem stands.
		_save.Opacity = problem is null ? 1 : 0.4;
		return problem is null;
	}

	async Task SaveAsync()
	{
		// Done can fire with an invalid name, so the check runs again here.
		if (!Check()) return;
		string? error = Engine.Rename(_file, _name.Text ?? "");
		// The rename's own error takes the place of the validation message, and the page stays
		// open.
		if (error is not null) { _problem.Text = error; _problem.IsVisible = true; return; }
		await Navigation.PopModalAsync();
	}
}
