// Stand-in for Apple's QuickLook (not available on Linux): only the members ZenrilioAI calls.
// The preview controller holds its data source and delegate; nothing is drawn.
using Foundation;
using UIKit;

namespace QuickLook;

public interface IQLPreviewItem
{
    NSUrl PreviewItemUrl { get; }
    string PreviewItemTitle { get; }
}

public abstract class QLPreviewItem : NSObject, IQLPreviewItem
{
    public abstract NSUrl PreviewItemUrl { get; }
    public virtual string PreviewItemTitle => PreviewItemUrl?.LastPathComponent ?? "";
}

public enum QLPreviewItemEditingMode : long { Disabled, UpdateContents, CreateCopy }

public abstract class QLPreviewControllerDataSource : NSObject
{
    public abstract nint PreviewItemCount(QLPreviewController controller);
    public abstract IQLPreviewItem GetPreviewItem(QLPreviewController controller, nint index);
}

public class QLPreviewControllerDelegate : NSObject
{
    public virtual QLPreviewItemEditingMode GetEditingMode(QLPreviewController controller, IQLPreviewItem previewItem) => QLPreviewItemEditingMode.Disabled;
}

public class QLPreviewController : UIViewController
{
    public QLPreviewControllerDataSource? DataSource { get; set; }
    public QLPreviewControllerDelegate? Delegate { get; set; }
    public nint CurrentPreviewItemIndex { get; set; }

    /// <summary>The item shown, as the data source gives it; null without a source or items.</summary>
    public IQLPreviewItem? CurrentPreviewItem =>
        DataSource is { } s && CurrentPreviewItemIndex >= 0 && CurrentPreviewItemIndex < s.PreviewItemCount(this)
            ? s.GetPreviewItem(this, CurrentPreviewItemIndex) : null;
}
