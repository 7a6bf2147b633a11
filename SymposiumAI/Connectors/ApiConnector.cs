using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SymposiumAI;

/// <summary>
/// An AI asked through its company's own chat API with the user's key, streamed: Anthropic Messages, OpenAI Chat
/// Completions, Gemini streamGenerateContent, and the OpenAI-compatible APIs of xAI, Perplexity, Mistral and DeepSeek.
/// With the environment variable ZENRILIO_API_BASE set (e.g. http://127.0.0.1:5199), every request goes to
/// {ZENRILIO_API_BASE}/{host}{path} instead of https://{host}{path}: that is how the stand-in server is used.
/// TasteConnector is the free taste's kind: asked through the taste server, with no key and no model to choose.
/// </summary>
public class ApiConnector : IAgentConnector
{
    enum Shape { Anthropic, OpenAi, Gemini }

    /// <summary>One company's API. Models null: it has no model list, so a key is checked with a one-token question.
    /// Choices are in display order, the first is the default; Quick is the cheapest.</summary>
    sealed record Company(string Ai, string Name, Shape Shape, string Host, string Chat, string? Models, string Quick, ModelChoice[] Choices);

    static readonly Company[] Companies =
    [
        new("Claude", "Anthropic", Shape.Anthropic, "api.anthropic.com", "/v1/messages", "/v1/models", "claude-haiku-4-5",
        [
            new("claude-sonnet-4-5", "Claude Sonnet 4.5", "The best balance of depth and speed for most discussions."),
            new("claude-opus-4-1", "Claude Opus 4.1", "The most thorough, for hard problems; about five times Sonnet's price."),
            new("claude-haiku-4-5", "Claude Haiku 4.5", "Fastest and cheapest: the quick model."),
        ]),
        new("GPT", "OpenAI", Shape.OpenAi, "api.openai.com", "/v1/chat/completions", "/v1/models", "gpt-5-nano",
        [
            new("gpt-5", "GPT-5", "OpenAI's strongest: reasons before answering, so it is slower to start."),
            new("gpt-5-mini", "GPT-5 mini", "Most of GPT-5's quality, faster, at a fifth of the price."),
            new("gpt-5-nano", "GPT-5 nano", "Fastest and cheapest: the quick model."),
        ]),
        new("Gemini", "Google", Shape.Gemini, "generativelanguage.googleapis.com", "/v1beta/models/", "/v1beta/models", "gemini-2.5-flash-lite",
        [
            new("gemini-2.5-flash", "Gemini 2.5 Flash", "Fast and capable; Google's free tier covers light use."),
            new("gemini-2.5-pro", "Gemini 2.5 Pro", "Google's strongest: thinks before answering, slower and dearer."),
            new("gemini-2.5-flash-lite", "Gemini 2.5 Flash-Lite", "Fastest and cheapest: the quick model."),
        ]),
        new("Grok", "xAI", Shape.OpenAi, "api.x.ai", "/v1/chat/completions", "/v1/models", "grok-4-fast-non-reasoning",
        [
            new("grok-4", "Grok 4", "xAI's strongest: reasons before answering, slower and dearer."),
            new("grok-4-fast-reasoning", "Grok 4 Fast (reasoning)", "Thinks first at a fraction of Grok 4's price."),
            new("grok-4-fast-non-reasoning", "Grok 4 Fast", "Answers straight away; the cheapest: the quick model."),
        ]),
        new("Perplexity", "Perplexity", Shape.OpenAi, "api.perplexity.ai", "/chat/completions", null, "sonar",
        [
            new("sonar-pro", "Sonar Pro", "Searches the web more deeply and cites more sources."),
            new("sonar", "Sonar", "Quick answers from a web search; the cheapest: the quick model."),
        ]),
        new("Mistral", "Mistral", Shape.OpenAi, "api.mistral.ai", "/v1/chat/completions", "/v1/models", "mistral-small-latest",
        [
            new("mistral-medium-latest", "Mistral Medium", "Close to the best at a fraction of the price."),
            new("mistral-large-latest", "Mistral Large", "Mistral's largest, for long and careful answers."),
            new("mistral-small-latest", "Mistral Small", "Fastest and cheapest: the quick model."),
        ]),
        new("DeepSeek", "DeepSeek", Shape.OpenAi, "api.deepseek.com", "/chat/completions", "/models", "deepseek-chat",
        [
            new("deepseek-chat", "DeepSeek Chat", "Answers straight away, at a very low price: also the quick model."),
            new("deepseek-reasoner", "DeepSeek Reasoner", "Thinks before answering: slower, better on hard problems."),
        ]),
    ];

