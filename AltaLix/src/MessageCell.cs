using Markdig;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using SymposiumAI;
using Microsoft.Maui.Controls.Shapes;
using System.Runtime.CompilerServices;

namespace AltaLix;

/// <summary>
/// One message in the chat: the speaker's name and time, then the text —
/// Markdown and all.
/// </summary>
public sealed partial class MessageCell : ContentView
{
    /// <summary>
    /// _growing and _meta are set only while a live AI answer is streaming into this cell.
    /// </summary>
    MessageRow? _row;
    MarkdownView.Growing? _growing;
    Span? _meta;

    /// <summary>The platform-specific menu wiring (set in Platforms/MacCatalyst).</summary>
    static partial void AttachMenu(View view, MessageRow r);

    /// <summary>
    /// Runs a chosen menu action on this message: copy, share, re-ask,
    /// report or move.
    /// </summary>
    public static Func<MessageRow, string, Task>? Act;

    /// <summary>Every room a message can be shared into, as id and title.</summary>
    public static Func<IReadOnlyList<(string Id, string Title)>>? ShareTargets;

    /// <summary>Each message's menu, reachable from its bubble's UIView (weak both ways).</summary>
    static readonly ConditionalWeakTable<UIKit.UIView, MessageCell.MessageMenu> Menus = new();

    /// <summary>
    /// The old row is unhooked before the new one is hooked. Otherwise a recycled cell would keep
    /// redrawing for a row it no longer shows.
    /// </summary>
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (_row is not null)
        {
            _row.Changed -= Redraw;
        }

        _row = BindingContext as MessageRow;
        if (_row is not null)
        {
            _row.Changed += Redraw;
        }

