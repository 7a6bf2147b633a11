using SymposiumAI;
using SymposiumAI.Analysis;

namespace AltaLix;

public static partial class Engine
{
    /// <summary>Runs and stores an Analysis; it then appears in Symposium.Analyses.</summary>
    public static Task<AnalysisResult> RunAnalysisAsync(Agent judge, AnalysisRequest request, AnalysisResult? rerunOf,
        IReadOnlyCollection<string>? roomIds, CancellationToken cancel) => throw new NotImplementedException();
}
