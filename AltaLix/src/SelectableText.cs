/*
 * SelectableText adds nothing to Label; its handler shows it as a read-only, non-scrolling
 * UITextView. Each mapped text or font property reruns Fill, which rebuilds the whole attributed
 * string from the label or its spans and asks MAUI to measure again. TextView.SizeThatFits then
 * measures that string directly, and the Menu delegate controls the edit menu.
 */
using CoreGraphics;
using Foundation;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using UIKit;

namespace AltaLix;

/// <summary>
/// A label whose text the user can select and copy, shown in a read-only UITextView.
/// </summary>
public sealed class SelectableText : Microsoft.Maui.Controls.Label
{
}

public sealed class SelectableTextHandler : ViewHandler<SelectableText, SelectableTextHandler.TextView>
{
    /// <summary>
    /// Every key leads to the same Fill, so changing any one property rebuilds the whole attributed
    /// string rather than patching one attribute.
    /// </summary>
    public static readonly Microsoft.Maui.IPropertyMapper<SelectableText, SelectableTextHandler> Mapper =
        new Microsoft.Maui.PropertyMapper<SelectableText, SelectableTextHandler>(ViewHandler.ViewMapper)
        {
            ["Text"] = (h, v) => h.Fill(),
            ["FormattedText"] = (h, v) => h.Fill(),
            ["TextColor"] = (h, v) => h.Fill(),
            ["FontSize"] = (h, v) => h.Fill(),
            ["FontAttributes"] = (h, v) => h.Fill(),
            ["FontFamily"] = (h, v) => h.Fill(),
            ["HorizontalTextAlignment"] = (h, v) => h.Fill(),
            ["LineBreakMode"] = (h, v) => h.Fill(),
        };

    public SelectableTextHandler() : base(Mapper)
    {
    }

    protected override TextView CreatePlatformView()
    {
        TextView view = new()
        {
            Editable = false,
            Selectable = true,
        };
        // Zero inset and zero line fragment padding put the glyphs at the view's edges, matching
        // SizeThatFits, which adds no padding of its own.
        view.ScrollEnabled = false;
        view.BackgroundColor = UIColor.Clear;
        view.TextContainerInset = UIEdgeInsets.Zero;
        // With no detectors and an empty link attribute dictionary, only links set by Attributed
        // become links, and they keep their span's own colour and decoration.
        view.DataDetectorTypes = UIDataDetectorType.None;
        view.WeakLinkTextAttributes = new NSDictionary();
        view.TextContainer.LineFragmentPadding = 0;
        view.Delegate = new Menu();
        return view;
    }

    private void Fill()
    {
        SelectableText label = VirtualView;
        TextView view = PlatformView;
        // Without both sides there is nothing to fill, so a mapper call on an unset handler
        // returns quietly.
        if (label == null || view == null)
        {
            return;
        }

        // With NoWrap the container stops following the view's width and gets a huge fixed size,
        // so lines run on and are clipped rather than broken.
        view.Wraps = label.LineBreakMode != Microsoft.Maui.LineBreakMode.NoWrap;
        view.TextContainer.WidthTracksTextView = view.Wraps;
        if (!view.Wraps)
        {
            view.TextContainer.Size = new CGSize(1_000_000, 10_000_000);
        }
        view.AttributedText = Attributed(label);

        // The new string can change the size, so the cross-platform view is told to measure again.
        Microsoft.Maui.Controls.ViewExtensions.InvalidateMeasure(VirtualView);
    }

