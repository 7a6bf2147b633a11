using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using CoreFoundation;
using CoreGraphics;
using Foundation;
using ImageIO;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using SymposiumAI;

namespace AltaLix;

public static class Attach
{
    // Longest side of a saved picture, in pixels.
    const int LongEdge = 1568;

    // JPEG quality for a saved picture.
    const double Quality = 0.85;

    /// <summary>
    /// Null means the item may be added. Otherwise the result is the message to show. The total is
    /// checked before the per-kind limits.
    /// </summary>
    public static string Refuse(IReadOnlyList<Attached> waiting, Attachments.Kind kind, string name)
    {
        if (waiting.Count >= 10)
            return $"A message can carry at most {10} pictures and files. \"{name}\" wasn't added.";

        if (kind == Attachments.Kind.Picture && waiting.Count(a => a.Picture) >= 10)
            return $"The AIs read at most {10} pictures in a message. \"{name}\" wasn't added.";

        if (kind == Attachments.Kind.Pdf && waiting.Count(a => a.Kind == Attachments.Kind.Pdf) >= 3)
            return $"The AIs read at most {3} PDFs in a message. \"{name}\" wasn't added.";

        return null;
    }

    static string TooBig(string name) => $"\"{name}\" is over 25 MB, too big to send.";

    // Two pictures can both be called image.jpg, so a name already taken gets a number.
    static string Unique(string name)
    {
        var safe = Attachments.SafeName(name);
        var stem = Path.GetFileNameWithoutExtension(safe);
        var extension = Path.GetExtension(safe);
        var folder = Engine.AttachmentsFolder;
        var file = safe;
        // The numbers start at 2: image.jpg, then image-2.jpg, then image-3.jpg, each checked
        // against what is already on disk.
        for (var n = 2; File.Exists(Path.Combine(folder, file)); n++)
            file = $"{stem}-{n}{extension}";
        return file;
    }

    // The iPhone lets you pick either kind of thing. A picture is decoded, resized, and stored as a
    // JPEG whatever it arrived as — the AIs need the pixels, not the container — and HEIC stops being
    // a format the rest of the world has to recognise. A file goes in as it came.

    public static async Task<Attached> SavePictureAsync(Stream source, string name)
    {
        using var memory = new MemoryStream();
        await source.CopyToAsync(memory);
        // The raw limit is 50 MB (52,428,800 bytes), twice the 25 MB (26,214,400) send cap,
        // because re-encoding usually shrinks a picture. Either way the message names 25 MB.
        if (memory.Length > 52428800L) throw new InvalidOperationException(TooBig(name));

        var data = Jpeg(memory.ToArray()) ?? throw new InvalidOperationException($"\"{name}\" couldn't be read as a picture.");
        if (data.Length > 26214400L) throw new InvalidOperationException(TooBig(name));  // a huge flat photo outgrows the cap once it's re-saved

        // A name like IMG_1.HEIC is shown as IMG_1.jpg. A blank name becomes picture.jpg.
        var shown = Path.ChangeExtension(string.IsNullOrWhiteSpace(name) ? "picture" : name, ".jpg");
        var file = Unique(shown);
        await File.WriteAllBytesAsync(Path.Combine(Engine.AttachmentsFolder, file), data);
        return new Attached(shown, file, Attachments.Kind.Picture);
    }

