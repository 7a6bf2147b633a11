// Stand-in for the platform half of MAUI Essentials' FileResult, which on plain net10.0 throws
// NotImplementedInReferenceAssemblyException: opening a picked or shared file reads it from disk. MAUI has no setter for
// this one, so FileBase.PlatformOpenReadAsync is patched (Harmony) when the host starts.
using System.Reflection;
using HarmonyLib;
using Microsoft.Maui.Storage;

namespace Stubs;

static class FileResults
{
    public static void Install() => new Harmony("zenrilio.stubs.files").Patch(
        typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.NonPublic | BindingFlags.Instance),
        prefix: new(typeof(FileResults), nameof(Open)));

    static bool Open(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }
}
