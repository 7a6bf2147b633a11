// Stand-in for the AI companies' servers, continued: the standing context. A discussion prompt that carries the app's
// context notes and its suggestion convention ("[context: …]") is answered as usual, bearing the notes in mind, and with a
// suggestion when the person's latest message states something lasting about themselves that the notes lack.
using System.Text.RegularExpressions;

namespace Stubs.Server;

public sealed partial class AiServer
{
    /// <summary>
    /// The discussion's usual reply plus " Bearing in mind “NOTE”, then “NOTE”." (each note sent, in order) and a
    /// "[context: STATEMENT]" line for each "I am/I'm/I run/I work/I live/I own…" statement of the latest message that no
    /// note contains (before any closing @NAME); null when the prompt has no such convention or there is nothing to add.
    /// </summary>
    static string? Context(string ai, string model, string system, IReadOnlyList<(string Role, string Text)> messages)
    {
        var prompt = Asked(messages);
        if (!prompt.Contains("[context: ") || Discussion(ai, model, system, messages) is not { } reply || reply == "Nothing to add.") return null;
        var notes = Regex.Matches(prompt, "^(?:Standing context|This discussion's context)[^\n]*:\n\"\"\"\n(.*?)\n\"\"\"$",
            RegexOptions.Multiline | RegexOptions.Singleline).Select(m => m.Groups[1].Value).ToList();
        var asked = LastPerson(prompt)?.Groups[2].Value ?? "";
        var said = Regex.Matches(asked, @"\bI(?:'m|’m| am| run| work| live| own| manage| lead| teach)\b[^.!?\n]*")
            .Select(m => m.Value.Trim() + ".").Where(s => !notes.Any(n => n.Contains(s.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))).ToList();
        if (notes.Count == 0 && said.Count == 0) return null;
        var tail = Regex.Match(reply, @"\n\n@[\w-]+$");
        int cut = tail.Success ? tail.Index : reply.Length;
        var bearing = notes.Count > 0 ? $" Bearing in mind {string.Join(", then ", notes.Select(n => $"“{Gist(n)}”"))}." : "";
        return reply[..cut] + bearing + string.Concat(said.Select(s => $"\n\n[context: {s}]")) + reply[cut..];
    }
}
