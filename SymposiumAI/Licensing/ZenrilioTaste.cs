namespace SymposiumAI;

/// <summary>The licence and free-taste server.</summary>
public static class ZenrilioTaste
{
    public enum KeyAnswer { Valid, Refunded, TooMany, Unknown }

    /// <summary>What an answer means, in words for the user.</summary>
    public static string Why(KeyAnswer answer) => answer switch
    {
        KeyAnswer.Valid => "The key is in use.",
        KeyAnswer.Refunded => "This key was refunded, so it no longer unlocks anything.",
        KeyAnswer.TooMany => "This key has been used on more PCs than it allows. A PC not used for a while stops counting, so if you changed PCs it comes back by itself.",
        _ => "The licence server couldn't be asked.",
    };

    /// <summary>Asks whether the key is still good, sending a one-way code of it.</summary>
    public static Task<KeyAnswer> CheckKeyAsync(string key, string machineId) => throw new NotImplementedException();

    /// <summary>Replies left in the free taste; null: unknown.</summary>
    public static Task<int?> LeftAsync(string bearer, string? ai, CancellationToken cancel,
        Func<IReadOnlyDictionary<string, string>?>? headers) => throw new NotImplementedException();
}
