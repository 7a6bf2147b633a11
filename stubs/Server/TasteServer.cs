// Stand-in for DistillAI's licence server and ZenrilioAI's free-taste server, which this machine can't reach. Served on
// the AI companies' stand-in's own address (one HttpListener per path prefix), so the one ZENRILIO_API_BASE reaches all:
// /{LicenceHost}/v1/keys/check and /{TasteHost}/v1/left, /{TasteHost}/v1/ask (see SymposiumAI.ZenrilioTaste).
// The licence server has sold no key here: it never answers that a key is valid. The taste server counts replies (60)
// and discussions (3) per device (its bearer), forwards each question to the companies' stand-in with the key it was
// given, and refuses with the taste's error codes (used, bad, big, device, ai).
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Server;

public sealed class TasteServer : IDisposable
{
    public const string LicenceHost = "licence.distillai.com", TasteHost = "taste.zenrilioai.com";
    public const int Replies = 60, Discussions = 3, Biggest = 100_000;

    /// <summary>The model each taste AI is asked on (its host and chat path: the companies' stand-in's own).</summary>
    static readonly Dictionary<string, string> Ais = new()
    {
        ["GPT"] = "gpt-5-mini",
        ["Gemini"] = "gemini-2.5-flash",
        ["Mistral"] = "mistral-small-latest",
    };

    readonly HttpListener _http = new();
    readonly HttpClient _out = new();
    readonly string _aiBase, _aiKey;
    readonly object _gate = new();
    readonly Dictionary<string, HashSet<string>> _discussions = [];

    /// <summary>Replies used by each device; a test may set one to near the limit.</summary>
    public Dictionary<string, int> Used { get; } = [];

    /// <summary>Serves beside the companies' stand-in at <paramref name="aiBase"/>, asking it with <paramref name="aiKey"/>.</summary>
    public TasteServer(string aiBase, string aiKey)
    {
        (_aiBase, _aiKey) = (aiBase.TrimEnd('/'), aiKey);
        _http.Prefixes.Add($"{_aiBase}/{LicenceHost}/");
        _http.Prefixes.Add($"{_aiBase}/{TasteHost}/");
        _http.Start();
        _ = Task.Run(() => AiServer.ServeAsync(_http, async ctx =>
        {
            var (status, body) = await HandleAsync(ctx.Request);
            await AiServer.SendAsync(ctx, status, body);
        }, e => Error("unavailable", e.Message)));
    }

    public void Dispose()
    {
        try { _http.Stop(); _http.Close(); } catch (ObjectDisposedException) { }
    }

    async Task<(int, object)> HandleAsync(HttpListenerRequest q)
    {
        var path = q.Url!.AbsolutePath;
        if (path == $"/{LicenceHost}/v1/keys/check" && q.HttpMethod == "POST")
            return (404, new { answer = "unknown", message = "No key with this code was sold." });
        var device = q.Headers["Authorization"] is { } h && h.StartsWith("Bearer", StringComparison.Ordinal) ? h[6..].Trim() : null;
        if (device is null) return (401, Error("device", "This device couldn't be told apart."));
        if (path == $"/{TasteHost}/v1/left" && q.HttpMethod == "GET")
            lock (_gate) return (200, new { left = Replies - Used.GetValueOrDefault(device), discussions = Taken(device).Count });
        if (path != $"/{TasteHost}/v1/ask" || q.HttpMethod != "POST") return (404, Error("bad", $"Unknown path {q.HttpMethod} {path}."));

        JsonNode? r;
        try { r = await JsonNode.ParseAsync(q.InputStream); } catch (JsonException) { r = null; }
        var (ai, prompt, discussion) = ((string?)r?["ai"], (string?)r?["prompt"], (string?)r?["discussion"] ?? "");
        if (ai is null || prompt is null || !Ais.TryGetValue(ai, out var to)) return (400, Error("bad", "No such question."));
        if (prompt.Length > Biggest) return (413, Error("big", "The question is too long."));
        lock (_gate)
        {
            if (Used.GetValueOrDefault(device) >= Replies || discussion.Length > 0 && !Taken(device).Contains(discussion)
                && Taken(device).Count >= Discussions)
                return (429, Error("used", "The free taste is used up on this device."));
            Used[device] = Used.GetValueOrDefault(device) + 1;
        }
        var (text, model) = await ForwardAsync(ai, to, prompt);
        lock (_gate)
        {
            if (text is null) { Used[device]--; return (502, Error("ai", $"{ai} couldn't answer.")); }
            if (discussion.Length > 0) Taken(device).Add(discussion);
            return (200, new { text, model, left = Replies - Used[device] });
        }
    }

    HashSet<string> Taken(string device) => _discussions.TryGetValue(device, out var s) ? s : _discussions[device] = [];

    /// <summary>Asks the companies' stand-in in its own request shape; the answer's text and model, or nulls.</summary>
    async Task<(string?, string?)> ForwardAsync(string ai, string model, string prompt)
    {
        var gemini = ai == "Gemini";
        var to = AiServer.Apis.First(a => a.Ai == ai);
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_aiBase}/{to.Host}{to.Chat}{(gemini ? model + ":generateContent" : "")}")
        {
            Content = JsonContent.Create(gemini
                ? new { contents = new[] { new { role = "user", parts = new[] { new { text = prompt } } } } }
                : (object)new { model, messages = new[] { new { role = "user", content = prompt } } }),
        };
        if (gemini) req.Headers.Add("x-goog-api-key", _aiKey);
        else req.Headers.Authorization = new("Bearer", _aiKey);
        using var res = await _out.SendAsync(req);
        if (!res.IsSuccessStatusCode) return (null, null);
        var a = JsonNode.Parse(await res.Content.ReadAsStringAsync());
        return gemini
            ? (string.Concat(a?["candidates"]?[0]?["content"]?["parts"]?.AsArray().Select(p => (string?)p?["text"]) ?? []), (string?)a?["modelVersion"])
            : ((string?)a?["choices"]?[0]?["message"]?["content"], (string?)a?["model"]);
    }

    static object Error(string code, string message) => new { error = new { code, message } };
}
