using System.Security.Cryptography;
using System.Text.Json;

namespace SymposiumAI;

/// <summary>DistillAI licence keys ("DAI1-…"), checked on the device.</summary>
/// <remarks>A key is <c>DAI1-</c>, the payload (UTF-8 JSON: name, email, issued as yyyy-MM-dd, products) in base64url,
/// a dot, and DistillAI's ECDSA P-256 / SHA-256 signature of those payload bytes (64 bytes, r‖s) in base64url.
/// Only DistillAI's public key is here: a key passes only with DistillAI's own signature.</remarks>
public static class DistillAIKey
{
    /// <summary>DistillAI's public key (SubjectPublicKeyInfo).</summary>
    const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEsJ5g1TK2AEbraHMCDypDseHFyHaU7BR92XKK6iKVB8hWfML5JhrIQDT5Pm9C+dyDhzA+XQ3nJQsD4q64Sv2yMw==";
    const string Prefix = "DAI1-";

    /// <summary>Reads a pasted key for <paramref name="product"/>: Info, or null and the Error to show.</summary>
    public static (DistillAIKeyInfo? Info, string? Error) Read(string? key, string product)
    {
        if (string.IsNullOrWhiteSpace(key)) return (null, "Paste your key first.");
        var k = string.Concat(key.Where(c => !char.IsWhiteSpace(c)));
        if (!k.StartsWith(Prefix, StringComparison.Ordinal))
            return (null, "That isn't a ZenrilioAI key: keys start with DAI1-. Paste the whole key from your purchase email.");
        var parts = k[Prefix.Length..].Split('.');
        if (parts.Length != 2 || Bytes(parts[0]) is not { } payload || Bytes(parts[1]) is not { Length: 64 } signature
            || Info(payload) is not { } info)
            return (null, "That key is incomplete or damaged. Paste the whole key from your purchase email, from DAI1- to its last character.");
        if (!info.Covers(product))
            return (null, $"That key is for another DistillAI product ({string.Join(", ", info.Products)}), not this one. Enter the key from your ZenrilioAI purchase email.");
        using var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!ec.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            return (null, "That key's signature doesn't match DistillAI's, so it wasn't issued by DistillAI or it was changed. Copy it again from your purchase email.");
        return (info, null);
    }

    static byte[]? Bytes(string base64Url)
    {
        var s = base64Url.Replace('-', '+').Replace('_', '/');
        try { return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }
        catch (FormatException) { return null; }
    }

    /// <summary>The payload's fields, or null when one is missing or wrong.</summary>
    static DistillAIKeyInfo? Info(byte[] payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var r = doc.RootElement;
            string? S(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var products = r.TryGetProperty("products", out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Select(e => e.GetString() ?? "").Where(e => e.Length > 0).ToList() : [];
            return S("name") is { Length: > 0 } name && S("email") is { } email && email.Contains('@') && products.Count > 0
                && DateTime.TryParseExact(S("issued"), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out var issued) && issued <= DateTime.UtcNow.AddDays(1)
                ? new DistillAIKeyInfo(name, email, issued, products) : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }
}

/// <summary>What a valid key says.</summary>
public sealed record DistillAIKeyInfo(string Name, string Email, DateTime IssuedUtc, IReadOnlyList<string> Products)
{
    public bool Covers(string product) => Products.Contains(product);
}
