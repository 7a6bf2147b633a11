// Stand-in for the AI companies' servers, continued: the referee's board and step lists, made from the request.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Stubs.Server;

public sealed partial class AiServer
{
    /// <summary>
    /// A board request (the app's referee prompt, messages headed "### #N NAME (person|AI)"): the board's JSON with on the
    /// table the latest person's message, each AI's position its last answer, and waiting the people's questions (latest
    /// first, three at most), their options the words joined by "or", suggested the one most later answers mention in their
    /// own words (not in the “quoted” question). Such an option named by every AI that answered after it is agreed; named by
    /// some of them only, disputed.
    /// A discussion prompt with the step-list convention whose latest message asks for steps after a colon: the usual reply
    /// and a list, one step per part after the colon (split at commas, semicolons, "then"; `quoted` text is to copy).
    /// </summary>
    static string? Board(string ai, string model, string system, IReadOnlyList<(string Role, string Text)> messages)
    {
        var prompt = Asked(messages);
        const RegexOptions Ms = RegexOptions.Multiline | RegexOptions.Singleline;
        if (prompt.Contains("the referee of a discussion") && prompt.Contains("answer with one JSON object only"))
        {
            var said = Regex.Matches(prompt, @"^### #(\d+) (.+?) \((person|AI)\)\n(.*?)(?=^### #|\z)", Ms)
                .Select(m => (N: int.Parse(m.Groups[1].Value), Who: m.Groups[2].Value, Ai: m.Groups[3].Value == "AI", Text: m.Groups[4].Value.Trim())).ToList();
            List<(string Text, int[] Refs, bool All)> points = [];
            var people = said.Where(e => !e.Ai).Reverse().ToList();
            var waiting = people.SelectMany(p => Regex.Matches(p.Text, @"[^.!?\n]+\?").Select(q => (p.N, Q: q.Value.Trim()))).Take(3).Select(q =>
            {
                var or = Regex.Match(q.Q, @"([\w+#.-]+)(?:,?\s+or\s+([\w+#.-]+))+");
                List<string> options = or.Success ? [or.Groups[1].Value, .. or.Groups[2].Captures.Select(c => c.Value)] : [];
                // The later answers in their own words: the “quoted” question left out.
                var later = said.Where(e => e.Ai && e.N > q.N).Select(e => e with { Text = Regex.Replace(e.Text, "“[^”]*”", "") }).ToList();
                int Mentions(string o) => later.Count(e => e.Text.Contains(o, StringComparison.OrdinalIgnoreCase));
                foreach (var o in options.Where(o => Mentions(o) > 0))
                {
                    var by = later.Where(e => e.Text.Contains(o, StringComparison.OrdinalIgnoreCase)).ToList();
                    var who = by.Select(e => e.Who).Distinct().ToList();
                    var all = later.All(e => who.Contains(e.Who));
                    points.Add(($"{o}: {(all ? "every AI" : string.Join(", ", who) + " only")}", [.. by.Select(e => e.N)], all));
                }
                return new { question = q.Q, options, suggested = options.Where(o => Mentions(o) > 0).MaxBy(Mentions) ?? "",
                    refs = (int[])[q.N, .. later.Where(e => options.Any(o => e.Text.Contains(o, StringComparison.OrdinalIgnoreCase))).Select(e => e.N)] };
            }).ToList();
            return JsonSerializer.Serialize(new
            {
                onTheTable = people.Count > 0 ? Gist(people[0].Text) : "Nothing yet.",
                positions = said.Where(e => e.Ai).GroupBy(e => e.Who).Select(g => new { who = g.Key, text = Gist(g.Last().Text), refs = new[] { g.Last().N } }),
                agreed = points.Where(p => p.All).Select(p => new { text = p.Text, refs = p.Refs }),
                disputed = points.Where(p => !p.All).Select(p => new { text = p.Text, refs = p.Refs }), waiting,
            }, Json);
        }
        var last = LastPerson(prompt);
        var asked = last?.Groups[2].Value.Trim() ?? "";
        int colon = asked.IndexOf(':');
        List<string> parts = colon < 0 ? [] : [.. Regex.Split(asked[(colon + 1)..], @"[,;]\s*(?:and\s+)?(?:then\s+)?|\s+then\s+")
            .Select(p => p.Trim(' ', '.', '\n')).Where(p => p.Length > 0)];
        if (!prompt.Contains("[STEPS for NAME]") || !Regex.IsMatch(asked, @"\bsteps?\b", RegexOptions.IgnoreCase) || parts.Count == 0) return null;
        var title = Regex.Replace(colon > 0 ? asked[..colon] : asked, @"^.*?\bsteps?\b\s*(?:to|for)?\s*", "", RegexOptions.IgnoreCase).Trim();
        static string Cap(string t) => t.Length > 0 ? char.ToUpper(t[0]) + t[1..] : t;
        var list = string.Concat(parts.Select((p, i) =>
            $"{i + 1}. {Cap(p.Replace("`", ""))}" + (Regex.Match(p, "`([^`]+)`") is { Success: true } c ? $":\n   ```\n   {c.Groups[1].Value}\n   ```\n" : "\n")));
        return $"{Discussion(ai, model, system, messages)}\n\n[STEPS for {last!.Groups[1].Value}] {(title.Length > 0 ? Cap(title) : "Steps")}\n{list}[/STEPS]";
    }
}
