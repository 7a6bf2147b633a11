/*
 * A modal page that takes a pasted licence key, passes it to Licence.SaveAsync and reports the
 * outcome to its opener through the Entered task. The opener pushes the page modally and awaits
 * Entered. That task completes with the saved key info on success, or with null on Cancel or any
 * other dismissal. A rejected key leaves the page open and shows the returned error text under the
 * editor.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using SymposiumAI;

namespace AltaLix;

/// <summary>
/// Where someone who has bought — or already has an id — pastes it to put ZenrilioAI in use.
/// </summary>
public sealed class LicenceKeyPage : ContentPage
{
    /// <summary>
    /// All paths complete this with TrySetResult, so only the first outcome counts and later
    /// attempts are ignored.
    /// </summary>
    readonly TaskCompletionSource<DistillAIKeyInfo?> _done = new();
    public Task<DistillAIKeyInfo?> Entered => _done.Task;

    public LicenceKeyPage()
    {
        Title = "ZenrilioAI key";
        Theme.Bg(this, Theme.Page);

        var cancel = new ToolbarItem { Text = "Cancel" };
        // Cancel goes through the same close path as success, so the awaiting caller gets null and
        // the modal is popped.
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        ToolbarItems.Add(cancel);

        var box = new Editor
        {
            Placeholder = "DAI1-…",
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 90,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            FontSize = 15,
        };
        Theme.Color(Theme.Color(box, Editor.TextColorProperty, Theme.Text), Editor.PlaceholderColorProperty, Theme.Muted);

        var status = Theme.Fg(new Label { FontSize = 13, FontFamily = null! }, Theme.Error);

        var use = new Button { Text = "Use this key", FontSize = 17, FontFamily = null!, CornerRadius = 12, HeightRequest = 44 };
        Theme.Color(Theme.Bg(use, Theme.Accent), Button.TextColorProperty, Theme.OnAccent);
        use.Clicked += async (_, _) =>
        {
            // Null editor text becomes an empty string, so SaveAsync always gets a string. A null
            // info means the key was rejected, and err is shown instead of closing.
            var (info, err) = await Licence.SaveAsync(box.Text ?? "");
            if (info == null) { status.Text = err; return; }
            await CloseAsync(info);
        };

        var buy = Theme.Fg(new Label { Text = "No key yet? Buy ZenrilioAI ($4.99, once) ›", FontSize = 15, FontFamily = null!, Padding = new Thickness(0, 6) }, Theme.Accent);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => Launcher.Default.OpenAsync("https://zenrilioai.example/buy/");
        buy.GestureRecognizers.Add(tap);

        Content = new ScrollView { Content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 14, 16, 28), Spacing = 8, MaximumWidthRequest = 640,
            Children =
            {
                Theme.Fg(new Label { Text = "Paste the whole key from your purchase email. It starts with DAI1-.", FontSize = 15, FontFamily = null! }, Theme.Text),
                Theme.Color(new Border { StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 10 }, Padding = new Thickness(8, 4), Content = box }, Border.StrokeProperty, Theme.Line),
                status,
                use,
                buy,
                Theme.Fg(new Label { Text = "The key is checked on this Mac and kept in its Keychain. Once a week ZenrilioAI asks DistillAI's server whether it's still in use (a one-way code of the key, never the key itself).",
                    FontSize = 13, FontFamily = null! }, Theme.Muted),
            }
        } };
    }

    async Task CloseAsync(DistillAIKeyInfo? key)
    {
        // The result is set before popping. The OnDisappearing that fires during the pop then
        // tries to set null, but that attempt is ignored because the task is already completed.
        _done.TrySetResult(key);
        await Navigation.PopModalAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _done.TrySetResult(null);          // dismissed any other way → "didn't", not a hang
    }
}
