namespace SymposiumAI;

/// <summary>Claude on the user's own plan, through the Claude Code command line. Declared for EitherConnector;
/// its behaviour comes with the subscriptions issue.</summary>
public sealed class ClaudeCodeConnector : IAgentConnector
{
    public string? Problem => throw new NotImplementedException();
    public Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel) => throw new NotImplementedException();
    public bool CanEdit => throw new NotImplementedException();
    public bool HasTools => throw new NotImplementedException();
    public bool KeepsSessions => throw new NotImplementedException();
    public string NoToolsGap => throw new NotImplementedException();
    public (string Exe, string Args)? SignInCommand => throw new NotImplementedException();
    public Task<bool?> SignedInAsync(CancellationToken cancel) => throw new NotImplementedException();
}
