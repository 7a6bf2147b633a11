using System.Text.RegularExpressions;

namespace SymposiumAI;

/// <summary>
/// The open discussion: its log (every room), the AIs in it and how their turns go. Parts of it are in
/// Symposium.Rooms.cs, Symposium.Board.cs, Symposium.Context.cs and Analysis/Symposium.Analysis.cs.
/// </summary>
public sealed partial class Symposium
{
    readonly List<ChatMessage> _messages = [];
    List<Agent> _agents = [];

    /// <summary>A new, empty discussion in its main room.</summary>
    public Symposium(string userName, StandingContext? context = null)
    {
        UserName = userName;
        Context = context;
        Rooms = new RoomList(this);
    }

    /// <summary>A picture link as Attach.Compose writes it, <c>![picture N](attachments/FILE)</c>; group 1 is FILE.</summary>
    public static Regex PictureLink { get; } = new(@"!\[picture \d+\]\(attachments/([^)\s]+)\)", RegexOptions.Compiled);

    /// <summary>True when a reply only says it has nothing to add.</summary>
    public static bool NothingNew(string text) => throw new NotImplementedException();

    /// <summary>The user's name in this discussion, taken when it started.</summary>
    public string UserName { get; }

    /// <summary>The whole log, every room; a message's number is its index here.</summary>
    public IReadOnlyList<ChatMessage> Messages => _messages;

    /// <summary>Raised (on the adding thread) after a finished message joined the log.</summary>
    public event Action<ChatMessage>? MessageAdded;

    /// <summary>True while AIs are answering.</summary>
    public bool Busy { get; private set; }

    /// <summary>Id of the room being answered now.</summary>
    public string AnsweringRoom { get; private set; } = MainRoom;

    /// <summary>This discussion's AIs, the referee included.</summary>
    public IEnumerable<Agent> Agents => _agents;

    /// <summary>The discussion's own posture id; null: the app's setting.</summary>
    public string? Posture { get; internal set; }

    /// <summary>Takes the current AIs. Only enabled ones other than the referee take turns.</summary>
    public void UseAgents(IEnumerable<Agent> agents)
    {
        _agents = agents.ToList();
        if (Referee is not null && !_agents.Contains(Referee)) Referee = null;
    }

    /// <summary>Adds a system note in the current room.</summary>
    public void Note(string text) => Add(new ChatMessage("", text, MessageKind.Sys, CurrentRoom, DateTime.Now));

    /// <summary>Stops answering now.</summary>
    public void Stop() => throw new NotImplementedException();

    /// <summary>The AI answering finishes; nobody after it goes.</summary>
    public void StopAfterThisOne() => throw new NotImplementedException();

    void Add(ChatMessage message)
    {
        _messages.Add(message);
        MessageAdded?.Invoke(message);
    }
}