    private static NSAttributedString Attributed(Microsoft.Maui.Controls.Label label)
    {
        // One paragraph style is shared by every piece; End maps to Right, and anything but Center
        // or End to Left.
        NSMutableParagraphStyle paragraph = new()
        {
            Alignment = label.HorizontalTextAlignment switch
            {
                Microsoft.Maui.TextAlignment.Center => UITextAlignment.Center,
                Microsoft.Maui.TextAlignment.End => UITextAlignment.Right,
                _ => UITextAlignment.Left,
            },
            LineBreakMode = label.LineBreakMode == Microsoft.Maui.LineBreakMode.NoWrap
                ? UILineBreakMode.Clip
                : UILineBreakMode.WordWrap,
        };

        NSMutableAttributedString result = new();
        FormattedString formatted = label.FormattedText;
        // Spans replace Text whenever FormattedText is set; each span falls back to the label's
        // family, size and colour where unset, and only spans carry a background or a link.
        if (formatted != null)
        {
            foreach (var span in formatted.Spans)
            {
                Append(span.Text, span.FontFamily ?? label.FontFamily, span.FontSize,
                    span.FontAttributes, span.TextColor, span.BackgroundColor,
                    span.TextDecorations, MarkdownView.LinkOf(span));
            }
        }
        else
        {
            Append(label.Text, label.FontFamily, label.FontSize, label.FontAttributes,
                label.TextColor, null, label.TextDecorations, null);
        }
        return result;

        void Append(string text, string family, double size, Microsoft.Maui.Controls.FontAttributes style,
            Microsoft.Maui.Graphics.Color color, Microsoft.Maui.Graphics.Color background,
            Microsoft.Maui.TextDecorations lines, Uri link)
        {
            // Null or empty pieces are skipped, so an empty label gives an empty string, which
            // SizeThatFits reports as one line high.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // A size of zero or less means unset: a span at 0 under a 15-point label gets 15.
            // Colour falls back span, then label, then black.
            UIStringAttributes attributes = new()
            {
                Font = Font(family, size > 0 ? size : label.FontSize, style),
                ForegroundColor = (color ?? label.TextColor ?? Microsoft.Maui.Graphics.Colors.Black).ToPlatform(),
                ParagraphStyle = paragraph,
            };
            if (background != null && background != Microsoft.Maui.Graphics.Colors.Transparent)
            {
                attributes.BackgroundColor = background.ToPlatform();
            }
            if (lines.HasFlag(Microsoft.Maui.TextDecorations.Strikethrough))
            {
                attributes.StrikethroughStyle = NSUnderlineStyle.Single;
            }
            if (lines.HasFlag(Microsoft.Maui.TextDecorations.Underline))
            {
                attributes.UnderlineStyle = NSUnderlineStyle.Single;
            }
            NSMutableAttributedString part = new(text, attributes);
            if (link != null)
            {
                // NSUrl, not the string itself: the menu turns mailto: into a
                // blue link otherwise, and tel: opens a dialog the handlers do
                // not answer.
                part.AddAttribute(UIStringAttributeKey.Link,
                    new NSUrl(link.AbsoluteUri), new NSRange(0, part.Length));
            }
            result.Append(part);
        }
    }

    private static UIFont Font(string family, double size, Microsoft.Maui.Controls.FontAttributes style)
    {
        // A family UIFont cannot find falls back to the system font at the same size. If no bold
        // or italic variant exists, the null descriptor or font leaves the plain font in place.
        UIFont font = (family is { Length: > 0 } f ? UIFont.FromName(f, (nfloat)size) : null)
            ?? UIFont.SystemFontOfSize((nfloat)size);
        UIFontDescriptorSymbolicTraits traits =
            (style.HasFlag(Microsoft.Maui.Controls.FontAttributes.Bold) ? UIFontDescriptorSymbolicTraits.Bold : 0)
            | (style.HasFlag(Microsoft.Maui.Controls.FontAttributes.Italic) ? UIFontDescriptorSymbolicTraits.Italic : 0);
        if (traits != 0)
        {
            UIFontDescriptor descriptor = font.FontDescriptor.CreateWithTraits(traits);
            if (descriptor != null)
            {
                font = UIFont.FromDescriptor(descriptor, (nfloat)size) ?? font;
            }
        }
        return font;
    }

    public sealed class TextView : UITextView
    {
        public bool Wraps = true;

        /// <summary>
        /// Measures the attributed string itself. A non-wrapping view, or a proposed width of 0 or
        /// at least 1,000,000, measures unbounded; with Wraps on, a 320-point proposal measures at
        /// 320, and a 200.3 by 40.1 box returns 202 by 42.
        /// </summary>
        public override CGSize SizeThatFits(CGSize size)
        {
            NSAttributedString text = AttributedText;
            if (text == null || text.Length == 0)
            {
                return new CGSize(0, Font?.LineHeight ?? 20);
            }
            double width = Wraps && size.Width > 0 && size.Width < 1_000_000 ? size.Width : 1_000_000;
            // +1 covers what the glyphs can go past the measured box by.
            CGRect bounds = text.GetBoundingRect(new CGSize(width, 10_000_000),
                NSStringDrawingOptions.UsesLineFragmentOrigin | NSStringDrawingOptions.UsesFontLeading,
                null);
            return new CGSize(Math.Ceiling(bounds.Width) + 1, Math.Ceiling(bounds.Height) + 1);
        }
    }

    /// <summary>Shows no edit menu for text inside the message list; elsewhere the system's own.</summary>
    internal sealed class Menu : UITextViewDelegate
    {
        public override UIMenu GetEditMenuForText(UITextView textView, NSRange range,
            UIMenuElement[] suggestedActions)
        {
            // Inside the list an empty UIMenu is returned so no menu appears; null lets the system
            // use its suggested actions.
            if (!MessageCell.InList(textView))
            {
                return null;
            }
            return UIMenu.Create([]);
        }
    }
}
