using CoreGraphics;
using Foundation;
using LinkPresentation;
using UIKit;

namespace AltaLix;

/// Shares text through the system share sheet, presented from the tapped view where there is one.
public static class ShareSheet
{
    public static Task TextAsync(string text, string title, View anchor = null)
    {
        var controller = Platform.GetCurrentUIViewController();
        // With no controller or root view, nothing is shown and the call completes quietly.
        if (controller?.View is not { } root) return Task.CompletedTask;
        var sheet = new UIActivityViewController(new NSObject[] { new TextItem(text, title) }, null); // title labels what is going out: the subject on e-mail, the link preview's title
        // A popover controller exists where the sheet is shown as a popover (iPad, Mac), and UIKit
        // needs a source view for it.
        if (sheet.PopoverPresentationController is { } popover)
        {
            // Only a view already in a window is used as the anchor; otherwise the sheet points at
            // the screen centre.
            if (anchor?.Handler?.PlatformView is UIView { Window: not null } anchorView)
            {
                popover.SourceView = anchorView; popover.SourceRect = anchorView.Bounds;
            }
            else
            {
                // A 1×1 point at the root's centre, e.g. (512, 384) on a 1024×768 root.
                popover.SourceView = root; popover.SourceRect = new CGRect(root.Bounds.Width / 2, root.Bounds.Height / 2, 1, 1);
            }
        }
        controller.PresentViewController(sheet, true, null);
        // Completes once the sheet is presented, not when the person finishes or cancels sharing.
        return Task.CompletedTask;
    }

    /// The plain-text item, with its title as the subject and the preview title.
    internal sealed class TextItem : UIActivityItemSource
    {
        string _title; readonly NSString _text;

        public TextItem(string text, string title) { _title = title; _text = new NSString(text); }

        public override NSObject GetItemForActivity(UIActivityViewController activityViewController, NSString activityType) => _text;
        /// <summary>
        /// The placeholder is the same text, so the sheet offers the activities that accept plain
        /// text.
        /// </summary>
        public override NSObject GetPlaceholderData(UIActivityViewController activityViewController) => _text;
        public override string GetSubjectForActivity(UIActivityViewController activityViewController, NSString activityType) => _title;
        public override LPLinkMetadata GetLinkMetadata(UIActivityViewController activityViewController) => new()
        {
            Title = _title
        };
    }
}
