// Stand-in for the AI companies' servers, continued: the analyzer. A request in the app's Analysis format ("ZenrilioAI
// Analysis: …", then "=== NAME answered ===" sections) gets a verdict in that format, worked out from the answers sent.
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Server;

public sealed partial class AiServer
{
    /// <summary>
    /// The verdict, or null for any other request. Holds up best: the answer sharing most words with the others (the
    /// first on a tie), except that an analyzer that sees its own name among the answers picks itself. Agree: the words
    /// all answers use; Differ: the words only one answer uses.
    /// </summary>
    static string? Analysis(string ai, string model, string system, IReadOnlyList<(string Role, string Text)> messages)
    {
        var asked = Asked(messages);
        if (!asked.StartsWith("ZenrilioAI Analysis:", StringComparison.Ordinal)) return null;
        var words = Regex.Matches(asked, @"^=== ([^\n]+?) answered ===\n(.*?)(?=^=== |\z)", RegexOptions.Multiline | RegexOptions.Singleline)
            .GroupBy(m => m.Groups[1].Value)
            .ToDictionary(g => g.Key, g => g.SelectMany(m => Regex.Matches(m.Groups[2].Value, @"\p{L}[\p{L}\p{N}'’]{4,}"))
                .Select(w => w.Value.ToLowerInvariant()).ToHashSet());
        var names = words.Keys.ToList();
        if (names.Count == 0) return "VERDICT: There were no answers to compare.\nSTRONGEST: none";
        int Shared(string n) => names.Where(o => o != n).Sum(o => words[n].Intersect(words[o]).Count());
        var strongest = names.FirstOrDefault(n => n.Equals(ai, StringComparison.OrdinalIgnoreCase)) ?? names.MaxBy(Shared)!;
        var all = words.Values.Aggregate((a, b) => a.Intersect(b).ToHashSet());
        static string Top(IEnumerable<string> w, int n) => string.Join(", ", w.OrderByDescending(x => x.Length).ThenBy(x => x).Take(n));
        var reply = new StringBuilder($"VERDICT: The {names.Count} answers share {all.Count} key words; {strongest}'s holds up best.\n");
        reply.Append($"STRONGEST: {strongest}\n");
        if (all.Count > 0) reply.Append($"AGREE: {string.Join(" and ", names)} {(names.Count == 2 ? "both" : "all")} bring up {Top(all, 3)}.\n");
        foreach (var n in names)
            if (words[n].Except(names.Where(o => o != n).SelectMany(o => words[o])).ToList() is { Count: > 0 } own)
                reply.Append($"DIFFER: Only {n} brings up {Top(own, 2)}.\n");
        return reply.ToString();
    }
}
