// Stand-in for Apple's CoreFoundation dispatch (not available on Linux): only the members ZenrilioAI calls.
// The main queue is MAUI's main thread.
using System.Diagnostics;

namespace CoreFoundation;

/// <summary>A moment on the monotonic clock.</summary>
public readonly struct DispatchTime
{
    readonly long _ticks;   // Stopwatch ticks
    DispatchTime(long ticks) => _ticks = ticks;

    public static DispatchTime Now => new(Stopwatch.GetTimestamp());
    public DispatchTime(DispatchTime when, TimeSpan delta) => _ticks = when._ticks + (long)(delta.TotalSeconds * Stopwatch.Frequency);

    /// <summary>How long from now until this moment; zero if it has passed.</summary>
    public TimeSpan FromNow => TimeSpan.FromSeconds(Math.Max(0, (_ticks - Stopwatch.GetTimestamp()) / (double)Stopwatch.Frequency));
}

public class DispatchQueue
{
    DispatchQueue() { }

    public static DispatchQueue MainQueue { get; } = new();

    /// <summary>Always queued on the main loop, never run before this returns.</summary>
    public void DispatchAsync(Action action) => Stubs.Headless.Loop.Dispatch(action);

    public void DispatchAfter(DispatchTime when, Action action)
    {
        var wait = when.FromNow;
        if (wait <= TimeSpan.Zero) { DispatchAsync(action); return; }
        Stubs.Headless.Loop.DispatchDelayed(wait, action);
    }
}
