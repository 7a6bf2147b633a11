using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SymposiumAI;

public sealed partial class Symposium
{
    readonly List<StepList> _stepLists = [];
    bool _refereeing, _boardAgain;

    /// <summary>The AI refereeing (not in the discussion, stays in the main room), or null.</summary>
    public Agent? Referee { get; private set; }

    /// <summary>The latest board; may remain after the referee is removed.</summary>
    public RefereeBoard? Board { get; private set; }

    /// <summary>The step lists the AIs have left in the chat.</summary>
    public IReadOnlyList<StepList> StepLists => _stepLists;

    /// <summary>Raised (on any thread) with true/false around asking the referee; with each new board; when step lists
    /// are added, ticked or cleared.</summary>
    public event Action<bool>? Refereeing;
    public event Action<RefereeBoard>? BoardMade;
    public event Action? StepListsChanged;

    /// <summary>The connector a referee is asked through: its quick model where it has one.</summary>
    public static Func<IAgentConnector, IAgentConnector> QuickOf { get; set; } = c => c is ApiConnector a ? a.Quick : c;

    /// <summary>Makes <paramref name="ai"/> the referee (null: none); it no longer takes turns.</summary>
    public void SetReferee(Agent? ai) => Referee = ai;

    /// <summary>Takes a board kept from earlier.</summary>
    public void UseBoard(RefereeBoard? board) => Board = board;

