using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using SymposiumAI;

namespace AltaLix;

/// The licence: a key bought once unlocks the app for good. Until then
/// the trial counts discussions; the free taste counts its own.
public static class Licence
{
    const string P = "";

    /// The website build: keys bought on the website.
    public static bool Website => true;

    /// Whether this build offers the free taste.
    public static bool HasTaste => true;

    public static DistillAIKeyInfo? Current
    {
        // The key is parsed again on every read. The result is null until LoadAsync has read the
        // key or when the key does not parse.
        get => Website ? DistillAIKey.Read(_key, "zenrilio1").Item1 : null;
    }

    /// The keychain entry holding the key as it was entered, without
    /// whitespace.
    const string KeyName = "zenrilio_licence_key";
    static string? _key;

    /// Why the key stopped working: refunded, or used on too many
    /// computers.
    static string? KeyRefused
    {
        get => Preferences.Get("licence_refused", (string?)null);
        set { if (value == null) Preferences.Remove("licence_refused"); else Preferences.Set("licence_refused", value); }
    }

    /// When the key was last checked: at most once a week.
    static DateTime? KeyChecked
    {
        get { DateTime d = Preferences.Get("licence_checked", DateTime.MinValue); return d == DateTime.MinValue ? null : d; }
        set { if (value is { } d) Preferences.Set("licence_checked", d); else Preferences.Remove("licence_checked"); }
    }

    public static bool Bought => Current != null && KeyRefused == null;

    /// Why the key no longer unlocks anything, in the words the apps
    /// show. Null while the key is still good.
    public static string? Refused => Current == null ? null : KeyRefused switch
    {
        "refunded" => Mac(ZenrilioTaste.Why(ZenrilioTaste.KeyAnswer.Refunded)),
        "too_many" => Mac(ZenrilioTaste.Why(ZenrilioTaste.KeyAnswer.TooMany)),
        _ => null,
    };

    /// Save a key. The key reaches the Keychain before this returns;
    /// nothing is kept when that fails, and the answer is the error.
    public static async System.Threading.Tasks.Task<(DistillAIKeyInfo? Info, string? Error)> SaveAsync(string key)
    {
        var (info, why) = DistillAIKey.Read(key, "zenrilio1");
        if (info == null) return (null, why);
        // Validation ran on the key as typed; only the whitespace-free form is stored.
        string clean = new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // The Keychain write comes first. _key and the refusal state change only after it
        // succeeds.
        try { await SecureStorage.Default.SetAsync(KeyName, clean); }
        catch (Exception ex) { return (null, $"The key couldn't be saved in the Keychain: {ex.GetType().Name}."); }
        _key = clean;
        KeyRefused = null;
        // A new key drops any earlier refusal, and the next CheckKeyAsync asks the server again.
        KeyChecked = null;
        Changed?.Invoke();
        return (info, null);
    }

    /// Forget the website key (Settings): the trial comes back.
    public static void Remove()
    {
        // The trial record is left alone, so discussions counted before the key was bought stay
        // counted.
        SecureStorage.Default.Remove(KeyName);
        _key = null;
        KeyRefused = null;
        KeyChecked = null;
        Changed?.Invoke();
    }

    /// Refunded and shared keys stop unlocking, re-checked once a week.
    /// Returns what the screen should say, or null.
    public static async Task<string?> CheckKeyAsync()
    {
        if (!Website || _key == null || Current == null) return null;
        // A stored check time less than 7 days old skips the server.
        if (KeyChecked is { } at && DateTime.Now - at < TimeSpan.FromDays(7)) return null;
        var answer = await ZenrilioTaste.CheckKeyAsync(_key, MacFingerprint.Current);
        if (answer == ZenrilioTaste.KeyAnswer.Valid) return null;
        var was = KeyRefused;
        // Any answer other than Refunded or TooMany clears the refusal.
        KeyRefused = answer switch
        {
            ZenrilioTaste.KeyAnswer.Refunded => "refunded",
            ZenrilioTaste.KeyAnswer.TooMany => "too_many",
            _ => null
        };
        KeyChecked = DateTime.Now;
        // When the answer is the same as last time, there is no event and no message.
        if (was == KeyRefused) return null;
        Changed?.Invoke();
        return Refused ?? "Your ZenrilioAI key is fine again: no more limit on discussions or hand-offs.";
    }

    public static TrialStatus Status(string? discussionFile) =>
        ZenrilioTrial.Evaluate(Bought, Counted(), Key(discussionFile));

    /// How many hand-offs a discussion takes.
    public static int HandOffs(int chosen) =>
        ZenrilioTrial.HandOffLimit(Bought && !Taste, chosen);

    /// Why new discussions can't start now, or null.
    public static string? Blocked(string? discussionFile)
    {
        if (!Taste)
        {
            string? why = Status(discussionFile).Blocked;
            return why == null
                ? null
                : (Website ? why
                : $"That's the {5} trial discussions. They stay here to read and can carry on. " + "To start new ones, unlock ZenrilioAI: Settings → ZenrilioAI licence → Unlock.");
        }
        return TasteBlocked(discussionFile);
    }