    public static async Task<Attached> SaveFileAsync(FileResult picked)
    {
        var name = picked.FileName;
        // The extension is compared ignoring case, so ".PDF" passes as well as ".pdf".
        if (!Attachments.Accepted.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException($"\"{name}\" isn't a kind of file the AIs can read.");

        var kind = Attachments.Of(name);
        if (kind == Attachments.Kind.Picture)
        {
            using var source = await picked.OpenReadAsync();
            return await SavePictureAsync(source, name);    // every picture goes in as a JPEG, whatever it arrived as
        }

        var file = Unique(name);
        var path = Path.Combine(Engine.AttachmentsFolder, file);
        using (var source = await picked.OpenReadAsync())
        using (var copy = File.Create(path)) await source.CopyToAsync(copy);

        // The copy is written before its size is known. An oversized one is deleted before the
        // throw, so nothing is left behind.
        if (new FileInfo(path).Length > 26214400L) { File.Delete(path); throw new InvalidOperationException(TooBig(name)); }
        return new Attached(name, file, kind);
    }

    // The same for a picture or file that arrives as bytes, such as one from the photo library.

    public static async Task<Attached> SaveBytesAsync(string name, byte[] bytes)
    {
        if (!Attachments.Accepted.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException($"\"{name}\" isn't a kind of file the AIs can read.");

        var kind = Attachments.Of(name);
        // A picture goes through SavePictureAsync and its own size checks. The 25 MB check below
        // covers everything else.
        if (kind == Attachments.Kind.Picture) return await SavePictureAsync(new MemoryStream(bytes), name);

        if (bytes.Length > 26214400L) throw new InvalidOperationException(TooBig(name));

        var file = Unique(name);
        await File.WriteAllBytesAsync(Path.Combine(Engine.AttachmentsFolder, file), bytes);
        return new Attached(name, file, kind);
    }

    public static void Discard(Attached a)
    {
        try { File.Delete(a.Path); } catch (IOException) { }    // already sent, or already gone — nothing to do
    }

    // What actually goes to the AIs: a Markdown link per attached thing, to a file in the attachments
    // folder. AIs already know how to look at a picture or read a PDF by its path. Numbered for the
    // pictures alone.
    public static string Compose(string text, IReadOnlyList<Attached> attached)
    {
        if (attached.Count == 0) return text;

        var n = 0;
        // n counts pictures only. With a picture, a PDF and a picture, the links read "picture 1",
        // the PDF's name, "picture 2".
        var list = string.Join("\n", attached.Select(a => a.Picture
            ? $"![picture {++n}](attachments/{a.File})"
            : $"[📎 {a.Name.Replace("[", "(").Replace("]", ")")}](attachments/{a.File})"));
        // A blank line separates the words from the links. With no words, the message is the links
        // alone.
        return (text.Length > 0 ? text + "\n\n" : "") + list;
    }

    /// <summary>
    /// Picture links give just their paths. File links give a name and a file for each.
    /// </summary>
    public static (List<string> Pictures, List<(string Name, string File)> Files) Links(string text) =>
    (
        Symposium.PictureLink.Matches(text).Select(m => m.Groups[1].Value).ToList(),
        Attachments.FileLink.Matches(text).Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToList()
    );

    static readonly Regex BlankLines = new(@"\n{3,}", RegexOptions.Compiled);

    /// <summary>
    /// Once the links are removed, the runs of blank lines they leave collapse to a single blank
    /// line, and the ends are trimmed.
    /// </summary>
    public static string Words(string text) =>
        BlankLines.Replace(Attachments.FileLink.Replace(Symposium.PictureLink.Replace(text, ""), ""), "\n\n").Trim();

    // A file already saved under this name, or null.
    public static string Find(string file)
    {
        var full = Path.Combine(Engine.AttachmentsFolder, file);
        return File.Exists(full) ? full : null;
    }

    public static FilePickerFileType FileTypes() => new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        // Every extension the AIs read, under every type it's known by — Mac Catalyst checks by type
        // identifier, and a file whose type it can't name is greyed out. Plus plain text, which has no
        // one extension to ask for.
        [DevicePlatform.iOS] = Attachments.Accepted
            .Select(ext => UniformTypeIdentifiers.UTType.CreateFromExtension(ext.TrimStart('.'))?.Identifier)
            .Where(id => id != null).Append("public.plain-text").Distinct().ToArray(),
        [DevicePlatform.MacCatalyst] = Attachments.Accepted
            .Select(ext => UniformTypeIdentifiers.UTType.CreateFromExtension(ext.TrimStart('.'))?.Identifier)
            .Where(id => id != null).Append("public.plain-text").Distinct().ToArray()
    });

