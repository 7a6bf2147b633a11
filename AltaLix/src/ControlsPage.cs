/*
 * Builds a modal sheet of discussion settings whose every value is read from and written back to
 * Engine. Show clears and refills the whole body from Engine's current values. Posture and
 * reply-style taps call an Engine setter, give haptic feedback, then call Show again so the
 * highlight moves. The toggles and the hand-off stepper write through to Engine without a rebuild
 * and update their own controls in place. OnAppearing then sets up the native iOS sheet with a
 * medium and a large height and a grabber.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using SymposiumAI;
// How the AIs talk to each other: posture, reply style, who opens, turning "Nothing
// to add" on or off. Shown as a sheet.

namespace AltaLix;

public sealed class ControlsPage : ContentPage
{
    /// <summary>
    /// Holds everything Show draws; it is cleared and refilled on each rebuild, so nothing else
    /// should add children to it.
    /// </summary>
    readonly VerticalStackLayout _body;

    public ControlsPage()
    {
        _body = new VerticalStackLayout { Spacing = Theme.Gap, Padding = new Thickness(Theme.Gutter, Theme.Space, Theme.Gutter, 32) };
        Title = "Discussion controls";
        Theme.Bg(this, Theme.Page);
        Content = new ScrollView { Content = _body };
        // Show runs only after Content is set, so the first rebuild fills a stack that is already
        // inside the scroll view.
        Show();
    }

    void Show()
    {
        // Without this clear, each tap-triggered rebuild would append a second copy of every
        // section.
        _body.Children.Clear();
        _body.Children.Add(Heading("Discussion"));
        _body.Children.Add(Theme.Fg(new Label
        {
            Text = "How the AIs discuss: posture, reply style, who goes first, and "
                 + "\"Nothing to add\". Your own words still win.",
            FontSize = 15,
            Margin = new Thickness(4, 0),
        }, Theme.Muted));

        _body.Children.Add(Section("Posture"));
        // This is a snapshot for this rebuild; the cells below compare against it to decide which
        // one is drawn as chosen.
        var posture = Engine.Posture;
        var segments = new Grid { ColumnSpacing = 2, Padding = 2 };
        var col = 0;
        foreach (var p in DiscussionControls.Postures)
        {
            // Each posture gets one star column, so the segments share the width equally; three
            // postures would each take a third.
            segments.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var on = p.Id == posture;
            var cell = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(6, 8),
                BackgroundColor = Colors.Transparent,
                Content = Theme.Fg(new Label
                {
                    Text = p.Name, FontSize = 15, HorizontalTextAlignment = TextAlignment.Center,
                    FontAttributes = on ? FontAttributes.Bold : FontAttributes.None,
                }, on ? Theme.OnAccent : Theme.Text),
            };
            if (on) Theme.Bg(cell, Theme.Bubble);
            // Copying the id to a local gives each tap command the id of its own posture.
            var id = p.Id;
            cell.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
            {
                // This compares against Engine's live value rather than the snapshot, so tapping
                // the segment already chosen does nothing: no haptic and no rebuild.
                if (id == Engine.Posture) return;
                Engine.SetPosture(id);
                Tap();
                // The highlight is only drawn during Show, so a full rebuild is what moves it to
                // the new segment.
                Show();
            }) });
            SemanticProperties.SetDescription(cell, on ? p.Name + ", chosen" : p.Name);
            segments.Add(cell, col++, 0);
        }
        _body.Children.Add(Theme.Bg(new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Content = segments,
        }, Theme.Card));
        // Engine.Posture must match one of the listed ids, because First throws when none does.
        var desc = DiscussionControls.Postures.First(p => p.Id == posture).Tip;
        _body.Children.Add(Theme.Fg(new Label { Text = desc, FontSize = 13, Margin = new Thickness(4, 0) }, Theme.Muted));

        _body.Children.Add(Section("Reply style"));
        var style = Engine.ReplyStyle;
        var list = new VerticalStackLayout { Spacing = 0 };
        var first = true;
        foreach (var st in DiscussionControls.ReplyStyles)
        {
            // A separator goes before every row except the first, so n styles get n−1 hairlines.
            if (!first)
                list.Children.Add(Theme.Color(new BoxView { HeightRequest = 0.5, Margin = new Thickness(14, 0, 0, 0) },
                    BoxView.ColorProperty, Theme.Line));
            first = false;
            var on = st.Id == style;
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                Padding = new Thickness(14, 10),
                MinimumHeightRequest = 44,
                BackgroundColor = Colors.Transparent,
            };
            row.Add(Theme.Fg(new Label { Text = st.Name, FontSize = 17, VerticalTextAlignment = TextAlignment.Center }, Theme.Text), 0, 0);
            // Only the chosen style puts a checkmark in the auto-width column; the other rows
            // leave that column empty.
            if (on) row.Add(Icons.Tinted(new Image { WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center },
                "checkmark", 17, Theme.Accent), 1, 0);
            var id = st.Id;
            row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
            {
                if (id == Engine.ReplyStyle) return;
                Engine.SetReplyStyle(id);
                Tap();
                Show();
            }) });
            SemanticProperties.SetDescription(row, on ? st.Name + ", chosen" : st.Name);
            list.Children.Add(row);
        }
        _body.Children.Add(Theme.Bg(new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = list,
        }, Theme.Card));

        _body.Children.Add(Section("Turns"));
        // Toggles pass Engine's setter straight through and are not rebuilt, so the switch itself
        // keeps showing the new state.
        _body.Children.Add(Toggle("Rotate who goes first", Engine.RotateFirst, Engine.SetRotateFirst));
        _body.Children.Add(Theme.Fg(new Label
        {
            Text = "With @all (or carrying on with several AIs), a different AI opens each round. Naming them "
                 + "(@Claude @Codex) keeps your order.",
            FontSize = 13, Margin = new Thickness(4, 0, 4, 8),
        }, Theme.Muted));
        _body.Children.Add(Toggle("\"Nothing to add\" in one line", Engine.NothingToAdd, Engine.SetNothingToAdd));
        _body.Children.Add(Theme.Fg(new Label
        {
            Text = "An AI with nothing new says so in one line, shown muted, instead of repeating the others.",
            FontSize = 13, Margin = new Thickness(4, 0, 4, 8),
        }, Theme.Muted));
        _body.Children.Add(HandOffs());
        // The trial note is appended only when Licence.HandOffs returns less than 10 when asked
        // for 10.
        var capped = Licence.HandOffs(10) < 10;
        _body.Children.Add(Theme.Fg(new Label
        {
            Text = "How many times the AIs may pass the floor to each other with @Name before it comes back to "
                 + "you. 0: they never do." + (capped ? $" The {(Licence.Taste ? "free taste" : "trial")} allows "
                 + "up to 3. More comes with buying ZenrilioAI." : ""),
            FontSize = 13, Margin = new Thickness(4, 0),
        }, Theme.Muted));
    }

    static View HandOffs()
    {
        // The stepper's maximum comes from the same Licence call. The starting value is the stored
        // limit passed through that call before it is shown.
        var limit = Licence.HandOffs(10);
        var shown = Licence.HandOffs(Engine.HandOffLimit);
        var count = Theme.Fg(new Label
        {
            Text = shown.ToString(), FontSize = 17, FontAttributes = FontAttributes.Bold,
            MinimumWidthRequest = 24, HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment = TextAlignment.Center,
        }, Theme.Text);
        var stepper = new Stepper { Minimum = 0, Maximum = limit, Increment = 1, Value = shown, VerticalOptions = LayoutOptions.Center };
        stepper.ValueChanged += (_, e) =>
        {
            // The stepper reports a double, so it is rounded to the nearest whole hand-off count
            // before it is stored.
            var n = (int)Math.Round(e.NewValue);
            Engine.SetHandOffLimit(n);
            // This row is not rebuilt by Show, so the count label and the spoken description are
            // updated here by hand.
            count.Text = n.ToString();
            SemanticProperties.SetDescription(stepper, $"Hand-offs between AIs: {n}");
        };
        SemanticProperties.SetDescription(stepper, $"Hand-offs between AIs: {shown}");
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12, Padding = new Thickness(14, 6), MinimumHeightRequest = 48,
        };
        grid.Add(Theme.Fg(new Label { Text = "Hand-offs between AIs", FontSize = 17, VerticalTextAlignment = TextAlignment.Center }, Theme.Text), 0, 0);
        grid.Add(count, 1, 0);
        grid.Add(stepper, 2, 0);
        return Theme.Bg(new Border { StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 12 }, Content = grid }, Theme.Card);
    }

    /// <summary>
    /// Builds a labelled switch row. The setter receives each new value from Toggled, whether it
    /// came from the switch or from a tap on the row.
    /// </summary>
    static View Toggle(string text, bool on, Action<bool> set)
    {
        var sw = new Switch { IsToggled = on, VerticalOptions = LayoutOptions.Center };
        Theme.Color(sw, Switch.OnColorProperty, Theme.Accent);
        sw.Toggled += (_, e) => set(e.Value);
        // The row carries the label and the toggle; tapping either flips it.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8, Padding = new Thickness(14, 6), MinimumHeightRequest = 48,
        };
        grid.Add(Theme.Fg(new Label { Text = text, FontSize = 17, VerticalTextAlignment = TextAlignment.Center }, Theme.Text), 0, 0);
        grid.Add(sw, 1, 0);
        // Flipping IsToggled raises Toggled, so a tap on the label reaches the setter through the
        // same handler as a tap on the switch.
        grid.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => sw.IsToggled = !sw.IsToggled) });
        SemanticProperties.SetDescription(sw, text);
        return Theme.Bg(new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = grid,
        }, Theme.Card);
    }

    /// <summary>
    /// Unlike the other builders, this one is not static, because the Done button needs the page's
    /// Navigation to close the modal.
    /// </summary>
    Microsoft.Maui.Controls.View Heading(string text)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Margin = new Thickness(4, 0, 0, 8),
        };
        grid.Add(Theme.Fg(new Label { Text = text, FontSize = 22, FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Center }, Theme.Text), 0, 0);
        var done = new Button
        {
            Text = "Done", FontSize = 17, FontAttributes = FontAttributes.Bold,
            BackgroundColor = Colors.Transparent, Padding = new Thickness(8, 0),
        };
        Theme.Color(done, Button.TextColorProperty, Theme.Accent);
        // The page is expected to be presented modally; Done removes it from the modal stack.
        done.Clicked += async (_, _) => await Navigation.PopModalAsync();
        grid.Add(done, 1, 0);
        return grid;
    }

    /// <summary>
    /// Section titles are upper-cased with the invariant culture, so the result does not change
    /// with the device language.
    /// </summary>
    static Label Section(string text) =>
        Theme.Fg(new Label { Text = text.ToUpperInvariant(), FontSize = 13, Margin = new Thickness(4, 14, 0, 0) }, Theme.Muted);

    /// <summary>
    /// Any exception from the haptic call is swallowed, so a device without haptics still completes
    /// the tap and its rebuild.
    /// </summary>
    static void Tap() { try { HapticFeedback.Default.Perform(HapticFeedbackType.Click); } catch { } }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The sheet setup is queued to run later on the UI thread, by which time the platform view
        // may be attached to a window.
        Dispatcher.Dispatch(() =>
        {
            // This only works on iOS. With no handler, no window or no root controller, the sheet
            // keeps its default presentation.
            var vc = (Handler?.PlatformView as UIKit.UIView)?.Window?.RootViewController;
            if (vc == null) return;
            while (vc.PresentedViewController != null) vc = vc.PresentedViewController;
            // The loop just above climbs to the top-most presented controller, the one whose sheet
            // controller presents this page.
            var sheet = vc.SheetPresentationController;
            if (sheet != null)
                sheet.AnimateChanges(() =>
                {
                    // The medium detent lets the sheet rest at about half height, and the large
                    // one lets it be dragged to full height.
                    sheet.Detents = new[]
                    {
                        UIKit.UISheetPresentationControllerDetent.CreateMediumDetent(),
                        UIKit.UISheetPresentationControllerDetent.CreateLargeDetent(),
                    };
                    sheet.PrefersGrabberVisible = true;
                });
        });
    }
}
