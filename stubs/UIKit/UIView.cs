// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// Views: the view tree, windows, scrolling, labels, buttons, text views and navigation bars.
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace UIKit;

/// <summary>Insets; only the bottom one is read here.</summary>
public struct UIEdgeInsets
{
    public static readonly UIEdgeInsets Zero;
    public nfloat Bottom;
    /// <summary>
    /// Only the bottom inset is kept; top, left and right are dropped, unlike UIKit, which keeps
    /// all four.
    /// </summary>
    public UIEdgeInsets(nfloat top, nfloat left, nfloat bottom, nfloat right) => Bottom = bottom;
}

public class UITraitCollection : NSObject
{
    /// <summary>What a view not in a window with traits of its own has: scale 1, no style chosen.</summary>
    public static readonly UITraitCollection Default = new();
    /// <summary>
    /// Always 1 in this stub, where UIKit reports the screen's scale, so pixel sizes worked out
    /// from it here equal point sizes.
    /// </summary>
    public nfloat DisplayScale { get; } = 1;
    public UIUserInterfaceStyle UserInterfaceStyle { get; }
}

public class UIView : UIResponder
{
    readonly List<UIView> _subviews = [];
    readonly List<IUIInteraction> _interactions = [];

    public UIView() { }

    /// <summary>The view controller whose root view this is.</summary>
    internal UIViewController? ViewController;

    public override UIResponder? NextResponder => (UIResponder?)ViewController ?? Superview;

    public UIView? Superview { get; private set; }
    public UIView[] Subviews { get { lock (_subviews) return [.. _subviews]; } }
    public virtual UIWindow? Window => this as UIWindow ?? Superview?.Window;

    public virtual CGRect Frame { get; set; }

    /// <summary>The frame's size, in the view's own coordinates (whose origin a scroll view moves).</summary>
    public CGRect Bounds => new(BoundsOrigin.X, BoundsOrigin.Y, Frame.Width, Frame.Height);

    private protected virtual CGPoint BoundsOrigin => default;

    public UIColor? BackgroundColor { get; set; }
    public bool ClipsToBounds { get; set; }
    public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;
    public CALayer Layer => field ??= new CALayer();

    public UITraitCollection TraitCollection => Superview?.TraitCollection ?? UITraitCollection.Default;

    public void AddSubview(UIView view)
    {
        if (view.Superview == this) { lock (_subviews) { _subviews.Remove(view); _subviews.Add(view); } return; }
        view.RemoveFromSuperview();
        lock (_subviews) _subviews.Add(view);
        view.Superview = this;
        view.MovedToSuperview();
    }

    public void RemoveFromSuperview()
    {
        if (Superview is not { } parent) return;
        lock (parent._subviews) parent._subviews.Remove(this);
        Superview = null;
        MovedToSuperview();
    }

    /// <summary>Called after the view has been added to a superview or removed from one.</summary>
    public virtual void MovedToSuperview() { }
    public virtual void LayoutSubviews() { }
    public virtual CGSize SizeThatFits(CGSize size) => Bounds.Size;

    public CGRect ConvertRectToView(CGRect rect, UIView? toView)
    {
        var at = ToWindow(rect.Location);
        var offset = toView?.ToWindow(default) ?? default;
        return new(at.X - offset.X, at.Y - offset.Y, rect.Width, rect.Height);
    }

    /// <summary>A point in this view's coordinates in its window's (or top view's) coordinates.</summary>
    CGPoint ToWindow(CGPoint p)
    {
        for (var v = this; v is not null and not UIWindow; v = v.Superview)
            p = new(p.X - v.BoundsOrigin.X + v.Frame.X, p.Y - v.BoundsOrigin.Y + v.Frame.Y);
        return p;
    }

    public IUIInteraction[] Interactions { get { lock (_interactions) return [.. _interactions]; } }

    public void AddInteraction(IUIInteraction interaction)
    {
        interaction.WillMoveToView(this);
        lock (_interactions) _interactions.Add(interaction);
        interaction.DidMoveToView(this);
    }

