using SymposiumAI;

namespace AltaLix;

/// <summary>
/// Everything the UI knows about the discussion, the AIs, rooms, board, sharing and saved discussions.
/// Every event is raised on the main thread. One file per area: Engine.*.cs.
/// </summary>
public static partial class Engine
{
    /// <summary>Saved discussion files.</summary>
    public static string DiscussionsFolder { get; } = Path.Combine(AppData.Folder, "Discussions");

    /// <summary>Attached files; messages link them as attachments/FILE, relative to AppData.Folder.</summary>
    public static string AttachmentsFolder { get; } = Path.Combine(AppData.Folder, "attachments");

    /// <summary>The open discussion. Replaced when another is opened or started.</summary>
    public static Symposium Symposium { get; private set; } = null!;

    /// <summary>The open discussion's file; null until it is first saved.</summary>
    public static string? File { get; private set; }

    /// <summary>The reply being written now and its text so far; null when nobody is writing.</summary>
    public static (Agent Agent, string Text)? Live { get; private set; }

    /// <summary>Hook the engine calls when a guest sends a file (guest, file name, bytes).</summary>
    public static Func<string, string, byte[], Task>? GuestFile { get; set; }

    public static event Action<ChatMessage>? MessageAdded;
    public static event Action? LiveChanged;
    public static event Action<Agent?>? Speaking;
    public static event Action<int>? ShowMessage;
    public static event Action? Reloaded;

    /// <summary>Called once from the App constructor.</summary>
    public static void Start()
    {
        AppData.MoveFromSandbox();
        Directory.CreateDirectory(DiscussionsFolder);
        Directory.CreateDirectory(AttachmentsFolder);
        StartLicence();
        StartBoard();
        StartAnalyses();
        App.Foreground += OnForeground;
        // The discussion open when the app last closed comes back.
        var last = Preferences.Get(LastOpen, "");
        var file = Path.Combine(DiscussionsFolder, last);
        if (last.Length > 0 && Load(file) is { } open) Use(open, file);
        else Use(NewSymposium(), null);
    }

    /// <summary>"Mac", "iPad" or "iPhone".</summary>
    public static string DeviceName =>
        DeviceInfo.Platform == DevicePlatform.MacCatalyst ? "Mac" : DeviceInfo.Idiom == DeviceIdiom.Tablet ? "iPad" : "iPhone";

    /// <summary>The user's first name, used from the next new discussion.</summary>
    public static string UserName
    {
        get => Preferences.Get("discussion_user_name", "");
        set => Preferences.Set("discussion_user_name", (value ?? "").Trim());
    }

    /// <summary>True when <paramref name="who"/> is this user rather than a guest.</summary>
    public static bool IsMine(string who) => string.Equals(who, Symposium.UserName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Saves the open discussion and starts a new, empty one.</summary>
    public static void NewDiscussion()
    {
        SaveNow();
        Use(NewSymposium(), null);
        OnMain(() => Reloaded?.Invoke());
    }

    /// <summary>Sends the user's message to the current room, or to each open room of its group.</summary>
    public static Task SendAsync(string text, bool each) => SendAsync(text, each, Symposium.UserName);

    /// <summary>Sends a message from <paramref name="who"/> (the user, or a guest by name) as the user's is sent, a
    /// guest's to the main room that guests read; the AIs answer it after any round already going.</summary>
    internal static async Task SendAsync(string text, bool each, string who)
    {
        if (!MainThread.IsMainThread) { await MainThread.InvokeOnMainThreadAsync(() => SendAsync(text, each, who)); return; }
        var s = Symposium;
        s.Posture ??= Posture;
        s.ReplyStyle = ReplyStyle;
        s.RotateFirst = RotateFirst;
        s.NothingToAdd = NothingToAdd;
        s.HandOffs = Licence.HandOffs(HandOffLimit);
        var room = s.GetRoom(IsMine(who) ? s.CurrentRoom : Symposium.MainRoom)!;
        // The answers go on while the app is in the background, until the system takes its time back.
        using var guard = new BackgroundGuard(s.Stop);
        await s.SendAsync(text, who, each && room.Group is { } group
            ? [.. s.Rooms.Open.Where(r => r.Group == group).Select(r => r.Id)] : [room.Id]);
    }

    /// <summary>True when the licence refuses this discussion; the reason is added as a note.</summary>
    public static bool LicenceRefuses()
    {
        if (Licence.Blocked(File) is not { } why) return false;
        Symposium.Note(why);
        return true;
    }

    /// <summary>Shows that message in the chat.</summary>
    public static void GoToMessage(int number) => OnMain(() => ShowMessage?.Invoke(number));

    /// <summary>Runs <paramref name="a"/> on the main thread: now when already there.</summary>
    internal static void OnMain(Action a)
    {
        if (MainThread.IsMainThread) a();
        else MainThread.BeginInvokeOnMainThread(a);
    }

    /// <summary>Runs <paramref name="a"/> on the main thread if <paramref name="s"/> is still the open discussion then.</summary>
    static void OnMain(Symposium s, Action a) => OnMain(() => { if (Symposium == s) a(); });

    /// <summary>Engine.Keys.cs calls this whenever the AIs change: they are made again from the keys.</summary>
    internal static void AgentsChanged()
    {
        _agents = null;
        Symposium?.UseAgents(Agents);
        RaiseAisChanged();
    }

    static Symposium NewSymposium() =>
        new(UserName is { Length: > 0 } name ? name : "You", DeviceContext);

    static StandingContext DeviceContext { get; } = new(Path.Combine(AppData.Folder, "standing-context.md"));

    /// <summary>Makes <paramref name="symposium"/> the open discussion, kept in <paramref name="file"/> (null: not saved
    /// yet), and passes its events on, on the main thread, for as long as it stays open.</summary>
    static void Use(Symposium symposium, string? file)
    {
        Symposium?.Stop();
        symposium.Folder = AppData.Folder;
        symposium.UseAgents(Agents);
        Symposium = symposium;
        File = file;
        Live = null;
        Preferences.Set(LastOpen, file is null ? "" : Path.GetFileName(file));
        Agent? asked = null;
        symposium.MessageAdded += m => OnMain(symposium, () =>
        {
            SaveNow();
            bool done = asked?.Name == m.Speaker;
            if (done) (asked, Live) = (null, null);
            MessageAdded?.Invoke(m);
            if (done) LiveChanged?.Invoke();
        });
        symposium.Speaking += a => OnMain(symposium, () =>
        {
            (asked, Live) = (a, null);
            Speaking?.Invoke(a);
            LiveChanged?.Invoke();
        });
        symposium.Streamed += (a, text) => OnMain(symposium, () =>
        {
            if (asked != a) return; // a late piece of a reply already finished
            Live = (a, text);
            LiveChanged?.Invoke();
        });
        UseBoard(symposium, file);
        LoadAnalyses(symposium, file);
    }
}