        // Cleared first so a non-live Build leaves no stale growing view. BuildLive sets it again.
        _growing = null;
        Content = _row is null ? null
            : _row.Live && _row.Kind == MessageKind.Chat ? BuildLive(_row)
            : Build(_row);
    }

    /// <summary>The row changed in place — a streaming answer grows in place, anything else is rebuilt.</summary>
    void Redraw()
    {
        var r = _row;
        if (r is null) return;
        // The in-place path needs the live view and a Chat row. A finished answer that says
        // nothing new falls through to a full rebuild, which gives it the folded form.
        if (_growing is not null && _meta is not null && r.Kind == MessageKind.Chat)
            if (r.Live || !Symposium.NothingNew(r.Text))
            {
                // The final update, when the answer is no longer live, passes hide: true.
                _growing.Update(Steps.ForChat(r.Text, Engine.Symposium.UserName), hide: !r.Live);
                _meta.Text = "  " + Meta(r);
                if (!r.Live)
                {
                    // Done: from here on it's at rest, like everything else.
                    _growing = null;
                    _meta = null;
                    if (Content is View content)
                    {
                        // The menu is attached only once streaming ends, as Build does for rows at
                        // rest. If there is no native view yet, attaching waits for
                        // HandlerChanged.
                        if (content.Handler is null) content.HandlerChanged += (_, _) => AttachMenu(content, r);
                        else AttachMenu(content, r);
                    }
                }
                return;
            }
        _growing = null;
        _meta = null;
        // A full rebuild drops any live state; BuildLive sets it again if the row still streams.
        Content = r.Live && r.Kind == MessageKind.Chat ? BuildLive(r) : Build(r);
    }

    /// <summary>
    /// The line after a message's name: the model, the time (or "writing…"
    /// while it streams), and a note when the answer failed.
    /// </summary>
    static string Meta(MessageRow r)
        => string.Join(" · ", new[]
            { r.Model, r.Live ? "writing…" : $"{r.At:HH:mm}",
              r.Kind == MessageKind.Error ? "couldn't answer" : null }
            .Where(x => x is not null));

    /// <summary>
    /// A streaming answer: the header, whose meta span is kept for updates,
    /// and a Markdown view that grows as the text arrives.
    /// </summary>
    View BuildLive(MessageRow r)
    {
        var header = new FormattedString();
        header.Spans.Add(Theme.Color(
            new Span { Text = r.Who, FontAttributes = FontAttributes.Bold,
                       FontSize = 15 },
            Span.TextColorProperty, Theme.For(r.Who, r.Kind)));
        // The span is kept so that Redraw can rewrite the time or "writing…" without rebuilding
        // the header. The two leading spaces separate it from the name.
        _meta = Theme.Color(new Span { Text = "  " + Meta(r), FontSize = 13 },
                            Span.TextColorProperty, Theme.Muted);
        header.Spans.Add(_meta);

        _growing = new MarkdownView.Growing(Theme.Text);
        _growing.Update(Steps.ForChat(r.Text, Engine.Symposium.UserName), hide: !r.Live);
        return new VerticalStackLayout
        {
            Padding = new Thickness(16, 20, 16, 8), Spacing = 6,
            Children = { new Label { FormattedText = header, FontFamily = null },
                         _growing.View },
        };
    }

    static View Build(MessageRow r)
    {
        View view;
        switch (r.Kind)
        {
            case MessageKind.Sys:
                // System text starting with the clipboard mark is rendered as Markdown. Any other
                // system text is a centered, muted line. Both return early, so system rows never
                // get a menu.
                if (r.Text.StartsWith("📋", StringComparison.Ordinal))
                    return new VerticalStackLayout
                    {
                        Padding = new Thickness(16, 8, 16, 8), Opacity = 0.9,
                        Children = { MarkdownView.Render(r.Text, Theme.Text) },
                    };
                return new Label
                {
                    Text = r.Text, FontSize = 13, FontFamily = null,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(32, 8),
                }.Fg(Theme.Muted);

            // This case must stay above "case MessageKind.Human", because the switch takes the
            // first match. A Human row from someone else uses the left-hand guest layout.
            case var k when k == MessageKind.Human && !Engine.IsMine(r.Who):
                // Someone else at the table: on the left, under their name.
                view = GuestMessage(r);
                break;

            case MessageKind.Human:
                var column = new VerticalStackLayout
                {
                    Spacing = 6, HorizontalOptions = LayoutOptions.End,
                };
                var (pictures, files) = Attach.Links(r.Text);
                if (pictures.Count > 0)
                    column.Children.Add(Pictures(pictures));
                foreach (var (name, file) in files)
                    column.Children.Add(FileChip(name, file));
                var words = Attach.Words(r.Text);
                // With no words and no attachments, an empty bubble is still added, so the row
                // never renders empty.
                if (words.Length > 0 || column.Children.Count == 0)
                    column.Children.Add(new Border
                    {
                        HorizontalOptions = LayoutOptions.End,
                        StrokeThickness = 0, Padding = new Thickness(14, 9),
                        StrokeShape = new RoundRectangle { CornerRadius = 18 },
                        Content = MarkdownView.Text(words, Theme.OnAccent, MarkdownView.BodySize),
                    }.Bg(Theme.Bubble));
                // Star columns 1:4 keep own messages in the right four-fifths; GuestMessage
                // mirrors this at 4:1.
                var shown = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(4, GridUnitType.Star)),
                    },
                    Padding = new Thickness(16, 14, 16, 4),
                };
                shown.Add(column, 1, 0);
                view = shown;
                break;

            default:
                var nameColor = Theme.For(r.Who, r.Kind);
                var meta = Meta(r);
                var header = new FormattedString();
                header.Spans.Add(Theme.Color(
                    new Span { Text = r.Who, FontAttributes = FontAttributes.Bold,
                               FontSize = 15 },
                    Span.TextColorProperty, nameColor));
                header.Spans.Add(Theme.Color(
                    new Span { Text = "  " + meta, FontSize = 13 },
                    Span.TextColorProperty, Theme.Muted));
                // A finished answer that says nothing new is folded into a
                // smaller, dimmed entry.
                if (r.Kind == MessageKind.Chat && !r.Live && Symposium.NothingNew(r.Text))
                {
                    // Spans[0] is the name and Spans[1] is the meta, in the order they were added
                    // above.
                    header.Spans[0].FontSize = 13;
                    header.Spans[1].FontSize = 11;
                    var hdr = new Label { FormattedText = header, FontFamily = null };
                    var textLabel = new Label { Text = r.Text.Trim(), FontSize = 14,
                            FontFamily = null, LineBreakMode = LineBreakMode.WordWrap };
                    var bodyView = Theme.Fg(textLabel, Theme.Text);
                    var folded = new VerticalStackLayout
                    {
                        Padding = new Thickness(16, 8, 16, 4), Spacing = 2, Opacity = 0.55,
                        Children = { hdr, bodyView },
                    };
                    view = folded;
                    break;
                }
                // Error text skips Steps.ForChat and is drawn in the error color.
                View body = r.Kind == MessageKind.Error
                    ? MarkdownView.Text(r.Text, Theme.Error, MarkdownView.BodySize)
                    : MarkdownView.Render(Steps.ForChat(r.Text, Engine.Symposium.UserName), Theme.Text);
                view = new VerticalStackLayout
                {
                    Padding = new Thickness(16, 20, 16, 8), Spacing = 6,
                    Children = { new Label { FormattedText = header, FontFamily = null }, body },
                };
                break;
        }
        // Only a message at rest gets the menu, once its native view exists.
        if (!r.Live)
            view.HandlerChanged += (_, _) => AttachMenu(view, r);
        return view;
    }

    /// <summary>
    /// Another person's message at a shared table: named on the left, with
    /// pictures and files first, then the words in a plain bubble.
    /// </summary>
    static View GuestMessage(MessageRow r)
    {
        var column = new VerticalStackLayout
        {
            Spacing = 6, HorizontalOptions = LayoutOptions.Start,
            Children =
            {
                Theme.Fg(new Label { Text = r.Who, FontSize = 13,
                                     FontAttributes = FontAttributes.Bold,
                                     FontFamily = null, Margin = new Thickness(4, 0) },
                         Theme.Muted),
            },
        };
        var (pictures, files) = Attach.Links(r.Text);
        if (pictures.Count > 0)
            column.Children.Add(Pictures(pictures, LayoutOptions.Start));
        foreach (var (name, file) in files)
            column.Children.Add(FileChip(name, file, LayoutOptions.Start));
        var text = Attach.Words(r.Text);
        // The placeholder caption is dropped when the attachments it announces are drawn above it.
        if (text == "Shared a file:" && (pictures.Count > 0 || files.Count > 0)) text = "";
        if (text.Length > 0)
            column.Children.Add(new Border
            {
                HorizontalOptions = LayoutOptions.Start,
                StrokeThickness = 0, Padding = new Thickness(14, 9),
                StrokeShape = new RoundRectangle { CornerRadius = 18 },
                Content = Theme.Fg(new Label { Text = text, FontSize = MarkdownView.BodySize,
                                                FontFamily = null,
                                                LineBreakMode = LineBreakMode.WordWrap },
                                   Theme.Text),
            }.Bg(Theme.Card));
        var guest = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            },
            Padding = new Thickness(16, 14, 16, 4),
        };
        guest.Add(column, 0, 0);
        return guest;
    }

    /// <summary>
    /// Attached pictures, drawn inside the message: one large, several as
    /// smaller squares that wrap. A picture missing on disk shows
    /// "Picture not found" instead.
    /// </summary>
    static View Pictures(List<string> files, LayoutOptions? side = null)
    {
        // Tiles line up on the left only when a Start side is passed. The default is the right.
        var left = side?.Alignment == LayoutAlignment.Start;
        var grid = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            HorizontalOptions = side ?? LayoutOptions.End,
            JustifyContent = left ? FlexJustify.Start : FlexJustify.End,
        };
        // Each marker with its file on disk — null when the file is gone.
        var found = files.Select(f => (marker: f, path: Attach.Find(f))).ToList();
        // Captions count found pictures only. With three files and the second missing, the first
        // and third become "Picture 1" and "Picture 2", matching their indexes in the viewer list.
        var shown = found.Where(f => f.path is not null)
                          .Select((f, i) => (path: f.path!, caption: $"Picture {i + 1}")).ToList();
        // Size counts missing files too: two markers with one missing still give 104, not 180.
        var size = files.Count == 1 ? 180 : 104;
        foreach (var (_, path) in found)
        {
            var tile = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 14 },
                Margin = new Thickness(3),
                WidthRequest = path is null ? -1 : size,
                HeightRequest = path is null ? -1 : size,
                Content = path is null
                    ? Theme.Fg(new Label { Text = "Picture not found", FontSize = 13, FontFamily = null,
                        Padding = 8, VerticalTextAlignment = TextAlignment.Center }, Theme.Muted)
                    : new Image { Source = ImageSource.FromFile(path), Aspect = Aspect.AspectFill,
                                  WidthRequest = size, HeightRequest = size },
            }.Bg(Theme.Card);
            if (path is not null)
            {
                // Tapping opens the viewer at this picture.
                var index = shown.FindIndex(s => s.path == path);
                tile.GestureRecognizers.Add(
                    new TapGestureRecognizer { Command = new Command(() => Attach.Show(shown, index)) });
                SemanticProperties.SetDescription(tile, $"Picture {index + 1}");
            }
            grid.Add(tile);
        }
        return grid;
    }

    /// <summary>An attached file as a named chip; tapping it opens the file.</summary>
    static View FileChip(string name, string file, LayoutOptions? side = null)
    {
        // A dead link still shows its name, dimmed — "the file ceased to exist" reads at a glance.
        var path = Attach.Find(file);
        var chip = Theme.Color(new Border
        {
            HorizontalOptions = side ?? LayoutOptions.End,
            StrokeThickness = 1, Padding = new Thickness(12, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Content = Theme.Fg(new Label { Text = path is null ? "📎 " + name + " (not found)" : "📎 " + name,
                                       FontSize = 15, FontFamily = null,
                                       LineBreakMode = LineBreakMode.MiddleTruncation,
                                       MaxLines = 1 },
                                path is null ? Theme.Muted : Theme.Text),
        }.Bg(Theme.Card), Border.StrokeProperty, Theme.Line);
        // A missing file gets no tap handler, so its chip only shows the name.
        if (path is not null)
        {
            chip.GestureRecognizers.Add(
                new TapGestureRecognizer { Command = new Command(() => Attach.Show([(path, name)], 0)) });
        }
        return chip;
    }
}
