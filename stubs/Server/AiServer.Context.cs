// Stand-in for the AI companies' servers, continued: the standing context. A discussion prompt that carries the app's
// context notes and its suggestion convention ("[context: …]") is answered as usual, bearing the notes in mind, and with a
// suggestion when the person's latest message states something lasting about themselves that the notes lack.
using System.Text.RegularExpressions;

namespace Stubs.Server;

public sealed partial class AiServer
{
    /// <summary>
    /// What the discussion's usual reply gains: " Bearing in mind “NOTE”, then “NOTE”." (each note sent, in order) and a
    /// "[context: STATEMENT]" line for each "I am/I'm/I run/I work/I live/I own…" statement of the latest message that no
    /// note contains; "" when the prompt has no such convention or there is nothing to add.
    /// </summary>
    static string Context(string prompt)
    {
        if (!prompt.Contains("[context: ")) return "";
        var notes = Regex.Matches(prompt, "^(?:Standing context|This discussion's context)[^\n]*:\n\"\"\"\n(.*?)\n\"\"\"$",
            RegexOptions.Multiline | RegexOptions.Singleline).Select(m => m.Groups[1].Value).ToList();
        var asked = LastPerson(prompt)?.Groups[2].Value ?? "";
        var said = Regex.Matches(asked, @"\bI(?:'m|’m| am| run| work| live| own| manage| lead| teach)\b[^.!?\n]*")
            .Select(m => m.Value.Trim() + ".").Where(s => !notes.Any(n => n.Contains(s.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))).ToList();
        var bearing = notes.Count > 0 ? $" Bearing in mind {string.Join(", then ", notes.Select(n => $"“{Gist(n)}”"))}." : "";
        return bearing + string.Concat(said.Select(s => $"\n\n[context: {s}]"));
    }
}
