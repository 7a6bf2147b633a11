/*
 * Parses markdown with Markdig into a block tree and turns each block into MAUI views: labels with
 * formatted spans for prose, grids for lists, quotes and tables, and bordered scroll views for
 * code. Render builds a whole reply in one pass. Growing keeps each block's source slice next to
 * its view, so repeated updates while a reply streams replace only the blocks that changed;
 * HoldBackTable first trims a trailing pipe table that is still incomplete. Block dispatches on
 * block type and recurses through containers. Paragraph, Inlines and Add flatten inline trees into
 * spans, passing a Style flag set down through emphasis and links, and record http/https links in
 * a weak table that LinkOf reads. The static _selectable flag is read each time a label is
 * created, and RenderSelectable sets it only for the duration of one call.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;

namespace AltaLix;

/// <summary>
/// Renders a model reply as native controls rather than a web view.  The
/// grammar is headings, paragraphs, lists, tables, fenced and inline code,
/// block quotes, emphasis and links, walked by a parser that is never asked
/// to produce HTML.
/// </summary>
public static class MarkdownView
{
    /// <summary>
    /// Default size for Text and for paragraphs; headings use 22, 19 or 17 instead, and code uses
    /// 13.
    /// </summary>
    public const double BodySize = 16;
    private const string Mono = "Menlo";

    /// <summary>
    /// Built once and shared by Render and Growing.Update; EmphasisExtras supplies the '~' emphasis
    /// that Inlines maps to strikethrough.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder()
            .UsePipeTables()
            .UseEmphasisExtras()
            .UseAutoLinks()
            .Build();

    /// <summary>Whether rendered prose is native-selectable; on by default on Mac Catalyst.</summary>
    private static bool _selectable = DeviceInfo.Platform == DevicePlatform.MacCatalyst;

    /// <summary>A table separator row, e.g. <c>| :--- | ---: |</c>.</summary>
    private static readonly Regex TableSeparator =
        new(@"^\s*\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)*\|?\s*$", RegexOptions.Compiled);

    /// <summary>
    /// The flag is read when the label is created, so it only matters while views are being built;
    /// the non-selectable code path creates plain Labels directly instead.
    /// </summary>
    private static Label NewLabel() => _selectable ? new SelectableText() : new Label();

    /// <summary>
    /// <see cref="Render"/> with selectable text for this one pass.
    /// </summary>
    public static View RenderSelectable(string markdown, Theme.Pair color)
    {
        // The prior value is restored rather than reset to false, so the Mac Catalyst default
        // survives the call, even if rendering throws.
        var previous = _selectable;
        _selectable = true;
        try { return Render(markdown, color); }
        finally { _selectable = previous; }
    }

    /// <summary>The link each tappable span was rendered for.</summary>
    private static readonly ConditionalWeakTable<Span, Uri> Links = new();

    /// <summary>
    /// Null for any span that Add did not give an absolute http or https URL, such as email
    /// autolinks, images and code spans.
    /// </summary>
    public static Uri? LinkOf(Span span) =>
        Links.TryGetValue(span, out var url) ? url : null;

    public static View Render(string markdown, Theme.Pair color)
    {
        var blocks = new VerticalStackLayout { Spacing = 8 };
        MarkdownDocument document;
        try
        {
            // Null input is treated as empty text, so an empty stack is returned.
            document = Markdig.Markdown.Parse(markdown ?? "", Pipeline);
        }
        catch (Exception)
        {
            // A malformed model reply degrades to plain text.
            blocks.Children.Add(Text(markdown ?? "", color));
            return blocks;
        }
        // Block returns null for block kinds it does not handle; those are dropped.
        foreach (var block in document)
            if (Block(block, color, 0) is { } view)
                blocks.Children.Add(view);
        return blocks;
    }

    /// <summary>
    /// A streamed reply's rendered body: the blocks built so far, each with
    /// the markdown it was built from.
    /// </summary>
    public sealed class Growing
    {
        private Theme.Pair _color;

        /// <summary>
        /// Kept parallel to View.Children: entry i holds the exact source slice and the view at
        /// child index i.
        /// </summary>
        private readonly List<(string Cut, View View)> _blocks;

        public Growing(Theme.Pair color)
        {
            _color = color;
            _blocks = [];
            View = new VerticalStackLayout { Spacing = 8 };
        }

        public VerticalStackLayout View { get; }

        /// <summary>
        /// Shows the reply written so far, re-rendering only the blocks whose markdown changed. While
        /// live, a trailing table that hasn't settled is held back; the final update (hide) shows all.
        /// </summary>
        public void Update(string markdown, bool hide)
        {
            // hide marks the final update, so nothing is held back and a trailing partial table
            // renders as whatever Markdig makes of it.
            var text = hide ? markdown ?? "" : HoldBackTable(markdown ?? "");
            MarkdownDocument document;
            // A parse failure yields an empty document, so the loop adds nothing and the trim
            // below removes every block shown so far.
            try { document = Markdig.Markdown.Parse(text, Pipeline); }
            catch (Exception) { document = new MarkdownDocument(); }
            int i = 0;
            foreach (var block in document)
            {
                // The length is clamped so the slice cannot run past the text, e.g. start 10,
                // length 8 and text length 15 gives a 5-character slice.
                var cut = text.Substring(block.Span.Start, Math.Clamp(block.Span.Length, 0, text.Length - block.Span.Start));
                // Matching is by position only: if a block is inserted or changes earlier, every
                // later block is rebuilt even when its text is unchanged.
                if (i < _blocks.Count && _blocks[i].Cut == cut) { i++; continue; }
                // A block that renders to nothing is not recorded and does not advance i, so the
                // next block takes its index.
                if (Block(block, _color, 0) is not { } view) continue;
                // Replace in place when index i already holds a view; otherwise append, keeping
                // the two lists the same length.
                if (i < _blocks.Count) { View.Children[i] = view; _blocks[i] = (cut, view); }
                else { View.Children.Add(view); _blocks.Add((cut, view)); }
                i++;
            }
            // Blocks past the end (a held-back table, or a shorter text) are taken away.
            while (_blocks.Count > i) { View.Children.RemoveAt(i); _blocks.RemoveAt(i); }
        }
    }

    /// <summary>
    /// Cuts a trailing table that has not settled yet: a lone row, or a
    /// header with an unfinished second line, is held back whole; a longer
    /// table loses only its unfinished last line, and only when its second
    /// line is a separator row.
    /// </summary>
    internal static string HoldBackTable(string markdown)
    {
        // When the text ends in '\n', Split yields a trailing empty element, which closed excludes
        // from the scan.
        var lines = markdown.Split('\n');
        bool closed = markdown.EndsWith('\n');
        int end = closed ? lines.Length - 1 : lines.Length;
        int start = end;
        // Walks upward from the last real line over every line whose first non-blank character is
        // '|'.
        while (start > 0 && lines[start - 1].TrimStart().StartsWith('|'))
            start--;
        int rows = end - start;
        if (rows == 0)
            return markdown;
        int keep;
        // && binds tighter than ||, so a closed two-row table falls through to the separator
        // check. Example: an unclosed "a\n| h |" has rows = 1, keep = 1, so the result is "a\n".
        if (rows == 1 || rows == 2 && !closed)
            keep = start;
        else
        {
            // Rows whose second line is not a separator are not treated as a table and are left
            // alone. \s* also absorbs a trailing '\r'.
            if (!TableSeparator.IsMatch(lines[start + 1]))
                return markdown;
            // Example: an unclosed "a\n| h |\n| -- |\n| 1" gives start = 1, end = 4 and keep = 3,
            // so the partial row "| 1" is cut.
            keep = closed ? end : end - 1;
        }
        // The +1 restores each line's '\n': for the example above, 2 + 6 + 7 = 15 characters,
        // "a\n| h |\n| -- |\n". Min caps the result at the text length.
        int length = lines.Take(keep).Sum(l => l.Length + 1);
        return markdown.Substring(0, Math.Min(length, markdown.Length));
    }

    /// <summary>
    /// Plain text in the body face and size.
    /// </summary>
    public static Label Text(string text, Theme.Pair color, double size = BodySize)
    {
        var label = Base(NewLabel());
        label.Text = text;
        label.FontSize = size;
        return Theme.Fg(label, color);
    }

    private static Label Base(Label l)
    {
        // A null family leaves the label on the default face, unlike the code text, which sets
        // Mono.
        l.FontFamily = null;
        l.LineBreakMode = LineBreakMode.WordWrap;
        return l;
    }

    private static View? Block(Block block, Theme.Pair color, int depth)
    {
        switch (block)
        {
            case HeadingBlock h:
                // Level 1 (or lower) gives 22, level 2 gives 19, and every deeper level gives 17.
                var heading = Paragraph(h.Inline, color, h.Level <= 1 ? 22 : h.Level == 2 ? 19 : 17);
                heading.FontAttributes = FontAttributes.Bold;
                // Each span carries its own attributes, which hide the label's.
                foreach (var s in heading.FormattedText.Spans) s.FontAttributes |= FontAttributes.Bold;
                heading.Margin = new Thickness(0, 4, 0, 0);
                return heading;
            case ParagraphBlock p:
                return Paragraph(p.Inline, color, BodySize);
            case ListBlock list:
                return List(list, color, depth);
            case QuoteBlock q:
                // Quote contents are drawn in Theme.Muted whatever color was passed in, and depth
                // is not increased.
                var quote = new VerticalStackLayout { Spacing = 8 };
                foreach (var inner in q)
                    if (Block(inner, Theme.Muted, depth) is { } v)
                        quote.Children.Add(v);
                // The bar sits in an Auto column at its 3-unit width; the quote's blocks take the
                // remaining Star column.
                var bar = Theme.Color(new BoxView { WidthRequest = 3, CornerRadius = 1.5 },
                    BoxView.ColorProperty, Theme.Muted);
                var wrap = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                    ColumnSpacing = 10,
                };
                Grid.SetColumn(bar, 0);
                Grid.SetColumn(quote, 1);
                wrap.Children.Add(bar);
                wrap.Children.Add(quote);
                return wrap;
            // Case order matters: Table, ListBlock and QuoteBlock are Markdig ContainerBlocks and
            // FencedCodeBlock derives from CodeBlock, so each must come before its more general
            // case.
            case Table table:
                return Table(table, color);
            case FencedCodeBlock code:
                // A fence whose info string is "paste" is rendered wrapped instead of scrolling
                // sideways.
                return Code(code.Lines.ToString().TrimEnd('\n', '\r'), code.Info == "paste");
            case CodeBlock code:
                return Code(code.Lines.ToString().TrimEnd('\n', '\r'));
            case ThematicBreakBlock:
                return Theme.Color(new BoxView { HeightRequest = 1, Margin = new Thickness(0, 4) },
                    BoxView.ColorProperty, Theme.Line);
            case HtmlBlock h:
                return Text(h.Lines.ToString(), color);
            // Any other container just stacks its rendered children at the same depth.
            case ContainerBlock container:
            {
                var stack = new VerticalStackLayout { Spacing = 8 };
                foreach (var b in container)
                    if (Block(b, color, depth) is { } v)
                        stack.Children.Add(v);
                return stack;
            }
            // Remaining leaves render only if they carry inlines; otherwise the method falls
            // through to null.
            case LeafBlock leaf when leaf.Inline != null:
                return Paragraph(leaf.Inline, color, BodySize);
        }
        return null;
    }

    private static View List(ListBlock list, Theme.Pair color, int depth)
    {
        var stack = new VerticalStackLayout { Spacing = 4 };
        // Unordered lists or an unparsable start number fall back to 1; a list starting at "3."
        // numbers its items 3, 4, 5.
        int number = int.TryParse(list.OrderedStart, out var n) ? n : 1;
        foreach (var item in list.OfType<ListItemBlock>())
        {
            // Bullets alternate with nesting: depth 0 "•", 1 "◦", 2 "•". Each item's contents are
            // built at depth + 1.
            string marker = list.IsOrdered ? (number++ + ".") : (depth % 2 == 0 ? "•" : "◦");
            var content = new VerticalStackLayout { Spacing = 4 };
            foreach (var inner in item)
                if (Block(inner, color, depth + 1) is { } v)
                    content.Children.Add(v);
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(new GridLength(list.IsOrdered ? 24 : 16)), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 4,
            };
            row.Add(Text(marker, color), 0, 0);
            row.Add(content, 1, 0);
            stack.Children.Add(row);
        }
        return stack;
    }

    private static View Code(string code, bool wrap = false)
    {
        if (wrap)
            return Theme.Bg(new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(12, 10),
                Content = CodeText(code, LineBreakMode.WordWrap),
            }, Theme.Code);
        // Each line becomes its own label, and an empty line gets a single space so it still takes
        // up a row.
        if (!_selectable)
        {
            var column = new VerticalStackLayout();
            foreach (var line in code.Replace("\r\n", "\n").Split('\n'))
                column.Children.Add(Theme.Fg(new Label
                {
                    Text = line.Length == 0 ? " " : line,
                    FontFamily = Mono,
                    FontSize = 13,
                    LineBreakMode = LineBreakMode.NoWrap,
                }, Theme.Text));
            return Theme.Bg(new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(12, 10),
                Content = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = column },
            }, Theme.Code);
        }
        // In selectable mode the whole code block is one label from CodeText, unwrapped inside a
        // horizontal scroller.
        return Theme.Bg(new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(12, 10),
            Content = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                Content = CodeText(code, LineBreakMode.NoWrap),
            },
        }, Theme.Code);
    }

    private static Label CodeText(string code, LineBreakMode mode)
    {
        var label = NewLabel();
        // CRLF is folded to LF so Windows line endings do not leave a '\r' in the label.
        label.Text = code.Replace("\r\n", "\n");
        label.FontFamily = Mono;
        label.FontSize = 13;
        label.LineBreakMode = mode;
        return Theme.Fg(label, Theme.Text);
    }

    private static View Table(Table table, Theme.Pair color)
    {
        // Without column definitions, the widest row sets the count; cells beyond it are skipped
        // in the loop below.
        int columns = table.ColumnDefinitions.Count > 0
            ? table.ColumnDefinitions.Count
            : table.OfType<TableRow>().Max(r => r.Count);
        var grid = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
        for (int c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        int row = 0;
        foreach (var r in table.OfType<TableRow>())
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            int col = 0;
            foreach (var cell in r.OfType<TableCell>())
            {
                if (col >= columns) break;
                var cellStack = new VerticalStackLayout();
                foreach (var inner in cell)  // a pipe table cell's leaf blocks, not its inlines directly
                    if (Block(inner, color, 1) is { } v)
                    {
                        // Bold applies only when a cell block renders as a Label, which a
                        // paragraph does; as with headings, it goes on each span.
                        if (r.IsHeader && v is Label h)
                        {
                            h.FontAttributes = FontAttributes.Bold;
                            foreach (var s in h.FormattedText.Spans) s.FontAttributes |= FontAttributes.Bold;
                        }
                        cellStack.Children.Add(v);
                    }
                // A column with no definition, or no alignment set, aligns its cells to the start.
                var align = col < table.ColumnDefinitions.Count ? table.ColumnDefinitions[col].Alignment : null;
                cellStack.HorizontalOptions = align == TableColumnAlign.Right ? LayoutOptions.End
                    : align == TableColumnAlign.Center ? LayoutOptions.Center : LayoutOptions.Start;
                // Each cell gets its own thin border, capped at 260 wide; the auto columns then
                // size to their content and the outer ScrollView pans when the table is wider than
                // the screen.
                var cellBorder = Theme.Color(new Border { StrokeThickness = 0.5, Padding = new Thickness(10, 6), MaximumWidthRequest = 260, Content = cellStack },
                    Border.StrokeProperty, Theme.Line);
                // Header cells get the code background as well as bold text.
                if (r.IsHeader) Theme.Bg(cellBorder, Theme.Code);
                grid.Add(cellBorder, col, row);
                col++;
            }
            row++;
        }
        return new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = grid };
    }

    /// <summary>
    /// Color is set on each span by Add rather than on the label, since span colors apply per run.
    /// </summary>
    private static Label Paragraph(ContainerInline? inline, Theme.Pair color, double size)
    {
        var label = Base(NewLabel());
        label.FontSize = size;
        var text = new FormattedString();
        if (inline != null)
            Inlines(inline, text, color, Style.None, size);
        label.FormattedText = text;
        return label;
    }

    /// <summary>
    /// Flags combine as emphasis and links nest, e.g. "**_x_**" arrives at Add as Bold | Italic.
    /// </summary>
    [Flags]
    private enum Style { None = 0, Bold = 1, Italic = 2, Strike = 4, Link = 8 }

    private static void Inlines(ContainerInline container, FormattedString into, Theme.Pair color, Style style, double size, string? url = null)
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline lit:
                    Add(into, lit.Content.ToString(), color, style, size, url);
                    break;
                case EmphasisInline em:
                {
                    // "~~x~~" gives Strike, a double delimiter such as "**x**" gives Bold, and a
                    // single "*x*" gives Italic; the new flag is ORed onto the style already in
                    // effect.
                    var next = style | (em.DelimiterChar == '~' ? Style.Strike
                        : em.DelimiterCount >= 2 ? Style.Bold : Style.Italic);
                    Inlines(em, into, color, next, size, url);
                    break;
                }
                case CodeInline code:
                {
                    // Two points smaller than its surroundings (14 in body text, 20 in a level-1
                    // heading); the inherited style and URL are not applied.
                    var span = new Span { Text = code.Content, FontFamily = Mono, FontSize = size - 2 };
                    into.Spans.Add(Theme.Color(Theme.Color(span, Span.TextColorProperty, color),
                        Span.BackgroundColorProperty, Theme.Code));
                    break;
                }
                case LinkInline link when !link.IsImage:
                    // Every span under the link gets the accent color, underline and URL, so each
                    // one gets its own tap handler.
                    Inlines(link, into, Theme.Accent, style | Style.Link, size, link.Url);
                    break;
                case LinkInline image:
                    // Images are not loaded; their first alt inline, or failing that their URL, is
                    // shown as muted placeholder text with no link.
                    Add(into, "[picture: " + (image.FirstChild?.ToString() ?? image.Url) + "]",
                        Theme.Muted, style, size);
                    break;
                case AutolinkInline a:
                    // Shown bare; an email address is not tappable.
                    Add(into, a.Url, Theme.Accent, style | Style.Link, size, a.IsEmail ? null : a.Url);
                    break;
                case LineBreakInline:
                    // This covers soft breaks as well as hard ones, so source line breaks within a
                    // paragraph are kept in the label.
                    Add(into, "\n", color, style, size);
                    break;
                case HtmlEntityInline entity:
                    Add(into, entity.Transcoded.ToString(), color, style, size, url);
                    break;
                case HtmlInline html:
                    Add(into, html.Tag, color, style, size, url);
                    break;
                // A "[" that opened no link is shown as written, then what follows it.
                case DelimiterInline delimiter:
                    Add(into, delimiter.ToLiteral(), color, style, size, url);
                    Inlines(delimiter, into, color, style, size, url);
                    break;
                // Any other inline container passes its children through with the current style
                // and link.
                case ContainerInline other:
                    Inlines(other, into, color, style, size, url);
                    break;
            }
        }
    }

    private static void Add(FormattedString into, string text, Theme.Pair color, Style style, double size, string? url = null)
    {
        // Empty text never creates a span.
        if (text.Length == 0) return;
        var span = new Span { Text = text, FontSize = size, FontFamily = null };
        Theme.Color(span, Span.TextColorProperty, color);
        span.FontAttributes = style.HasFlag(Style.Bold) && style.HasFlag(Style.Italic) ? FontAttributes.Bold | FontAttributes.Italic
            : style.HasFlag(Style.Bold) ? FontAttributes.Bold
            : style.HasFlag(Style.Italic) ? FontAttributes.Italic : FontAttributes.None;
        if (style.HasFlag(Style.Strike)) span.TextDecorations = TextDecorations.Strikethrough;
        // |= keeps a strikethrough already set, so struck links show both decorations.
        if (style.HasFlag(Style.Link)) span.TextDecorations |= TextDecorations.Underline;
        // Only absolute http and https URLs become tappable; a relative or other-scheme link stays
        // styled as a link but does nothing when tapped.
        if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) => await Launcher.Default.OpenAsync(uri);
            span.GestureRecognizers.Add(tap);
            // The weak table keys on the span, so the URL entry lives only as long as the span
            // does.
            Links.AddOrUpdate(span, uri);
        }
        into.Spans.Add(span);
    }

}
