// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// Images, colours, drawing into images, and the pasteboard. Pixels are SkiaSharp's (through CGImage).
using CoreGraphics;
using Foundation;
using SkiaSharp;

namespace UIKit;

public class UIImageConfiguration : NSObject
{
}

public class UIImageSymbolConfiguration : UIImageConfiguration
{
    public static UIImageSymbolConfiguration Create(nfloat pointSize, UIImageSymbolWeight weight) => new();
}

/// <summary>A bitmap with a scale (pixels per point), an orientation and a rendering mode.</summary>
public class UIImage : NSObject
{
    byte[]? _png;

    UIImage(CGImage image, nfloat scale, UIImageOrientation orientation, UIImageRenderingMode mode)
    {
        CGImage = image;
        CurrentScale = scale > 0 ? scale : 1;
        Orientation = orientation;
        RenderingMode = mode;
    }

    public CGImage? CGImage { get; }
    public nfloat CurrentScale { get; }
    public UIImageOrientation Orientation { get; }
    public UIImageRenderingMode RenderingMode { get; }

    /// <summary>The size in points: pixels over scale, turned for a sideways orientation.</summary>
    public CGSize Size
    {
        get
        {
            nfloat w = CGImage!.Width / CurrentScale, h = CGImage.Height / CurrentScale;
            return Orientation is UIImageOrientation.Left or UIImageOrientation.Right ? new(h, w) : new(w, h);
        }
    }

    public static UIImage FromImage(CGImage image) => new(image, 1, UIImageOrientation.Up, 0);
    public static UIImage FromImage(CGImage image, nfloat scale, UIImageOrientation orientation) => new(image, scale, orientation, 0);

    /// <summary>What an item provider can load as a UIImage (NSItemProviderReading).</summary>
    public static string[] ReadableTypeIdentifiers => ["public.image"];

    /// <summary>The picture in encoded bytes (PNG, JPEG, …), or null when they can't be decoded.</summary>
    public static UIImage? LoadFromData(NSData data)
    {
        var bytes = data.ToArray();
        return CGImage.FromEncoded(bytes) is { } cg ? new(cg, 1, UIImageOrientation.Up, 0) { _png = IsPng(bytes) ? bytes : null } : null;
    }

    /// <summary>A named SF Symbol. There is no symbol catalogue on this machine, so no name is known.</summary>
    public static UIImage? GetSystemImage(string name) => GetSystemImage(name, null);
    public static UIImage? GetSystemImage(string name, UIImageConfiguration? configuration) => null;

    public UIImage ImageWithRenderingMode(UIImageRenderingMode renderingMode) =>
        new(CGImage!, CurrentScale, Orientation, renderingMode) { _png = _png };

    /// <summary>The image's shape filled with the colour (its alpha kept).</summary>
    public UIImage ApplyTintColor(UIColor color, UIImageRenderingMode renderingMode)
    {
        var source = CGImage!.Bitmap;
        var bitmap = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(source, 0, 0);
            canvas.DrawColor(color.ToSkia(), SKBlendMode.SrcIn);
        }
        return new(new CGImage(bitmap), CurrentScale, Orientation, renderingMode);
    }

    /// <summary>Draws the image at its size into the image being rendered; outside a renderer it draws nowhere.</summary>
    public void Draw(CGPoint point)
    {
        if (UIGraphicsImageRendererContext.Current is not { } context) return;
        using var image = SKImage.FromBitmap(CGImage!.Bitmap);
        context.Canvas.DrawImage(image, SKRect.Create((float)point.X, (float)point.Y, (float)Size.Width, (float)Size.Height),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }

    /// <summary>The pixels as PNG (the bytes it was loaded from when those were PNG already).</summary>
    public NSData? AsPNG() => (_png ?? CGImage?.Encode(SKEncodedImageFormat.Png, 100)) is { } png ? NSData.FromArray(png) : null;

    static bool IsPng(byte[] b) => b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
}

/// <summary>Where drawing goes while a renderer runs its actions: a canvas in points, top-left origin.</summary>
public class UIGraphicsImageRendererContext : NSObject
{
    [ThreadStatic] static Stack<UIGraphicsImageRendererContext>? _stack;
    internal static UIGraphicsImageRendererContext? Current => _stack is { Count: > 0 } s ? s.Peek() : null;

    internal UIGraphicsImageRendererContext(SKCanvas canvas) => Canvas = canvas;
    internal SKCanvas Canvas { get; }
    internal SKColor Fill = SKColors.Black;

