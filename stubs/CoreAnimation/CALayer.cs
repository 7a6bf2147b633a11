// Stand-in for Apple's CoreAnimation (not available on Linux): only the members ZenrilioAI calls.
using Foundation;

namespace CoreAnimation;

/// <summary>A view's backing layer: here only the values set on it.</summary>
public class CALayer : NSObject
{
    public nfloat CornerRadius { get; set; }
}
