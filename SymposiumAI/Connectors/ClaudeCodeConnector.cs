using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SymposiumAI;

/// <summary>Claude on the user's own plan, through the Claude Code command line (`claude -p`), streamed: its
/// stream-json output is read line by line and the text so far passed to <see cref="AgentStream.Sink"/>.</summary>
public sealed class ClaudeCodeConnector() : CliConnector("Claude Code", "claude", "auth login",
    "brew install --cask claude-code, or npm install -g @anthropic-ai/claude-code", ["auth", "status"],
    "You can read the files in the folder you run in (the attachments/… links), but you can't browse the web or run commands here.")
{
    public override async Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel)
    {
        string? model = null, result = null, failed = null;
        var text = new StringBuilder();
        bool deltas = false, newTurn = false;
        void Add(string? piece)
        {
            if (string.IsNullOrEmpty(piece)) return;
            if (newTurn && text.Length > 0) text.Append("\n\n");
            newTurn = false;
            AgentStream.Sink.Value?.Invoke(text.Append(piece).ToString());
        }
        string[] args = ["-p", "--output-format", "stream-json", "--verbose", "--include-partial-messages",
            "--disallowedTools", "Bash,WebFetch,WebSearch", .. access == AgentAccess.Edit ? ["--permission-mode", "acceptEdits"] : Array.Empty<string>()];
        var (code, _, err) = await RunAsync(args, folder, prompt, line =>
        {
            JsonNode? j;
            try { j = JsonNode.Parse(line); }
            catch (JsonException) { return; } // not one of its events
            switch (Str(j?["type"]))
            {
                case "system": model ??= Str(j!["model"]); break;
                case "stream_event":
                    var e = j!["event"];
                    if (Str(e?["type"]) == "message_start") newTurn = true;
                    else if (Str(e?["delta"]?["type"]) == "text_delta") { deltas = true; Add(Str(e!["delta"]!["text"])); }
                    break;
                case "assistant" when !deltas: // a program that doesn't send pieces: each message whole
                    newTurn = true;
                    foreach (var part in j!["message"]?["content"] as JsonArray ?? []) Add(Str(part?["text"]));
                    break;
                case "result":
                    result = Str(j!["result"]);
                    if (j["is_error"] is JsonValue v && v.TryGetValue<bool>(out var bad) && bad || Str(j["subtype"]) is not (null or "success"))
                        failed = result ?? Str(j["subtype"]);
                    break;
            }
        }, cancel);
        if (failed is not null || code != 0 && result is null) throw Failed(failed ?? err);
        // The result is the last turn's text: without what it said while reading files first.
        var answer = (string.IsNullOrWhiteSpace(result) ? text.ToString() : result).Trim();
        if (answer.Length == 0) throw new AgentException("Claude sent back an empty answer. Ask again.");
        return new AgentReply(answer, model);
    }
}
