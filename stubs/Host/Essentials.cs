// Stand-in for MAUI Essentials' Mac Catalyst services (headless host): preferences and keychain in JSON
// files under ~/Library (~ is HOME), launcher and browser that record what they open, the clipboard
// (UIPasteboard.General, as on iOS), the app's and the device's identity. Installed through Essentials'
// internal setters.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Stubs;

static class Essentials
{
    public const string Bundle = "com.dalnevia.zenrilioai";
    static readonly object Lock = new();

    public static string Library => Path.Combine(Environment.GetEnvironmentVariable("HOME") is { Length: > 0 } h
        ? h : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library");
    public static string PreferencesFile(string? shared = null) => Path.Combine(Library, "Preferences", (shared ?? Bundle) + ".json");
    static string KeychainFile => Path.Combine(Library, "Keychains", "zenrilioai.json");

    /// <summary>Reads a JSON store, lets <paramref name="change"/> read or edit it, and writes it back when edited.</summary>
    public static T Store<T>(string file, Func<JsonObject, (T result, bool changed)> change)
    {
        lock (Lock)
        {
            var map = File.Exists(file) && JsonNode.Parse(File.ReadAllText(file)) is JsonObject o ? o : new JsonObject();
            var (result, changed) = change(map);
            if (changed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file + ".tmp", map.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(file + ".tmp", file, true);
            }
            return result;
        }
    }

    public static void Install(Assembly app)
    {
        void Set(Type t, string setter, params object[] args) =>
            t.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);
        Set(typeof(Preferences), "SetDefault", new JsonPreferences());
        Set(typeof(SecureStorage), "SetDefault", new JsonKeychain());
        Set(typeof(FileSystem), "SetCurrent", new LibraryFileSystem());
        Set(typeof(Launcher), "SetDefault", new RecordingLauncher());
        Set(typeof(Browser), "SetDefault", new RecordingLauncher());
        Set(typeof(Clipboard), "SetDefault", new PasteboardClipboard());
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo(app.GetName().Version ?? new Version(1, 0)));
        Set(typeof(DeviceInfo), "SetCurrent", new MacDeviceInfo());
        Set(typeof(HapticFeedback), "SetDefault", new NoHaptics());
        FileResults.Install();
        Set(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => !Headless.Loop.IsDispatchRequired),
            (Action<Action>)(a => Headless.Loop.Dispatch(a)));
    }

    sealed class JsonPreferences : IPreferences
    {
        public bool ContainsKey(string key, string? sharedName) => Store(PreferencesFile(sharedName), m => (m.ContainsKey(key), false));
        public void Remove(string key, string? sharedName) => Store(PreferencesFile(sharedName), m => (0, m.Remove(key)));
        public void Clear(string? sharedName) => Store(PreferencesFile(sharedName), m => { m.Clear(); return (0, true); });

        // As on Apple platforms: DateTime kept as its binary form, DateTimeOffset as round-trip text,
        // and setting null removes the key.
        public void Set<T>(string key, T value, string? sharedName) => Store(PreferencesFile(sharedName), m =>
        {
            if (value is null) return (0, m.Remove(key));
            m[key] = value switch
            {
                DateTime d => JsonValue.Create(d.ToBinary()),
                DateTimeOffset o => JsonValue.Create(o.ToString("O", CultureInfo.InvariantCulture)),
                _ => JsonSerializer.SerializeToNode(value),
            };
            return (0, true);
        });

        public T Get<T>(string key, T defaultValue, string? sharedName) => Store(PreferencesFile(sharedName), m =>
        {
            if (m[key] is not JsonNode n) return (defaultValue, false);
            try
            {
                object? v = typeof(T) == typeof(DateTime) ? DateTime.FromBinary(n.GetValue<long>())
                    : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(n.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : n.Deserialize<T>();
                return ((T)v!, false);
            }
            catch (Exception e) when (e is FormatException or InvalidOperationException or JsonException) { return (defaultValue, false); }
        });
    }

    sealed class JsonKeychain : ISecureStorage
    {
        public Task<string?> GetAsync(string key) => Task.FromResult(Store(KeychainFile, m => (m[key]?.GetValue<string>(), false)));
        public Task SetAsync(string key, string value)
        {
            ArgumentNullException.ThrowIfNull(value);
            return Task.FromResult(Store(KeychainFile, m => { m[key] = value; return (0, true); }));
        }
        public bool Remove(string key) => Store(KeychainFile, m => { var had = m.Remove(key); return (had, had); });
        public void RemoveAll() => Store(KeychainFile, m => { m.Clear(); return (0, true); });
    }

    sealed class LibraryFileSystem : IFileSystem
    {
        static string Made(string dir) { Directory.CreateDirectory(dir); return dir; }
        public string AppDataDirectory => Made(Library);
        public string CacheDirectory => Made(Path.Combine(Library, "Caches"));
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>Opening a URL or file: recorded for tests and printed, as there is no browser here.</summary>
    sealed class RecordingLauncher : ILauncher, IBrowser
    {
        /// <summary>
        /// This stub opens nothing: it hands the target to Headless.Record and reports it as
        /// opened, while MAUI hands it to the system.
        /// </summary>
        static Task<bool> Open(string what) { Headless.Record(what); return Task.FromResult(true); }
        /// <summary>
        /// This stub always answers true, while MAUI asks the system whether any app handles the
        /// URL.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) => Open(uri.OriginalString);
        public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File.FullPath);
        public Task<bool> TryOpenAsync(Uri uri) => Open(uri.OriginalString);
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Open(uri.OriginalString);
    }

    sealed class PasteboardClipboard : IClipboard
    {
        public bool HasText => !string.IsNullOrEmpty(UIKit.UIPasteboard.General.String);
        /// <summary>
        /// Only SetTextAsync below raises this, while MAUI raises it on any change to the
        /// pasteboard.
        /// </summary>
        public event EventHandler<EventArgs>? ClipboardContentChanged;
        public Task SetTextAsync(string? text) { UIKit.UIPasteboard.General.String = text; ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
        public Task<string?> GetTextAsync() => Task.FromResult(UIKit.UIPasteboard.General.String);
    }

    sealed class HostAppInfo(Version version) : IAppInfo
    {
        public string PackageName => Bundle;
        public string Name => "ZenrilioAI";
        public string VersionString => version.ToString(3);
        public Version Version => version;
        /// <summary>
        /// This is the assembly version's revision, raised to at least 1, so a revision of 0 or -1
        /// gives "1". MAUI reads the bundle's build number instead.
        /// </summary>
        public string BuildString => Math.Max(version.Revision, 1).ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// This does nothing in this stub, while MAUI opens the app's page in Settings.
        /// </summary>
        public void ShowSettingsUI() { }
        /// <summary>
        /// This stub fixes the theme to Light, while MAUI reports the system's current appearance.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        /// <summary>
        /// This stub fixes the direction to left to right, while MAUI follows the direction of the
        /// user's language.
        /// </summary>
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    sealed class MacDeviceInfo : IDeviceInfo
    {
        public string Model => "Mac";
        public string Manufacturer => "Apple";
        public string Name => Environment.MachineName;
        public string VersionString => Version.ToString();
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.MacCatalyst;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    sealed class NoHaptics : IHapticFeedback
    {
        public bool IsSupported => false;
        public void Perform(HapticFeedbackType type) { }
    }
}