    public void RemoveInteraction(IUIInteraction interaction)
    {
        bool removed;
        lock (_interactions) removed = _interactions.Remove(interaction);
        if (!removed) return;
        interaction.WillMoveToView(null);
        interaction.DidMoveToView(null);
    }

    public UIGestureRecognizer[]? GestureRecognizers { get; set; }

    public void AddGestureRecognizer(UIGestureRecognizer recognizer)
    {
        GestureRecognizers = [.. (GestureRecognizers ?? []).Where(g => g != recognizer), recognizer];
    }

    public void RemoveGestureRecognizer(UIGestureRecognizer recognizer)
    {
        if (GestureRecognizers is not { } all || !all.Contains(recognizer)) return;
        GestureRecognizers = [.. all.Where(g => g != recognizer)];
    }

    public NSLayoutXAxisAnchor LeadingAnchor => field ??= new();
    public NSLayoutXAxisAnchor TrailingAnchor => field ??= new();
    public NSLayoutXAxisAnchor CenterXAnchor => field ??= new();
    public NSLayoutYAxisAnchor TopAnchor => field ??= new();
    public NSLayoutYAxisAnchor BottomAnchor => field ??= new();
    public NSLayoutYAxisAnchor CenterYAnchor => field ??= new();
    public NSLayoutDimension WidthAnchor => field ??= new();
    public NSLayoutDimension HeightAnchor => field ??= new();
    public UILayoutGuide LayoutMarginsGuide => field ??= new();
    public UILayoutGuide SafeAreaLayoutGuide => field ??= new();
}

public class UIWindow : UIView
{
    public UIWindow() { }

    /// <summary>The window's next responder is the application.</summary>
    public override UIResponder? NextResponder => UIApplication.SharedApplication;

    /// <summary>The root view controller; its view fills the window.</summary>
    public UIViewController? RootViewController
    {
        get => field;
        set
        {
            if (field == value) return;
            if (field?.IsViewLoaded == true && field.View.Superview == this) field.View.RemoveFromSuperview();
            field = value;
            if (value == null) return;
            value.View.Frame = Bounds;
            AddSubview(value.View);
        }
    }
}

public class UIScrollView : UIView
{
    private protected override CGPoint BoundsOrigin => ContentOffset;

    /// <summary>Observable under the key "contentOffset".</summary>
    public CGPoint ContentOffset
    {
        get => field;
        set { field = value; DidChangeValue("contentOffset"); }
    }

    /// <summary>
    /// Read-only and always empty here; UIKit lets it be set and uses it to bound scrolling.
    /// </summary>
    public CGSize ContentSize { get; }

    public UIEdgeInsets ContentInset { get; set; }
    /// <summary>The content inset plus the safe area's, which a headless window does not have.</summary>
    public UIEdgeInsets AdjustedContentInset => ContentInset;
    public UIScrollViewKeyboardDismissMode KeyboardDismissMode { get; set; }
    public bool ScrollEnabled { get; set; } = true;
    /// <summary>Whether a finger is dragging the content, or it is still moving after one let go.</summary>
    public bool Dragging { get; }
    public bool Decelerating { get; }
}

public class UICollectionView : UIScrollView
{
}

public class UILabel : UIView
{
    public string? Text { get; set; }
    public UIFont? Font { get; set; }
    public UIColor? TextColor { get; set; }
    public UITextAlignment TextAlignment { get; set; } = UITextAlignment.Natural;
    public nint Lines { get; set; } = 1;
}

public class UIControl : UIView
{
    /// <summary>
    /// Nothing in this stub raises this event, whereas UIKit raises it when a touch ends inside the
    /// control.
    /// </summary>
    public event EventHandler? TouchUpInside;
}

public class UIButton : UIControl
{
    /// <summary>
    /// The type is ignored: every call gives a plain button, unlike UIKit, which builds one of the
    /// asked-for type.
    /// </summary>
    public static UIButton FromType(UIButtonType type) => new();

