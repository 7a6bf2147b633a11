using System.Text.Json;

namespace SymposiumAI;

/// <summary>
/// The free taste: GPT, Gemini or Mistral asked through ZenrilioAI's taste server, which answers with its own keys and
/// counts replies and discussions per device (<paramref name="bearer"/>). A refusal keeps the server's code in
/// <see cref="AgentException.Code"/> for the app to reword. <paramref name="discussion"/> names the open discussion; only
/// a one-way code of it is sent. <paramref name="answered"/> runs after each reply (the count left has changed).
/// </summary>
public sealed class TasteConnector(string ai, Func<string> bearer, Func<string?> discussion,
    Func<IReadOnlyDictionary<string, string>?>? headers = null, Action? answered = null) : IAgentConnector
{
    public string Ai => ai;
    public string? Problem => null;
    public bool CanEdit => false;
    public bool HasTools => false;
    public bool KeepsSessions => false;
    public string NoToolsGap => ApiConnector.NoTools;
    public (string Exe, string Args)? SignInCommand => null;
    public Task<bool?> SignedInAsync(CancellationToken cancel) => Task.FromResult<bool?>(null);

    public async Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel)
    {
        var code = discussion() is { Length: > 0 } d ? ZenrilioTaste.Code(d)[..32] : "";
        using var req = ZenrilioTaste.Request(HttpMethod.Post, "/v1/ask", bearer(), headers);
        req.Content = ApiConnector.Json(new() { ["ai"] = ai, ["prompt"] = prompt, ["discussion"] = code });
        try
        {
            using var res = await ZenrilioTaste.Http.SendAsync(req, cancel);
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(cancel));
            var r = doc.RootElement;
            if (r.TryGetProperty("error", out var e))
                throw new AgentException(ApiConnector.Str(e, "message") ?? $"The free taste refused the question ({(int)res.StatusCode}).",
                    ApiConnector.Str(e, "code") ?? "");
            if (!res.IsSuccessStatusCode || ApiConnector.Str(r, "text") is not { Length: > 0 } text)
                throw new AgentException($"The free taste sent back no answer ({(int)res.StatusCode}).", "");
            answered?.Invoke();
            return new AgentReply(text, ApiConnector.Str(r, "model"));
        }
        catch (Exception e) when (e is HttpRequestException or JsonException || e is TaskCanceledException && !cancel.IsCancellationRequested)
        {
            throw new AgentException($"Couldn't reach the free taste's server: {e.Message} Check the internet connection, then try again.");
        }
    }
}
