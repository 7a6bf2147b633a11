using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SymposiumAI;

/// <summary>The licence and free-taste server.</summary>
/// <remarks>Licence: POST {LicenceHost}/v1/keys/check {key: SHA-256 of the key, machine} → {answer: valid | refunded |
/// too_many}. Taste (Authorization: Bearer device): GET {TasteHost}/v1/left → {left}; POST {TasteHost}/v1/ask
/// {ai, prompt, discussion} → {text, model, left}, or {error: {code, message}}. Both follow ZENRILIO_API_BASE
/// (<see cref="ApiConnector.Url"/>).</remarks>
public static class ZenrilioTaste
{
    public enum KeyAnswer { Valid, Refunded, TooMany, Unknown }

    public const string LicenceHost = "licence.distillai.com", TasteHost = "taste.zenrilioai.com";

    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>What an answer means, in words for the user.</summary>
    public static string Why(KeyAnswer answer) => answer switch
    {
        KeyAnswer.Valid => "The key is in use.",
        KeyAnswer.Refunded => "This key was refunded, so it no longer unlocks anything.",
        KeyAnswer.TooMany => "This key has been used on more PCs than it allows. A PC not used for a while stops counting, so if you changed PCs it comes back by itself.",
        _ => "The licence server couldn't be asked.",
    };

    /// <summary>Asks whether the key is still good, sending a one-way code of it.</summary>
    public static async Task<KeyAnswer> CheckKeyAsync(string key, string machineId)
    {
        var code = Code(key);
        try
        {
            using var res = await Http.PostAsync(ApiConnector.Url(LicenceHost, "/v1/keys/check"), ApiConnector.Json(new() { ["key"] = code, ["machine"] = machineId }));
            if (!res.IsSuccessStatusCode) return KeyAnswer.Unknown;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            return ApiConnector.Str(doc.RootElement, "answer") switch
            {
                "valid" => KeyAnswer.Valid,
                "refunded" => KeyAnswer.Refunded,
                "too_many" => KeyAnswer.TooMany,
                _ => KeyAnswer.Unknown,
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return KeyAnswer.Unknown; }
    }

    /// <summary>Replies left in the free taste; null: unknown.</summary>
    public static async Task<int?> LeftAsync(string bearer, string? ai, CancellationToken cancel,
        Func<IReadOnlyDictionary<string, string>?>? headers)
    {
        try
        {
            using var req = Request(HttpMethod.Get, "/v1/left" + (ai is null ? "" : "?ai=" + Uri.EscapeDataString(ai)), bearer, headers);
            using var res = await Http.SendAsync(req, cancel);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(cancel));
            return doc.RootElement.TryGetProperty("left", out var left) && left.TryGetInt32(out var n) ? n : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    /// <summary>A request to the taste server, carrying the device's bearer and the edition's headers.</summary>
    internal static HttpRequestMessage Request(HttpMethod method, string path, string bearer, Func<IReadOnlyDictionary<string, string>?>? headers)
    {
        var req = new HttpRequestMessage(method, ApiConnector.Url(TasteHost, path));
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
        foreach (var (name, value) in headers?.Invoke() ?? new Dictionary<string, string>())
            req.Headers.TryAddWithoutValidation(name, value);
        return req;
    }

    /// <summary>A one-way code of <paramref name="text"/>: its SHA-256 in hex.</summary>
    internal static string Code(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
