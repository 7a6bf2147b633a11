using SymposiumAI;

namespace AltaLix;

// Sharing the discussion with guests on the same Wi-Fi.
public static partial class Engine
{
    /// <summary>Host started/stopped, guests came or went.</summary>
    public static event Action? SharingChanged;
    /// <summary>Sharing stopped because the app went to the background.</summary>
    public static event Action? SharingStoppedInBackground;

    /// <summary>The running share session; null while not sharing.</summary>
    public static ShareHost? Host { get; private set; }

    /// <summary>Null when sharing started; otherwise the reason.</summary>
    public static string? StartSharing()
    {
        if (Host is not null) return null;
        try { Host = new ShareHost(Path.Combine(AppData.Folder, "guest-keys.json"), new Table()); }
        catch (InvalidOperationException e) { return e.Message; }
        OnMain(() => SharingChanged?.Invoke());
        return null;
    }

    public static Task StopSharingAsync()
    {
        if (Host is { } host)
        {
            Host = null;
            host.Stop();
            OnMain(() => SharingChanged?.Invoke());
        }
        return Task.CompletedTask;
    }

    /// <summary>Adds a file a guest sent, once the host accepted it.</summary>
    public static async Task AddGuestFileAsync(string guest, string file, byte[] bytes)
    {
        Attached a;
        try { a = await Attach.SaveBytesAsync(file, bytes); }
        catch (InvalidOperationException e) { Symposium.Note(e.Message); return; }
        await SendAsync(Attach.Compose("Shared a file:", [a]), false, guest);
    }

    // iOS pauses the app in the background, which ends sharing; a Mac keeps sharing. Start hooks it to App.Foreground.
    static void OnForeground(bool on)
    {
        if (on || Host is null || DeviceInfo.Platform == DevicePlatform.MacCatalyst) return;
        _ = StopSharingAsync();
        OnMain(() => SharingStoppedInBackground?.Invoke());
    }

    /// <summary>The discussion as guests see it: the main room, on the main thread.</summary>
    sealed class Table : IShareTable
    {
        public Task<object> StateAsync(int since) => MainThread.InvokeOnMainThreadAsync(() =>
        {
            var all = Symposium.Messages;
            var shown = Enumerable.Range(since, Math.Max(0, all.Count - since)).Select(i => all[i])
                .Where(m => m.Room == Symposium.MainRoom && m.Kind != MessageKind.Error)
                .Select(m => new { who = m.Speaker, text = m.Text, kind = m.Kind.ToString() });
            return (object)new { at = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Symposium), next = all.Count, messages = shown.ToList(), writing = Live?.Agent.Name };
        });

        public Task<string?> NameProblemAsync(string name) => MainThread.InvokeOnMainThreadAsync(() =>
            IsMine(name) || Agents.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                ? $"{name} is taken here. Choose another name." : null);

        // Joins after any round already going, unless the licence refuses the discussion; the page learns of it from the log.
        public Task<string?> SayAsync(string guest, string text) => MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (Licence.Blocked(File) is { } why) return why;
            _ = SendAsync(text, false, guest);
            return (string?)null;
        });

        public Task<string?> FileAsync(string guest, string file, byte[] bytes) => MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (Licence.Blocked(File) is { } why) return why;
            if (GuestFile is not { } offer) return "The host can't take files now.";
            _ = offer(guest, file, bytes);
            return (string?)null;
        });

        public void Changed() => OnMain(() => SharingChanged?.Invoke());
    }
}