    // The Mac's own pickers, reached through Mac Catalyst's iOS API so they're native sheets.
    static NSObject _picking;    // keeps the picker's own delegate alive until it answers
    static TaskCompletionSource<List<FileResult>> _pendingFiles;
    static TaskCompletionSource<List<(string Name, byte[] Bytes)>> _pendingPhotos;

    // A sheet wasn't shown at all — poked while one's already open, or with no window — so its await
    // is finished here rather than left behind to read a later sheet's answer.
    public static void CancelMacPickers()
    {
        // TrySetResult leaves an await that has already finished as it is.
        _pendingFiles?.TrySetResult(new List<FileResult>());
        _pendingPhotos?.TrySetResult(new List<(string, byte[])>());
    }

    public static Task<List<FileResult>> PickFilesOnMacAsync()
    {
        var done = new TaskCompletionSource<List<FileResult>>();
        // The same type reached through two extensions is listed only once.
        var types = Attachments.Accepted
            .Select(ext => UniformTypeIdentifiers.UTType.CreateFromExtension(ext.TrimStart('.')))
            .Where(t => t != null).Select(t => t!).Append(UniformTypeIdentifiers.UTTypes.PlainText)
            .DistinctBy(t => t.Identifier).ToArray();

        _pendingFiles = done;
        // The picker's Delegate doesn't keep its delegate alive, so this field holds it until it
        // answers.
        _picking = new PickerDelegate(done);
        // The true asks for copies, so each picked file arrives as a path the app can open
        // directly.
        var picker = new UIKit.UIDocumentPickerViewController(types, true)
        {
            AllowsMultipleSelection = true,
            Delegate = (UIKit.IUIDocumentPickerDelegate)_picking
        };
        var presenter = Platform.GetCurrentUIViewController();
        if (presenter == null) return Task.FromResult(new List<FileResult>());
        presenter.PresentViewController(picker, true, null);
        return done.Task;
    }

    internal sealed class PickerDelegate(TaskCompletionSource<List<FileResult>> done) : UIKit.UIDocumentPickerDelegate
    {
        public override void DidPickDocument(UIKit.UIDocumentPickerViewController controller, NSUrl[] urls) =>
            done.TrySetResult(urls.Where(u => u.Path != null).Select(u => new FileResult(u.Path)).ToList());

        public override void WasCancelled(UIKit.UIDocumentPickerViewController controller) =>
            done.TrySetResult(new List<FileResult>());
    }

    public static Task<List<(string Name, byte[] Bytes)>> PickPhotosOnMacAsync(int limit)
    {
        var done = new TaskCompletionSource<List<(string, byte[])>>();

        var presenter = Platform.GetCurrentUIViewController();
        if (presenter == null) return Task.FromResult(new List<(string, byte[])>());
        _pendingPhotos = done;

        var configuration = new PhotosUI.PHPickerConfiguration();
        // PHPicker reads a limit of 0 as no limit at all.
        configuration.SelectionLimit = limit;
        configuration.Filter = PhotosUI.PHPickerFilter.ImagesFilter;

        _picking = new PhotoDelegate(done);
        var picker = new PhotosUI.PHPickerViewController(configuration) { Delegate = (PhotosUI.IPHPickerViewControllerDelegate)_picking };

        // Cancelling from the panel answers the await with an empty list, just as picking nothing
        // would.
        var panel = new PhotoPanel(picker, () => done.TrySetResult(new List<(string, byte[])>()));
        presenter.PresentViewController(panel, true, null);
        return done.Task;
    }

