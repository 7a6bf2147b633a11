// Stand-in for Apple's QuickLook (not available on Linux): only the members ZenrilioAI calls.
// The preview controller holds its data source and delegate; nothing is drawn.
using Foundation;
using UIKit;

namespace QuickLook;

public interface IQLPreviewItem
{
}

public abstract class QLPreviewItem : NSObject, IQLPreviewItem
{
    public abstract NSUrl PreviewItemUrl { get; }
    public virtual string PreviewItemTitle => PreviewItemUrl?.LastPathComponent ?? "";
}

public enum QLPreviewItemEditingMode : long { Disabled }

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
}
