using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SymposiumAI;

public sealed partial class Symposium
{
    /// <summary>How an AI suggests something for the device's note: <c>[context: the suggestion]</c>; group 1 is it.</summary>
    static readonly Regex Suggestion = new(@"[ \t]*\[context:\s*([^\]\n]+?)\s*\][ \t]*", RegexOptions.IgnoreCase);

    StandingContext? _own;

    /// <summary>This device's standing context; null: there is none.</summary>
    public StandingContext? Context { get; }

    /// <summary>This discussion's own note; null until the first message is sent.</summary>
    public StandingContext? DiscussionContext =>
        _own ??= _messages.Any(m => m.Kind == MessageKind.Human) ? new StandingContext(null, "") : null;

    /// <summary>The device's note, then the discussion's (which wins), then how to suggest something for the first.</summary>
    partial void ContextPrompt(Agent ai, string room, StringBuilder prompt)
    {
        if (Context?.Text.Trim() is { Length: > 0 } device)
            prompt.Append("\nStanding context, from the user, for every discussion:\n\"\"\"\n").Append(device).Append("\n\"\"\"\n");
        if (DiscussionContext?.Text.Trim() is { Length: > 0 } own)
            prompt.Append("\nThis discussion's context, which comes after the standing context and applies where they differ:\n\"\"\"\n")
                .Append(own).Append("\n\"\"\"\n");
        if (Context is not null)
            prompt.Append("When the person states something lasting about themselves or their work that the standing context lacks,")
                .Append(" you may suggest adding it, on a line of its own: [context: the suggestion]. It is shown to them to approve, not added.\n");
    }

    /// <summary>Takes the suggestions out of an AI's reply (before it joins the log) and keeps them pending.</summary>
    partial void ContextReply(ChatMessage reply)
    {
        if (Context is null || Suggestion.Matches(reply.Text) is not { Count: > 0 } found) return;
        reply.Text = Regex.Replace(Suggestion.Replace(reply.Text, ""), @"\n[ \t]*(\n[ \t]*)+\n", "\n\n").Trim();
        foreach (Match s in found) Context.Propose(s.Groups[1].Value, reply.Speaker);
    }

    /// <summary>The discussion's own note is kept in its file as "Context".</summary>
    partial void ContextFile(JsonObject file, bool saving)
    {
        if (saving) file["Context"] = _own?.Text;
        else if ((string?)file["Context"] is { } text) _own = new StandingContext(null, text);
    }
}

/// <summary>A note sent to the AIs with every message: this device's, kept in a file (its pending suggestions beside
/// it), or a discussion's own, kept in the discussion's file.</summary>
public sealed class StandingContext
{
    readonly string? _file;
    readonly List<ContextProposal> _pending = [];

    public StandingContext(string file) : this(file, File.Exists(file) ? File.ReadAllText(file) : "")
    {
        try { _pending.AddRange(JsonSerializer.Deserialize<List<ContextProposal>>(File.ReadAllText(PendingFile)) ?? []); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }

    internal StandingContext(string? file, string text) => (_file, Text) = (file, text);

    public string Text { get; private set; }

    /// <summary>Suggestions from AIs waiting for a decision.</summary>
    public IReadOnlyList<ContextProposal> Pending => _pending;

    /// <summary>Raised when suggestions come or go.</summary>
    public event Action? PendingChanged;

    string PendingFile => Path.ChangeExtension(_file!, ".pending.json");

    /// <summary>Writes the note and drops the decided proposals. May throw IOException or UnauthorizedAccessException.</summary>
    public void Save(string text, IEnumerable<string> decidedIds)
    {
        if (_file is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, text);
        }
        Text = text;
        var decided = decidedIds.ToHashSet();
        if (_pending.RemoveAll(p => decided.Contains(p.Id)) > 0) PendingChanged?.Invoke();
        KeepPending();
    }

    /// <summary>Keeps <paramref name="text"/> as a suggestion from <paramref name="from"/>, unless the note or a pending
    /// suggestion already says it.</summary>
    internal void Propose(string text, string from)
    {
        text = text.Trim();
        if (text.Length == 0 || Text.Contains(text, StringComparison.OrdinalIgnoreCase)
            || _pending.Any(p => p.Text.Equals(text, StringComparison.OrdinalIgnoreCase))) return;
        _pending.Add(new(Guid.NewGuid().ToString("N"), text, from, DateTime.Now));
        KeepPending();
        PendingChanged?.Invoke();
    }

    void KeepPending()
    {
        if (_file is null) return;
        try { File.WriteAllText(PendingFile, JsonSerializer.Serialize(_pending)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // kept again at the next change
    }
}

/// <summary>An AI's suggestion for the standing context.</summary>
public sealed record ContextProposal(string Id, string Text, string From, DateTime At);