    /// Counting a discussion that is already counted changes nothing.
    public static void Count(string? discussionFile)
    {
        if (Taste)
        {
            List<string> taken = TasteDiscussions;
            // Names are compared ignoring case, so "Chat" and "chat" count once.
            if (taken.Contains(Key(discussionFile), StringComparer.OrdinalIgnoreCase)) return;
            taken.Add(Key(discussionFile));
            TasteDiscussions = taken;
            Changed?.Invoke();
            return;
        }
        // Once bought, the trial record is neither grown nor shrunk.
        if (Bought) return;
        HashSet<string> all = Counted();
        // A name that is already counted still causes a write when either copy holds fewer names
        // than the union. For example, with 2 names in the preferences and 3 in the Keychain, the
        // union is 3, so Keep writes all 3 to both.
        if (!all.Add(Key(discussionFile)) && Settings().Count == all.Count && _keychainTrial.Count == all.Count)
            return;
        Keep(all);
        Changed?.Invoke();
    }

    public static bool IsCounted(string? discussionFile) =>
        Taste
        ? TasteDiscussions.Contains(Key(discussionFile), StringComparer.OrdinalIgnoreCase)
        : Counted().Contains(Key(discussionFile));

    public static void Uncount(string? discussionFile)
    {
        if (Taste)
        {
            List<string> taken = TasteDiscussions;
            // Removes every case variant of the name.
            if (taken.RemoveAll(n => string.Equals(n, Key(discussionFile), StringComparison.OrdinalIgnoreCase)) == 0) return;
            TasteDiscussions = taken;
            Changed?.Invoke();
            return;
        }
        if (Bought) return;
        HashSet<string> all = Counted();
        if (!all.Remove(Key(discussionFile))) return;
        Keep(all);
        Changed?.Invoke();
    }

    /// A discussion that was renamed keeps its place in both counts.
    public static void Renamed(string? oldFile, string? newFile)
    {
        // Both records are updated whichever mode is on, and no Changed event is raised.
        List<string> taken = TasteDiscussions;
        int i = taken.FindIndex(n => string.Equals(n, Key(oldFile), StringComparison.OrdinalIgnoreCase));
        if (i >= 0) { taken[i] = Key(newFile); TasteDiscussions = taken; }
        HashSet<string> all = Counted();
        if (all.Remove(Key(oldFile)))
        {
            all.Add(Key(newFile));
            Keep(all);
        }
    }

    /// A discussion is counted by its file's name without extension.
    static string Key(string? file) => Path.GetFileNameWithoutExtension(file) ?? "";

    /// The trial record kept in the preferences.
    static List<string> Settings() =>
        Split(Preferences.Get("trial_discussions", ""));

    static HashSet<string> Counted()
    {
        HashSet<string> all = new(Settings(), StringComparer.OrdinalIgnoreCase);
        // The count is the union of both copies, so clearing either one alone never lowers it.
        all.UnionWith(_keychainTrial);
        return all;
    }

    // --- the trial record ---------------------------------------------
    //
    // The preferences copy is mirrored into the Keychain whenever it
    // changes; the Keychain copy is read at launch (LoadAsync).

    static HashSet<string> _keychainTrial = new(StringComparer.OrdinalIgnoreCase);

