using System.Text;
using System.Text.Json.Nodes;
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
    /// <summary>One message is answered at a time; a second sender waits its turn.</summary>
    readonly SemaphoreSlim _turn = new(1, 1);
    CancellationTokenSource _stop = new();
    bool _stopAfter;
    int _handOffsLeft;

    /// <summary>A new, empty discussion in its main room.</summary>
    public Symposium(string userName, StandingContext? context = null)
    {
        UserName = userName;
        Context = context;
        Rooms = new RoomList(this);
    }

    /// <summary>A picture link as Attach.Compose writes it, <c>![picture N](attachments/FILE)</c>; group 1 is FILE.</summary>
    public static Regex PictureLink { get; } = new(@"!\[picture \d+\]\(attachments/([^)\s]+)\)", RegexOptions.Compiled);

    /// <summary>The @names a message starts with.</summary>
    public static Regex Mentions { get; } = new(@"^\s*(@[\w-]+[\s,]*)+");

    /// <summary>The @Name an AI ends its reply with to hand the floor on.</summary>
    static readonly Regex HandOff = new(@"@([\w-]+)[\s.!*_]*$");

    /// <summary>True when a reply only says it has nothing to add: one short line starting "Nothing (new) to add".</summary>
    public static bool NothingNew(string text) =>
        Regex.IsMatch(text.Trim(), @"^\W*nothing (new )?to add\b[^\n]{0,160}$", RegexOptions.IgnoreCase);

    /// <summary>The user's name in this discussion, taken when it started.</summary>
    public string UserName { get; }

    /// <summary>The whole log, every room; a message's number is its index here.</summary>
    public IReadOnlyList<ChatMessage> Messages => _messages;

    /// <summary>Raised (on the adding thread) after a finished message joined the log.</summary>
    public event Action<ChatMessage>? MessageAdded;

    /// <summary>Raised when an AI is asked, and with null once the answers are over.</summary>
    public event Action<Agent?>? Speaking;

    /// <summary>Raised, on the connector's thread, with the whole text so far of the reply being written.</summary>
    public event Action<Agent, string>? Streamed;

    /// <summary>Raised after each round of answers, with the room's id.</summary>
    public event Action<string>? RoundDone;

    /// <summary>True while AIs are answering.</summary>
    public bool Busy { get; private set; }

    /// <summary>Id of the room being answered now.</summary>
    public string AnsweringRoom { get; private set; } = MainRoom;

    /// <summary>This discussion's AIs, the referee included.</summary>
    public IEnumerable<Agent> Agents => _agents;

    /// <summary>The discussion's own posture id; null: the app's setting.</summary>
    public string? Posture { get; set; }

    // How turns go: set from the discussion controls before each message.
    public string ReplyStyle { get; set; } = DiscussionControls.ReplyStyles[0].Id;
    /// <summary>When everyone answers, a different AI opens each round.</summary>
    public bool RotateFirst { get; set; } = true;
    /// <summary>An AI with nothing new is asked to say so in one line.</summary>
    public bool NothingToAdd { get; set; } = true;
    /// <summary>How many times the AIs may pass the floor with @Name for one message.</summary>
    public int HandOffs { get; set; } = ZenrilioTrial.HandOffs;
    /// <summary>The folder the prompts' <c>attachments/…</c> links resolve against.</summary>
    public string Folder { get; set; } = "";

    /// <summary>Takes the current AIs. Only enabled ones other than the referee take turns.</summary>
    public void UseAgents(IEnumerable<Agent> agents)
    {
        _agents = agents.ToList();
        if (Referee is not null && !_agents.Contains(Referee)) Referee = null;
    }

    /// <summary>Adds a system note in a room, the current one when none is given.</summary>
    public void Note(string text, string? room = null) => Add(new ChatMessage("", text, MessageKind.Sys, room ?? CurrentRoom, DateTime.Now));

    /// <summary>Stops answering now: the answer being written ends where it is, and so does the round.</summary>
    public void Stop() => _stop.Cancel();

    /// <summary>The AI answering finishes; nobody after it goes.</summary>
    public void StopAfterThisOne() => _stopAfter = true;

    /// <summary>Adds <paramref name="who"/>'s message to each of <paramref name="rooms"/> and has the AIs of each room
    /// answer it in turn.</summary>
    public async Task SendAsync(string text, string who, IReadOnlyList<string> rooms)
    {
        await _turn.WaitAsync();
        Busy = true;
        _stop = new();
        _stopAfter = false;
        try
        {
            foreach (var room in rooms) Add(new ChatMessage(who, text, MessageKind.Human, room, DateTime.Now));
            foreach (var room in rooms)
            {
                if (_stop.IsCancellationRequested || _stopAfter) break;
                AnsweringRoom = room;
                await RoundAsync(text, room, _stop.Token);
                RoundDone?.Invoke(room);
            }
        }
        finally
        {
            Busy = false;
            _turn.Release();
            Speaking?.Invoke(null);
        }
    }

    /// <summary>The AIs of the room taking part now, in order.</summary>
    List<Agent> InRoom(string room) => GetRoom(room) is { Closed: false } r
        ? [.. _agents.Where(a => a.Enabled && a != Referee && r.Ais.Contains(a.Name, StringComparer.OrdinalIgnoreCase))]
        : [];

    /// <summary>Who answers: the @Names the message starts with, in their order; else (or with @all) everyone here,
    /// the first rotating each round. An AI that ends with @Name brings that AI in next, up to the hand-off limit.</summary>
    async Task RoundAsync(string text, string room, CancellationToken stop)
    {
        var here = InRoom(room);
        var named = Mentions.Match(text).Value.Split(['@', ' ', ',', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var queue = named.Select(n => here.FirstOrDefault(a => a.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
            .OfType<Agent>().Distinct().ToList();
        if (queue.Count == 0 || named.Contains("all", StringComparer.OrdinalIgnoreCase))
        {
            int first = RotateFirst && here.Count > 0
                ? (_messages.Count(m => m.Room == room && m.Kind == MessageKind.Human) - 1) % here.Count : 0;
            queue = [.. here.Skip(first), .. here.Take(first)];
        }
        _handOffsLeft = HandOffs;
        while (queue.Count > 0 && !stop.IsCancellationRequested && !_stopAfter)
        {
            var ai = queue[0];
            queue.RemoveAt(0);
            if (await AskAsync(ai, room, stop) is not { Kind: MessageKind.Chat } reply
                || HandOff.Match(reply.Text) is not { Success: true } to
                || InRoom(room).FirstOrDefault(a => a != ai && a.Name.Equals(to.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) is not { } next)
                continue;
            if (queue.Remove(next)) queue.Insert(0, next);
            else if (_handOffsLeft-- > 0) queue.Insert(0, next);
            else Note($"{ai.Name} handed the floor to {next.Name}, but that's past the hand-off limit for one message ({HandOffs}): over to you.", room);
        }
    }

    /// <summary>Asks one AI, streaming its reply; the reply, or the failure and its reason, joins the log.</summary>
    async Task<ChatMessage?> AskAsync(Agent ai, string room, CancellationToken stop)
    {
        Speaking?.Invoke(ai);
        var prompt = PromptFor(ai, room);
        string soFar = "";
        ChatMessage m;
        try
        {
            var reply = await Task.Run(() =>
            {
                AgentStream.Sink.Value = t => { soFar = t; Streamed?.Invoke(ai, t); };
                return ai.Connector.AskAsync(prompt, Folder, AgentAccess.ReadOnly, stop);
            }, stop);
            m = new(ai.Name, reply.Text.Trim(), MessageKind.Chat, room, DateTime.Now, reply.Model);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            if (soFar.Trim().Length > 0) Add(new(ai.Name, soFar.Trim(), MessageKind.Chat, room, DateTime.Now));
            Note($"You stopped {ai.Name}.", room);
            return null;
        }
        catch (Exception e)
        {
            m = new(ai.Name, e is AgentException ? e.Message : $"{ai.Name} couldn't answer: {e.Message}", MessageKind.Error, room, DateTime.Now);
        }
        if (m.Kind == MessageKind.Chat) ContextReply(m); // first: the log and the page get the reply without its suggestions
        Add(m);
        if (m.Kind == MessageKind.Chat) BoardReply(m);
        return m;
    }

    /// <summary>Everything an AI is asked with: who is here, the controls, the other areas' parts, then what its room
    /// has said, oldest first, each entry headed "### NAME (person)", "### NAME (AI)" or "### Note".</summary>
    string PromptFor(Agent ai, string room)
    {
        var others = InRoom(room).Where(a => a != ai).Select(a => a.Name).ToList();
        var posture = DiscussionControls.Pick(DiscussionControls.Postures, Posture);
        var style = DiscussionControls.Pick(DiscussionControls.ReplyStyles, ReplyStyle);
        var p = new StringBuilder($"You are {ai.Name}, an AI taking part in a discussion. People here: ")
            .Append(string.Join(", ", GetRoom(room)?.Humans ?? [UserName]))
            .Append(". Other AIs here: ").Append(others.Count > 0 ? string.Join(", ", others) : "none")
            .Append(".\nAnswer the latest message from a person in the light of what has been said: say where you agree or differ")
            .Append(" rather than repeat the others.\n")
            .Append($"Posture, {posture.Name}: {posture.Tip}\nReply style, {style.Name}: {style.Tip}\n");
        if (NothingToAdd) p.Append("If the answers above already say what you would say, reply only \"Nothing to add.\" on one line.\n");
        if (_handOffsLeft > 0 && others.Count > 0)
            p.Append("To hand the floor to another AI here, end your reply with @Name on a line of its own.\n");
        if (ai.Connector.NoToolsGap is { Length: > 0 } gap) p.Append(gap).Append('\n');
        RoomsPrompt(ai, room, p);
        BoardPrompt(ai, room, p);
        ContextPrompt(ai, room, p);
        p.Append("\nThe discussion so far, oldest first:\n");
        foreach (var m in _messages.Where(m => m.Room == room && m.Kind != MessageKind.Error))
            p.Append(m.Kind switch
            {
                MessageKind.Human => $"\n### {m.Speaker} (person)\n",
                MessageKind.Chat => $"\n### {m.Speaker} (AI)\n",
                _ => "\n### Note\n",
            }).Append(m.Text.Trim()).Append('\n');
        return p.ToString();
    }

    // Seams for the other areas' partial files; a hook nobody implements compiles away.
    /// <summary>Adds the area's part to an AI's prompt (before the discussion itself).</summary>
    partial void RoomsPrompt(Agent ai, string room, StringBuilder prompt);
    partial void BoardPrompt(Agent ai, string room, StringBuilder prompt);
    partial void ContextPrompt(Agent ai, string room, StringBuilder prompt);
    /// <summary>Sees each AI reply once it joined the log (its number is its index in Messages).</summary>
    partial void BoardReply(ChatMessage reply);
    /// <summary>Sees each AI reply just before it joins the log, and may change its Text.</summary>
    partial void ContextReply(ChatMessage reply);
    /// <summary>Writes the area's part into the discussion's file (saving) or reads it back.</summary>
    partial void RoomsFile(JsonObject file, bool saving);
    partial void BoardFile(JsonObject file, bool saving);
    partial void ContextFile(JsonObject file, bool saving);

    /// <summary>The discussion as its file holds it: user name, posture, messages, and the areas' parts.</summary>
    public JsonObject ToJson()
    {
        var file = new JsonObject
        {
            ["UserName"] = UserName,
            ["Posture"] = Posture,
            ["Messages"] = new JsonArray([.. _messages.Select(m => (JsonNode)new JsonObject
            {
                ["Speaker"] = m.Speaker, ["Text"] = m.Text, ["Kind"] = m.Kind.ToString(),
                ["Room"] = m.Room, ["At"] = m.At, ["Model"] = m.Model,
            })]),
        };
        RoomsFile(file, true);
        BoardFile(file, true);
        ContextFile(file, true);
        return file;
    }

    /// <summary>A discussion read back from its file's JSON.</summary>
    public static Symposium FromJson(JsonObject file, StandingContext? context)
    {
        var s = new Symposium((string?)file["UserName"] ?? "You", context) { Posture = (string?)file["Posture"] };
        foreach (var m in file["Messages"]?.AsArray() ?? [])
            s._messages.Add(new((string?)m?["Speaker"] ?? "", (string?)m?["Text"] ?? "",
                Enum.TryParse<MessageKind>((string?)m?["Kind"], out var kind) ? kind : MessageKind.Sys,
                (string?)m?["Room"] ?? MainRoom, m?["At"]?.GetValue<DateTime>() ?? default, (string?)m?["Model"]));
        s.RoomsFile(file, false);
        s.BoardFile(file, false);
        s.ContextFile(file, false);
        return s;
    }

    void Add(ChatMessage message)
    {
        _messages.Add(message);
        MessageAdded?.Invoke(message);
    }
}
