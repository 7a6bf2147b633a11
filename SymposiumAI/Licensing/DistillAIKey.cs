namespace SymposiumAI;

/// <summary>DistillAI licence keys ("DAI1-…"), checked on the device.</summary>
public static class DistillAIKey
{
    /// <summary>Reads a pasted key for <paramref name="product"/>: Info, or null and the Error to show.</summary>
    public static (DistillAIKeyInfo? Info, string? Error) Read(string? key, string product) =>
        string.IsNullOrWhiteSpace(key) ? (null, "Paste your key first.") : throw new NotImplementedException();
}

/// <summary>What a valid key says.</summary>
public sealed record DistillAIKeyInfo(string Name, string Email, DateTime IssuedUtc, IReadOnlyList<string> Products)
{
    public bool Covers(string product) => Products.Contains(product);
}
