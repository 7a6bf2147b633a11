#nullable enable
using DeviceCheck;
using Foundation;

namespace AltaLix;

/// The App Store edition's side of the free taste: the headers its calls carry, and the service's failures in words people can act on.
public static class StoreTaste
{
    /// <summary>
    /// Cached after the first read; two threads racing would both compute the same value.
    /// </summary>
    static string? _environment;

    /// What every call to the taste carries: which edition, where DeviceCheck's answers belong, the app's own name and build,
    /// the platform, and a DeviceCheck token when there is one.
    public static IReadOnlyDictionary<string, string> Headers()
    {
        // Reading Environment here means the first call reads the provisioning profile from disk.
        var headers = new Dictionary<string, string>
        {
            ["X-Zenrilio-Edition"] = "appstore",
            ["X-Zenrilio-DeviceCheck-Env"] = Environment,
            ["X-Zenrilio-Bundle"] = AppInfo.Current.PackageName,
            ["X-Zenrilio-Version"] = AppInfo.Current.VersionString + " (" + AppInfo.Current.BuildString + ")",
            ["X-Zenrilio-Platform"] = DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst ? "maccatalyst" : "ios",
        };
        // The header is left out entirely when there is no token, rather than sent empty.
        if (Token() is { Length: > 0 } t) headers["X-Zenrilio-DeviceCheck"] = t;
        return headers;
    }

    /// Which DeviceCheck environment the token belongs to: "development" when the embedded provisioning profile grants
    /// get-task-allow, "production" otherwise, also when there is no profile or it can't be read. Worked out once.
    public static string Environment => _environment ??= Signed();

    static string Signed()
    {
        try
        {
            var bundle = NSBundle.MainBundle.BundlePath;
            // A Mac Catalyst bundle keeps its profile under Contents with a different file name
            // from iOS.
            var profile = DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst
                ? Path.Combine(bundle, "Contents", "embedded.provisionprofile") : Path.Combine(bundle, "embedded.mobileprovision");
            if (!File.Exists(profile)) return "production";
            // Latin-1 maps every byte to one character, so the signed wrapper decodes without
            // error and the plist XML inside stays searchable.
            var text = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(profile));
            var key = text.IndexOf("<key>get-task-allow</key>", StringComparison.Ordinal);
            // Only the value directly after the key counts, whitespace skipped; <false/> or
            // anything else means production.
            return key >= 0 && text[(key + "<key>get-task-allow</key>".Length)..].TrimStart().StartsWith("<true/>", StringComparison.Ordinal) ? "development" : "production";
        }
        catch (Exception) { return "production"; }  // can't read our own bundle: decline to claim the sandbox
    }

    /// Apple's answer, waiting at most ten seconds; on the simulator and anywhere DeviceCheck isn't supported there is none.
    static string? Token()
    {
        try
        {
            // The simulator and unsupported devices get no token and send no DeviceCheck header.
            if (!DCDevice.CurrentDevice.Supported) return null;
            var task = Task.Run(() => DCDevice.CurrentDevice.GenerateTokenAsync());      // the apple call must leave the main thread
            // This blocks the caller for up to ten seconds. On timeout the result is dropped. A
            // faulted token call throws from Wait and ends as null.
            return task.Wait(TimeSpan.FromSeconds(10)) ? task.Result.GetBase64EncodedString(0) : null;
        }
        catch (Exception) { return null; }
    }

    /// The taste's failures in words people can act on; an error without a code is returned as it is.
    public static SymposiumAI.AgentException Reword(SymposiumAI.AgentException ex, string? ai) => ex.Code switch
    {
        null          => ex,
        "used"        => new SymposiumAI.AgentException("That's the free taste's 60 replies on this device. To carry on, add your own AI key: Settings → Free taste → Use my own AIs.", ex.Code),
        "busy"        => new SymposiumAI.AgentException("The free taste is busy right now. Try again in a minute.", ex.Code),
        "paused"      => new SymposiumAI.AgentException("The free taste is paused for now. Try again later, or add your own AI key: Settings → Free taste → Use my own AIs.", ex.Code),
        "ai"          => new SymposiumAI.AgentException(ai + " couldn't answer through the free taste just now. Try again in a minute.", ex.Code),
        "big"         => new SymposiumAI.AgentException("That's more than the free taste takes in one go. Try a shorter message, or add your own AI key in Settings.", ex.Code),
        "bad"         => new SymposiumAI.AgentException("The free taste couldn't read that request. Try again; if it keeps happening, update ZenrilioAI.", ex.Code),
        "unavailable" => new SymposiumAI.AgentException("The free taste isn't available right now. Try again later, or add your own AI key: Settings → Free taste → Use my own AIs.", ex.Code),
        "device"      => new SymposiumAI.AgentException("The free taste couldn't check this device with Apple. Make sure you're online and try again.", ex.Code),
        _             => new SymposiumAI.AgentException("The free taste couldn't answer just now. Try again later.", ex.Code),
    };
}
