using System.Text.Json;
using SymposiumAI;
using SymposiumAI.Analysis;

namespace AltaLix;

// Analyses: the open discussion runs them; they are kept beside it in AppData.Folder/analyses/<title>.json.
public static partial class Engine
{
    static string AnalysesFolder => Path.Combine(AppData.Folder, "analyses");

    // The model an analyzer is asked on, so a plan can be priced: none on a subscription. Start sets it once.
    static void StartAnalyses() => SymposiumAI.Symposium.ModelOfJudge = a => Connection(a) is { OnSubscription: false } c ? c.Api.Model : null;

    /// <summary>Runs and stores an Analysis; it then appears in Symposium.Analyses.</summary>
    public static async Task<AnalysisResult> RunAnalysisAsync(Agent judge, AnalysisRequest request, AnalysisResult? rerunOf,
        IReadOnlyCollection<string>? roomIds, CancellationToken cancel)
    {
        var result = await Symposium.RunAnalysisAsync(judge, request, rerunOf, roomIds, AppData.Folder, cancel);
        SaveAnalyses();
        return result;
    }

    static string AnalysesFile(string discussion) => Path.Combine(AnalysesFolder, Path.GetFileNameWithoutExtension(discussion) + ".json");

    /// <summary>Writes the open discussion's Analyses beside it. Before its first save they stay in memory (an Analysis
    /// needs two answers, by when the discussion has been saved).</summary>
    internal static void SaveAnalyses()
    {
        if (File is null || Symposium.Analyses.Count == 0) return;
        try
        {
            Directory.CreateDirectory(AnalysesFolder);
            System.IO.File.WriteAllText(AnalysesFile(File), JsonSerializer.Serialize(Symposium.Analyses));
        }
        // They stay in memory; the next save tries again.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Gives a discussion just opened from <paramref name="file"/> the Analyses kept with it.</summary>
    internal static void LoadAnalyses(Symposium symposium, string? file)
    {
        if (file is null || !System.IO.File.Exists(AnalysesFile(file))) return;
        try { symposium.UseAnalyses(JsonSerializer.Deserialize<List<AnalysisResult>>(System.IO.File.ReadAllText(AnalysesFile(file))) ?? []); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }
}
