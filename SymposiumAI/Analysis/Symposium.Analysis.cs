using SymposiumAI.Analysis;

namespace SymposiumAI;

public sealed partial class Symposium
{
    readonly List<AnalysisResult> _analyses = [];

    /// <summary>The Analyses of this discussion, oldest first.</summary>
    public IReadOnlyList<AnalysisResult> Analyses => _analyses.AsReadOnly();

    /// <summary>Room ids an Analysis reads by default.</summary>
    public IEnumerable<string> DefaultAnalysisRooms() => throw new NotImplementedException();

    /// <summary>Names of those rooms where the AIs saw each other's answers.</summary>
    public IReadOnlyList<string> RoomsWhereAisSawEachOther(IEnumerable<string> roomIds) => throw new NotImplementedException();

    /// <summary>What an Analysis would read and cost; null: nothing to analyse. roomIds null: the default rooms.</summary>
    public AnalysisPlan? PlanAnalysis(Agent judge, AnalysisRequest request, IReadOnlyCollection<string>? roomIds) =>
        throw new NotImplementedException();

    /// <summary>Posts an Analysis into a room as a message.</summary>
    public void ShareInto(string roomId, AnalysisResult result) => throw new NotImplementedException();
}
