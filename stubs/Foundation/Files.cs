// Stand-in for Apple's Foundation (not available on Linux): only the members ZenrilioAI calls.
// The file manager, bundles, item providers and the share extension's context, over the file system.

namespace Foundation;

public class NSFileManager : NSObject
{
    public static NSFileManager DefaultManager { get; } = new();

    /// <summary>The app group's shared folder, ~/Library/Group Containers/&lt;group&gt; as on a Mac, made on first use.</summary>
    public NSUrl? GetContainerUrl(string securityApplicationGroupIdentifier)
    {
        if (string.IsNullOrWhiteSpace(securityApplicationGroupIdentifier)
            || securityApplicationGroupIdentifier.IndexOfAny(['/', '\\']) >= 0) return null;
        try
        {
            var dir = Directory.CreateDirectory(Path.Combine(Stubs.Essentials.Library, "Group Containers", securityApplicationGroupIdentifier));
            return NSUrl.FromFilename(dir.FullName);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}

public class NSBundle : NSObject
{
    NSBundle(string path) => BundlePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>The app's own folder: where its assemblies are.</summary>
    public static NSBundle MainBundle { get; } = new(AppContext.BaseDirectory);

    public string BundlePath { get; }

    /// <summary>The bundle at a folder, or null when there is no such folder.</summary>
    public static NSBundle? FromPath(string path) => Directory.Exists(path) ? new NSBundle(path) : null;

    /// <summary>Loading a bundle loads its Objective-C executable, which no Linux process can run: always false.</summary>
    public bool Load() => false;
}

/// <summary>Things offered under type identifiers: files or objects. Loads call back on a pool thread,
/// as the real one calls back on a queue of its own.</summary>
public class NSItemProvider : NSObject
{
    record Item(string Type, string? File, NSObject? Object);
    readonly List<Item> _items = [];

    /// <summary>A file, offered as its own type (from its extension) and as its file URL.</summary>
    public NSItemProvider(NSUrl fileUrl)
    {
        if (!fileUrl.IsFileUrl || !File.Exists(fileUrl.Path)) throw new FileNotFoundException("no file at " + fileUrl, fileUrl.Path);
        var type = UniformTypeIdentifiers.UTType.CreateFromExtension(Path.GetExtension(fileUrl.Path!).TrimStart('.'));
        RegisterFileRepresentation(type?.Identifier ?? "public.data", fileUrl);
        RegisterObject(fileUrl, "public.file-url");
        SuggestedName = Path.GetFileNameWithoutExtension(fileUrl.Path);
    }

    public string? SuggestedName { get; set; }

    public void RegisterFileRepresentation(string typeIdentifier, NSUrl fileUrl) => _items.Add(new(typeIdentifier, fileUrl.Path, null));
    public void RegisterObject(NSObject value, string typeIdentifier) => _items.Add(new(typeIdentifier, null, value));

    public bool HasItemConformingTo(string typeIdentifier) => _items.Any(i => UniformTypeIdentifiers.UTType.Conforms(i.Type, typeIdentifier));

    Item? Representation(string typeIdentifier) =>
        _items.FirstOrDefault(i => i.Object is null && UniformTypeIdentifiers.UTType.Conforms(i.Type, typeIdentifier))
        ?? _items.FirstOrDefault(i => i.Object is NSString or NSUrl && UniformTypeIdentifiers.UTType.Conforms(i.Type, typeIdentifier));

    static byte[] BytesOf(Item i) => i.File != null ? File.ReadAllBytes(i.File)
        : i.Object is NSUrl u ? System.Text.Encoding.UTF8.GetBytes(u.AbsoluteString ?? "")
        : System.Text.Encoding.UTF8.GetBytes(i.Object!.ToString());

    static NSProgress Later(Action work)
    {
        Task.Run(work);
        return new NSProgress();
    }

    public NSProgress LoadDataRepresentation(string typeIdentifier, Action<NSData?, NSError?> completionHandler) => Later(() =>
    {
        NSData? data = null; NSError? error = null;
        try
        {
            if (Representation(typeIdentifier) is { } i) data = NSData.FromArray(BytesOf(i));
            else error = new NSError();
        }
        catch (IOException) { error = new NSError(); }
        completionHandler(data, error);
    });

    /// <summary>Hands over a copy of the file in a temporary folder that is removed once the handler returns.</summary>
    public NSProgress LoadFileRepresentation(string typeIdentifier, Action<NSUrl?, NSError?> completionHandler) => Later(() =>
    {
        var i = Representation(typeIdentifier);
        if (i == null) { completionHandler(null, new NSError()); return; }
        var dir = Path.Combine(Path.GetTempPath(), "NSItemProvider-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            var ext = UniformTypeIdentifiers.UTType.CreateFromIdentifier(i.Type)?.PreferredFilenameExtension;
            var name = i.File != null ? Path.GetFileName(i.File)
                : (string.IsNullOrWhiteSpace(SuggestedName) ? "file" : SuggestedName) + (ext == null ? "" : "." + ext);
            var copy = Path.Combine(dir, name);
            if (i.File != null) File.Copy(i.File, copy);
            else File.WriteAllBytes(copy, BytesOf(i));
            completionHandler(NSUrl.FromFilename(copy), null);
        }
        catch (IOException) { completionHandler(null, new NSError()); }
        finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
    });

    /// <summary>True for a registered object of the type, or a type that reads one of the offered data
    /// types: its static ReadableTypeIdentifiers and LoadFromData(NSData), as UIImage has.</summary>
    public bool CanLoadObject(Type type) =>
        _items.Any(i => type.IsInstanceOfType(i.Object)) || Readable(type) is { } ids && ids.Any(HasItemConformingTo);

    static string[]? Readable(Type type) =>
        type.GetMethod("LoadFromData", [typeof(NSData)]) is { IsStatic: true }
            ? type.GetProperty("ReadableTypeIdentifiers", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as string[]
            : null;

    public NSProgress LoadObject<T>(Action<T?, NSError?> completionHandler) where T : NSObject => Later(() =>
    {
        if (_items.Select(i => i.Object).OfType<T>().FirstOrDefault() is { } found) { completionHandler(found, null); return; }
        var rep = Readable(typeof(T))?.Select(Representation).FirstOrDefault(r => r != null);
        if (rep == null) { completionHandler(null, new NSError()); return; }
        try
        {
            var made = typeof(T).GetMethod("LoadFromData", [typeof(NSData)])!.Invoke(null, [NSData.FromArray(BytesOf(rep))]) as T;
            completionHandler(made, made == null ? new NSError() : null);
        }
        catch (IOException) { completionHandler(null, new NSError()); }
    });
}

public class NSExtensionItem : NSObject
{
    public NSItemProvider[]? Attachments { get; set; }
}

/// <summary>What a share extension is handed, and whether it completed its request.</summary>
public class NSExtensionContext : NSObject
{
    public NSExtensionContext(params NSExtensionItem[] inputItems) => InputItems = inputItems;

    public NSExtensionItem[] InputItems { get; }

    /// <summary>Decides whether a URL opens; none is registered to open anything unless a host sets this.</summary>
    public Func<NSUrl, bool>? UrlOpener { get; set; }

    public bool Completed { get; private set; }

    public void CompleteRequest(NSExtensionItem[] returningItems, Action<bool>? completionHandler)
    {
        Completed = true;
        completionHandler?.Invoke(false);   // false: the request had not expired
    }

    public void OpenUrl(NSUrl url, Action<bool> completionHandler)
    {
        completionHandler(UrlOpener?.Invoke(url) ?? false);
    }
}
