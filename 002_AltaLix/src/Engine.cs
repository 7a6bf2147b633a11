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
        _ = Licence.LoadAsync();
        Use(NewSymposium(), null);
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

    /// <summary>Starts a new, empty discussion.</summary>
    public static void NewDiscussion()
    {
        Use(NewSymposium(), null);
        OnMain(() => Reloaded?.Invoke());
    }

    /// <summary>Sends the user's message to the current room, or to each open room of its group.</summary>
    public static Task SendAsync(string text, bool each) => throw new NotImplementedException();

    /// <summary>True when the licence refuses this discussion; the reason is added as a note.</summary>
    public static bool LicenceRefuses()
    {
        if (Licence.Blocked(File) is not { } why) return false;
        Symposium.Note(why);
        return true;
    }

    /// <summary>Shows that message in the chat.</summary>
    public static void GoToMessage(int number) => OnMain(() => ShowMessage?.Invoke(number));

    /// <summary>Adds a file a guest sent, once the host accepted it.</summary>
    public static Task AddGuestFileAsync(string guest, string file, byte[] bytes) => throw new NotImplementedException();

    /// <summary>Runs <paramref name="a"/> on the main thread: now when already there.</summary>
    internal static void OnMain(Action a)
    {
        if (MainThread.IsMainThread) a();
        else MainThread.BeginInvokeOnMainThread(a);
    }

    /// <summary>Engine.Keys.cs calls this whenever the AIs change.</summary>
    internal static void AgentsChanged()
    {
        Symposium?.UseAgents(Agents);
        RaiseAisChanged();
    }

    static Symposium NewSymposium() =>
        new(UserName is { Length: > 0 } name ? name : "You", DeviceContext);

    static StandingContext DeviceContext { get; } = new(Path.Combine(AppData.Folder, "standing-context.md"));

    static void Use(Symposium symposium, string? file)
    {
        if (Symposium is { } old) old.MessageAdded -= Added;
        symposium.UseAgents(Agents);
        symposium.MessageAdded += Added;
        Symposium = symposium;
        File = file;
        Live = null;
    }

    static void Added(ChatMessage m) => OnMain(() => MessageAdded?.Invoke(m));
}
