namespace SymposiumAI;

public sealed partial class Symposium
{
    /// <summary>This device's standing context; null: there is none.</summary>
    public StandingContext? Context { get; }

    /// <summary>This discussion's own note; null until the first message is sent.</summary>
    public StandingContext? DiscussionContext { get; internal set; }
}

/// <summary>A note sent to the AIs with every message, kept in a file.</summary>
public sealed class StandingContext
{
    readonly string _file;
    readonly List<ContextProposal> _pending = [];

    public StandingContext(string file)
    {
        _file = file;
        Text = File.Exists(file) ? File.ReadAllText(file) : "";
    }

    public string Text { get; private set; }

    /// <summary>Suggestions from AIs waiting for a decision.</summary>
    public IReadOnlyList<ContextProposal> Pending => _pending;

    /// <summary>Writes the note and drops the decided proposals. May throw IOException or UnauthorizedAccessException.</summary>
    public void Save(string text, IEnumerable<string> decidedIds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, text);
        Text = text;
        var decided = decidedIds.ToHashSet();
        _pending.RemoveAll(p => decided.Contains(p.Id));
    }
}

/// <summary>An AI's suggestion for the standing context.</summary>
public sealed record ContextProposal(string Id, string Text, string From, DateTime At);
