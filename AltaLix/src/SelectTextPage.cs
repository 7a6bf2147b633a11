/*
 * Builds a modal page that shows one message's text as selectable markdown, with a short usage
 * hint above it and a Done toolbar button that pops the modal.
 */
using Microsoft.Maui.Controls;
using SymposiumAI;

namespace AltaLix;

/// <summary>A reply, in the same markdown rendering but with the system's own copying.</summary>
public sealed class SelectTextPage : ContentPage
{
    public SelectTextPage(MessageRow r)
    {
        // Human messages get a fixed title; every other kind, errors included, is titled with the
        // row's Who.
        Title = r.Kind == MessageKind.Human ? "Your message" : $"{r.Who}'s reply";
        Theme.Bg(this, Theme.Page);

        ToolbarItem close = new()
        {
            Text = "Done",
        };
        close.Clicked += async (_, _) => await Navigation.PopModalAsync();
        ToolbarItems.Add(close);

        // Human and non-human text go through different preparation before rendering; of the
        // kinds, only Error changes the colour, below.
        string text = r.Kind == MessageKind.Human ? Attach.Words(r.Text) : Steps.ForChat(r.Text, Engine.Symposium.UserName);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(Theme.Gutter, Theme.Space, Theme.Gutter, 28),
                Spacing = Theme.Gap,
                Children =
                {
                    Theme.Fg(new Label { Text = "Press on a word, then drag the handles to choose what to copy.", FontSize = 13, FontFamily = null }, Theme.Muted),
                    r.Kind == MessageKind.Error
                        ? MarkdownView.RenderSelectable(text, Theme.Error)
                        : MarkdownView.RenderSelectable(text, Theme.Text),
                },
            },
        };
    }
}