    static void Keep(HashSet<string> all)
    {
        // Names are sorted so the same set always gives the same text, one name per line.
        string text = string.Join('\n', all.OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        Preferences.Set("trial_discussions", text);
        _keychainTrial = new HashSet<string>(all, StringComparer.OrdinalIgnoreCase);
        // The Keychain write is not awaited. ContinueWith observes a failure so it is dropped, and
        // the preferences copy and _keychainTrial are already updated by then.
        SecureStorage.Default.SetAsync(TrialName, text).ContinueWith(_ => { }, TaskScheduler.Default);
    }

    static List<string> Split(string? text) =>
        (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    // --- the free taste -------------------------------------------------

    /// A random id made on this device's first launch and kept in the
    /// Keychain.
    public static string InstallId { get; private set; } = "";

    /// Reads the install id from the Keychain, or makes and saves one.
    static async Task LoadInstallIdAsync()
    {
        try
        {
            string? id = await SecureStorage.Default.GetAsync(InstallName);
            if (id is { Length: > 0 })
            {
                InstallId = id;
                return;
            }
            string made = Guid.NewGuid().ToString("D");
            await SecureStorage.Default.SetAsync(InstallName, made);
            InstallId = made;
        }
        catch
        {
            // Without the Keychain, the id lasts only for this run and a new one is made on each
            // launch.
            if (InstallId.Length == 0) InstallId = Guid.NewGuid().ToString("D");
        }
    }

    /// <summary>
    /// Read once, when the class is first used. The website build relaunches on a switch so this is
    /// read again.
    /// </summary>
    public static bool Taste { get; private set; } =
        HasTaste && Preferences.Get("taste", false);

    public static bool TasteOffered => HasTaste && !Taste && TasteDiscussions.Count < 3;

    /// What the free taste knows this device by.
    public static string TasteBearer => Website ? MacFingerprint.Current : InstallId;

    /// Extra headers for the free taste's requests; none on the website
    /// build.
    public static Func<IReadOnlyDictionary<string, string>?>? TasteHeaders =>
        Website ? null : StoreTaste.Headers;

    public static List<string> TasteDiscussions
    {
        get => Split(Preferences.Get("taste_discussions", ""));
        // The getter returns a fresh list each time, so changes count only when the list is
        // written back.
        private set => Preferences.Set("taste_discussions", string.Join('\n', value));
    }

    public static int? TasteLeft { get; private set; }

    /// How many of the free taste's discussions are left (null until the
    /// server has been asked).
    public static async Task RefreshTasteAsync()
    {
        if (!Taste) return;
        string bearer = TasteBearer;
        var hdr = TasteHeaders;
        // A null answer leaves the previous TasteLeft in place.
        if (await ZenrilioTaste.LeftAsync(bearer, null, default, hdr) is { } left)
        {
            TasteLeft = left;
            // The continuation may not run on the main thread, so the event is raised there.
            MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
        }
    }

    /// The free taste's limit: three discussions.
    static string? TasteBlocked(string? discussionFile)
    {
        List<string> taken = TasteDiscussions;
        // A discussion already taken may carry on even after the limit of 3 is reached.
        if (!taken.Contains(Key(discussionFile), StringComparer.OrdinalIgnoreCase) && taken.Count >= 3)
            return $"That's the {3} free taste discussions. " +
                   "They stay here to read and can carry on. To start new ones, add your own AI account or key: " +
                   $"Settings → Free taste → Use my own AIs.{(Website ? " Your next 5 discussions are free, then it's $4.99 once." : " Your next 5 discussions are free, then you can unlock ZenrilioAI in Settings.")}";
        return null;
    }

    const string TrialName = "zenrilio_trial_discussions";
    const string InstallName = "zenrilio_install_id";

    public static async Task LoadAsync()
    {
        try
        {
            if (Website)
                _key = await SecureStorage.Default.GetAsync(KeyName);
            // The Keychain copy of the trial is read in every build, not only the website one.
            string? keychainTrial = await SecureStorage.Default.GetAsync(TrialName);
            if (keychainTrial is { Length: > 0 })
                _keychainTrial = new HashSet<string>(Split(keychainTrial), StringComparer.OrdinalIgnoreCase);
        }
        catch { /* no keychain: the key stays unread and the trial applies */ }
        if (!Website) await LoadInstallIdAsync();
    }

    /// The free taste's switch; the website build restarts the app.
    public static void SwitchTaste(bool on)
    {
        Preferences.Set("taste", on);
        if (Website) { Relaunch(); return; }
        Taste = on;
        // Stays null until RefreshTasteAsync gets an answer.
        TasteLeft = null;
        Engine.ReloadAgents();
        Changed?.Invoke();
        _ = RefreshTasteAsync();
    }

    /// Starts a shell that waits for this process to exit and opens the
    /// app bundle again, then terminates the app.
    static void Relaunch()
    {
        string bundle = Foundation.NSBundle.MainBundle.BundlePath;
        int me = Environment.ProcessId;
        var startInfo = new System.Diagnostics.ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-c");
        // The script's first argument after it becomes $0, so $0 is the bundle path and $1 is this
        // process id. kill -0 only probes whether the process exists, and the loop polls it every
        // 0.2 s, so the bundle is opened only after this process has exited.
        startInfo.ArgumentList.Add("while kill -0 \"$1\" 2>/dev/null; do sleep 0.2; done; /usr/bin/open \"$0\"");
        startInfo.ArgumentList.Add(bundle);
        startInfo.ArgumentList.Add(me.ToString());
        System.Diagnostics.Process.Start(startInfo);
        // Saves before asking the app to terminate, since nothing after terminate: is certain to
        // run.
        Engine.SaveNow();
        nint app = Send(ObjCRuntime.Class.GetHandle("NSApplication"), ObjCRuntime.Selector.GetHandle("sharedApplication"));
        if (app != nint.Zero)
            SendLater(app, ObjCRuntime.Selector.GetHandle("performSelector:withObject:afterDelay:"), ObjCRuntime.Selector.GetHandle("terminate:"), nint.Zero, 0.1);
    }

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    static extern nint Send(nint receiver, nint selector);
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    static extern void SendLater(nint receiver, nint selector, nint action, nint argument, double delay);

    public static event Action? Changed;

    internal static void Notify() => MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());

    /// The Mac apps speak of computers, not PCs.
    static string Mac(string text) => text
        .Replace("more PCs", "more computers")
        .Replace("A PC not used", "A computer not used")
        .Replace("changed PCs", "changed computers");

}
