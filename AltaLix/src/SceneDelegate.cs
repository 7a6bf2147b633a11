using Foundation;

namespace AltaLix;

/// <summary>Wires UISceneSession events (window lifecycle) to MAUI's Window lifecycle events.</summary>
[Register("SceneDelegate")]
public class SceneDelegate : MauiUISceneDelegate
{
}