    /// <summary>Asks the referee for a new board; unless <paramref name="manual"/>, only when something was said since
    /// the last one. A failure is said in a note.</summary>
    public async Task UpdateBoardAsync(bool manual)
    {
        int upTo = _messages.Count;
        if (Referee is not { } r) return;
        if (_refereeing) { _boardAgain = true; return; }
        if (!manual && (upTo == 0 || Board is { } b && b.UpTo == upTo && b.Referee == r.Name)) return;
        _refereeing = true;
        Refereeing?.Invoke(true);
        try
        {
            var question = BoardQuestion(r, upTo);
            var reply = await Task.Run(() =>
            {
                AgentStream.Sink.Value = null;
                return QuickOf(r.Connector).AskAsync(question, Folder, AgentAccess.None, CancellationToken.None);
            });
            var json = Regex.Match(reply.Text, @"\{.*\}", RegexOptions.Singleline).Value;
            Board = RefereeBoard.FromJson(JsonNode.Parse(json, new() { PropertyNameCaseInsensitive = true }) as JsonObject
                ?? throw new JsonException(), upTo) with { Referee = r.Name, At = DateTime.Now, UpTo = upTo };
            BoardMade?.Invoke(Board);
        }
        catch (Exception e)
        {
            Note($"{r.Name} couldn't update the board: {(e is JsonException ? "its answer wasn't a board." : e.Message)}");
        }
        finally
        {
            _refereeing = false;
            Refereeing?.Invoke(false);
        }
        if (_boardAgain) { _boardAgain = false; await UpdateBoardAsync(false); }
    }

    string BoardQuestion(Agent r, int upTo)
    {
        var q = new StringBuilder($"You are {r.Name}, the referee of a discussion; you keep its board. Read the messages below")
            .Append(" (each headed \"### #N NAME (person|AI)\", N its number) and answer with one JSON object only, no other text:\n")
            .Append("{\"onTheTable\": \"what is discussed now\", \"positions\": [{\"who\": \"an AI\", \"text\": \"where it stands\", \"refs\": [N]}],")
            .Append(" \"agreed\": [{\"text\": \"…\", \"refs\": [N]}], \"disputed\": [{\"text\": \"…\", \"refs\": [N]}],")
            .Append($" \"waiting\": [{{\"question\": \"a decision waiting for {UserName}\", \"options\": [\"…\"], ")
            .Append("\"suggested\": \"the option most suggested, or empty\", \"refs\": [N]}]}\n")
            .Append("refs: the numbers of the messages a point rests on. Keep every text short.\n");
        for (int i = 0; i < upTo; i++)
            if (_messages[i] is { Kind: MessageKind.Human or MessageKind.Chat } m)
                q.Append($"\n### #{i} {m.Speaker} ({(m.Kind == MessageKind.Human ? "person" : "AI")})\n").Append(m.Text.Trim()).Append('\n');
        return q.ToString();
    }

    partial void BoardPrompt(Agent ai, string room, StringBuilder prompt) => prompt
        .Append("When you give someone steps to follow, mark them for the app: a line \"[STEPS for NAME] Title\" (NAME: whom they")
        .Append(" are for), then the steps as a numbered list (\"1. What to do\"), any text to paste in a fenced code block under")
        .Append(" its step, then a line \"[/STEPS]\".\n");

    partial void BoardReply(ChatMessage reply)
    {
        int n = _messages.LastIndexOf(reply), before = _stepLists.Count;
        foreach (Match b in Steps.Block.Matches(reply.Text))
            _stepLists.Add(new(Steps.TitleOf(b), b.Groups[1].Success ? b.Groups[1].Value.Trim() : UserName,
                Steps.Parse(b.Groups[3].Value), n, reply.Speaker));
        if (_stepLists.Count > before) StepListsChanged?.Invoke();
    }

    /// <summary>Ticks or unticks step <paramref name="index"/>.</summary>
    public void Tick(StepList list, int index)
    {
        if (list.Steps.ElementAtOrDefault(index) is not { } s) return;
        s.Done = !s.Done;
        StepListsChanged?.Invoke();
    }

    /// <summary>Posts the list, as it stands, at the bottom of the chat (a note starting 📋 is shown as Markdown).</summary>
    public void PostAgain(StepList list) => Note(Steps.Head(list.Title, list.For, UserName) + "\n" + string.Concat(list.Steps.Select((s, i) =>
        $"\n{i + 1}. {(s.Done ? $"~~{s.Do}~~ ✓" : s.Do)}" + (s.Copy.Length > 0 ? $"\n   ```\n   {s.Copy.Replace("\n", "\n   ")}\n   ```" : ""))));

    /// <summary>Takes the list off the board; its message stays.</summary>
    public void ClearSteps(StepList list)
    {
        if (_stepLists.Remove(list)) StepListsChanged?.Invoke();
    }

    partial void BoardFile(JsonObject file, bool saving)
    {
        if (saving) file["StepLists"] = JsonSerializer.SerializeToNode(_stepLists);
        else _stepLists.AddRange(file["StepLists"]?.Deserialize<List<StepList>>() ?? []);
    }
}

/// <summary>The referee's summary of the discussion. Refs are message numbers.</summary>
public sealed record RefereeBoard(
    string Referee, DateTime At, int UpTo, string OnTheTable,
    IReadOnlyList<RefereeBoard.Position> Positions,
    IReadOnlyList<RefereeBoard.Point> Agreed,
    IReadOnlyList<RefereeBoard.Point> Disputed,
    IReadOnlyList<RefereeBoard.Decision> Waiting)
{
    public sealed record Position(string Who, string Text, IReadOnlyList<int> Refs);
    public sealed record Point(string Text, IReadOnlyList<int> Refs);
    /// <summary>A question waiting for the user; Recommended indexes Options (out of range: none).</summary>
    public sealed record Decision(string Question, IReadOnlyList<string> Options, int Recommended, IReadOnlyList<int> Refs);

    /// <summary>The board as it is kept.</summary>
    public JsonNode ToJson() => JsonSerializer.SerializeToNode(this, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    /// <summary>A board read from JSON, as kept or as the referee writes it (keys in any case; refs as numbers or
    /// "#N"; the suggested option by index or by its text). Refs outside the discussion are dropped.</summary>
    public static RefereeBoard FromJson(JsonObject o, int upTo)
    {
        static string S(JsonNode? n) => (n as JsonValue)?.ToString().Trim() ?? "";
        static IEnumerable<JsonObject> Items(JsonNode? n) => (n as JsonArray ?? []).OfType<JsonObject>();
        List<int> Refs(JsonNode? n) => [.. (n as JsonArray ?? []).Select(r => int.TryParse(Regex.Match(S(r), @"\d+").Value, out var i) ? i : -1)
            .Where(i => i >= 0 && i < upTo).Distinct()];
        List<Point> Points(string key) => [.. Items(o[key]).Select(p => new Point(S(p["text"]), Refs(p["refs"]))).Where(p => p.Text.Length > 0)];
        DateTime.TryParse(S(o["at"]), null, System.Globalization.DateTimeStyles.RoundtripKind, out var at);
        return new(S(o["referee"]), at, int.TryParse(S(o["upTo"]), out var u) ? u : upTo, S(o["onTheTable"]),
            [.. Items(o["positions"]).Select(p => new Position(S(p["who"]), S(p["text"]), Refs(p["refs"])))],
            Points("agreed"), Points("disputed"),
            [.. Items(o["waiting"]).Select(d =>
            {
                List<string> options = [.. (d["options"] as JsonArray ?? []).Select(S).Where(x => x.Length > 0)];
                int pick = int.TryParse(S(d["recommended"]), out var i) ? i : options.IndexOf(S(d["suggested"]));
                return new Decision(S(d["question"]), options, pick, Refs(d["refs"]));
            })]);
    }
}

/// <summary>Numbered instructions an AI left in the chat, ticked off as the user goes.</summary>
public sealed class StepList(string title, string @for, IReadOnlyList<StepList.Step> steps, int source, string by)
{
    public sealed class Step(string @do, string copy)
    {
        [JsonInclude] public bool Done { get; internal set; }
        /// <summary>The instruction.</summary>
        public string Do { get; } = @do;
        /// <summary>Text for the Copy button; empty: none.</summary>
        public string Copy { get; } = copy;
    }

    public string Title { get; } = title;
    /// <summary>Whom it is for.</summary>
    public string For { get; } = @for;
    public IReadOnlyList<Step> Steps { get; } = steps;
    /// <summary>Number of the message it came from; negative: none.</summary>
    public int Source { get; } = source;
    /// <summary>The author AI's name, or empty.</summary>
    public string By { get; } = by;
    public int DoneCount => Steps.Count(s => s.Done);
    public bool AllDone => Steps.Count > 0 && Steps.All(s => s.Done);
}

/// <summary>Step-list markup in AI replies: a line "[STEPS for NAME] Title", a numbered list (text to paste in a fenced
/// block under its step), a line "[/STEPS]".</summary>
public static class Steps
{
    const string Tag = @"^[ \t]*\[STEPS(?:[ \t]+for[ \t]+([^\]\n]+))?[ \t]*\][ \t]*([^\n]*?)[ \t]*$";
    const RegexOptions Lines = RegexOptions.Multiline | RegexOptions.IgnoreCase;
    static readonly Regex Open = new(Tag, Lines), Close = new(@"^[ \t]*\[/STEPS\][ \t]*$\n?", Lines),
        Item = new(@"^\s{0,3}\d+[.)]\s+(.*)$"), Fence = new(@"^([ \t]*)(```|~~~)");

    /// <summary>A whole list: group 1 whom for, 2 the title, 3 the steps.</summary>
    internal static readonly Regex Block = new(Tag + @"\n(.*?)^[ \t]*\[/STEPS\]", Lines | RegexOptions.Singleline);

    internal static string TitleOf(Match m) => m.Groups[2].Value.Trim() is { Length: > 0 } t ? t : "Steps";

    /// <summary>The list's heading in the chat: "for NAME" only when it is for someone else.</summary>
    internal static string Head(string title, string @for, string userName) =>
        $"📋 **{title}**" + (@for.Length > 0 && !@for.Equals(userName, StringComparison.OrdinalIgnoreCase) ? $" · for {@for}" : "");

    /// <summary>A reply as Markdown for this user's chat: step-list markup becomes a readable list.</summary>
    public static string ForChat(string text, string userName) => Close.Replace(Open.Replace(text, m =>
        Head(TitleOf(m), m.Groups[1].Value.Trim(), userName) + "\n"), "");

    /// <summary>The steps of a list's body: each numbered line, the lines under it joined to it, a fenced block the text
    /// to copy.</summary>
    internal static List<StepList.Step> Parse(string body)
    {
        var steps = new List<(StringBuilder Do, StringBuilder Copy)>();
        string? fence = null;
        int indent = 0;
        foreach (var line in body.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (Fence.Match(line) is { Success: true } f && (fence is null || f.Groups[2].Value == fence))
                (fence, indent) = (fence is null ? f.Groups[2].Value : null, f.Groups[1].Length);
            else if (fence is not null)
                steps.LastOrDefault().Copy?.Append(steps[^1].Copy.Length > 0 ? "\n" : "").Append(line[Math.Min(indent, line.Length - line.TrimStart().Length)..]);
            else if (Item.Match(line) is { Success: true } i) steps.Add((new(i.Groups[1].Value.Trim()), new()));
            else if (steps.Count > 0 && line.Trim().Length > 0) steps[^1].Do.Append(' ').Append(line.Trim());
        }
        return [.. steps.Select(s => new StepList.Step(s.Do.ToString().TrimEnd(':', ' '), s.Copy.ToString()))];
    }
}
