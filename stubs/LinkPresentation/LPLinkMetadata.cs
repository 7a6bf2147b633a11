// Stand-in for Apple's LinkPresentation (not available on Linux): only the members ZenrilioAI calls.
using Foundation;

namespace LinkPresentation;

/// <summary>What a share sheet shows about the item: its title and address.</summary>
public class LPLinkMetadata : NSObject
{
    public string? Title { get; set; }
}
