namespace SymposiumAI;

/// <summary>How one AI is asked: by its company's API with a key, or on the user's own plan.</summary>
public interface IAgentConnector
{
    /// <summary>Null when the AI can be asked now; otherwise why not, in words shown to the user.</summary>
    string? Problem { get; }

    /// <summary>Asks once. <paramref name="folder"/> is the folder the prompt's relative
    /// <c>attachments/…</c> links resolve against. Throws <see cref="AgentException"/> on failure.</summary>
    Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel);

    bool CanEdit { get; }
    bool HasTools { get; }
    /// <summary>True when the connector keeps its own conversation between calls.</summary>
    bool KeepsSessions { get; }
    /// <summary>What the AI can't do for lack of tools, said to it in the prompt (empty when nothing).</summary>
    string NoToolsGap { get; }
    /// <summary>The command that signs in to a subscription, or null.</summary>
    (string Exe, string Args)? SignInCommand { get; }
    /// <summary>True/false, or null when it can't be told.</summary>
    Task<bool?> SignedInAsync(CancellationToken cancel);
}

/// <summary>An answer, and the model id that gave it.</summary>
public sealed record AgentReply(string Text, string? Model = null);

/// <summary>What the AI may do in the folder it is given.</summary>
public enum AgentAccess { None, ReadOnly, Edit }

/// <summary>A model offered in Settings, with one line of advice.</summary>
public sealed record ModelChoice(string Id, string Name, string Tip);

/// <summary>A failed question; <see cref="Exception.Message"/> is shown to the user. <see cref="Code"/> is null
/// for ordinary failures (the free taste's server gives codes).</summary>
public sealed class AgentException(string message, string? code = null) : Exception(message)
{
    public string? Code { get; } = code;
}

/// <summary>Where a streaming connector sends the whole text so far each time more arrives. The discussion sets
/// <see cref="Sink"/> before asking and clears it after; connectors that don't stream never call it.</summary>
public static class AgentStream
{
    public static readonly AsyncLocal<Action<string>?> Sink = new();
}