    static readonly HttpClient Http = new(new SocketsHttpHandler
        { ConnectTimeout = TimeSpan.FromSeconds(15), PooledConnectionLifetime = TimeSpan.FromMinutes(5) }) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>How long to wait for the answer to start, and then for each further piece.</summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(120);

    readonly Company _c;
    readonly Func<string?> _key, _model;

    /// <summary>The connector for an AI ("Claude", "GPT", "Gemini", "Grok", "Perplexity", "Mistral", "DeepSeek"). The key
    /// and the chosen model id are read at each question, so changing either needs no new connector.</summary>
    public ApiConnector(string ai, Func<string?> key, Func<string?>? model = null)
    {
        _c = Find(ai);
        _key = key;
        _model = model ?? (() => null);
    }

    static Company Find(string ai)
        => Companies.FirstOrDefault(c => c.Ai == ai) ?? throw new ArgumentException($"No API is known for {ai}.", nameof(ai));

    /// <summary>The AIs an API is known for, in order.</summary>
    public static IReadOnlyList<string> Ais { get; } = [.. Companies.Select(c => c.Ai)];

    public string Ai => _c.Ai;
    public virtual IEnumerable<ModelChoice> Choices => _c.Choices;

    /// <summary>The model asked now: the chosen one when it is still offered, else the first choice.</summary>
    public virtual string? Model => _model() is { } m && _c.Choices.Any(c => c.Id == m) ? m : _c.Choices[0].Id;

    /// <summary>The same AI and key asked on the cheapest model (for the referee's board).</summary>
    public virtual ApiConnector Quick => new(_c.Ai, _key, () => _c.Quick);

    /// <summary>A model id's display name ("claude-sonnet-4-5-20250929" → "Claude Sonnet 4.5"): the choice whose id is
    /// the longest start of it. An id no choice covers is shown as it is.</summary>
    public static string? ModelName(string ai, string? id) => id is null ? null
        : Companies.FirstOrDefault(c => c.Ai == ai)?.Choices.Where(c => id.StartsWith(c.Id, StringComparison.OrdinalIgnoreCase))
            .MaxBy(c => c.Id.Length)?.Name ?? id;

    public virtual string? Problem
        => string.IsNullOrWhiteSpace(_key()) ? $"There's no {_c.Name} key{For(_c)} yet. Add one in Settings → API keys." : null;

    public bool CanEdit => false;
    public bool HasTools => false;
    public bool KeepsSessions => false;
    public string NoToolsGap => _c.Ai == "Perplexity" ? "You can search the web, but you can't open files or run code here." : NoTools;
    internal const string NoTools = "You have no tools here: you can't browse, open files or run code, so work from what this message gives you.";
    public (string Exe, string Args)? SignInCommand => null;
    public Task<bool?> SignedInAsync(CancellationToken cancel) => Task.FromResult<bool?>(null);

