namespace SymposiumAI;

/// <summary>The trial: 5 discussions, with up to 3 hand-offs each.</summary>
public static class ZenrilioTrial
{
    public const int Discussions = 5, HandOffs = 3;

    /// <summary>Whether <paramref name="discussion"/> (file name without extension) may go on, given the discussions counted.</summary>
    public static TrialStatus Evaluate(bool bought, IReadOnlySet<string> counted, string discussion)
    {
        if (bought) return new(null, Discussions);
        int left = Math.Max(0, Discussions - counted.Count);
        string? blocked = left == 0 && !counted.Contains(discussion)
            ? $"That's the {Discussions} trial discussions. They stay here to read and can carry on. "
              + "To start new ones, buy ZenrilioAI ($4.99, once) or enter your key: Settings → ZenrilioAI licence."
            : null;
        return new(blocked, left);
    }

    public static int HandOffLimit(bool unlimited, int chosen) => unlimited ? chosen : Math.Min(chosen, HandOffs);
}

/// <summary>Blocked: why a new discussion can't start, or null. Left: trial discussions left.</summary>
public sealed record TrialStatus(string? Blocked, int Left);
