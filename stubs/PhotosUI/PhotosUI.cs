// Stand-in for Apple's PhotosUI (not available on Linux): only the members ZenrilioAI calls.
// There is no photo library here: a picker shows nothing and answers only when told what was picked.
using Foundation;
using UIKit;

namespace PhotosUI;

public class PHPickerFilter : NSObject
{
    PHPickerFilter(string typeIdentifier) => TypeIdentifier = typeIdentifier;
    public string TypeIdentifier { get; }
    public static PHPickerFilter ImagesFilter { get; } = new("public.image");
}

public class PHPickerConfiguration : NSObject
{
    /// <summary>0 means no limit.</summary>
    public nint SelectionLimit { get; set; } = 1;
    public PHPickerFilter? Filter { get; set; }
}

public class PHPickerResult : NSObject
{
    public PHPickerResult(NSItemProvider itemProvider) => ItemProvider = itemProvider;
    public NSItemProvider ItemProvider { get; }
}

public interface IPHPickerViewControllerDelegate
{
    void DidFinishPicking(PHPickerViewController picker, PHPickerResult[] results);
}

public abstract class PHPickerViewControllerDelegate : NSObject, IPHPickerViewControllerDelegate
{
    public abstract void DidFinishPicking(PHPickerViewController picker, PHPickerResult[] results);
}

public class PHPickerViewController : UIViewController
{
    public PHPickerViewController(PHPickerConfiguration configuration) => Configuration = configuration;

    public PHPickerConfiguration Configuration { get; }
    public IPHPickerViewControllerDelegate? Delegate { get; set; }

    /// <summary>Answers the delegate as a person picking these would: within the selection limit, only
    /// items matching the filter.</summary>
    public void Pick(params PHPickerResult[] results)
    {
        var kept = results.Where(r => Configuration.Filter is not { } f || r.ItemProvider.HasItemConformingTo(f.TypeIdentifier));
        if (Configuration.SelectionLimit > 0) kept = kept.Take((int)Configuration.SelectionLimit);
        Delegate?.DidFinishPicking(this, [.. kept]);
    }
}