    public virtual async Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel)
    {
        if (Problem is { } problem) throw new AgentException(problem);
        var model = Model;
        using var req = Request(_c, HttpMethod.Post, ChatPath(_c, model, true), _key()!.Trim(), Body(_c, model, prompt, true, null, folder));
        var a = await ExchangeAsync(_c, req, model, false, cancel);
        if (a.Text.ToString().Trim().Length == 0)
            throw new AgentException(a.Stop is null or "end_turn" or "stop" or "STOP"
                ? $"{_c.Ai} sent back an empty answer. Ask again."
                : $"{_c.Ai} gave no answer (it stopped with “{a.Stop}”). Try rewording the message.");
        if (a.Sources.Count > 0)
        {
            a.Text.Append("\n\nSources:\n").AppendJoin("\n", a.Sources.Select((s, i) => $"{i + 1}. <{s}>"));
            AgentStream.Sink.Value?.Invoke(a.Text.ToString());
        }
        return new AgentReply(a.Text.ToString(), a.Model ?? model);
    }

    /// <summary>Checks a key with its company: lists its models, or asks the quick model for one token where there is
    /// no list. Null when the company accepts it, otherwise what to tell the user.</summary>
    public static async Task<string?> CheckKeyAsync(string ai, string key, CancellationToken cancel = default)
    {
        var c = Find(ai);
        key = key.Trim();
        if (key.Length == 0) return $"Paste your {c.Name} key first.";
        if (key.Any(ch => char.IsWhiteSpace(ch) || ch > '~'))
            return $"That doesn't look like a {c.Name} key: it has spaces or unusual characters in it. Copy it again from {c.Name}'s site.";
        try
        {
            using var req = c.Models is { } list ? Request(c, HttpMethod.Get, list, key)
                : Request(c, HttpMethod.Post, ChatPath(c, c.Quick, false), key, Body(c, c.Quick, "Hi", false, 1));
            await ExchangeAsync(c, req, c.Quick, true, cancel);
            return null;
        }
        catch (AgentException e) { return e.Message; }
    }

    /// <summary>https://{host}{path}, or {ZENRILIO_API_BASE}/{host}{path} when that is set.</summary>
    public static Uri Url(string host, string path)
        => new(Environment.GetEnvironmentVariable("ZENRILIO_API_BASE") is { Length: > 0 } b ? $"{b.TrimEnd('/')}/{host}{path}" : $"https://{host}{path}");

    static string ChatPath(Company c, string model, bool stream)
        => c.Shape != Shape.Gemini ? c.Chat : c.Chat + model + (stream ? ":streamGenerateContent?alt=sse" : ":generateContent");

    static HttpRequestMessage Request(Company c, HttpMethod method, string path, string key, JsonObject? body = null)
    {
        var req = new HttpRequestMessage(method, Url(c.Host, path));
        switch (c.Shape)
        {
            case Shape.Anthropic: req.Headers.Add("x-api-key", key); req.Headers.Add("anthropic-version", "2023-06-01"); break;
            case Shape.Gemini: req.Headers.Add("x-goog-api-key", key); break;
            default: req.Headers.Authorization = new("Bearer", key); break;
        }
        if (body is not null) req.Content = Json(body);
        return req;
    }

    /// <summary>A JSON request body; the taste's and licence's requests use it too.</summary>
    internal static StringContent Json(JsonObject body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>The prompt as one user message in the company's own request shape, with its attachments (see Parts).</summary>
    static JsonObject Body(Company c, string model, string prompt, bool stream, int? maxTokens, string? folder = null)
    {
        var parts = Parts(c, prompt, folder);
        if (c.Shape == Shape.Gemini)
        {
            var g = new JsonObject { ["contents"] = new JsonArray(new JsonObject
                { ["role"] = "user", ["parts"] = parts ?? new JsonArray(new JsonObject { ["text"] = prompt }) }) };
            if (maxTokens is { } n) g["generationConfig"] = new JsonObject { ["maxOutputTokens"] = n };
            return g;
        }
        var o = new JsonObject { ["model"] = model, ["stream"] = stream,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = parts ?? (JsonNode)prompt }) };
        if (c.Shape == Shape.Anthropic || maxTokens is not null) o["max_tokens"] = maxTokens ?? 8192;
        return o;
    }

    /// <summary>An attachment link as Attach.Compose writes it: a picture (group 1 FILE) or a file (group 2 NAME, 3 FILE).</summary>
    static readonly Regex Link = new($"{Symposium.PictureLink}|{Attachments.FileLink}", RegexOptions.Compiled);

    /// <summary>A message's heading in the app's prompts (the discussion's, the board's, the analyses'); group p: a person's.</summary>
    static readonly Regex Heading = new(@"^(?:(?<p>### .*\(person\)|=== .* asked ===)|### .*|=== .* ===)$", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>The prompt as the parts its company's API takes, each attachment (read from attachments/FILE under the
    /// folder) just after its link in a person's message, once: pictures as images, PDFs as documents, text files as text in
    /// the words; a link an AI quoted stays words. Null when nothing linked is there to send. DeepSeek reads words only; of
    /// the OpenAI-shaped APIs only OpenAI's takes PDFs.</summary>
    static JsonArray? Parts(Company c, string prompt, string? folder)
    {
        if (folder is null || !prompt.Contains("](attachments/")) return null;
        var parts = new JsonArray();
        var words = new StringBuilder();
        var (at, any, heads, sent) = (0, false, Heading.Matches(prompt), new HashSet<string>());
        void Words() { if (words.Length > 0) parts.Add(c.Shape == Shape.Gemini ? new JsonObject { ["text"] = words.ToString() }
            : new JsonObject { ["type"] = "text", ["text"] = words.ToString() }); words.Clear(); }
        foreach (Match m in Link.Matches(prompt))
        {
            words.Append(prompt, at, m.Index + m.Length - at);
            at = m.Index + m.Length;
            var (file, name) = m.Groups[1].Success ? (m.Groups[1].Value, "") : (m.Groups[3].Value, m.Groups[2].Value);
            var path = Path.Combine(folder, "attachments", file);
            if (heads.LastOrDefault(h => h.Index < m.Index)?.Groups["p"].Success != true || !sent.Add(file)
                || Path.GetFileName(file) != file || !File.Exists(path)) continue;
            var kind = Attachments.Of(file);
            if (kind == Attachments.Kind.Text)
            {
                words.Append($"\n\n--- {name} ---\n").Append(File.ReadAllText(path).TrimEnd()).Append($"\n--- end of {name} ---\n");
                any = true;
                continue;
            }
            if (c.Ai == "DeepSeek" || kind == Attachments.Kind.Pdf && c.Shape == Shape.OpenAi && c.Ai != "GPT") continue;
            var type = kind == Attachments.Kind.Pdf ? "application/pdf" : Path.GetExtension(file).ToLowerInvariant() switch
                { ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/jpeg" };
            var data = Convert.ToBase64String(File.ReadAllBytes(path));
            Words();
            parts.Add(c.Shape switch
            {
                Shape.Anthropic => new JsonObject { ["type"] = kind == Attachments.Kind.Pdf ? "document" : "image",
                    ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = type, ["data"] = data } },
                Shape.Gemini => new JsonObject { ["inlineData"] = new JsonObject { ["mimeType"] = type, ["data"] = data } },
                _ when kind == Attachments.Kind.Pdf => new JsonObject { ["type"] = "file",
                    ["file"] = new JsonObject { ["filename"] = name, ["file_data"] = $"data:{type};base64,{data}" } },
                _ => new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = $"data:{type};base64,{data}" } },
            });
            any = true;
        }
        words.Append(prompt, at, prompt.Length - at);
        Words();
        return any ? parts : null;
    }

    sealed class Answer
    {
        public readonly StringBuilder Text = new();
        public string? Model, Stop;
        public List<string> Sources = [];
    }

    /// <summary>Sends the request and reads the answer, streamed (server-sent events) or whole, passing the text so far
    /// to <see cref="AgentStream.Sink"/> as it grows. Every failure but cancelling becomes an AgentException.</summary>
    static async Task<Answer> ExchangeAsync(Company c, HttpRequestMessage req, string model, bool checking, CancellationToken cancel)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        idle.CancelAfter(Wait);
        var a = new Answer();
        try
        {
            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, idle.Token);
            if (!res.IsSuccessStatusCode)
                throw Failure(c, (int)res.StatusCode, await res.Content.ReadAsStringAsync(idle.Token), model, checking);
            using var reader = new StreamReader(await res.Content.ReadAsStreamAsync(idle.Token));
            if (res.Content.Headers.ContentType?.MediaType != "text/event-stream")
            {
                if (Take(c, await reader.ReadToEndAsync(idle.Token), a, model, checking)) AgentStream.Sink.Value?.Invoke(a.Text.ToString());
                return a;
            }
            while (await reader.ReadLineAsync(idle.Token) is { } line)
            {
                idle.CancelAfter(Wait);
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                var data = line[5..].Trim();
                if (data == "[DONE]") break;
                if (Take(c, data, a, model, checking)) AgentStream.Sink.Value?.Invoke(a.Text.ToString());
            }
            return a;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new AgentException($"{c.Name} didn't answer within {Wait.TotalSeconds:0} seconds. Try again in a minute.");
        }
        catch (HttpRequestException e)
        {
            throw new AgentException($"Couldn't reach {c.Name} ({c.Host}): {Sentence(e.Message)} Check the internet connection, then try again.");
        }
        catch (IOException e)
        {
            throw new AgentException($"The connection to {c.Name} broke off: {Sentence(e.Message)} Try again.");
        }
        catch (JsonException)
        {
            throw new AgentException($"{c.Name} sent back something ZenrilioAI couldn't read. Try again.");
        }
    }

    /// <summary>Takes one stream event, or a whole answer, into <paramref name="a"/>. True when text was added.</summary>
    static bool Take(Company c, string json, Answer a, string model, bool checking)
    {
        using var doc = JsonDocument.Parse(json);
        var before = a.Text.Length;
        IEnumerable<JsonElement> roots = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray() : [doc.RootElement];
        foreach (var r in roots)
        {
            if (Prop(r, "error").ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)) throw Failure(c, 0, json, model, checking);
            switch (c.Shape)
            {
                case Shape.Anthropic:
                    switch (Str(r, "type"))
                    {
                        case "message_start": a.Model = Str(Prop(r, "message"), "model"); break;
                        case "content_block_delta": a.Text.Append(Str(Prop(r, "delta"), "text")); break;
                        case "message_delta": a.Stop = Str(Prop(r, "delta"), "stop_reason"); break;
                        case "message":
                            (a.Model, a.Stop) = (Str(r, "model"), Str(r, "stop_reason"));
                            foreach (var part in Arr(r, "content")) a.Text.Append(Str(part, "text"));
                            break;
                    }
                    break;
                case Shape.Gemini:
                    a.Model = Str(r, "modelVersion") ?? a.Model;
                    a.Stop = Str(Prop(r, "promptFeedback"), "blockReason") ?? a.Stop;
                    foreach (var cand in Arr(r, "candidates").Take(1))
                    {
                        a.Stop = Str(cand, "finishReason") ?? a.Stop;
                        foreach (var part in Arr(Prop(cand, "content"), "parts"))
                            if (Prop(part, "thought").ValueKind != JsonValueKind.True) a.Text.Append(Str(part, "text"));
                    }
                    break;
                default:
                    a.Model = Str(r, "model") ?? a.Model;
                    foreach (var choice in Arr(r, "choices").Take(1))
                    {
                        a.Stop = Str(choice, "finish_reason") ?? a.Stop;
                        a.Text.Append(Str(Prop(choice, "delta"), "content") ?? Str(Prop(choice, "message"), "content"));
                    }
                    if (Arr(r, "citations").Select(s => s.ValueKind == JsonValueKind.String ? s.GetString()! : "").Where(s => s.Length > 0).ToList() is { Count: > 0 } cites)
                        a.Sources = cites;
                    break;
            }
        }
        return a.Text.Length > before;
    }

    /// <summary>A refusal in words the user can act on, with the company's own reason.</summary>
    static AgentException Failure(Company c, int status, string body, string model, bool checking)
    {
        var (reason, type) = Reason(body);
        if (status == 0) // an error inside a stream: only its type tells what happened
            status = type switch
            {
                "authentication_error" or "permission_error" or "UNAUTHENTICATED" or "PERMISSION_DENIED" => 401,
                "rate_limit_error" or "RESOURCE_EXHAUSTED" => 429,
                "not_found_error" or "NOT_FOUND" => 404,
                "invalid_request_error" or "INVALID_ARGUMENT" => 400,
                _ => 500,
            };
        if (status == 400 && reason?.Contains("API key", StringComparison.OrdinalIgnoreCase) == true) status = 401;
        var why = reason is null ? "." : $": {reason.Trim().TrimEnd('.')}.";
        return new AgentException(status switch
        {
            401 or 403 when checking => $"{c.Name} refused this key{why} Check that you copied all of it from {c.Name}'s site.",
            401 or 403 => $"{c.Name} refused the key{For(c)}{why} Add a new key in Settings → API keys.",
            402 => $"{c.Name} says the account has no credit left{why} Add credit on {c.Name}'s site, then try again.",
            404 when !checking => $"{c.Name} doesn't offer the model {model}{why} Pick another model for {c.Ai} in Settings.",
            408 or 504 => $"{c.Name} took too long{why} Try again in a minute.",
            429 => $"{c.Name} is turning requests away{why} That is a rate limit or the account's quota: wait a minute, or check the plan and billing with {c.Name}.",
            >= 500 => $"{c.Name} is having trouble right now{why} Try again in a minute.",
            _ => $"{c.Name} refused the request ({status}){why}",
        });
    }

    /// <summary>The company's reason and error type from an error body in any of the APIs' shapes (or an HTML page).</summary>
    static (string? Reason, string? Type) Reason(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().FirstOrDefault() : doc.RootElement;
            var e = Prop(r, "error");
            if (e.ValueKind == JsonValueKind.String) return (e.GetString(), null);
            return (Str(e, "message") ?? Str(r, "message") ?? Str(r, "detail") ?? Str(Arr(r, "detail").FirstOrDefault(), "msg"),
                Str(e, "type") ?? Str(e, "status"));
        }
        catch (JsonException) { }
        var title = Regex.Match(body, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var text = (title.Success ? title.Groups[1].Value : body).Trim();
        return (text.Length == 0 ? null : text.Length > 200 ? text[..200] + "…" : text, null);
    }

    static string For(Company c) => c.Name == c.Ai ? "" : " for " + c.Ai;
    static string Sentence(string s) => s.TrimEnd().EndsWith('.') ? s.TrimEnd() : s.TrimEnd() + ".";
    static JsonElement Prop(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
    internal static string? Str(JsonElement e, string name) => Prop(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    static IEnumerable<JsonElement> Arr(JsonElement e, string name)
        => Prop(e, name) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : [];
}