    public UIMenu? Menu { get; set; }
    public bool ShowsMenuAsPrimaryAction { get; set; }
    public UIContextMenuConfigurationElementOrder PreferredMenuElementOrder { get; set; }

    /// <summary>
    /// The title is dropped for every state, where UIKit stores it and shows it.
    /// </summary>
    public void SetTitle(string? title, UIControlState forState) { }
}

public class NSTextContainer : NSObject
{
    public CGSize Size { get; set; } = new(10_000_000, 10_000_000);
    public nfloat LineFragmentPadding { get; set; } = 5;
    public bool WidthTracksTextView { get; set; }
}

public interface IUITextPasteConfigurationSupporting
{
}

public class UITextView : UIScrollView, IUITextPasteConfigurationSupporting
{
    NSAttributedString? _attributed;

    public UITextView() => TextContainer.WidthTracksTextView = true;

    /// <summary>The plain text of the attributed text.</summary>
    public string? Text => _attributed?.Value ?? "";

    public NSAttributedString? AttributedText
    {
        get => _attributed ?? new NSAttributedString("");
        set => _attributed = value;
    }

    /// <summary>
    /// No setter and always null here; UIKit lets the font be set.
    /// </summary>
    public UIFont? Font { get; }
    public bool Editable { get; set; } = true;
    public bool Selectable { get; set; } = true;
    public NSRange SelectedRange { get; }
    public UIEdgeInsets TextContainerInset { get; set; } = new(8, 0, 8, 0);
    public NSTextContainer TextContainer { get; } = new();
    public UIDataDetectorType DataDetectorTypes { get; set; }
    public NSDictionary? WeakLinkTextAttributes { get; set; }
    public IUITextViewDelegate? Delegate { get; set; }
    public IUITextPasteDelegate? PasteDelegate { get; set; }
    public UIPasteConfiguration? PasteConfiguration { get; set; }
}

public class UINavigationBar : UIView
{
    public UINavigationItem[]? Items { get; }
}

public class UINavigationItem : NSObject
{
    public UIView? TitleView { get; set; }
    public UIBarButtonItem? LeftBarButtonItem { get; set; }
    public UIBarButtonItem[]? RightBarButtonItems { get; }
}

public class UIBarButtonItem : NSObject
{
    /// <summary>
    /// The style and handler are dropped, so the handler never runs, unlike UIKit, which calls it
    /// when the item is tapped.
    /// </summary>
    public UIBarButtonItem(UIImage image, UIBarButtonItemStyle style, EventHandler handler)
    {
        Image = image;
    }

    public UIImage? Image { get; set; }
    public UIColor? TintColor { get; set; }
    public string? AccessibilityIdentifier { get; set; }
    public string? AccessibilityLabel { get; set; }
}

public sealed class NSLayoutXAxisAnchor : NSObject
{
    public NSLayoutConstraint ConstraintEqualTo(NSLayoutXAxisAnchor anchor) => new();
}

public sealed class NSLayoutYAxisAnchor : NSObject
{
    public NSLayoutConstraint ConstraintEqualTo(NSLayoutYAxisAnchor anchor) => new();
    public NSLayoutConstraint ConstraintEqualTo(NSLayoutYAxisAnchor anchor, nfloat constant) => new();
}

public sealed class NSLayoutDimension : NSObject
{
    public NSLayoutConstraint ConstraintEqualTo(nfloat constant) => new();
    public NSLayoutConstraint ConstraintGreaterThanOrEqualTo(nfloat constant) => new();
}

/// <summary>A layout rule. Nothing lays views out by constraints here, so a constraint holds nothing.</summary>
public sealed class NSLayoutConstraint : NSObject
{
    public static void ActivateConstraints(NSLayoutConstraint[] constraints) { }
}

public class UILayoutGuide : NSObject
{
    public NSLayoutXAxisAnchor LeadingAnchor => field ??= new();
    public NSLayoutYAxisAnchor TopAnchor => field ??= new();
}