    internal sealed class PhotoDelegate(TaskCompletionSource<List<(string, byte[])>> done) : PhotosUI.PHPickerViewControllerDelegate
    {
        /// <summary>
        /// Items load one at a time, so the list keeps the order they were picked in. An item with
        /// no image form, or one whose data fails to load, is skipped. The fallback name counts
        /// every result, so skips leave gaps such as photo-1 and photo-3.
        /// </summary>
        public override async void DidFinishPicking(PhotosUI.PHPickerViewController picker, PhotosUI.PHPickerResult[] results)
        {
            // PHPicker is embedded, so its own dismissal has to target the panel — the thing
            // presenting it — or the picker is handed back to a window that has already gone.
            (picker.ParentViewController ?? picker).DismissViewController(true, null);

            var photos = new List<(string, byte[])>();
            var image = UniformTypeIdentifiers.UTTypes.Image.Identifier;
            foreach (var (result, i) in results.Select((r, i) => (r, i)))
            {
                var provider = result.ItemProvider;
                if (!provider.HasItemConformingTo(image)) continue;

                var loaded = new TaskCompletionSource<byte[]>();
                provider.LoadDataRepresentation(image, (data, _) => loaded.TrySetResult(data?.ToArray()));
                var bytes = await loaded.Task;
                if (bytes != null)
                    photos.Add((string.IsNullOrWhiteSpace(provider.SuggestedName) ? $"photo-{i + 1}" : provider.SuggestedName, bytes));
            }
            // Picking nothing still answers, with an empty list.
            done.TrySetResult(photos);
        }
    }

    // The photo picker in a sheet of its own, with a Cancel button and Escape to close it.

    public sealed class PhotoPanel : UIKit.UIViewController
    {
        private readonly PhotosUI.PHPickerViewController _picker;
        private readonly Action _cancelled;
        public PhotoPanel(PhotosUI.PHPickerViewController picker, Action cancelled)
        {                         
            _picker = picker; _cancelled = cancelled;
            // A sheet ignores this on a compact width and fills the phone anyway.
            ModalPresentationStyle = UIKit.UIModalPresentationStyle.FormSheet;
            PreferredContentSize = new CGSize(720, 560);
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            View.BackgroundColor = UIKit.UIColor.SystemBackground;

            var cancel = UIKit.UIButton.FromType(UIKit.UIButtonType.System);
            cancel.SetTitle("Cancel", UIKit.UIControlState.Normal);
            cancel.TouchUpInside += (_, _) => Cancel();
            cancel.TranslatesAutoresizingMaskIntoConstraints = false;

            var title = new UIKit.UILabel { Text = "Photo Library", Font = UIKit.UIFont.GetPreferredFontForTextStyle(UIKit.UIFontTextStyle.Headline), TranslatesAutoresizingMaskIntoConstraints = false };
            View.AddSubview(cancel); View.AddSubview(title);

            // Containment order matters: add the child, then its view, then tell it it has moved
            // in.
            AddChildViewController(_picker);
            var pickerView = _picker.View;
            pickerView.TranslatesAutoresizingMaskIntoConstraints = false;
            View.AddSubview(pickerView);
            _picker.DidMoveToParentViewController(this);
UIKit.NSLayoutConstraint.ActivateConstraints([
                cancel.LeadingAnchor.ConstraintEqualTo(View.LayoutMarginsGuide.LeadingAnchor),
                cancel.TopAnchor.ConstraintEqualTo(View.SafeAreaLayoutGuide.TopAnchor, 8),
                title.CenterXAnchor.ConstraintEqualTo(View.CenterXAnchor),
                title.CenterYAnchor.ConstraintEqualTo(cancel.CenterYAnchor),
                pickerView.TopAnchor.ConstraintEqualTo(cancel.BottomAnchor, 8),
                pickerView.LeadingAnchor.ConstraintEqualTo(View.LeadingAnchor),
                pickerView.TrailingAnchor.ConstraintEqualTo(View.TrailingAnchor),
                pickerView.BottomAnchor.ConstraintEqualTo(View.BottomAnchor)
            ]);
            // The selector name must match the Export name on Cancel exactly, or Escape finds no
            // method to call.
            AddKeyCommand(UIKit.UIKeyCommand.Create(UIKit.UIKeyCommand.Escape, 0, new ObjCRuntime.Selector("zenrilioCancel")));
        }

        public override bool CanBecomeFirstResponder => true;

        // The panel becomes first responder once it's shown, so Escape reaches its key command.
        public override void ViewDidAppear(bool animated)
        {
            base.ViewDidAppear(animated);
            BecomeFirstResponder();
        }

