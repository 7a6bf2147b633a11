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

/// <summary>What an Analysis would read.</summary>
public sealed record AnalysisSnapshot(bool AnswersSawEachOther, IReadOnlyCollection<ChatMessage> Answers);

public sealed record AnalysisPlan(
    AnalysisDepth Recommended, AnalysisDepth Depth, AnalysisSnapshot Snapshot, int EstimatedInputTokens,
    int OutputCeiling, decimal? EstimatedCostUsd, bool SuggestExhaustive, bool JudgeTookPart);

/// <summary>A finished Analysis. RerunOf: the Id of the result it re-ran.</summary>
public sealed class AnalysisResult(string id, DateTime at, AnalysisRequest request, string judge, string? rerunOf, string verdict)
{
    public string Id { get; } = id;
    public DateTime At { get; } = at;
    public AnalysisRequest Request { get; } = request;
    public string Judge { get; } = judge;
    public string? RerunOf { get; } = rerunOf;
    public string Verdict { get; } = verdict;

    /// <summary>Whether this result reached a different verdict from <paramref name="other"/>.</summary>
    public bool DisagreesWith(AnalysisResult other) => throw new NotImplementedException();
}

public static class AnalysisText
{
    public static string Format(AnalysisResult result) => throw new NotImplementedException();
    public static string Disagreement(AnalysisResult earlier, AnalysisResult later) => throw new NotImplementedException();
}
