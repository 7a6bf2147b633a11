// Stand-in for Apple's Foundation (not available on Linux): only the members ZenrilioAI calls.
// Strings, URLs, data, errors and ranges over their .NET counterparts.
using System.Text;

namespace Foundation;

public class NSString : NSObject
{
    readonly string _value;
    public NSString(string value) => _value = value ?? "";
    public static explicit operator NSString(string value) => new(value);
    public static explicit operator string(NSString value) => value?._value;
    public override string ToString() => _value;
    public override bool Equals(object? obj) => obj is NSString s && s._value == _value;
    public override int GetHashCode() => _value.GetHashCode();
}

public enum NSStringEncoding : ulong { ASCIIStringEncoding = 1, UTF8 = 4, Unicode = 10 }

public struct NSRange
{
    public nint Location;
    public nint Length;
    public NSRange(nint start, nint len) { Location = start; Length = len; }
}

/// <summary>A URL; file URLs are built from paths and give their path back.</summary>
public class NSUrl : NSObject
{
    readonly Uri? _uri;
    readonly string _text;

    public NSUrl(string urlString)
    {
        _text = urlString;
        Uri.TryCreate(urlString, UriKind.Absolute, out _uri);
    }

    public static NSUrl FromFilename(string path) => new(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);

    public string? AbsoluteString => _text;
    public string? Scheme => _uri?.Scheme;
    public bool IsFileUrl => _uri?.IsFile == true;
    public string? Path => _uri == null ? null : _uri.IsFile ? _uri.LocalPath : Uri.UnescapeDataString(_uri.AbsolutePath);
    public string? LastPathComponent => Path is { } p ? (p.TrimEnd('/') is { Length: > 0 } t ? System.IO.Path.GetFileName(t) : "/") : null;
    public override string ToString() => AbsoluteString ?? "";
    public override bool Equals(object? obj) => obj is NSUrl u && u.AbsoluteString == AbsoluteString;
    public override int GetHashCode() => AbsoluteString?.GetHashCode() ?? 0;
}

[Flags]
public enum NSDataBase64EncodingOptions : ulong { SixtyFourCharacterLineLength = 1, SeventySixCharacterLineLength = 2, EndLineWithCarriageReturn = 16, EndLineWithLineFeed = 32 }

/// <summary>Bytes in memory.</summary>
public class NSData : NSObject
{
    private protected byte[] Bytes;
    private protected NSData(byte[] bytes) => Bytes = bytes;

    public static NSData FromArray(byte[] bytes) => new((byte[])bytes.Clone());
    public static NSData FromString(string s, NSStringEncoding encoding) => new(encoding switch
    {
        NSStringEncoding.ASCIIStringEncoding => Encoding.ASCII.GetBytes(s),
        NSStringEncoding.Unicode => Encoding.Unicode.GetBytes(s),
        _ => Encoding.UTF8.GetBytes(s),
    });

    public virtual byte[] ToArray() => (byte[])Bytes.Clone();

    public string GetBase64EncodedString(NSDataBase64EncodingOptions options)
    {
        var s = Convert.ToBase64String(ToArray());
        int width = options.HasFlag(NSDataBase64EncodingOptions.SixtyFourCharacterLineLength) ? 64
            : options.HasFlag(NSDataBase64EncodingOptions.SeventySixCharacterLineLength) ? 76 : 0;
        if (width == 0) return s;
        var end = options.HasFlag(NSDataBase64EncodingOptions.EndLineWithCarriageReturn) ? "\r" : "";
        // With a line length set but neither line-ending flag, this stub ends lines with a lone
        // line feed, while Foundation then uses a carriage return plus line feed.
        end += options.HasFlag(NSDataBase64EncodingOptions.EndLineWithLineFeed) || end == "" ? "\n" : "";
        return string.Join(end, s.Chunk(width).Select(c => new string(c)));
    }
}

/// <summary>Bytes that grow as they are appended.</summary>
public class NSMutableData : NSData
{
    readonly MemoryStream _stream = new();
    public NSMutableData() : base([]) { }
    public override byte[] ToArray() => _stream.ToArray();
    public void AppendBytes(byte[] bytes) => _stream.Write(bytes);
}

/// <summary>A failure handed to a completion handler; nothing here reads more than that there was one.</summary>
public class NSError : NSObject
{
}

public class NSNumber : NSObject
{
    readonly object _value;
    public NSNumber(bool v) => _value = v;
    public NSNumber(long v) => _value = v;
    public NSNumber(double v) => _value = v;
    public bool BoolValue => Convert.ToBoolean(_value);
    public long Int64Value => Convert.ToInt64(_value);
    public double DoubleValue => Convert.ToDouble(_value);
    public override bool Equals(object? obj) => obj is NSNumber n && Equals(n._value, _value);
    public override int GetHashCode() => _value.GetHashCode();
}

public class NSDate : NSObject
{
    public NSDate(DateTime utc) => Value = utc.ToUniversalTime();
    public DateTime Value { get; }
}

public class NSArray : NSObject
{
    /// <summary>
    /// This stub drops the items, while a real NSArray keeps them.
    /// </summary>
    public NSArray(params NSObject[] items) { }
}

/// <summary>Progress of a load; nothing here reads it.</summary>
public class NSProgress : NSObject
{
}
