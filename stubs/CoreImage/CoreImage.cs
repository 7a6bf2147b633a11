// Stand-in for Apple's CoreImage (not available on Linux): only the members ZenrilioAI calls.
// The QR code generator is QRCoder's; images are SkiaSharp bitmaps.
using CoreGraphics;
using Foundation;
using QRCoder;
using SkiaSharp;

namespace CoreImage;

/// <summary>An image with its extent; transforms give new images and never change this one.</summary>
public class CIImage : NSObject
{
    readonly SKBitmap _bitmap;

    internal CIImage(SKBitmap bitmap) { _bitmap = bitmap; Extent = new CGRect(0, 0, bitmap.Width, bitmap.Height); }

    public CGRect Extent { get; }

    /// <summary>The image under the transform's scale and flips; pixels are sampled nearest, so a QR code's
    /// modules stay sharp.</summary>
    public CIImage ImageByApplyingTransform(CGAffineTransform matrix)
    {
        var box = matrix.TransformRect(new CGRect(0, 0, _bitmap.Width, _bitmap.Height));
        int w = Math.Max(1, (int)Math.Round((double)box.Width)), h = Math.Max(1, (int)Math.Round((double)box.Height));
        var output = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(output))
        {
            canvas.Clear(SKColors.Transparent);
            // Core Image's Y axis points up: flip into bitmap rows, apply, flip back.
            var m = new SKMatrix((float)matrix.A, -(float)matrix.C, (float)(matrix.C * _bitmap.Height + matrix.Tx - box.X),
                -(float)matrix.B, (float)matrix.D, (float)(h - (matrix.Ty - box.Y)) - (float)matrix.D * _bitmap.Height, 0, 0, 1);
            canvas.SetMatrix(m);
            using var image = SKImage.FromBitmap(_bitmap);
            canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest));
        }
        return new CIImage(output);
    }

    /// <summary>The part of the image inside the rectangle (Core Image coordinates, origin bottom left).</summary>
    internal SKBitmap? Crop(CGRect r)
    {
        var rect = SKRectI.Create((int)Math.Floor((double)r.X), (int)Math.Floor(_bitmap.Height - (double)r.Y - (double)r.Height), (int)Math.Ceiling((double)r.Width), (int)Math.Ceiling((double)r.Height));
        if (rect.Width <= 0 || rect.Height <= 0) return null;
        var output = new SKBitmap(new SKImageInfo(rect.Width, rect.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(_bitmap, -rect.Left, -rect.Top);
        return output;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bitmap.Dispose();
        base.Dispose(disposing);
    }
}

public class CIContext : NSObject
{
    public static CIContext Create() => new();

    /// <summary>Renders the rectangle of the image into a bitmap.</summary>
    public CGImage? CreateCGImage(CIImage image, CGRect fromRect) => image.Crop(fromRect) is { } b ? new CGImage(b) : null;
}

public class CIFilter : NSObject { }

/// <summary>A QR code of the message: one pixel per module, black on white, with a one-module margin.</summary>
public class CIQRCodeGenerator : CIFilter
{
    public NSData? Message { get; set; }

    /// <summary>L, M, Q or H.</summary>
    public string? CorrectionLevel { get; set; } = "M";

    public CIImage? OutputImage
    {
        get
        {
            if (Message == null) return null;
            QRCodeGenerator.ECCLevel level;
            switch (CorrectionLevel)
            {
                case "L": level = QRCodeGenerator.ECCLevel.L; break;
                case "M" or null: level = QRCodeGenerator.ECCLevel.M; break;
                case "Q": level = QRCodeGenerator.ECCLevel.Q; break;
                case "H": level = QRCodeGenerator.ECCLevel.H; break;
                default: return null;
            }
            using var generator = new QRCodeGenerator();
            using var code = generator.CreateQrCode(Message.ToArray(), level);
            var rows = code.ModuleMatrix;          // includes QRCoder's four-module quiet zone
            const int drop = 3;                    // keep one module of it
            int size = rows.Count - 2 * drop;
            var bitmap = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    bitmap.SetPixel(x, y, rows[y + drop][x + drop] ? SKColors.Black : SKColors.White);
            return new CIImage(bitmap);
        }
    }
}
