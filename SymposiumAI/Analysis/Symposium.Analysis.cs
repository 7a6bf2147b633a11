using System.Text;
using System.Text.RegularExpressions;
using SymposiumAI.Analysis;

namespace SymposiumAI;

public sealed partial class Symposium
{
    readonly List<AnalysisResult> _analyses = [];

    /// <summary>The Analyses of this discussion, oldest first.</summary>
    public IReadOnlyList<AnalysisResult> Analyses => _analyses.AsReadOnly();

    /// <summary>Takes the Analyses kept with this discussion, when it is opened.</summary>
    public void UseAnalyses(IEnumerable<AnalysisResult> kept)
    {
        _analyses.Clear();
        _analyses.AddRange(kept);
    }

    /// <summary>The model id an analyzer is asked on, to price a plan; null: no list price applies (e.g. a subscription).</summary>
    public static Func<Agent, string?> ModelOfJudge { get; set; } = a => (a.Connector as ApiConnector)?.Model;

    /// <summary>Room ids an Analysis reads by default: the rooms the latest question went to (with "Send to each
    /// room", every room whose latest question is that text); the current room before anything was asked.</summary>
    public IEnumerable<string> DefaultAnalysisRooms()
    {
        var asked = _messages.Where(m => m.Kind == MessageKind.Human).GroupBy(m => m.Room).Select(g => g.Last()).ToList();
        if (asked.Count == 0) return [CurrentRoom];
        var latest = _messages.Last(m => m.Kind == MessageKind.Human).Text;
        return asked.Where(m => m.Text == latest).Select(m => m.Room).ToList();
    }

    /// <summary>Names of those rooms where the AIs saw each other's answers: two or more AIs answered there.</summary>
    public IReadOnlyList<string> RoomsWhereAisSawEachOther(IEnumerable<string> roomIds) =>
        roomIds.Select(GetRoom).OfType<Room>().Where(r => Speakers(_messages.Where(m => m.Room == r.Id && m.Kind == MessageKind.Chat)) > 1)
            .Select(r => r.Name).ToList();

