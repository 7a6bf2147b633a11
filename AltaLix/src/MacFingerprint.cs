using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Foundation;
using ObjCRuntime;

namespace AltaLix;

/// <summary>
/// A stable machine id for this Mac — SHA-256 (salted) of the Mac's IOPlatformUUID (hardware UUID in
/// System Information). Empty when it can't be read.
/// </summary>
public static class MacFingerprint
{
    /// <summary>
    /// Changing this salt changes every id derived from it.
    /// </summary>
    const string Salt = "ZenrilioAI.PcFingerprint.v1";
    static string? _cached;

    const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";

    [DllImport(IOKit)]
    static extern nint IOServiceMatching(string name);

    [DllImport(IOKit)]
    static extern uint IOServiceGetMatchingService(uint mainPort, nint matching);

    [DllImport(IOKit)]
    static extern nint IORegistryEntryCreateCFProperty(uint entry, nint key, nint allocator, uint options);

    [DllImport(IOKit)]
    static extern int IOObjectRelease(uint entry);

    /// <summary>
    /// Computed once per process; an empty result is cached too, so a failed read is not retried.
    /// </summary>
    public static string Current => _cached ??= Compute();

    static string Compute()
    {
        try
        {
            var uuid = PlatformUuid();
            return uuid is { Length: > 0 }
                ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + uuid)))
                : "";
        }
        catch (Exception) { return ""; }
    }

    /// The Mac hardware UUID (IOPlatformUUID) via IOKit, or null if unavailable.
    static string? PlatformUuid()
    {
        var entry = IOServiceGetMatchingService(0, IOServiceMatching("IOPlatformExpertDevice"));
        // Zero means no matching service was found.
        if (entry == 0) return null;
        try
        {
            using var key = new NSString("IOPlatformUUID");
            var prop = IORegistryEntryCreateCFProperty(entry, key.Handle, IntPtr.Zero, 0);
            // The property is returned owned, so GetNSObject is told it owns the handle and
            // releases it.
            return prop == IntPtr.Zero ? null : Runtime.GetNSObject<NSString>(prop, true)?.ToString();
        }
        finally { IOObjectRelease(entry); }
    }
}
