// Stand-in for Apple's Foundation NSUserDefaults (not available on Linux): only the members ZenrilioAI
// calls. The same store as the Preferences stand-in: ~/Library/Preferences/<bundle id>.json.
using System.Globalization;
using System.Text.Json.Nodes;
using Stubs;

namespace Foundation;

public class NSUserDefaults : NSObject
{
    public static NSUserDefaults StandardUserDefaults { get; } = new();

    public NSObject? this[string key]
    {
        get => Essentials.Store(Essentials.PreferencesFile(), m => (ToObject(m[key]), false));
        set => Essentials.Store(Essentials.PreferencesFile(), m =>
        {
            if (value is null) return (0, m.Remove(key));
            // Dates and other objects are stored as text and read back as NSString, unlike Apple's
            // store, which returns the NSDate, NSData or array itself.
            m[key] = value switch
            {
                NSNumber n when n.Equals(new NSNumber(n.BoolValue)) => JsonValue.Create(n.BoolValue),
                NSNumber n when n.Equals(new NSNumber(n.Int64Value)) => JsonValue.Create(n.Int64Value),
                NSNumber n => JsonValue.Create(n.DoubleValue),
                NSDate d => JsonValue.Create(d.Value.ToString("O", CultureInfo.InvariantCulture)),
                _ => JsonValue.Create(value.ToString()),
            };
            return (0, true);
        });
    }

    static NSObject? ToObject(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.TryGetValue(out bool b) => new NSNumber(b),
        JsonValue v when v.TryGetValue(out long l) => new NSNumber(l),
        JsonValue v when v.TryGetValue(out double d) => new NSNumber(d),
        JsonValue v when v.TryGetValue(out string? s) => new NSString(s!),
        _ => new NSString(n.ToJsonString()),
    };
}