    static int Speakers(IEnumerable<ChatMessage> answers) => answers.Select(a => a.Speaker).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>What an Analysis would read and cost; null: nothing to analyse. roomIds null: the default rooms.</summary>
    public AnalysisPlan? PlanAnalysis(Agent judge, AnalysisRequest request, IReadOnlyCollection<string>? roomIds)
    {
        if (Read(request.Scope, roomIds) is not ({ } snapshot, { } messages)) return null;
        int tokens = Prompt(snapshot, messages, request).Text.Length / 4;
        var recommended = tokens switch
        {
            < 2_000 => AnalysisDepth.Quick, < 8_000 => AnalysisDepth.Standard, < 30_000 => AnalysisDepth.Deep, _ => AnalysisDepth.Exhaustive,
        };
        int ceiling = Ceiling(request.Depth);
        decimal? cost = Price(ModelOfJudge(judge)) is var (input, output) ? (tokens * input + ceiling * output) / 1_000_000m : null;
        return new(recommended, request.Depth, snapshot, tokens, ceiling, cost,
            recommended == AnalysisDepth.Exhaustive && request.Depth != AnalysisDepth.Exhaustive,
            snapshot.Answers.Any(a => string.Equals(a.Speaker, judge.Name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Asks the analyzer, reads its verdict and keeps the result in <see cref="Analyses"/>. Failures the user can act
    /// on are InvalidOperationException; cancelling ends it with OperationCanceledException.</summary>
    public async Task<AnalysisResult> RunAnalysisAsync(Agent judge, AnalysisRequest request, AnalysisResult? rerunOf,
        IReadOnlyCollection<string>? roomIds, string folder, CancellationToken cancel)
    {
        if (Read(request.Scope, roomIds) is not ({ } snapshot, { } messages))
            throw new InvalidOperationException("There aren't two answers to compare in those rooms yet. Ask something first, or pick other rooms.");
        var (prompt, names) = Prompt(snapshot, messages, request);
        string reply;
        try { reply = (await judge.Connector.AskAsync(prompt, folder, AgentAccess.None, cancel)).Text; }
        catch (Exception) when (cancel.IsCancellationRequested) { throw new OperationCanceledException(cancel); }
        catch (AgentException e) { throw new InvalidOperationException(e.Message, e); }

        // Each "AI n" the analyzer wrote is the name it stood for.
        string Back(string s) => Regex.Replace(s.Trim(), @"\bAI (\d+)\b",
            m => int.TryParse(m.Groups[1].Value, out var n) && n >= 1 && n <= names.Count ? names[n - 1] : m.Value);
        string? verdict = null, strongest = null;
        var points = new List<string>();
        foreach (Match m in VerdictLine.Matches(reply))
        {
            var value = Back(m.Groups[2].Value);
            switch (m.Groups[1].Value.ToUpperInvariant())
            {
                case "VERDICT": verdict ??= value; break;
                case "STRONGEST": strongest ??= value.TrimEnd('.'); break;
                case var kind: points.Add(kind[0] + kind[1..].ToLowerInvariant() + ": " + value); break;
            }
        }
        if (verdict is null)
            throw new InvalidOperationException($"{judge.Name}'s answer didn't follow the Analysis format, so it couldn't be read. Run it again, or pick another analyzer.");
        if (strongest is not null && strongest.StartsWith("none", StringComparison.OrdinalIgnoreCase)) strongest = null;
        var result = new AnalysisResult(Guid.NewGuid().ToString("N"), DateTime.Now, request, judge.Name, rerunOf?.Id,
            verdict, strongest, points, snapshot.Answers.Count);
        _analyses.Add(result);
        return result;
    }

    /// <summary>One line of the verdict format, Markdown emphasis allowed: "VERDICT: …", "**AGREE:** …".</summary>
    static readonly Regex VerdictLine = new(@"^[\s*_#>-]*(VERDICT|STRONGEST|AGREE|DIFFER)[*_]*\s*:[*_\s]*(.+?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>Posts an Analysis into a room as a message (a shared card: Markdown after 📋).</summary>
    public void ShareInto(string roomId, AnalysisResult result)
        => Note("📋 **Analysis** · " + AnalysisText.Format(result), OpenRoom(roomId).Id);

    /// <summary>The answers to read and every message that goes into the prompt; null when fewer than two answers.
    /// FirstAnswers: in each room, the latest question and each AI's first answer to it.</summary>
    (AnalysisSnapshot, List<ChatMessage>)? Read(AnalysisScope scope, IReadOnlyCollection<string>? roomIds)
    {
        var rooms = (roomIds ?? DefaultAnalysisRooms()).ToHashSet();
        var read = new List<ChatMessage>();
        bool saw = false;
        foreach (var room in rooms)
        {
            var said = _messages.Where(m => m.Room == room && m.Kind is MessageKind.Human or MessageKind.Chat).ToList();
            if (scope == AnalysisScope.FirstAnswers)
            {
                var after = said.Skip(Math.Max(0, said.FindLastIndex(m => m.Kind == MessageKind.Human))).ToList();
                said = after.Where(m => m.Kind == MessageKind.Human || after.First(f => f.Kind == MessageKind.Chat && f.Speaker == m.Speaker) == m).ToList();
            }
            saw |= Speakers(said.Where(m => m.Kind == MessageKind.Chat)) > 1;
            read.AddRange(said);
        }
        read = [.. _messages.Where(read.ToHashSet().Contains)];
        var answers = read.Where(m => m.Kind == MessageKind.Chat).ToList();
        return answers.Count < 2 ? null : (new AnalysisSnapshot(saw, answers), read);
    }

    static int Ceiling(AnalysisDepth depth) => depth switch
    {
        AnalysisDepth.Quick => 600, AnalysisDepth.Standard => 1_500, AnalysisDepth.Deep => 3_000, _ => 8_000,
    };

    /// <summary>The question for the analyzer, and (names hidden) the real name behind each "AI n".</summary>
    static (string Text, List<string> Names) Prompt(AnalysisSnapshot snapshot, List<ChatMessage> read, AnalysisRequest q)
    {
        var ais = snapshot.Answers.Select(a => a.Speaker).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string Hide(string text) => !q.HideNames ? text
            : ais.Select((n, i) => (n, i)).Aggregate(text, (t, a) => Regex.Replace(t, $@"\b{Regex.Escape(a.n)}\b", $"AI {a.i + 1}", RegexOptions.IgnoreCase));
        var text = new StringBuilder($"ZenrilioAI Analysis: {q.Type.Name}. {q.Type.Description}\n\n");
        text.Append($"Below are {snapshot.Answers.Count} answers from {ais.Count} AIs")
            .Append(q.HideNames ? ", named AI 1, AI 2… so that you judge the answers, not who gave them. " : ". ")
            .Append(snapshot.AnswersSawEachOther ? "Some answered in the same room and saw the earlier answers there."
                : "They answered separately and didn't see each other's answers.")
            .Append("\n\n").Append(q.Depth switch
            {
                AnalysisDepth.Quick => "Read quickly and give only the main points.",
                AnalysisDepth.Standard => "Read carefully and cover the main points.",
                AnalysisDepth.Deep => "Read closely, checking each claim against the other answers.",
                _ => "Go through every answer in full and leave nothing out.",
            })
            .Append($" Keep your reply under about {Ceiling(q.Depth) * 3 / 4:N0} words.\n\n")
            .Append("Reply in exactly this format, one item per line, and nothing else:\n")
            .Append("VERDICT: your conclusion in one sentence\n")
            .Append("STRONGEST: the name of the answer that holds up best, as named below, or none\n")
            .Append("AGREE: a point the answers share, naming who (one line each, as many as needed)\n")
            .Append("DIFFER: a point where they differ, naming who (one line each, as many as needed)\n");
        foreach (var m in read)
            text.Append(m.Kind == MessageKind.Human ? $"\n=== {m.Speaker} asked ===\n" : $"\n=== {Hide(m.Speaker)} answered ===\n")
                .Append(Hide(m.Text)).Append('\n');
        return (text.ToString(), q.HideNames ? ais : []);
    }

    /// <summary>List prices in USD per million tokens (input, output), by model id prefix; the longest prefix wins.</summary>
    static readonly (string Model, decimal In, decimal Out)[] Prices =
    [
        ("claude-opus-4", 15m, 75m), ("claude-sonnet-4", 3m, 15m), ("claude-haiku-4", 1m, 5m),
        ("gpt-5", 1.25m, 10m), ("gpt-5-mini", 0.25m, 2m), ("gpt-5-nano", 0.05m, 0.4m),
        ("gemini-2.5-pro", 1.25m, 10m), ("gemini-2.5-flash", 0.3m, 2.5m), ("gemini-2.5-flash-lite", 0.1m, 0.4m),
        ("grok-4", 3m, 15m), ("grok-4-fast", 0.2m, 0.5m),
    ];

    static (decimal In, decimal Out)? Price(string? model) =>
        model is null ? null : Prices.Where(p => model.StartsWith(p.Model, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Model.Length).Select(p => ((decimal, decimal)?)(p.In, p.Out)).FirstOrDefault();
}
