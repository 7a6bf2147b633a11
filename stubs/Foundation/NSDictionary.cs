// Stand-in for Apple's Foundation (not available on Linux): only the members ZenrilioAI calls.
// Dictionaries keyed by NSObject; property lists in XML form are read into them.
using System.Globalization;
using System.Xml.Linq;

namespace Foundation;

public class NSDictionary : NSObject
{
    private protected readonly Dictionary<NSObject, NSObject> Items = new();

    public NSDictionary() { }

    public NSObject[] Keys => [.. Items.Keys];
    public NSObject? this[NSObject key] { get => Items.GetValueOrDefault(key); set => Set(key, value); }
    public NSObject? this[string key] { get => this[new NSString(key)]; set => this[new NSString(key)] = value; }

    private protected void Set(NSObject key, NSObject? value)
    {
        if (value == null) Items.Remove(key);
        else Items[key] = value;
    }
}

public class NSMutableDictionary : NSDictionary
{
    public void Add(NSObject key, NSObject value) => Set(key, value);
    public void Remove(NSObject key) => Items.Remove(key);

    /// <summary>Reads a property list whose top is a dictionary; null when the file is missing,
    /// is not an XML property list, or its top is something else.</summary>
    public static NSMutableDictionary? FromFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var root = XDocument.Load(path).Root?.Elements().FirstOrDefault();
            return root == null ? null : Read(root) as NSMutableDictionary;
        }
        catch (Exception e) when (e is System.Xml.XmlException or IOException or FormatException) { return null; }
    }

    static NSObject Read(XElement e)
    {
        switch (e.Name.LocalName)
        {
            case "dict":
                var d = new NSMutableDictionary();
                var parts = e.Elements().ToList();
                for (int i = 0; i + 1 < parts.Count; i += 2) d.Add(new NSString(parts[i].Value), Read(parts[i + 1]));
                return d;
            case "array": return new NSArray([.. e.Elements().Select(Read)]);
            case "string": return new NSString(e.Value);
            case "integer": return new NSNumber(long.Parse(e.Value, CultureInfo.InvariantCulture));
            case "real": return new NSNumber(double.Parse(e.Value, CultureInfo.InvariantCulture));
            case "true": return new NSNumber(true);
            case "false": return new NSNumber(false);
            case "date": return new NSDate(DateTime.Parse(e.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
            case "data": return NSData.FromArray(Convert.FromBase64String(string.Concat(e.Value.Where(c => !char.IsWhiteSpace(c)))));
            default: throw new FormatException("unknown property list element " + e.Name.LocalName);
        }
    }
}
