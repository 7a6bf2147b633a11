// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// Views: the view tree, windows, scrolling, labels, buttons, text views and navigation bars.
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace UIKit;

public struct UIEdgeInsets(nfloat top, nfloat left, nfloat bottom, nfloat right)
{
    public static readonly UIEdgeInsets Zero;
    public nfloat Top = top, Left = left, Bottom = bottom, Right = right;
    public override readonly string ToString() => $"{{{Top}, {Left}, {Bottom}, {Right}}}";
}

public class UITraitCollection : NSObject
{
    /// <summary>What a view not in a window with traits of its own has: scale 1, no style chosen.</summary>
    public static readonly UITraitCollection Default = new();
    public nfloat DisplayScale { get; init; } = 1;
    public UIUserInterfaceStyle UserInterfaceStyle { get; init; }
}

public class UIView : UIResponder
{
    readonly List<UIView> _subviews = [];
    readonly List<IUIInteraction> _interactions = [];
    UITraitCollection? _traits;

    public UIView() { }
    public UIView(CGRect frame) => Frame = frame;
    public UIView(NativeHandle handle) : base(handle) { }

    /// <summary>The view controller whose root view this is.</summary>
    internal UIViewController? ViewController;

    public override UIResponder? NextResponder => (UIResponder?)ViewController ?? Superview;

    public UIView? Superview { get; private set; }
    public UIView[] Subviews { get { lock (_subviews) return [.. _subviews]; } }
    public virtual UIWindow? Window => this as UIWindow ?? Superview?.Window;

    public virtual CGRect Frame { get; set; }

    /// <summary>The frame's size, in the view's own coordinates (whose origin a scroll view moves).</summary>
    public CGRect Bounds
    {
        get => new(BoundsOrigin.X, BoundsOrigin.Y, Frame.Width, Frame.Height);
        set => Frame = new(Frame.X, Frame.Y, value.Width, value.Height);
    }

    private protected virtual CGPoint BoundsOrigin => default;

    public UIColor? BackgroundColor { get; set; }
    public bool ClipsToBounds { get; set; }
    public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;
    public CALayer Layer => field ??= new CALayer();

    public UITraitCollection TraitCollection
    {
        get => _traits ?? Superview?.TraitCollection ?? UITraitCollection.Default;
        set => _traits = value;
    }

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
        recognizer.View = this;
    }

    public void RemoveGestureRecognizer(UIGestureRecognizer recognizer)
    {
        if (GestureRecognizers is not { } all || !all.Contains(recognizer)) return;
        GestureRecognizers = [.. all.Where(g => g != recognizer)];
        recognizer.View = null;
    }

    public NSLayoutXAxisAnchor LeadingAnchor => field ??= new(this, NSLayoutAttribute.Leading);
    public NSLayoutXAxisAnchor TrailingAnchor => field ??= new(this, NSLayoutAttribute.Trailing);
    public NSLayoutXAxisAnchor CenterXAnchor => field ??= new(this, NSLayoutAttribute.CenterX);
    public NSLayoutYAxisAnchor TopAnchor => field ??= new(this, NSLayoutAttribute.Top);
    public NSLayoutYAxisAnchor BottomAnchor => field ??= new(this, NSLayoutAttribute.Bottom);
    public NSLayoutYAxisAnchor CenterYAnchor => field ??= new(this, NSLayoutAttribute.CenterY);
    public NSLayoutDimension WidthAnchor => field ??= new(this, NSLayoutAttribute.Width);
    public NSLayoutDimension HeightAnchor => field ??= new(this, NSLayoutAttribute.Height);
    public UILayoutGuide LayoutMarginsGuide => field ??= new(this);
    public UILayoutGuide SafeAreaLayoutGuide => field ??= new(this);
}

public class UIWindow : UIView
{
    public UIWindow() { }
    public UIWindow(CGRect frame) : base(frame) { }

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
        set { WillChangeValue("contentOffset"); field = value; DidChangeValue("contentOffset"); }
    }

    /// <summary>Observable under the key "contentSize".</summary>
    public CGSize ContentSize
    {
        get => field;
        set { WillChangeValue("contentSize"); field = value; DidChangeValue("contentSize"); }
    }

    public UIEdgeInsets ContentInset { get; set; }
    /// <summary>The content inset plus the safe area's, which a headless window does not have.</summary>
    public UIEdgeInsets AdjustedContentInset => ContentInset;
    public UIScrollViewKeyboardDismissMode KeyboardDismissMode { get; set; }
    public bool ScrollEnabled { get; set; } = true;
    /// <summary>Whether a finger is dragging the content, or it is still moving after one let go.</summary>
    public bool Dragging { get; protected set; }
    public bool Decelerating { get; protected set; }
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
    public event EventHandler? TouchUpInside;

    /// <summary>Sends the control's actions for the events, as a touch would.</summary>
    public void SendActionForControlEvents(UIControlEvent events)
    {
        if (events.HasFlag(UIControlEvent.TouchUpInside)) TouchUpInside?.Invoke(this, EventArgs.Empty);
    }
}

public class UIButton : UIControl
{
    readonly Dictionary<UIControlState, string?> _titles = [];

    public static UIButton FromType(UIButtonType type) => new() { ButtonType = type };

    public UIButtonType ButtonType { get; private init; }
    public UIMenu? Menu { get; set; }
    public bool ShowsMenuAsPrimaryAction { get; set; }
    public UIContextMenuConfigurationElementOrder PreferredMenuElementOrder { get; set; }

