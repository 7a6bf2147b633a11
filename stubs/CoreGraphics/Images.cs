// Stand-in for Apple's CoreGraphics (not available on Linux): only the members ZenrilioAI calls.
// Bitmaps and drawing are SkiaSharp's.
using Foundation;
using SkiaSharp;

namespace CoreGraphics;

public enum CGImageAlphaInfo : uint { None, NoneSkipLast = 5, NoneSkipFirst }

public class CGColorSpace : NSObject
{
    CGColorSpace() { }
    public static CGColorSpace CreateSrgb() => new();
}

/// <summary>An immutable bitmap.</summary>
public class CGImage : NSObject
{
    /// <summary>Takes the bitmap over; it is freed with the image.</summary>
    public CGImage(SKBitmap bitmap) { Bitmap = bitmap; Bitmap.SetImmutable(); }

    public SKBitmap Bitmap { get; }
    public nint Width => Bitmap.Width;
    public nint Height => Bitmap.Height;

    /// <summary>The picture in an encoded file (PNG, JPEG, WebP…), or null when it can't be decoded.</summary>
    public static CGImage? FromEncoded(byte[] data) => SKBitmap.Decode(data) is { } b ? new CGImage(b) : null;

    /// <summary>The bitmap encoded as PNG, JPEG or WebP at a quality of 0 to 100; null on failure.</summary>
    public byte[]? Encode(SKEncodedImageFormat format, int quality)
    {
        using var data = Bitmap.Encode(format, quality);
        return data?.ToArray();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Bitmap.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>A drawing surface. Core Graphics puts the origin at the bottom left, so rectangles are flipped onto the bitmap.</summary>
public class CGContext : NSObject
{
    private protected readonly SKBitmap Target;
    private protected readonly SKCanvas Canvas;
    SKColor _fill = SKColors.Black;

    private protected CGContext(SKBitmap target) { Target = target; Canvas = new SKCanvas(target); }

    SKRect Flip(CGRect r) => SKRect.Create((float)r.X, (float)(Target.Height - r.Y - r.Height), (float)r.Width, (float)r.Height);

    public void SetFillColor(nfloat red, nfloat green, nfloat blue, nfloat alpha) =>
        _fill = new SKColor(Byte(red), Byte(green), Byte(blue), Byte(alpha));

    /// <summary>A component from 0 to 1 as a byte from 0 to 255.</summary>
    internal static byte Byte(nfloat v) => (byte)Math.Round(Math.Clamp((double)v, 0, 1) * 255);

    public void FillRect(CGRect rect)
    {
        using var paint = new SKPaint { Color = _fill, BlendMode = SKBlendMode.SrcOver };
        Canvas.DrawRect(Flip(rect), paint);
    }

    /// <summary>Draws the image scaled to fill the rectangle, with smooth sampling.</summary>
    public void DrawImage(CGRect rect, CGImage image)
    {
        using var img = SKImage.FromBitmap(image.Bitmap);
        Canvas.DrawImage(img, Flip(rect), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { Canvas.Dispose(); Target.Dispose(); }
        base.Dispose(disposing);
    }
}

public class CGBitmapContext : CGContext
{
    /// <summary>An 8-bit RGBA bitmap of the size given. Only memory the context owns is supported: data must be null.</summary>
    public CGBitmapContext(byte[]? data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace colorSpace, CGImageAlphaInfo bitmapInfo)
        : base(Create(data, width, height, bitsPerComponent, bitmapInfo)) { }

    static SKBitmap Create(byte[]? data, nint width, nint height, nint bitsPerComponent, CGImageAlphaInfo info)
    {
        if (data != null) throw new NotSupportedException("CGBitmapContext over caller-owned memory");
        if (bitsPerComponent != 8) throw new NotSupportedException("only 8 bits per component");
        if (width <= 0 || height <= 0) throw new ArgumentException("empty bitmap");
        var alpha = info is CGImageAlphaInfo.None or CGImageAlphaInfo.NoneSkipLast or CGImageAlphaInfo.NoneSkipFirst ? SKAlphaType.Opaque : SKAlphaType.Premul;
        var bitmap = new SKBitmap(new SKImageInfo((int)width, (int)height, SKColorType.Rgba8888, alpha));
        bitmap.Erase(alpha == SKAlphaType.Opaque ? SKColors.Black : SKColors.Transparent);
        return bitmap;
    }

    /// <summary>A copy of what has been drawn so far.</summary>
    public CGImage? ToImage()
    {
        Canvas.Flush();
        return Target.Copy() is { } copy ? new CGImage(copy) : null;
    }
}
