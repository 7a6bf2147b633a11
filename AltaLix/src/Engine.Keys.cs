using SymposiumAI;

namespace AltaLix;

// AIs, keys and subscriptions: the companies whose keys the user adds, the AIs that follow from the keys, and each AI's
// settings (taking part, model, subscription) in Preferences ("ai_…"). Keys are kept in SecureStorage as "apikey_<vendor>".
public static partial class Engine
{
    /// <summary>One company whose API key the user can add, and the AI it brings.</summary>
    public sealed class Vendor(string name, string aiName, VendorMore? more = null)
    {
        /// <summary>The company: "Anthropic", "OpenAI", …</summary>
        public string Name { get; } = name;
        /// <summary>The AI, spelt as Theme and Logos know it: "Claude", "GPT", …</summary>
        public string AiName { get; } = aiName;
        /// <summary>Null for the main vendors; set for the "More AIs".</summary>
        public VendorMore? More { get; } = more;
    }

    /// <summary>A "More AIs" vendor's account name, the absolute URL of the page where a key is made, and an extra line.</summary>
    public sealed record VendorMore(string Vendor, string KeyPage, string? Note);

    public static Vendor Anthropic { get; } = new("Anthropic", "Claude");
    public static Vendor OpenAi { get; } = new("OpenAI", "GPT");
    public static IEnumerable<Vendor> Vendors { get; } = [Anthropic, OpenAi, new("Google", "Gemini")];
    public static IEnumerable<Vendor> MoreVendors { get; } =
    [
        new("xAI", "Grok", new("xAI", "https://console.x.ai", "An X Premium or SuperGrok plan doesn't include a key: API use is billed separately.")),
        new("Perplexity", "Perplexity", new("Perplexity", "https://www.perplexity.ai/account/api/keys", "Searches the web as it answers, and lists its sources.")),
        new("Mistral", "Mistral", new("Mistral", "https://console.mistral.ai/api-keys", "Mistral's free Experiment plan is enough to try it.")),
        new("DeepSeek", "DeepSeek", new("DeepSeek", "https://platform.deepseek.com/api_keys", "It answers only once the account has prepaid credit.")),
    ];
    static IEnumerable<Vendor> AllVendors => Vendors.Concat(MoreVendors);

    public static event Action? AisChanged;
    public static event Action? TakesPartChanged;
    internal static void RaiseAisChanged() => OnMain(() => AisChanged?.Invoke());

    static string KeyName(Vendor v) => "apikey_" + v.Name;
    static string OffName(string ai) => "ai_off_" + ai;
    static string ModelPref(string ai) => "ai_model_" + ai;
    static string SubscriptionName(string ai) => "ai_sub_" + ai;

    /// <summary>The keys by vendor name, read from the Keychain once; replaced whole on a change, so any thread may read it.</summary>
    static Dictionary<string, string>? _keys;
    static Dictionary<string, string> Keys => _keys ??= LoadKeys();

    static Dictionary<string, string> LoadKeys()
    {
        var keys = new Dictionary<string, string>();
        foreach (var v in AllVendors)
            try
            {
                if (Task.Run(() => SecureStorage.Default.GetAsync(KeyName(v))).GetAwaiter().GetResult() is { Length: > 0 } key)
                    keys[v.Name] = key;
            }
            catch (Exception) { } // no Keychain to read: that AI has no key
        return keys;
    }

    public static bool HasKey(Vendor vendor) => Keys.ContainsKey(vendor.Name);

    /// <summary>Checks the key with its company, then keeps it. Null when kept; otherwise the message to show.</summary>
    public static async Task<string?> AddKeyAsync(Vendor vendor, string key)
    {
        key = (key ?? "").Trim();
        if (await ApiConnector.CheckKeyAsync(vendor.AiName, key) is { } refused) return refused;
        try { await SecureStorage.Default.SetAsync(KeyName(vendor), key); }
        catch (Exception e) { return $"{vendor.Name} accepted the key, but it couldn't be kept in this {DeviceName}'s Keychain: {e.Message}"; }
        _keys = new(Keys) { [vendor.Name] = key };
        AgentsChanged();
        return null;
    }

    public static void RemoveKey(Vendor vendor)
    {
        try { SecureStorage.Default.Remove(KeyName(vendor)); }
        catch (Exception) { } // nothing kept to remove
        var keys = new Dictionary<string, string>(Keys);
        keys.Remove(vendor.Name);
        _keys = keys;
        Made.Remove(vendor.AiName);
        AgentsChanged();
    }

