using Foundation;
using ObjCRuntime;
using UIKit;
using UniformTypeIdentifiers;

namespace ZenrilioShare;

/// <summary>
/// The ZenrilioAI share extension: takes the pictures and PDFs it is handed
/// into the folder it shares with the app.
/// </summary>
[Register(nameof(ShareViewController))]
public sealed class ShareViewController : UIViewController
{
    /// <summary>The group this extension writes into; the app reads from it.</summary>
    public const string Group = "group.com.dalnevia.zenrilioai.shared";

    private bool _started;

    // Storyboardless extensions are instantiated through the native handle.
    public ShareViewController(NativeHandle handle) : base(handle) { }

    public ShareViewController() { }

    public override void ViewDidLoad()
    {
        base.ViewDidLoad();
        // Clear so only the label or alert shows over the host app.
        View.BackgroundColor = UIColor.Clear;
    }

    public override async void ViewDidAppear(bool animated)
    {
        base.ViewDidAppear(animated);
        // ViewDidAppear can run more than once; the flag keeps the items from being taken, and the
        // request completed, a second time.
        if (_started) return;
        _started = true;

        var added = 0;
        string? problem = null;
        try { added = await TakeAsync(); }
        catch (Exception ex) { problem = ex.Message; }

        // When the app opens on its own, the confirmation comes from it.
        var goAway = added > 0;
        if (goAway)
            goAway = !await OpenAppAsync(new NSUrl("zenrilioai://share"));
        if (goAway)
            await ShowAsync(added == 1
                ? "Added to ZenrilioAI. Open ZenrilioAI to send it."
                : $"{added} added to ZenrilioAI. Open ZenrilioAI to send them.");

        // Added stays 0 whenever TakeAsync throws, so this covers both an empty share and a
        // failure.
        if (added == 0 || problem is not null)
            await TellAsync(problem is null
                ? "There was nothing ZenrilioAI can take: it takes pictures and PDFs."
                : "ZenrilioAI couldn't take that: " + problem);

        // Runs last, after any message has been shown or acknowledged.
        ExtensionContext?.CompleteRequest([], null);
    }

    // MARK: - Taking the items

    /// <summary>
    /// Takes every picture or PDF handed over into a new folder of the group;
    /// `.ready` says when there is nothing more coming.
    /// </summary>
    private async Task<int> TakeAsync()
    {
        var container = NSFileManager.DefaultManager
            .GetContainerUrl(Group)?.Path
            ?? throw new InvalidOperationException(
                "the folder shared with ZenrilioAI isn't there.");
        // A 17-digit UTC timestamp, a dash and the first 12 hex digits of a GUID, 30 characters in
        // all. The timestamp comes first so batches sort by the time they were made.
        var folder = Path.Combine(container, "Inbox",
            $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}".Substring(0, 30));
        Directory.CreateDirectory(folder);

        var count = 0;
        foreach (var item in ExtensionContext?.InputItems
            ?? Array.Empty<NSExtensionItem>())
        foreach (var provider in item.Attachments ?? Array.Empty<NSItemProvider>())
        {
            // PDF is tested first, so an item offering both is taken as a PDF.
            var type = provider.HasItemConformingTo(UTTypes.Pdf.Identifier) ? UTTypes.Pdf
                : provider.HasItemConformingTo(UTTypes.Image.Identifier) ? UTTypes.Image
                : null;
            // Count only grows on a successful copy, so the indices stay 00, 01, 02… with no gaps
            // left by skipped or failed items.
            if (type is not null
                && await CopyAsync(provider, type, folder, count, await OriginalNameAsync(provider)))
                count++;
        }

        if (count == 0)
        {
            // An empty batch is removed rather than left for the app to find.
            Directory.Delete(folder, recursive: true);
            return 0;
        }
        // Written last, after every copy, so a folder without `.ready` is still being filled.
        File.WriteAllText(Path.Combine(folder, ".ready"), "");
        return count;
    }

    /// <summary>
    /// The file's own name, where the app that handed it over did so through a
    /// file reference. It is asked of the provider itself.
    /// </summary>
    private static Task<string?> OriginalNameAsync(NSItemProvider provider)
    {
        var done = new TaskCompletionSource<string?>();
        if (!provider.HasItemConformingTo(UTTypes.FileUrl.Identifier)
            || !provider.CanLoadObject(typeof(NSUrl)))
            done.TrySetResult(null);
        else
            provider.LoadObject<NSUrl>(
                (url, error) => done.TrySetResult(
                    error is null && url is { IsFileUrl: true } ? url.LastPathComponent is { Length: > 0 } name ? name : null : null));
        return done.Task;
    }