    public void SetTitle(string? title, UIControlState forState) => _titles[forState] = title;
    /// <summary>The title for the state, falling back to the normal state's.</summary>
    public string? Title(UIControlState state) => _titles.GetValueOrDefault(state) ?? _titles.GetValueOrDefault(UIControlState.Normal);
}

public class NSTextContainer : NSObject
{
    public CGSize Size { get; set; } = new(10_000_000, 10_000_000);
    public nfloat LineFragmentPadding { get; set; } = 5;
    public bool WidthTracksTextView { get; set; }
}

public interface IUITextPasteConfigurationSupporting
{
    UIPasteConfiguration? PasteConfiguration { get; set; }
}

public class UITextView : UIScrollView, IUITextPasteConfigurationSupporting
{
    string? _text;
    NSAttributedString? _attributed;

    public UITextView() => TextContainer.WidthTracksTextView = true;

    /// <summary>The plain text; setting it replaces the attributed text.</summary>
    public string? Text
    {
        get => _attributed?.Value ?? _text ?? "";
        set { _text = value; _attributed = null; }
    }

    public NSAttributedString? AttributedText
    {
        get => _attributed ?? new NSAttributedString(_text ?? "");
        set { _attributed = value; _text = null; }
    }

    public UIFont? Font { get; set; }
    public bool Editable { get; set; } = true;
    public bool Selectable { get; set; } = true;
    public NSRange SelectedRange { get; set; }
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
    public UINavigationItem[]? Items { get; set; }
}

public class UINavigationItem : NSObject
{
    public string? Title { get; set; }
    public UIView? TitleView { get; set; }
    public UIBarButtonItem? LeftBarButtonItem { get; set; }
    public UIBarButtonItem[]? RightBarButtonItems { get; set; }
}

public class UIBarButtonItem : NSObject
{
    public UIBarButtonItem() { }

    public UIBarButtonItem(UIImage image, UIBarButtonItemStyle style, EventHandler handler)
    {
        Image = image;
        Style = style;
        Clicked += handler;
    }

    public event EventHandler? Clicked;
    public UIImage? Image { get; set; }
    public UIBarButtonItemStyle Style { get; set; }
    public UIColor? TintColor { get; set; }
    public string? AccessibilityIdentifier { get; set; }
    public string? AccessibilityLabel { get; set; }

    /// <summary>Runs the item's handlers, as a click on it does.</summary>
    public void Click() => Clicked?.Invoke(this, EventArgs.Empty);
}

public abstract class NSLayoutAnchor(object item, NSLayoutAttribute attribute) : NSObject
{
    public object Item { get; } = item;
    public NSLayoutAttribute Attribute { get; } = attribute;

    private protected NSLayoutConstraint Make(NSLayoutRelation relation, NSLayoutAnchor? other, nfloat constant) =>
        new(this, relation, other, constant);
}

public sealed class NSLayoutXAxisAnchor(object item, NSLayoutAttribute attribute) : NSLayoutAnchor(item, attribute)
{
    public NSLayoutConstraint ConstraintEqualTo(NSLayoutXAxisAnchor anchor) => Make(NSLayoutRelation.Equal, anchor, 0);
    public NSLayoutConstraint ConstraintEqualTo(NSLayoutXAxisAnchor anchor, nfloat constant) => Make(NSLayoutRelation.Equal, anchor, constant);
}

public sealed class NSLayoutYAxisAnchor(object item, NSLayoutAttribute attribute) : NSLayoutAnchor(item, attribute)
{
    public NSLayoutConstraint ConstraintEqualTo(NSLayoutYAxisAnchor anchor) => Make(NSLayoutRelation.Equal, anchor, 0);
    public NSLayoutConstraint ConstraintEqualTo(NSLayoutYAxisAnchor anchor, nfloat constant) => Make(NSLayoutRelation.Equal, anchor, constant);
}

public sealed class NSLayoutDimension(object item, NSLayoutAttribute attribute) : NSLayoutAnchor(item, attribute)
{
    public NSLayoutConstraint ConstraintEqualTo(nfloat constant) => Make(NSLayoutRelation.Equal, null, constant);
    public NSLayoutConstraint ConstraintGreaterThanOrEqualTo(nfloat constant) => Make(NSLayoutRelation.GreaterThanOrEqual, null, constant);
}

/// <summary>A layout rule, kept as data: first anchor, relation, second anchor (or none) plus a constant.</summary>
public sealed class NSLayoutConstraint(NSLayoutAnchor first, NSLayoutRelation relation, NSLayoutAnchor? second, nfloat constant) : NSObject
{
    public NSLayoutAnchor FirstAnchor { get; } = first;
    public NSLayoutRelation Relation { get; } = relation;
    public NSLayoutAnchor? SecondAnchor { get; } = second;
    public nfloat Constant { get; set; } = constant;
    public bool Active { get; set; }

    public static void ActivateConstraints(NSLayoutConstraint[] constraints)
    {
        foreach (var c in constraints) c.Active = true;
    }
}

public class UILayoutGuide(UIView owningView) : NSObject
{
    public UIView OwningView { get; } = owningView;
    public NSLayoutXAxisAnchor LeadingAnchor => field ??= new(this, NSLayoutAttribute.Leading);
    public NSLayoutYAxisAnchor TopAnchor => field ??= new(this, NSLayoutAttribute.Top);
}
