// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// View controllers: loading, containment, presenting and dismissing; alerts, share sheets,
// document pickers and the sheet and popover controllers.
using CoreGraphics;
using Foundation;
using LinkPresentation;
using ObjCRuntime;
using UniformTypeIdentifiers;

namespace UIKit;

public class UIViewController : UIResponder
{
    UIView? _view;
    readonly List<UIViewController> _children = [];

    public UIViewController() { }
    public UIViewController(NativeHandle handle) : base(handle) { }

    /// <summary>The root view, made (then <see cref="ViewDidLoad"/>) on first use.</summary>
    public UIView View
    {
        get
        {
            if (_view == null)
            {
                View = new UIView();
                ViewDidLoad();
            }
            return _view;
        }
        set
        {
            if (_view != null) _view.ViewController = null;
            _view = value;
            if (value != null) value.ViewController = this;
        }
    }

    public bool IsViewLoaded => _view != null;

    public virtual void ViewDidLoad() { }
    public virtual void ViewDidAppear(bool animated) { }

    /// <summary>The superview of the root view, else the controller that presents or contains this one.</summary>
    public override UIResponder? NextResponder =>
        (UIResponder?)(IsViewLoaded ? View.Superview : null) ?? PresentingViewController ?? ParentViewController;

    /// <summary>The extension's context, where this controller runs in an app extension (set by its host).</summary>
    public NSExtensionContext? ExtensionContext { get; set; }

    public UIModalPresentationStyle ModalPresentationStyle { get; set; } = UIModalPresentationStyle.Automatic;
    public CGSize PreferredContentSize { get; set; }

    /// <summary>There while the controller is shown as a popover.</summary>
    public UIPopoverPresentationController? PopoverPresentationController =>
        ModalPresentationStyle == UIModalPresentationStyle.Popover ? field ??= new() : null;

    /// <summary>There while the controller is shown as a sheet (page and form sheets, and the automatic style).</summary>
    public UISheetPresentationController? SheetPresentationController =>
        ModalPresentationStyle is UIModalPresentationStyle.Automatic or UIModalPresentationStyle.PageSheet or UIModalPresentationStyle.FormSheet
            ? field ??= new() : null;

    public UIViewController? ParentViewController { get; private set; }
    public UIViewController[] ChildViewControllers { get { lock (_children) return [.. _children]; } }

    public void AddChildViewController(UIViewController childController)
    {
        childController.RemoveFromParentViewController();
        lock (_children) _children.Add(childController);
        childController.ParentViewController = this;
    }

    public void RemoveFromParentViewController()
    {
        if (ParentViewController is not { } parent) return;
        lock (parent._children) parent._children.Remove(this);
        ParentViewController = null;
        DidMoveToParentViewController(null);
    }

    public virtual void DidMoveToParentViewController(UIViewController? parent) { }

    public UIViewController? PresentedViewController { get; private set; }
    public UIViewController? PresentingViewController { get; private set; }

    /// <summary>Shows the controller over this one; a controller already presenting another presents nothing.
    /// The completion runs once it is shown.</summary>
    public void PresentViewController(UIViewController viewControllerToPresent, bool animated, Action? completionHandler)
    {
        if (PresentedViewController != null || viewControllerToPresent.PresentingViewController != null) return;
        PresentedViewController = viewControllerToPresent;
        viewControllerToPresent.PresentingViewController = this;
        _ = viewControllerToPresent.View;
        viewControllerToPresent.ViewDidAppear(animated);
        completionHandler?.Invoke();
    }

    /// <summary>Dismisses the controller this one presents, or else this one from its presenter.</summary>
    public void DismissViewController(bool animated, Action? completionHandler)
    {
        var presenter = PresentedViewController != null ? this : PresentingViewController;
        if (presenter?.PresentedViewController is { } shown)
        {
            if (shown.PresentedViewController != null) shown.DismissViewController(animated, null);
            presenter.PresentedViewController = null;
            shown.PresentingViewController = null;
        }
        completionHandler?.Invoke();
    }
}

public class UIPopoverPresentationController : NSObject
{
    public UIView? SourceView { get; set; }
    public CGRect SourceRect { get; set; }
}

public class UISheetPresentationControllerDetent : NSObject
{
    UISheetPresentationControllerDetent() { }
    public static UISheetPresentationControllerDetent CreateMediumDetent() => new();
    public static UISheetPresentationControllerDetent CreateLargeDetent() => new();
}

public class UISheetPresentationController : NSObject
{
    public UISheetPresentationControllerDetent[] Detents { get; set; } = [UISheetPresentationControllerDetent.CreateLargeDetent()];
    public bool PrefersGrabberVisible { get; set; }
    /// <summary>Makes the changes (there is no animation to make them in).</summary>
    public void AnimateChanges(Action changes) => changes();
}

public class UIAlertAction : NSObject
{
    public Action<UIAlertAction>? Handler { get; private init; }

    public static UIAlertAction Create(string? title, UIAlertActionStyle style, Action<UIAlertAction>? handler) =>
        new() { Handler = handler };
}

public class UIAlertController : UIViewController
{
    readonly List<UIAlertAction> _actions = [];

    public string? Message { get; set; }
    public UIAlertAction[] Actions => [.. _actions];

    public static UIAlertController Create(string? title, string? message, UIAlertControllerStyle preferredStyle) =>
        new() { Message = message, ModalPresentationStyle = UIModalPresentationStyle.Custom };

    public void AddAction(UIAlertAction action) => _actions.Add(action);

    /// <summary>What tapping a button does: the alert is dismissed, then the action's handler runs.</summary>
    public void Tap(UIAlertAction action)
    {
        if (!_actions.Contains(action)) return;
        DismissViewController(false, null);
        action.Handler?.Invoke(action);
    }
}

public class UIActivity : NSObject
{
}

/// <summary>An item offered in the share sheet, asked for its content per activity.</summary>
public abstract class UIActivityItemSource : NSObject
{
    public abstract NSObject GetPlaceholderData(UIActivityViewController activityViewController);
    public abstract NSObject GetItemForActivity(UIActivityViewController activityViewController, NSString activityType);
    public virtual string GetSubjectForActivity(UIActivityViewController activityViewController, NSString activityType) => "";
    public virtual LPLinkMetadata? GetLinkMetadata(UIActivityViewController activityViewController) => null;
}

/// <summary>The share sheet; shown as a popover where there is room, as on a Mac.</summary>
public class UIActivityViewController : UIViewController
{
    public UIActivityViewController(NSObject[] activityItems, UIActivity[]? applicationActivities)
    {
        ActivityItems = activityItems;
        ModalPresentationStyle = UIModalPresentationStyle.Popover;
    }

    public NSObject[] ActivityItems { get; }
}

public interface IUIDocumentPickerDelegate
{
    void DidPickDocument(UIDocumentPickerViewController controller, NSUrl[] urls) { }
}

public class UIDocumentPickerDelegate : NSObject, IUIDocumentPickerDelegate
{
    public virtual void DidPickDocument(UIDocumentPickerViewController controller, NSUrl[] urls) { }
    public virtual void WasCancelled(UIDocumentPickerViewController controller) { }
}

public class UIDocumentPickerViewController : UIViewController
{
    /// <summary>A picker for files of the types; with asCopy, picked files arrive as copies.</summary>
    public UIDocumentPickerViewController(UTType[] contentTypes, bool asCopy) { }

    public bool AllowsMultipleSelection { get; set; }
    public IUIDocumentPickerDelegate? Delegate { get; set; }
}
