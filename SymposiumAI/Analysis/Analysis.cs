using System.Text;

namespace SymposiumAI.Analysis;

/// <summary>A kind of Analysis.</summary>
public sealed record AnalysisType(string Name, string Description);

public static class AnalysisTypes
{
    /// <summary>In picker order; the first is the default.</summary>
    public static IReadOnlyList<AnalysisType> All { get; } =
    [
        new("Agreement", "Where the AIs agree, where they differ, and how firmly each holds its view."),
        new("Best answer", "Which answer serves the question best, and why."),
        new("Fact check", "Claims in the answers that look wrong, unsupported or contradict each other."),
        new("Blind spots", "What the question needed that none of the answers covered."),
    ];
}

public enum AnalysisScope { FirstAnswers, WholeDiscussion }

/// <summary>How deeply the analyzer reads, shallowest first.</summary>
public enum AnalysisDepth { Quick, Standard, Deep, Exhaustive }

public sealed record AnalysisRequest(AnalysisType Type, AnalysisScope Scope, AnalysisDepth Depth, bool HideNames);

/// <summary>What an Analysis would read: the AIs' answers (the questions go with them into the prompt).</summary>
public sealed record AnalysisSnapshot(bool AnswersSawEachOther, IReadOnlyCollection<ChatMessage> Answers);

public sealed record AnalysisPlan(
    AnalysisDepth Recommended, AnalysisDepth Depth, AnalysisSnapshot Snapshot, int EstimatedInputTokens,
    int OutputCeiling, decimal? EstimatedCostUsd, bool SuggestExhaustive, bool JudgeTookPart);

/// <summary>
/// A finished Analysis, with the AIs' real names in it. RerunOf: the Id of the result it re-ran. Strongest: the AI whose
/// answer the analyzer found held up best (null: none). Points: "Agree: …" / "Differ: …" findings.
/// </summary>
public sealed class AnalysisResult(string id, DateTime at, AnalysisRequest request, string judge, string? rerunOf,
    string verdict, string? strongest, IReadOnlyList<string> points, int answers)
{
    public string Id { get; } = id;
    public DateTime At { get; } = at;
    public AnalysisRequest Request { get; } = request;
    public string Judge { get; } = judge;
    public string? RerunOf { get; } = rerunOf;
    public string Verdict { get; } = verdict;
    public string? Strongest { get; } = strongest;
    public IReadOnlyList<string> Points { get; } = points;
    /// <summary>How many answers it read.</summary>
    public int Answers { get; } = answers;

    /// <summary>Whether this result reached a different verdict from <paramref name="other"/>: another answer held up best.</summary>
    public bool DisagreesWith(AnalysisResult other) =>
        !string.Equals(Strongest ?? "", other.Strongest ?? "", StringComparison.OrdinalIgnoreCase);
}

public static class AnalysisText
{
    /// <summary>The result as text; also Markdown when shared into a room.</summary>
    public static string Format(AnalysisResult r)
    {
        var text = new StringBuilder($"{r.Request.Type.Name} by {r.Judge}, {r.At:d MMM HH:mm} ({r.Answers} answers read"
            + (r.Request.HideNames ? ", names hidden" : "") + ")\n\n" + r.Verdict);
        text.Append("\n\nHolds up best: ").Append(r.Strongest ?? "no answer stands out");
        if (r.Points.Count > 0) text.Append('\n');
        foreach (var p in r.Points) text.Append("\n- ").Append(p);
        return text.ToString();
    }

    /// <summary>A rerun that reached another verdict: what changed first, then the new result and the earlier verdict.</summary>
    public static string Disagreement(AnalysisResult earlier, AnalysisResult later) =>
        $"This run disagrees with the earlier one: {earlier.Judge} found {earlier.Strongest ?? "no answer"} held up best, "
        + $"{later.Judge} now finds {later.Strongest ?? "no answer"} does. Read both before relying on either.\n\n"
        + Format(later) + $"\n\nEarlier ({earlier.At:d MMM HH:mm}): {earlier.Verdict}";
}
