using SymposiumAI;

namespace AltaLix;

/// <summary>
/// One message in the room. It has to be mutable: while an AI is still writing
/// its reply, the row grows in place instead of hopping around the list once
/// the answer is complete.
/// </summary>
public sealed class MessageRow
{
    public int Number { get; set; }
    public required string Who { get; init; }
    public string Text { get; set; } = "";
    public DateTime At { get; set; }
    public MessageKind Kind { get; set; }
    public string? Model { get; set; }
    public bool Live { get; set; }

    /// <summary>Fires after Text or Kind changed, so the chat page can redraw the row.</summary>
    public event Action? Changed;
    /// <summary>
    /// Setting Text or Kind raises nothing, so whoever changes them must call this afterwards or
    /// the row stays stale.
    /// </summary>
    public void Update() => Changed?.Invoke();
}
