namespace SymposiumAI;

/// <summary>What a message is: a person's, an AI's reply, a failed answer, or a note.</summary>
public enum MessageKind
{
    /// <summary>Typed by a person: the user, or a guest at a shared table.</summary>
    Human,
    /// <summary>An AI's reply.</summary>
    Chat,
    /// <summary>An answer that failed; the text says why.</summary>
    Error,
    /// <summary>A system note.</summary>
    Sys,
    CouncilNote,
    Interjection,
}

/// <summary>One entry of the discussion's log. Compared by reference.</summary>
public sealed class ChatMessage(string speaker, string text, MessageKind kind, string room, DateTime at, string? model = null)
{
    /// <summary>Who wrote it: a person's name or the AI's <see cref="Agent.Name"/>.</summary>
    public string Speaker { get; } = speaker;
    /// <summary>Markdown.</summary>
    public string Text { get; internal set; } = text;
    public MessageKind Kind { get; } = kind;
    /// <summary>Id of the room it was said in.</summary>
    public string Room { get; } = room;
    public DateTime At { get; } = at;
    /// <summary>The model id that answered, for AI replies.</summary>
    public string? Model { get; } = model;
}