    /// <summary>Copies one attachment into the folder, its index in front of its name.</summary>
    private static Task<bool> CopyAsync(NSItemProvider provider, UTType type,
        string folder, int index, string? original)
    {
        var done = new TaskCompletionSource<bool>();
        // The file at this URL is only guaranteed during the callback, so it is copied here.
        provider.LoadFileRepresentation(type.Identifier, (url, error) =>
        {
            try
            {
                var source = url?.Path;
                if (source is null || error is not null)
                {
                    done.TrySetResult(false);
                    return;
                }

                // The file's own name where it still has one, else the copy's,
                // else the one the provider suggests.
                var name = original ?? Path.GetFileName(source);
                // A name such as ".pdf" has no stem, so the provider's suggested name is used
                // instead.
                if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(name))
                    && !string.IsNullOrWhiteSpace(provider.SuggestedName))
                    name = provider.SuggestedName;
                // The extension falls back to the copy's own, which carries the file's type.
                if (string.IsNullOrEmpty(Path.GetExtension(name)))
                    name += Path.GetExtension(source);

                // Replacing the path separator among the rest keeps the copy inside the batch
                // folder.
                foreach (var bad in Path.GetInvalidFileNameChars())
                    name = name.Replace(bad, '-');
                // The order is what sorts the batch by.
                File.Copy(source, Path.Combine(folder, $"{index:00}-{name}"),
                    overwrite: true);
                done.TrySetResult(true);
            }
            catch (Exception)
            {
                // Any failure only leaves this one item out.
                done.TrySetResult(false);
            }
        });
        return done.Task;
    }

    /// <summary>
    /// Opens the app over its own URL scheme: through the chain of responders,
    /// which reaches the real <see cref="UIApplication"/> where nothing answers
    /// to it directly.
    /// </summary>
    private Task<bool> OpenAppAsync(NSUrl url)
    {
        var done = new TaskCompletionSource<bool>();
        for (UIResponder? responder = this; responder is not null; responder = responder.NextResponder)
        {
            if (responder is UIApplication application)
            {
                application.OpenUrl(url, new UIApplicationOpenUrlOptions(),
                    ok => done.TrySetResult(ok));
                return done.Task;
            }
        }
        // Otherwise the extension context is asked to open it.
        if (ExtensionContext is { } ctx)
            ctx.OpenUrl(url, ok => done.TrySetResult(ok));
        else
            done.TrySetResult(false);
        return done.Task;
    }

    // MARK: - Being seen to have finished

    private async Task ShowAsync(string text)
    {
        var label = new UILabel
        {
            Text = text, TextAlignment = UITextAlignment.Center, Lines = 0,
            TextColor = UIColor.White, Font = UIFont.SystemFontOfSize(17),
            BackgroundColor = UIColor.FromWhiteAlpha(0.15f, 0.92f),
            ClipsToBounds = true,
            TranslatesAutoresizingMaskIntoConstraints = false,
        };
        label.Layer.CornerRadius = 14;
        View.AddSubview(label);
        NSLayoutConstraint.ActivateConstraints([
            label.CenterXAnchor.ConstraintEqualTo(View.CenterXAnchor),
            label.CenterYAnchor.ConstraintEqualTo(View.CenterYAnchor),
            label.WidthAnchor.ConstraintEqualTo(280),
            label.HeightAnchor.ConstraintGreaterThanOrEqualTo(90),
        ]);
        // A message that vanishes by itself cannot be mistaken for a crash.
        await Task.Delay(1600);
    }

    /// <summary>
    /// Finishes only when OK is tapped, so the request is completed after the alert is dismissed.
    /// </summary>
    private Task TellAsync(string text)
    {
        var done = new TaskCompletionSource();
        var alert = UIAlertController.Create("ZenrilioAI", text,
            UIAlertControllerStyle.Alert);
        alert.AddAction(UIAlertAction.Create("OK", UIAlertActionStyle.Default,
            _ => done.TrySetResult()));
        PresentViewController(alert, true, null);
        return done.Task;
    }
}
