namespace SymposiumAI;

/// <summary>The running share session: a page on this machine that guests on the same network open.</summary>
public sealed class ShareHost
{
    /// <summary>What guests open in a browser.</summary>
    public string Address => throw new NotImplementedException();
    /// <summary>The code guests type.</summary>
    public string Code => throw new NotImplementedException();
    /// <summary>Guests on the shared page now.</summary>
    public IReadOnlyCollection<string> Here => throw new NotImplementedException();
    /// <summary>Every guest; active: on the page now.</summary>
    public IReadOnlyList<(string name, bool active)> Guests() => throw new NotImplementedException();
    /// <summary>Closes that guest's page, forgets the device, changes the code.</summary>
    public void Remove(string name) => throw new NotImplementedException();
    /// <summary>Everyone must type the new code again.</summary>
    public void ForgetDevices() => throw new NotImplementedException();
}
