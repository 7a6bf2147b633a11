using Stubs.Server;
using SymposiumAI;

namespace Tests;

/// <summary>The stand-in for the AI companies' servers, started once; ZENRILIO_API_BASE points the connectors at it.</summary>
public sealed class AiServerFixture : IDisposable
{
    public const string Key = "test-key-0123456789";
    readonly string? _before = Environment.GetEnvironmentVariable("ZENRILIO_API_BASE");
    public AiServer Server { get; } = new([Key]);

    public AiServerFixture() => Environment.SetEnvironmentVariable("ZENRILIO_API_BASE", Server.BaseUrl);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZENRILIO_API_BASE", _before);
        Server.Dispose();
    }
}

/// <summary>Each company's API through ApiConnector, against the stand-in server.</summary>
public sealed class KeysTests : IClassFixture<AiServerFixture>
{
    public KeysTests(AiServerFixture _) { }

    [Theory]
    [InlineData("Claude")]     // Anthropic Messages
    [InlineData("GPT")]        // OpenAI Chat Completions
    [InlineData("Gemini")]     // Gemini streamGenerateContent
    [InlineData("Grok")]       // the OpenAI-compatible APIs
    [InlineData("Perplexity")]
    [InlineData("Mistral")]
    [InlineData("DeepSeek")]
    public async Task StreamedReplyArrivesWhole(string ai)
    {
        var seen = new List<string>();
        AgentStream.Sink.Value = seen.Add;
        var reply = await new ApiConnector(ai, () => AiServerFixture.Key)
            .AskAsync("Which database suits a small bookshop?", "", AgentAccess.None, default);
        AgentStream.Sink.Value = null;

        Assert.StartsWith($"[{ai} · {reply.Model}] On “Which database suits a small bookshop?”", reply.Text);
        Assert.True(seen.Count > 3, "it came in pieces");
        Assert.All(seen.Zip(seen.Skip(1)), p => Assert.StartsWith(p.First, p.Second));
        Assert.Equal(reply.Text, seen[^1]);
    }

    [Theory]
    [InlineData("Claude", "Anthropic refused this key: invalid x-api-key.")]
    [InlineData("GPT", "OpenAI refused this key: Incorrect API key provided: wro…0000.")]
    [InlineData("Gemini", "Google refused this key: API key not valid. Please pass a valid API key.")]
    [InlineData("Mistral", "Mistral refused this key: Unauthorized.")]
    public async Task BadKeyIsRefusedWithTheServersReason(string ai, string refusal)
    {
        Assert.Null(await ApiConnector.CheckKeyAsync(ai, AiServerFixture.Key));
        Assert.StartsWith(refusal, await ApiConnector.CheckKeyAsync(ai, "wrong-key-0000"));
        var failed = await Assert.ThrowsAsync<AgentException>(() =>
            new ApiConnector(ai, () => "wrong-key-0000").AskAsync("Hello?", "", AgentAccess.None, default));
        Assert.Contains("refused the key", failed.Message);
    }
}
