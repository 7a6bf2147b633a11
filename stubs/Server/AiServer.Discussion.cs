// Stand-in for the AI companies' servers, continued: the discussion. A prompt in the app's discussion format (entries
// headed "### NAME (person)", "### NAME (AI)" or "### Note") is answered on the latest person's message alone, with the
// app's two conventions followed by simple rules worked out from the prompt.
using System.Text.RegularExpressions;

namespace Stubs.Server;

public sealed partial class AiServer
{
    /// <summary>
    /// The reply to a discussion prompt, or null for any other request. "Nothing to add." when the prompt asks for it and
    /// an answer given before the latest message has every key word of that message; else the usual reply on that message,
    /// bearing the context notes in mind (see Context), ending "@NAME" when the prompt offers hand-offs and the message asks
    /// to bring in, pass or hand to another AI.
    /// </summary>
    static string? Discussion(string ai, string model, string system, IReadOnlyList<(string Role, string Text)> messages)
    {
        var prompt = Asked(messages);
        var entries = Regex.Matches(prompt, @"^### ([^\n]+?) \((person|AI)\)\n(.*?)(?=^### |\z)", RegexOptions.Multiline | RegexOptions.Singleline);
        if (entries.LastOrDefault(e => e.Groups[2].Value == "person") is not { } last) return null;
        var asked = last.Groups[3].Value.Trim();
        var words = KeyWords(asked).ToList();
        if (prompt.Contains("reply only \"Nothing to add.\"") && words.Count > 0 && entries.Any(e =>
                e.Index < last.Index && e.Groups[2].Value == "AI" && words.All(e.Groups[3].Value.ToLowerInvariant().Contains)))
            return "Nothing to add.";
        var reply = Plain(ai, model, "", [("user", asked)]) + Context(prompt);
        var to = Regex.Matches(asked, @"\b(?:bring in|(?:hand|pass) (?:it |the floor )?(?:over )?to)\s+@?([\w-]+)", RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value).FirstOrDefault(n => !n.Equals(ai, StringComparison.OrdinalIgnoreCase));
        return to is not null && prompt.Contains("end your reply with @Name") ? $"{reply}\n\n@{to}" : reply;
    }

    /// <summary>The prompt's latest "### NAME (person)" entry (group 1 NAME, group 2 its text), or null.</summary>
    static Match? LastPerson(string prompt)
        => Regex.Matches(prompt, @"^### ([^\n]+?) \(person\)\n(.*?)(?=^### |\z)", RegexOptions.Multiline | RegexOptions.Singleline).LastOrDefault();
}
