/*
 * Builds the page a host uses to let others on the same Wi-Fi join a shared discussion. On
 * appearing it subscribes to Engine.SharingChanged and starts sharing if there is no host yet.
 * Show clears and rebuilds every view: heading, address QR code, copyable address, grouped code, a
 * share action, guest rows with removal, and sharing controls. Any change is handled by calling
 * Show again. Unsubscribing on disappearing means rebuilds only happen while the page is visible.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SymposiumAI;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Foundation;
using CoreGraphics;
using CoreImage;
using UIKit;
using Colors = Microsoft.Maui.Graphics.Colors;
using Application = Microsoft.Maui.Controls.Application;
using Button = Microsoft.Maui.Controls.Button;
using Clipboard = Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard;

namespace AltaLix;

/// <summary>
/// The screen the host opens to let people join.
/// </summary>
public sealed class InvitePage : ContentPage
{
    /// <summary>
    /// The one container that ShowProblem and Show clear and refill. The constructor wraps it in a
    /// ScrollView once, so rebuilding never replaces the page's Content.
    /// </summary>
    readonly VerticalStackLayout _body = new() { Spacing = Theme.Gap, Padding = new Thickness(Theme.Gutter, Theme.Space, Theme.Gutter, 32) };

    public InvitePage()
    {
        Title = "Invite";
        Theme.Bg(this, Theme.Page);
        Content = new ScrollView { Content = _body };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The handler is added here and removed in OnDisappearing, so each appearance leaves
        // exactly one subscription.
        Engine.SharingChanged += Show;
        // StartSharing is only tried when there is no host. A non-null string from it is treated
        // as the reason sharing could not start and is shown instead of the invite.
        if (Engine.Host is null && Engine.StartSharing() is { } why)
            ShowProblem(why);
        else
            Show();
    }

    protected override void OnDisappearing()
    {
        Engine.SharingChanged -= Show;
        base.OnDisappearing();
    }

    void ShowProblem(string why)
    {
        // Clears first, as Show does, so an error replaces whatever was rendered before.
        _body.Children.Clear();
        _body.Children.Add(Heading("Invite"));
        _body.Children.Add(Theme.Fg(new Label { Text = why, FontSize = 15 }, Theme.Error));
    }

    void Show()
    {
        _body.Children.Clear();
        _body.Children.Add(Heading("Invite"));
        var host = Engine.Host;
        // With no host, only the heading and a short note are shown, for example after sharing has
        // stopped and SharingChanged fires.
        if (host is null)
        {
            _body.Children.Add(Theme.Fg(new Label { Text = "Sharing is off.", FontSize = 15 }, Theme.Muted));
            return;
        }
        _body.Children.Add(Theme.Fg(new Label
        {
            Text = "People on your Wi-Fi scan this with their camera, or type the address in a browser, then type the code.",
            FontSize = 15
        }, Theme.Muted));
        // When Qr returns null, the page skips the code image and still shows the address below.
        var qr = Qr(host.Address);
        if (qr is not null)
            _body.Children.Add(new Border
            {
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Colors.White,
                Margin = new Thickness(0, 8),
                Padding = 14,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Content = new Image { Source = qr, WidthRequest = 220, HeightRequest = 220 }
            });
        var address = Theme.Fg(new Label { Text = host.Address, FontSize = 17, HorizontalTextAlignment = TextAlignment.Center }, Theme.Accent);
        var copy = new TapGestureRecognizer();
        // The handler captures host from this render. The "(copied)" suffix lasts until the next
        // Show rebuilds the label.
        copy.Tapped += async (_, _) =>
        {
            await Clipboard.Default.SetTextAsync(host.Address);
            address.Text = host.Address + "  (copied)";
        };
        address.GestureRecognizers.Add(copy);
        _body.Children.Add(address);
        _body.Children.Add(Theme.Fg(new Label { Text = "CODE", FontSize = 13, Margin = new Thickness(0, 14, 0, 0), HorizontalTextAlignment = TextAlignment.Center }, Theme.Muted));
        // Splits the code into groups of three for reading. "123456" becomes "123 456", and a
        // seven-character code becomes "123 456 7", because Chunk leaves a shorter last group.
        _body.Children.Add(Theme.Fg(new Label
        {
            Text = string.Join(" ", host.Code.Chunk(3).Select(c => new string(c))),
            FontSize = 44, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center,
            CharacterSpacing = 4
        }, Theme.Text));
        // Builds the same grouping again so the shared text matches what is displayed.
        var spaced = string.Join(" ", host.Code.Chunk(3).Select(c => new string(c)));
        _body.Children.Add(Action("Share invite…", Theme.Accent, () => ShareSheet.TextAsync(
            $"Join my ZenrilioAI discussion. You need to be on the same Wi-Fi as me. Open {host.Address} and type the code {spaced}. " +
            "It works while I'm sharing.",
            "Invite", null)));
        _body.Children.Add(Section("Guests"));
        var guests = host.Guests();
        // No guests gives a placeholder. Otherwise a hint explains how to report a message, worded
        // for right-click on Mac Catalyst and press-and-hold elsewhere.
        if (guests.Count == 0)
            _body.Children.Add(Theme.Fg(new Label { Text = "Nobody has joined yet.", FontSize = 15, Margin = new Thickness(4, 0) }, Theme.Muted));
        else
            _body.Children.Add(Theme.Fg(new Label
            {
                Text = DeviceInfo.Platform == DevicePlatform.MacCatalyst
                    ? "To report a guest's message, right-click it in the discussion and choose Report… there."
                    : "To report a guest's message, press and hold it in the discussion and choose Report… there.",
                FontSize = 13,
                Margin = new Thickness(4, 0)
            }, Theme.Muted));
        // Each guest is a name plus an active flag. The flag picks both the status text and its
        // colour.
        foreach (var (name, active) in guests)
        {
            var row = new Grid { Padding = new Thickness(14, 8), ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, MinimumHeightRequest = 52 };
            var text = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center, Spacing = 1, Children =
            {
                Theme.Fg(new Label { Text = name, FontSize = 17 }, Theme.Text),
                Theme.Fg(new Label { Text = active ? "On the page now" : "Joined before, not on the page now", FontSize = 13 }, active ? Theme.Accent : Theme.Muted)
            } };
            row.Add(text, 0, 0);
            var remove = new Button { Text = "Remove", FontSize = 15, BackgroundColor = Colors.Transparent, VerticalOptions = LayoutOptions.Center };
            Theme.Color(remove, Button.TextColorProperty, Theme.Error);
            remove.Clicked += async (_, _) =>
            {
                // Nothing changes unless the host confirms.
                if (!await DisplayAlertAsync($"Remove {name}?", "Their page closes, their device is forgotten, and the code changes, so they can't come back without the new one.", "Remove", "Cancel"))
                    return;
                // Removes the guest by name, then posts a note to the discussion. Show is called
                // directly so the list refreshes here without depending on an event.
                host.Remove(name);
                Engine.Symposium.Note($"{name} was removed from the discussion. The code has changed.");
                Show();
            };
            row.Add(remove, 1, 0);
            _body.Children.Add(Theme.Bg(new Border { StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 12 }, Content = row }, Theme.Card));
        }
        _body.Children.Add(Section("Sharing"));
        _body.Children.Add(Action("Forget all devices", Theme.Accent, async () =>
        {
            // Asks for confirmation before forgetting devices, then rebuilds the page.
            if (!await DisplayAlertAsync("Forget all devices?", "Everyone who joined has to type the new code again.", "Forget", "Cancel")) return;
            host.ForgetDevices();
            Show();
        }));
        _body.Children.Add(Action("Stop sharing", Theme.Error, async () =>
        {
            // Awaits the stop before closing the modal.
            await Engine.StopSharingAsync();
            await Navigation.PopModalAsync();
        }));
        _body.Children.Add(Theme.Fg(new Label
        {
            Text = DeviceInfo.Platform == DevicePlatform.MacCatalyst
                ? "Keep ZenrilioAI open while guests are on. It keeps sharing when you switch to another app, and stops when you quit it."
                : "While sharing, the screen stays on. If you switch to another app, sharing stops (iOS pauses ZenrilioAI in the background).",
            FontSize = 13,
            Margin = new Thickness(4, 8, 4, 0)
        }, Theme.Muted));
    }

    View Heading(string text)
    {
        // The star column holds the title and the auto column keeps Done at its natural width on
        // the right. Done pops the modal stack, so the page is meant to be presented modally.
        var g = new Grid { Margin = new Thickness(4, 0, 0, 8), ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        g.Add(Theme.Fg(new Label { Text = text, FontSize = 22, FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Center }, Theme.Text), 0, 0);
        var done = new Button { Text = "Done", FontSize = 17, FontAttributes = FontAttributes.Bold, BackgroundColor = Colors.Transparent, Padding = new Thickness(8, 0) };
        Theme.Color(done, Button.TextColorProperty, Theme.Accent);
        done.Clicked += async (_, _) => await Navigation.PopModalAsync();
        g.Add(done, 1, 0);
        return g;
    }

    /// <summary>
    /// ToUpperInvariant keeps the upper-casing the same whatever the device culture.
    /// </summary>
    static Label Section(string text) =>
        Theme.Fg(new Label { Text = text.ToUpperInvariant(), FontSize = 13, Margin = new Thickness(4, 14, 0, 0) }, Theme.Muted);

    // A QR code, scaled up so the dots are big enough to scan.
    static ImageSource? Qr(string text)
    {
        // The generator encodes the UTF-8 bytes of the text. Level "M" is the QR standard's medium
        // error correction.
        using var f = new CIQRCodeGenerator { Message = NSData.FromString(text, NSStringEncoding.UTF8), CorrectionLevel = "M" };
        var img = f.OutputImage;
        if (img is null) return null;
        // The generator outputs one pixel per module, so scaling by 12 turns a 25-module code into
        // 300 pixels square. The image is then shown at 220, which keeps the dots sharp enough to
        // scan.
        using var scaled = img.ImageByApplyingTransform(CGAffineTransform.MakeScale(12, 12));
        using var ctx = CIContext.Create();
        // Renders the scaled image over its full extent. A null result means no image is shown.
        using var cg = ctx.CreateCGImage(scaled, scaled.Extent);
        if (cg is null) return null;
        // The PNG bytes are copied into an array so the stream factory can create a fresh
        // MemoryStream each time the image source is read.
        var png = UIImage.FromImage(cg).AsPNG()?.ToArray();
        return png is null ? null : ImageSource.FromStream(() => new System.IO.MemoryStream(png));
    }

    static View Action(string text, Theme.Pair color, Func<Task> act)
    {
        // Builds a tappable card rather than a Button, with the label colour passed in and the
        // shared card background.
        var card = Theme.Bg(new Border { StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 12 }, Content = Theme.Fg(new Label { Text = text, FontSize = 17, Padding = new Thickness(14, 12) }, color) }, Theme.Card);
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await act();
        card.GestureRecognizers.Add(tap);
        // Gives screen readers the same text the card shows.
        SemanticProperties.SetDescription(card, text);
        return card;
    }
}