    /// <summary>One Agent per AI while its key stays, so the discussion's references to it hold.</summary>
    static readonly Dictionary<string, Agent> Made = [];
    static List<Agent>? _agents;

    /// <summary>Rebuilds the AIs and their connectors from the keys kept (after the free taste is switched).</summary>
    public static void ReloadAgents()
    {
        _keys = null;
        Made.Clear();
        AgentsChanged();
    }

    /// <summary>One AI for each company with a key, in the vendors' order.</summary>
    public static IReadOnlyList<Agent> ShownAgents
        => _agents ??= Licence.Taste ? [.. TasteAis.Select(ai => Kept(ai, () => MakeTaste(ai)))]
            : [.. AllVendors.Where(HasKey).Select(v => Kept(v.AiName, () => Make(v)))];

    /// <summary>The AI's Agent, made on that connector the first time; it takes part unless the user left it out.</summary>
    static Agent Kept(string ai, Func<EitherConnector> connector) => Made.TryGetValue(ai, out var a) ? a
        : Made[ai] = new Agent(ai, connector()) { Enabled = !Preferences.Get(OffName(ai), false) };

    /// <summary>The free taste's AIs, asked through ZenrilioAI's taste server; its refusals reworded by their codes.</summary>
    static readonly string[] TasteAis = ["GPT", "Gemini", "Mistral"];

    static EitherConnector MakeTaste(string ai) => new(new TasteConnector(ai, () => Licence.TasteBearer,
        () => Path.GetFileNameWithoutExtension(File), Licence.TasteHeaders, () => _ = Licence.RefreshTasteAsync()), () => null, () => false,
        e => StoreTaste.Reword(e, ai));

    static EitherConnector Make(Vendor v)
    {
        var api = new ApiConnector(v.AiName, () => Keys.GetValueOrDefault(v.Name), () => Preferences.Get(ModelPref(v.AiName), (string?)null));
        // Claude and GPT can also be asked on the user's own plan, through their companies' command-line programs.
        return new EitherConnector(api, () => v == Anthropic ? new ClaudeCodeConnector() : v == OpenAi ? new CodexConnector() : null,
            () => UsesSubscription(v.AiName));
    }

    public static IEnumerable<Agent> Agents => ShownAgents;
    public static IEnumerable<string> ShownNames => ShownAgents.Select(a => a.Name);
    public static bool Shown(Agent agent) => ShownAgents.Any(a => a.Name == agent.Name);
    public static Agent? AgentNamed(string name) => ShownAgents.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Someone can answer.</summary>
    public static bool AnyAiReady => Agents.Any(a => a.Connector.Problem is null);

    public static bool TakesPart(Agent agent) => agent.Enabled;

    /// <summary>Leaves an AI out of the discussion, or brings it back; kept across starts.</summary>
    public static void SetTakesPart(Agent agent, bool on)
    {
        Preferences.Set(OffName(agent.Name), !on);
        agent.Enabled = on;
        if (AgentNamed(agent.Name) is { } same) same.Enabled = on;
        OnMain(() => TakesPartChanged?.Invoke());
        RaiseAisChanged();
    }

    /// <summary>The stored model id, or null (the connector then asks the first choice).</summary>
    public static string? ModelOf(Agent agent) => Preferences.Get(ModelPref(agent.Name), (string?)null);
    public static void SetModel(Agent agent, string modelId) => Preferences.Set(ModelPref(agent.Name), modelId);

    /// <summary>The display name of the model an AI is asked on now; null on a subscription (the plan picks it).</summary>
    public static string? ModelName(Agent agent)
        => Connection(agent) is { OnSubscription: false } c ? ApiConnector.ModelName(agent.Name, c.Api.Model) : null;

    /// <summary>The display name of the model that wrote a message; null when it has none.</summary>
    public static string? ModelFor(ChatMessage message) => ApiConnector.ModelName(message.Speaker, message.Model);

    /// <summary>The AI's EitherConnector (its key's ApiConnector and its subscription): every AI is made on one (Kept).</summary>
    public static EitherConnector Connection(Agent agent) => (EitherConnector)agent.Connector;

    public static string SubscriptionPlan(Agent agent)
        => agent.Name == Anthropic.AiName ? "Claude" : agent.Name == OpenAi.AiName ? "ChatGPT" : agent.Name;

    public static bool UsesSubscription(string aiName) => Preferences.Get(SubscriptionName(aiName), false);
    public static void SetUsesSubscription(Agent agent, bool on) => Preferences.Set(SubscriptionName(agent.Name), on);
}
