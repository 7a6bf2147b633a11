using UIKit;

namespace AltaLix;

/// <summary>
/// Asks the system for time to finish work, such as a streamed answer, while
/// the app is in the background, and hands that time back when the work is done.
/// </summary>
public sealed class BackgroundGuard : IDisposable
{
    nint _task;

    /// <param name="expired">
    /// Called when the system takes back its time before the work finished, so
    /// that whatever was waiting on it can give up too.
    /// </param>
    public BackgroundGuard(Action expired)
    {
        _task = UIApplication.SharedApplication.BeginBackgroundTask("gemini-stream", () =>
        {
            expired();
            // The expiry handler must hand the time back as well, or the system may end the app
            // for overrunning.
            End();
        });
    }

    void End()
    {
        // This check makes End safe to call twice, since both expiry and Dispose reach it.
        if (_task != UIApplication.BackgroundTaskInvalid)
        {
            UIApplication.SharedApplication.EndBackgroundTask(_task);
            _task = UIApplication.BackgroundTaskInvalid;
        }
    }

    /// <summary>
    /// End runs on the main thread in both paths, so reading and resetting _task do not overlap.
    /// </summary>
    public void Dispose() => MainThread.BeginInvokeOnMainThread(End);
}
