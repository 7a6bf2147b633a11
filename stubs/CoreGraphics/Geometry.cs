// Stand-in for Apple's CoreGraphics (not available on Linux): only the members ZenrilioAI calls.
namespace CoreGraphics;

public struct CGPoint
{
    public static readonly CGPoint Empty;
    public CGPoint(nfloat x, nfloat y) { X = x; Y = y; }
    public nfloat X { get; set; }
    public nfloat Y { get; set; }
}

public struct CGSize
{
    public CGSize(nfloat width, nfloat height) { Width = width; Height = height; }
    public CGSize(double width, double height) { Width = (nfloat)width; Height = (nfloat)height; }
    public nfloat Width { get; set; }
    public nfloat Height { get; set; }
}

/// <summary>A rectangle in Core Graphics' coordinates: Y grows upwards, so Top is the smaller Y as in UIKit's flipped views.</summary>
public struct CGRect
{
    public CGRect(nfloat x, nfloat y, nfloat width, nfloat height) { X = x; Y = y; Width = width; Height = height; }
    public CGRect(double x, double y, double width, double height) : this((nfloat)x, (nfloat)y, (nfloat)width, (nfloat)height) { }
    public nfloat X { get; set; }
    public nfloat Y { get; set; }
    public nfloat Width { get; set; }
    public nfloat Height { get; set; }
    public nfloat Left => X;
    public nfloat Top => Y;
    public nfloat Right => X + Width;
    public nfloat Bottom => Y + Height;
    public CGPoint Location => new(X, Y);
    public CGSize Size => new(Width, Height);
}

/// <summary>The matrix [a b 0; c d 0; tx ty 1], applied to a point as (a·x + c·y + tx, b·x + d·y + ty).</summary>
public struct CGAffineTransform
{
    public nfloat A, B, C, D, Tx, Ty;
    public CGAffineTransform(nfloat a, nfloat b, nfloat c, nfloat d, nfloat tx, nfloat ty) { A = a; B = b; C = c; D = d; Tx = tx; Ty = ty; }
    public static CGAffineTransform MakeScale(nfloat sx, nfloat sy) => new(sx, 0, 0, sy, 0, 0);
    public CGPoint TransformPoint(CGPoint p) => new(A * p.X + C * p.Y + Tx, B * p.X + D * p.Y + Ty);

    /// <summary>The smallest rectangle holding the transformed corners.</summary>
    public CGRect TransformRect(CGRect r)
    {
        var t = this;
        CGPoint[] c = [t.TransformPoint(new(r.Left, r.Top)), t.TransformPoint(new(r.Right, r.Top)), t.TransformPoint(new(r.Left, r.Bottom)), t.TransformPoint(new(r.Right, r.Bottom))];
        nfloat x = c.Min(p => p.X), y = c.Min(p => p.Y);
        return new CGRect(x, y, c.Max(p => p.X) - x, c.Max(p => p.Y) - y);
    }
}
