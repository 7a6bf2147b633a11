using Foundation;

namespace AltaLix;

/// Items shared into the app from elsewhere: the Share Extension writes a folder into the App Group's inbox and marks it
/// ready, and the app takes each ready folder once.
public static class SharedInbox
{
    /// <summary>
    /// App Group shared with the Share Extension; the extension writes into this same container.
    /// </summary>
    const string Group = "group.com.dalnevia.zenrilioai.shared";

    /// Raised on the main thread by Poke when ready folders are waiting.
    public static event Action Arrived;

    /// <summary>
    /// Null when the App Group container can't be had, and every caller then treats the inbox as
    /// empty.
    /// </summary>
    static string Inbox => NSFileManager.DefaultManager.GetContainerUrl(Group)?.Path is string p
        ? Path.Combine(p, "Inbox") : null;

    /// Clears out stale unfinished folders, then tells listeners if anything is ready.
    public static void Poke() => MainThread.BeginInvokeOnMainThread(() =>
    {
        try  // unfinished folders older than a day must not pile up for ever
        {
            if (Inbox is { } i && Directory.Exists(i))
                foreach (var d in Directory.GetDirectories(i).Where(d => !File.Exists(Path.Combine(d, ".ready"))
                                                                      && Directory.GetCreationTimeUtc(d) < DateTime.UtcNow.AddDays(-1)))
                    Directory.Delete(d, true);
        }
        catch (IOException) { }
        // Runs inside the main-thread callback, so Arrived handlers are always called on the main
        // thread.
        if (Ready().Any()) Arrived?.Invoke();
    });

    /// Whether any ready folders are waiting.
    public static bool Waiting => Ready().Any();

    static IEnumerable<string> Ready()
    {
        // The list is built inside the try so a failing directory read is caught here rather than
        // surfacing later during enumeration.
        try { return Inbox is { } i && Directory.Exists(i)
            ? Directory.GetDirectories(i).Where(d => File.Exists(Path.Combine(d, ".ready"))).OrderBy(d => d, StringComparer.Ordinal).ToList()
            : Enumerable.Empty<string>(); }
        catch (IOException) { return Enumerable.Empty<string>(); }  // locked or unreadable — try again on the next poke, never a crash
    }

    /// Each ready folder in order, with its visible files in order and their names without the two-character order prefix.
    public static IReadOnlyList<(string Path, IReadOnlyList<(string Path, string Name)> Pictures)> Take() =>
        Ready().Select(folder => (folder, (IReadOnlyList<(string, string)>)Directory.GetFiles(folder)
            .Where(f => !Path.GetFileName(f).StartsWith('.')).OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => (f, Path.GetFileName(f) is { Length: > 3 } n && n[2] == '-' ? n[3..] : Path.GetFileName(f)))
            .ToList())).ToList();

    /// <summary>
    /// If deleting fails, the ready marker stays, so the folder is handed out again by the next
    /// Take.
    /// </summary>
    public static void Done(string folder) { try { Directory.Delete(folder, true); } catch (IOException) { } }

    /// <summary>
    /// Decided by the file name's extension alone; the file's contents are never looked at.
    /// </summary>
    public static bool IsPicture(string name) =>
        UniformTypeIdentifiers.UTType.CreateFromExtension(Path.GetExtension(name).TrimStart('.')) is { } t && t.ConformsTo(UniformTypeIdentifiers.UTTypes.Image);
}
