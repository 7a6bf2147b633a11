// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// Gesture recognizers and their delegate, touches, and the text view's delegates.
using CoreGraphics;
using Foundation;

namespace UIKit;

public class UITouch : NSObject
{
    public UIView? View { get; init; }
    /// <summary>Where the touch is, in its window's coordinates.</summary>
    public CGPoint Location { get; init; }
}

public interface IUIGestureRecognizerDelegate
{
    bool ShouldRecognizeSimultaneously(UIGestureRecognizer gestureRecognizer, UIGestureRecognizer otherGestureRecognizer) => false;
    bool ShouldReceiveTouch(UIGestureRecognizer recognizer, UITouch touch) => true;
}

public class UIGestureRecognizerDelegate : NSObject, IUIGestureRecognizerDelegate
{
    public virtual bool ShouldRecognizeSimultaneously(UIGestureRecognizer gestureRecognizer, UIGestureRecognizer otherGestureRecognizer) => false;
    public virtual bool ShouldReceiveTouch(UIGestureRecognizer recognizer, UITouch touch) => true;
}

/// <summary>A recognizer: its action runs when its state becomes Began, Changed or Ended.</summary>
public class UIGestureRecognizer : NSObject
{
    private protected Action? Fire;
    CGPoint _location;

    public UIGestureRecognizer() { }
    public UIGestureRecognizer(Action action) => Fire = action;

    public UIView? View { get; internal set; }
    public IUIGestureRecognizerDelegate? Delegate { get; set; }
    public bool CancelsTouchesInView { get; set; } = true;

    public UIGestureRecognizerState State
    {
        get => field;
        set
        {
            field = value;
            if (value is UIGestureRecognizerState.Began or UIGestureRecognizerState.Changed or UIGestureRecognizerState.Ended) Fire?.Invoke();
        }
    }

    /// <summary>Where the gesture is, in the view's coordinates (the window's for none).</summary>
    public CGPoint LocationInView(UIView? view)
    {
        if (view == null) return _location;
        var origin = view.ConvertRectToView(default, null);
        return new(_location.X - origin.X, _location.Y - origin.Y);
    }

    /// <summary>A touch arriving as the system would deliver it: the delegate may refuse it; otherwise the
    /// gesture is recognized at the touch's location (state Ended). True when it was recognized.</summary>
    public bool Recognize(UITouch touch, UIGestureRecognizerState state = UIGestureRecognizerState.Ended)
    {
        if (Delegate?.ShouldReceiveTouch(this, touch) == false) return false;
        _location = touch.Location;
        State = state;
        return true;
    }
}

public class UITapGestureRecognizer : UIGestureRecognizer
{
    public UITapGestureRecognizer(Action action) : base(action) { }
    public UITapGestureRecognizer(Action<UITapGestureRecognizer> action) => Fire = () => action(this);
    public UIEventButtonMask ButtonMaskRequired { get; set; } = UIEventButtonMask.Primary;
}

public class UILongPressGestureRecognizer : UIGestureRecognizer
{
    public UILongPressGestureRecognizer(Action action) : base(action) { }
    public UILongPressGestureRecognizer(Action<UILongPressGestureRecognizer> action) => Fire = () => action(this);
    public double MinimumPressDuration { get; set; } = 0.5;
}

public interface IUITextViewDelegate
{
    /// <summary>The edit menu for the selected range; null for the system's own.</summary>
    UIMenu? GetEditMenuForText(UITextView textView, NSRange range, UIMenuElement[] suggestedActions) => null;
}

public class UITextViewDelegate : NSObject, IUITextViewDelegate
{
    public virtual UIMenu? GetEditMenuForText(UITextView textView, NSRange range, UIMenuElement[] suggestedActions) => null;
}

/// <summary>One item being pasted: its provider, and the result the paste delegate chooses for it.</summary>
public interface IUITextPasteItem
{
    NSItemProvider ItemProvider { get; }
    void SetDefaultResult();
    void SetNoResult();
}

public interface IUITextPasteDelegate
{
    void TransformPasteItem(IUITextPasteConfigurationSupporting textPasteConfigurationSupporting, IUITextPasteItem item) => item.SetDefaultResult();
}

public class UITextPasteDelegate : NSObject, IUITextPasteDelegate
{
    public virtual void TransformPasteItem(IUITextPasteConfigurationSupporting textPasteConfigurationSupporting, IUITextPasteItem item) => item.SetDefaultResult();
}
