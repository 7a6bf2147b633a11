// Stand-in for Apple's ImageIO (not available on Linux): only the members ZenrilioAI calls.
// Decoding, orientation and encoding are SkiaSharp's; HEIC and other formats Skia can't read give no source.
using CoreGraphics;
using Foundation;
using SkiaSharp;

namespace ImageIO;

public class CGImageThumbnailOptions
{
    public int? MaxPixelSize { get; set; }
    public bool CreateThumbnailFromImageAlways { get; set; }
    public bool CreateThumbnailWithTransform { get; set; }
    public bool ShouldCache { get; set; }
}

public class CGImageDestinationOptions
{
    public float? LossyCompressionQuality { get; set; }
}

public class CGImageSource : NSObject
{
    readonly SKCodec _codec;

    CGImageSource(SKCodec codec) => _codec = codec;

    /// <summary>A source over encoded picture bytes, or null when no decoder knows them.</summary>
    public static CGImageSource? FromData(NSData data)
    {
        var codec = SKCodec.Create(new SKMemoryStream(data.ToArray()));
        return codec == null ? null : new CGImageSource(codec);
    }

    public nint ImageCount => Math.Max(1, _codec.FrameCount);

    /// <summary>The picture at the index, its EXIF orientation applied when asked, scaled down (never up)
    /// so its longest side is at most MaxPixelSize. The embedded thumbnail is never used: this always
    /// works from the full picture.</summary>
    public CGImage? CreateThumbnail(int imageIndex, CGImageThumbnailOptions? options)
    {
        if (imageIndex < 0 || imageIndex >= ImageCount) return null;
        var info = _codec.Info.WithColorType(SKColorType.Rgba8888).WithAlphaType(SKAlphaType.Premul);
        using var decoded = new SKBitmap(info);
        var result = _codec.GetPixels(info, decoded.GetPixels(), new SKCodecOptions(imageIndex));
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) return null;

        var origin = options?.CreateThumbnailWithTransform == true ? _codec.EncodedOrigin : SKEncodedOrigin.TopLeft;
        var turned = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        int w = turned ? decoded.Height : decoded.Width, h = turned ? decoded.Width : decoded.Height;
        double scale = options?.MaxPixelSize is int max && max > 0 && Math.Max(w, h) > max ? (double)max / Math.Max(w, h) : 1;
        int tw = Math.Max(1, (int)Math.Round(w * scale)), th = Math.Max(1, (int)Math.Round(h * scale));

        var output = new SKBitmap(new SKImageInfo(tw, th, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(output))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(tw / (float)w, th / (float)h);
            canvas.Concat(Orient(origin, decoded.Width, decoded.Height));
            using var image = SKImage.FromBitmap(decoded);
            canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        return new CGImage(output);
    }

    /// <summary>Maps the stored pixels (width × height) onto the upright picture.</summary>
    static SKMatrix Orient(SKEncodedOrigin origin, int width, int height) => origin switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, width, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, width, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, height, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, height, -1, 0, width, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, width, 0, 0, 1),
        _ => SKMatrix.Identity,
    };

    protected override void Dispose(bool disposing)
    {
        if (disposing) _codec.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Collects images and, on Close, writes them encoded into the data given.</summary>
public class CGImageDestination : NSObject
{
    readonly NSMutableData _data;
    readonly SKEncodedImageFormat _format;
    readonly List<(CGImage Image, float? Quality)> _images = [];

    CGImageDestination(NSMutableData data, SKEncodedImageFormat format) { _data = data; _format = format; }

    /// <summary>Null for a type that can't be written: JPEG, PNG and WebP can, one image each.</summary>
    public static CGImageDestination? Create(NSMutableData data, string typeIdentifier, int imageCount, CGImageDestinationOptions? options = null)
    {
        SKEncodedImageFormat? format = typeIdentifier switch
        {
            "public.jpeg" => SKEncodedImageFormat.Jpeg,
            "public.png" => SKEncodedImageFormat.Png,
            "org.webmproject.webp" => SKEncodedImageFormat.Webp,
            _ => null,
        };
        return format == null || imageCount != 1 ? null : new CGImageDestination(data, format.Value);
    }

    public void AddImage(CGImage image, CGImageDestinationOptions? options = null) => _images.Add((image, options?.LossyCompressionQuality));

    /// <summary>False when the images added don't match the count promised or encoding fails.</summary>
    public bool Close()
    {
        if (_images.Count != 1) return false;
        var (image, quality) = _images[0];
        var bytes = image.Encode(_format, (int)Math.Round(Math.Clamp(quality ?? 1f, 0f, 1f) * 100));
        if (bytes == null || bytes.Length == 0) return false;
        _data.AppendBytes(bytes);
        return true;
    }
}
