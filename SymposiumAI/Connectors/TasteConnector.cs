using System.Text.Json;

namespace SymposiumAI;

/// <summary>
/// The free taste: GPT, Gemini or Mistral asked through ZenrilioAI's taste server, which answers with its own keys and
/// models (so there is no key and no model to choose, and the referee asks it too) and counts replies and discussions per
/// device (<paramref name="bearer"/>). A refusal keeps the server's code in
/// <see cref="AgentException.Code"/> for the app to reword. <paramref name="discussion"/> names the open discussion; only
/// a one-way code of it is sent. <paramref name="answered"/> runs after each reply (the count left has changed).
/// </summary>
public sealed class TasteConnector(string ai, Func<string> bearer, Func<string?> discussion,
    Func<IReadOnlyDictionary<string, string>?>? headers = null, Action? answered = null) : ApiConnector(ai, () => null)
{
    public override string? Problem => null;
    public override IEnumerable<ModelChoice> Choices => [];
    public override string? Model => null;
    public override ApiConnector Quick => this;

    public override async Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel)
    {
        var code = discussion() is { Length: > 0 } d ? ZenrilioTaste.Code(d)[..32] : "";
        using var req = ZenrilioTaste.Request(HttpMethod.Post, "/v1/ask", bearer(), headers);
        req.Content = ApiConnector.Json(new() { ["ai"] = Ai, ["prompt"] = prompt, ["discussion"] = code });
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