        /// <summary>
        /// Dismisses the panel and then answers the waiting await with an empty list. TrySetResult
        /// makes this do nothing if the photo delegate has already answered.
        /// </summary>
        [Export("zenrilioCancel")]
        private void Cancel() { DismissViewController(true, null); _cancelled(); }
    }

    static byte[] Jpeg(byte[] data)
    {
        // Apple's own decoder reads HEIC and every other picture format the system knows.
        using var source = CGImageSource.FromData(NSData.FromArray(data));
        if (source == null || source.ImageCount == 0) return null;

        // The thumbnail path is what resizes, and the transform applies the EXIF orientation the
        // pixels carry. ShouldCache stays off, so the full frame isn't decoded just to be thrown away.
        using var sized = source.CreateThumbnail(0, new CGImageThumbnailOptions { MaxPixelSize = LongEdge, CreateThumbnailFromImageAlways = true, CreateThumbnailWithTransform = true, ShouldCache = false });
        if (sized == null) return null;

        var frame = new CGRect(0, 0, sized.Width, sized.Height);
        using var colours = CGColorSpace.CreateSrgb();
        // Eight bits per channel; a bytes-per-row of 0 lets Core Graphics work it out.
        // NoneSkipLast means no alpha, so anything transparent is drawn over the white fill.
        using var canvas = new CGBitmapContext(null, sized.Width, sized.Height, 8, 0, colours, CGImageAlphaInfo.NoneSkipLast);
        canvas.SetFillColor(1, 1, 1, 1);
        canvas.FillRect(frame);                                    // a transparent PNG comes out black without it
        canvas.DrawImage(frame, sized);
        using var image = canvas.ToImage();
        if (image == null) return null;

        // The picture is redrawn, so no EXIF comes along — every setting and where it was taken,
        // which a picture sent to the AIs doesn't need. The long edge, the orientation and the
        // quality are the whole of the policy.
        using var jpeg = new NSMutableData();
        using (var destination = CGImageDestination.Create(jpeg, "public.jpeg", 1, null))
        {
            if (destination == null) return null;
            destination.AddImage(image, new CGImageDestinationOptions { LossyCompressionQuality = (float)Quality });
            // The cast narrows the quality to the float the options take.
            if (!destination.Close()) return null;     // false is a failed write, and the job would upload an empty file
        }
        return jpeg.ToArray();
    }

    internal sealed class Item(string path, string title) : QuickLook.QLPreviewItem
    {
        public override NSUrl PreviewItemUrl => NSUrl.FromFilename(path);
        public override string PreviewItemTitle => title;
    }

    internal sealed class Source(Item[] items) : QuickLook.QLPreviewControllerDataSource
    {
        public override nint PreviewItemCount(QuickLook.QLPreviewController controller) => items.Length;
        public override QuickLook.IQLPreviewItem GetPreviewItem(QuickLook.QLPreviewController controller, nint index) => items[index];
    }

    // A preview is for viewing only; nothing in it can be edited.
    internal sealed class ViewOnly : QuickLook.QLPreviewControllerDelegate
    {
        public override QuickLook.QLPreviewItemEditingMode GetEditingMode(QuickLook.QLPreviewController controller, QuickLook.IQLPreviewItem previewItem) => QuickLook.QLPreviewItemEditingMode.Disabled;
    }

    /// <summary>
    /// One shared delegate serves every preview and lasts as long as the app.
    /// </summary>
    static readonly ViewOnly Viewing = new();

    public static void Show(IReadOnlyList<(string Path, string Title)> files, int start)
    {
        // Returning here also keeps Math.Clamp from being called with a maximum of -1, below its
        // minimum of 0, which would throw.
        if (files.Count == 0) return;
        _source = new Source(files.Select(f => new Item(f.Path, f.Title)).ToArray());
        var controller = new QuickLook.QLPreviewController
        {
            DataSource = _source,
            Delegate = Viewing,
            CurrentPreviewItemIndex = Math.Clamp(start, 0, files.Count - 1)
        };
        Platform.GetCurrentUIViewController()?.PresentViewController(controller, true, null);
    }

    static QuickLook.QLPreviewControllerDataSource _source;    // kept here so the data source lives as long as the preview it's lent to
}
