// Stand-in for Apple's Foundation (not available on Linux): only the members ZenrilioAI calls.
// Text with attributes over ranges; measured with SkiaSharp's default typeface at each run's font size.
using CoreGraphics;
using SkiaSharp;

namespace Foundation;

/// <summary>Objects that can be copied, as identifiers for menus and the like.</summary>
public interface INSCopying { }

[Flags]
public enum NSStringDrawingOptions : ulong { UsesLineFragmentOrigin = 1, UsesFontLeading = 2 }

public class NSStringDrawingContext : NSObject { }

public class NSAttributedString : NSObject
{
    /// <summary>Consecutive runs covering the whole text, each with its attributes.</summary>
    internal readonly List<(string Text, NSDictionary Attributes)> Runs = [];

    public NSAttributedString() { }
    public NSAttributedString(string text) : this(text, new NSDictionary()) { }
    public NSAttributedString(string text, NSDictionary attributes) { if (text.Length > 0) Runs.Add((text, Copy(attributes))); }

    private protected static NSMutableDictionary Copy(NSDictionary d)
    {
        var c = new NSMutableDictionary();
        foreach (var k in d.Keys) c[k] = d[k];
        return c;
    }

    public string Value => string.Concat(Runs.Select(r => r.Text));
    public nint Length => Runs.Sum(r => r.Text.Length);

    /// <summary>The box the text takes when laid out in lines no wider than size.Width: words wrap,
    /// each line is as tall as its largest font's line height (17-point system font when none is set).</summary>
    public CGRect GetBoundingRect(CGSize size, NSStringDrawingOptions options, NSStringDrawingContext? context)
    {
        double maxWidth = size.Width > 0 ? (double)size.Width : double.MaxValue, widest = 0, height = 0;
        double lineWidth = 0, lineHeight = 0;
        using var font = new SKFont(SKTypeface.Default);
        foreach (var (text, attributes) in Runs)
        {
            var pointSize = attributes[UIKit.UIStringAttributeKey.Font] is UIKit.UIFont f ? (double)f.PointSize : 17;
            font.Size = (float)pointSize;
            foreach (var piece in System.Text.RegularExpressions.Regex.Split(text, @"(\n|[^\S\n]+)"))
            {
                if (piece.Length == 0) continue;
                if (piece == "\n") { widest = Math.Max(widest, lineWidth); height += lineHeight > 0 ? lineHeight : pointSize * 1.2; lineWidth = lineHeight = 0; continue; }
                double w = font.MeasureText(piece);
                if (w == 0 && !string.IsNullOrWhiteSpace(piece)) w = piece.Length * pointSize * 0.5;
                if (lineWidth > 0 && lineWidth + w > maxWidth && !string.IsNullOrWhiteSpace(piece))
                {
                    widest = Math.Max(widest, lineWidth); height += lineHeight; lineWidth = 0; lineHeight = 0;
                }
                if (lineWidth == 0 && string.IsNullOrWhiteSpace(piece)) continue;
                lineWidth += w;
                lineHeight = Math.Max(lineHeight, pointSize * 1.2);
            }
        }
        widest = Math.Max(widest, lineWidth); height += lineHeight;
        return new CGRect(0, 0, Math.Min(widest, maxWidth), height);
    }
}

public class NSMutableAttributedString : NSAttributedString
{
    public NSMutableAttributedString() { }
    public NSMutableAttributedString(string text, UIKit.UIStringAttributes attributes) : base(text, attributes.Dictionary) { }

    public void Append(NSAttributedString attrString) => Runs.AddRange([.. attrString.Runs]);

    /// <summary>Sets the attribute over the range, splitting runs at its ends.</summary>
    public void AddAttribute(NSString attributeName, NSObject value, NSRange range)
    {
        if (range.Location < 0 || range.Length < 0 || range.Location + range.Length > Length) throw new ArgumentOutOfRangeException(nameof(range));
        var result = new List<(string, NSDictionary)>();
        nint at = 0, start = range.Location, end = range.Location + range.Length;
        foreach (var (text, attributes) in Runs)
        {
            nint runEnd = at + text.Length;
            nint a = Math.Clamp(start - at, 0, text.Length), b = Math.Clamp(end - at, 0, text.Length);
            if (a > 0) result.Add((text[..(int)a], attributes));
            if (b > a)
            {
                var changed = Copy(attributes);
                changed[attributeName] = value;
                result.Add((text[(int)a..(int)b], changed));
            }
            if (b < text.Length) result.Add((text[(int)b..], a > 0 || b > a ? Copy(attributes) : attributes));
            at = runEnd;
        }
        Runs.Clear();
        Runs.AddRange(result);
    }
}
