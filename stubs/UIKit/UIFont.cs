// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// Fonts, paragraph styles and text attributes.
using Foundation;

namespace UIKit;

/// <summary>A font by name and size. Only the system font is installed here.</summary>
public class UIFont : NSObject
{
    public const string SystemFontName = ".AppleSystemUIFont";

    UIFont(string name, nfloat size, UIFontDescriptorSymbolicTraits traits)
    {
        PointSize = size;
        FontDescriptor = new UIFontDescriptor(name, traits);
    }

    public nfloat PointSize { get; }
    public UIFontDescriptor FontDescriptor { get; }
    /// <summary>The distance between baselines: 1.2 times the size, as for the system font.</summary>
    public nfloat LineHeight => PointSize * 1.2f;

    public static UIFont SystemFontOfSize(nfloat size) => new(SystemFontName, size, 0);
    public static UIFont? FromName(string name, nfloat size) => name == SystemFontName ? SystemFontOfSize(size) : null;
    public static UIFont? FromDescriptor(UIFontDescriptor descriptor, nfloat pointSize) =>
        descriptor.Name == SystemFontName ? new(descriptor.Name, pointSize, descriptor.SymbolicTraits) : null;

    /// <summary>The text style's font at the default content size.</summary>
    public static UIFont GetPreferredFontForTextStyle(UIFontTextStyle style) => style switch
    {
        UIFontTextStyle.Headline => new(SystemFontName, 17, UIFontDescriptorSymbolicTraits.Bold),
        _ => SystemFontOfSize(17),
    };
}

public class UIFontDescriptor(string name, UIFontDescriptorSymbolicTraits traits) : NSObject
{
    public string Name { get; } = name;
    public UIFontDescriptorSymbolicTraits SymbolicTraits { get; } = traits;
    /// <summary>The same family with these traits; the system font has bold and italic faces.</summary>
    public UIFontDescriptor? CreateWithTraits(UIFontDescriptorSymbolicTraits symbolicTraits) => new(Name, symbolicTraits);
}

public class NSParagraphStyle : NSObject
{
    public UITextAlignment Alignment { get; protected set; } = UITextAlignment.Natural;
    public UILineBreakMode LineBreakMode { get; protected set; } = UILineBreakMode.WordWrap;
}

public class NSMutableParagraphStyle : NSParagraphStyle
{
    public new UITextAlignment Alignment { get => base.Alignment; set => base.Alignment = value; }
    public new UILineBreakMode LineBreakMode { get => base.LineBreakMode; set => base.LineBreakMode = value; }
}

/// <summary>The attribute names of attributed strings.</summary>
public static class UIStringAttributeKey
{
    public static NSString Font { get; } = new("NSFont");
    public static NSString ForegroundColor { get; } = new("NSColor");
    public static NSString BackgroundColor { get; } = new("NSBackgroundColor");
    public static NSString ParagraphStyle { get; } = new("NSParagraphStyle");
    public static NSString StrikethroughStyle { get; } = new("NSStrikethrough");
    public static NSString UnderlineStyle { get; } = new("NSUnderline");
    public static NSString Link { get; } = new("NSLink");
}

/// <summary>Typed access to a set of text attributes; <see cref="Dictionary"/> holds them under their keys.</summary>
public class UIStringAttributes
{
    public NSMutableDictionary Dictionary { get; } = new();

    public UIFont? Font { get => Get<UIFont>(UIStringAttributeKey.Font); set => Dictionary[UIStringAttributeKey.Font] = value; }
    public UIColor? ForegroundColor { get => Get<UIColor>(UIStringAttributeKey.ForegroundColor); set => Dictionary[UIStringAttributeKey.ForegroundColor] = value; }
    public UIColor? BackgroundColor { get => Get<UIColor>(UIStringAttributeKey.BackgroundColor); set => Dictionary[UIStringAttributeKey.BackgroundColor] = value; }
    public NSParagraphStyle? ParagraphStyle { get => Get<NSParagraphStyle>(UIStringAttributeKey.ParagraphStyle); set => Dictionary[UIStringAttributeKey.ParagraphStyle] = value; }

    public NSUnderlineStyle? StrikethroughStyle
    {
        get => Get<NSNumber>(UIStringAttributeKey.StrikethroughStyle) is { } n ? (NSUnderlineStyle)n.Int64Value : null;
        set => Dictionary[UIStringAttributeKey.StrikethroughStyle] = value is { } v ? new NSNumber((long)v) : null;
    }

    public NSUnderlineStyle? UnderlineStyle
    {
        get => Get<NSNumber>(UIStringAttributeKey.UnderlineStyle) is { } n ? (NSUnderlineStyle)n.Int64Value : null;
        set => Dictionary[UIStringAttributeKey.UnderlineStyle] = value is { } v ? new NSNumber((long)v) : null;
    }

    T? Get<T>(NSString key) where T : NSObject => Dictionary[key] as T;
}
