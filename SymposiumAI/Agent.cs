namespace SymposiumAI;

/// <summary>One AI: the name it is spoken to by, and how it is reached.</summary>
public sealed class Agent(string name, IAgentConnector connector)
{
    /// <summary>"Claude", "GPT", "Gemini", …</summary>
    public string Name { get; } = name;
    public IAgentConnector Connector { get; } = connector;
    /// <summary>False while the AI is left out of the discussion (set by Engine.SetTakesPart).</summary>
    public bool Enabled { get; set; } = true;
}
