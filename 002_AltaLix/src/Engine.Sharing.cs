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
    public static string? StartSharing() => throw new NotImplementedException();

    public static Task StopSharingAsync() => throw new NotImplementedException();
}
