namespace AltaLix;

public static partial class Engine
{
    /// <summary>Pending context suggestions changed.</summary>
    public static event Action? ContextChanged;

    /// <summary>After the context page saved its notes and decided suggestions.</summary>
    public static void OnContextDecided() => OnMain(() => ContextChanged?.Invoke());
}
