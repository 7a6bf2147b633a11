namespace AltaLix;

public static partial class Engine
{
    /// <summary>Pending context suggestions changed.</summary>
    public static event Action? ContextChanged;

    // The device's note is the same for every discussion: its suggestions are watched once.
    static Engine() => DeviceContext.PendingChanged += () => OnMain(() => ContextChanged?.Invoke());

    /// <summary>After the context page saved its notes and decided suggestions: the discussion's own note is kept in
    /// the discussion's file.</summary>
    public static void OnContextDecided() => OnMain(() =>
    {
        SaveNow();
        ContextChanged?.Invoke();
    });
}
