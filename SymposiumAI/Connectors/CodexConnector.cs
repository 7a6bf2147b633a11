using System.Text.RegularExpressions;

namespace SymposiumAI;

/// <summary>GPT on the user's own ChatGPT plan, through the Codex command line (`codex exec`). Not streamed: the answer
/// is its last message, written to a file when it is done.</summary>
public sealed class CodexConnector() : CliConnector("Codex", "codex", "login",
    "brew install codex, or npm install -g @openai/codex", ["login", "status"],
    "You can read the files in the folder you run in (the attachments/… links), but you can't browse the web here.")
{
    public override async Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel)
    {
        var last = Path.GetTempFileName();
        try
        {
            var (code, output, err) = await RunAsync(["exec", "--skip-git-repo-check", "--color", "never",
                "--sandbox", access == AgentAccess.Edit ? "workspace-write" : "read-only", "--output-last-message", last, "-"],
                folder, prompt, null, cancel);
            if (code != 0) throw Failed(err.Split('\n').LastOrDefault(l => l.Contains("error", StringComparison.OrdinalIgnoreCase)) ?? err);
            var answer = File.ReadAllText(last).Trim() is { Length: > 0 } a ? a : output.Trim();
            if (answer.Length == 0) throw new AgentException("GPT sent back an empty answer. Ask again.");
            // Codex names the model in the header it writes before starting.
            var model = Regex.Match(err, @"^model:\s*(\S+)", RegexOptions.Multiline);
            return new AgentReply(answer, model.Success ? model.Groups[1].Value : null);
        }
        finally { File.Delete(last); }
    }
}
