// Stand-in for Apple's DeviceCheck (not available on Linux): only the members ZenrilioAI calls.
using Foundation;

namespace DeviceCheck;

/// <summary>DeviceCheck needs Apple hardware and Apple's servers; neither is here, so it is unsupported.</summary>
public class DCDevice : NSObject
{
    public static DCDevice CurrentDevice { get; } = new();

    public bool Supported => false;

    public Task<NSData> GenerateTokenAsync() =>
        Task.FromException<NSData>(new NotSupportedException("DeviceCheck is not supported on this device."));
}