    internal void Run(Action<UIGraphicsImageRendererContext> actions)
    {
        (_stack ??= new()).Push(this);
        try { actions(this); }
        finally { _stack.Pop(); }
    }
}

public class UIGraphicsImageRenderer(CGSize size) : NSObject
{
    public CGSize Size { get; } = size;
    /// <summary>Pixels per point of the images made: the display's scale.</summary>
    public nfloat Scale { get; } = UITraitCollection.Default.DisplayScale;

    /// <summary>A transparent image of the size, with what the actions draw.</summary>
    public UIImage CreateImage(Action<UIGraphicsImageRendererContext> actions)
    {
        int w = Math.Max(1, (int)Math.Ceiling((double)(Size.Width * Scale))), h = Math.Max(1, (int)Math.Ceiling((double)(Size.Height * Scale)));
        var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale((float)Scale);
            new UIGraphicsImageRendererContext(canvas).Run(actions);
        }
        return UIImage.FromImage(new CGImage(bitmap), Scale, UIImageOrientation.Up);
    }
}

public class UIBezierPath : NSObject
{
    readonly SKPath _path = new();

    public static UIBezierPath FromOval(CGRect rect)
    {
        var p = new UIBezierPath();
        p._path.AddOval(SKRect.Create((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height));
        return p;
    }

    /// <summary>Fills the path with the fill colour set last, in the image being rendered.</summary>
    public void Fill()
    {
        if (UIGraphicsImageRendererContext.Current is not { } context) return;
        using var paint = new SKPaint { Color = context.Fill, IsAntialias = true, Style = SKPaintStyle.Fill };
        context.Canvas.DrawPath(_path, paint);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _path.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>A colour: fixed components from 0 to 1, or one that depends on the traits (light or dark).</summary>
public class UIColor : NSObject
{
    readonly nfloat _r, _g, _b, _a;
    readonly Func<UITraitCollection, UIColor>? _dynamic;

    UIColor(nfloat r, nfloat g, nfloat b, nfloat a) { _r = r; _g = g; _b = b; _a = a; }
    public UIColor(Func<UITraitCollection, UIColor> dynamicProvider) => _dynamic = dynamicProvider;

    public static UIColor FromRGBA(nfloat red, nfloat green, nfloat blue, nfloat alpha) => new(red, green, blue, alpha);
    public static UIColor FromRGB(int red, int green, int blue) => new(red / 255f, green / 255f, blue / 255f, 1);
    public static UIColor FromWhiteAlpha(nfloat white, nfloat alpha) => new(white, white, white, alpha);

    public static UIColor Clear { get; } = new(0, 0, 0, 0);
    public static UIColor White { get; } = new(1, 1, 1, 1);
    public static UIColor Black { get; } = new(0, 0, 0, 1);
    public static UIColor SystemBackground { get; } = new(t => t.UserInterfaceStyle == UIUserInterfaceStyle.Dark ? Black : White);

    /// <summary>The fixed colour for the traits.</summary>
    public UIColor GetResolvedColor(UITraitCollection traitCollection) => _dynamic?.Invoke(traitCollection).GetResolvedColor(traitCollection) ?? this;

    /// <summary>The components, resolved for the default traits.</summary>
    public void GetRGBA(out nfloat red, out nfloat green, out nfloat blue, out nfloat alpha)
    {
        var c = GetResolvedColor(UITraitCollection.Default);
        (red, green, blue, alpha) = (c._r, c._g, c._b, c._a);
    }

    /// <summary>Makes this the fill colour of the image being rendered.</summary>
    public void SetFill()
    {
        if (UIGraphicsImageRendererContext.Current is { } context) context.Fill = ToSkia();
    }

    internal SKColor ToSkia()
    {
        GetRGBA(out var r, out var g, out var b, out var a);
        return new SKColor(CGContext.Byte(r), CGContext.Byte(g), CGContext.Byte(b), CGContext.Byte(a));
    }
}

public class UIPasteConfiguration(string[] acceptableTypeIdentifiers) : NSObject
{
    public string[] AcceptableTypeIdentifiers { get; } = acceptableTypeIdentifiers;
}

/// <summary>The pasteboard, in memory: it holds one item, a string or an image; setting one replaces it.</summary>
public class UIPasteboard : NSObject
{
    volatile object? _item;

    public static UIPasteboard General { get; } = new();

    public string? String { get => _item as string; set => _item = value; }
    public UIImage? Image => _item as UIImage;
    public bool HasImages => _item is UIImage;
}
