namespace SymposiumAI;

/// <summary>The choices of how the AIs discuss: postures and reply styles.</summary>
public static class DiscussionControls
{
    public sealed record Choice(string Id, string Name, string Tip);

    // Each list's first choice is the default.
    public static IReadOnlyList<Choice> Postures { get; } =
    [
        new("balanced", "Balanced", "The AIs weigh each other's answers: they say where they agree and where they don't."),
        new("critical", "Critical", "The AIs look for weak points in each other's answers and say so plainly."),
        new("building", "Building", "The AIs build on each other's ideas rather than pick them apart."),
        new("debate", "Debate", "The AIs take sides and argue them, to bring out the strongest case for each."),
    ];

    public static IReadOnlyList<Choice> ReplyStyles { get; } =
    [
        new("normal", "Normal", "As long as the question needs."),
        new("brief", "Brief", "A few sentences each."),
        new("detailed", "Detailed", "Thorough answers, with reasons and examples."),
        new("plain", "Plain words", "No jargon: as if to someone new to the subject."),
    ];

    /// <summary>The choice with this id, else the list's first (the default).</summary>
    public static Choice Pick(IReadOnlyList<Choice> choices, string? id) => choices.FirstOrDefault(c => c.Id == id) ?? choices[0];

    /// <summary>Display name for a posture id.</summary>
    public static string PostureName(string id) => Postures.FirstOrDefault(p => p.Id == id)?.Name ?? id;
}
