// The share sheet's part, played headless for the ZenrilioAI share extension: hands it the files given as its input
// items, shows it, answers its alert and prints what it wrote into the inbox it shares with the app.
using Foundation;
using UIKit;

namespace ZenrilioShare.Example;

public static class ShareSheet
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project ZenrilioShare/example -- FILE...");
            return 2;
        }
        var (said, written) = await ShareAsync(args);
        if (said != null) Console.WriteLine("The extension said: " + said);
        Console.WriteLine(written.Count == 0 ? "Nothing was written." : $"Written to {Path.GetDirectoryName(written[0])}:");
        foreach (var file in written) Console.WriteLine("  " + Path.GetFileName(file));
        return written.Count > 0 ? 0 : 1;
    }

    /// <summary>Shares the files as one item with an attachment each, as the share sheet does. Returns what the
    /// extension said (its alert, answered OK, or its passing note) and the files of the batch it wrote.</summary>
    public static async Task<(string? Said, IReadOnlyList<string> Written)> ShareAsync(IEnumerable<string> paths)
    {
        var inbox = Path.Combine(NSFileManager.DefaultManager.GetContainerUrl(ShareViewController.Group)!.Path!, "Inbox");
        string[] Batches() => Directory.Exists(inbox) ? Directory.GetDirectories(inbox) : [];
        var before = Batches();
        // The system opens the extension's URLs as it would any app's: through what opens URLs on this machine (the
        // app, when it runs in this process; nothing, when this runs on its own).
        var context = new NSExtensionContext(new NSExtensionItem
            { Attachments = [.. paths.Select(p => new NSItemProvider(NSUrl.FromFilename(p)))] })
            { UrlOpener = url => UIApplication.SharedApplication.UrlOpener?.Invoke(url) == true };
        var share = new ShareViewController { ExtensionContext = context };
        // Shown over the app it was shared from: ViewDidLoad, then ViewDidAppear.
        await Task.Run(() => new UIViewController().PresentViewController(share, true, null));
        string? said = null;
        for (var waited = 0; !context.Completed; waited += 20)
        {
            if (waited > 15000) throw new TimeoutException("The share extension didn't finish.");
            if (share.PresentedViewController is UIAlertController alert) { said = alert.Message; alert.Tap(alert.Actions[0]); }
            said ??= share.View.Subviews.OfType<UILabel>().FirstOrDefault()?.Text;
            await Task.Delay(20);
        }
        var batch = Batches().Except(before).SingleOrDefault();
        return (said, batch is null ? [] : [.. Directory.GetFiles(batch).Order(StringComparer.Ordinal)]);
    }
}
