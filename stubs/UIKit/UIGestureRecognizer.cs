// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// Gesture recognizers and their delegate, touches, and the text view's delegates.
using CoreGraphics;
using Foundation;

namespace UIKit;

public class UITouch : NSObject
{
    public UIView? View { get; }
}

public interface IUIGestureRecognizerDelegate
{
}

public class UIGestureRecognizerDelegate : NSObject, IUIGestureRecognizerDelegate
{
    public virtual bool ShouldRecognizeSimultaneously(UIGestureRecognizer gestureRecognizer, UIGestureRecognizer otherGestureRecognizer) => false;
    public virtual bool ShouldReceiveTouch(UIGestureRecognizer recognizer, UITouch touch) => true;
}

/// <summary>A recognizer. Nothing here delivers touches, so its state never changes and its action never runs.</summary>
public class UIGestureRecognizer : NSObject
{
    public IUIGestureRecognizerDelegate? Delegate { get; set; }
    public bool CancelsTouchesInView { get; set; } = true;
    public UIGestureRecognizerState State { get; }

    /// <summary>Where the gesture is, in the view's coordinates (the window's for none); with no touch, the window's origin.</summary>
    public CGPoint LocationInView(UIView? view)
    {
        if (view == null) return default;
        var origin = view.ConvertRectToView(default, null);
        return new(-origin.X, -origin.Y);
    }
}

public class UITapGestureRecognizer : UIGestureRecognizer
{
    public UITapGestureRecognizer(Action action) { }
    public UITapGestureRecognizer(Action<UITapGestureRecognizer> action) { }
    public UIEventButtonMask ButtonMaskRequired { get; set; } = UIEventButtonMask.Primary;
}

public class UILongPressGestureRecognizer : UIGestureRecognizer
{
    public UILongPressGestureRecognizer(Action<UILongPressGestureRecognizer> action) { }
    public double MinimumPressDuration { get; set; } = 0.5;
}

public interface IUITextViewDelegate
{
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
}

public class UITextPasteDelegate : NSObject, IUITextPasteDelegate
{
    public virtual void TransformPasteItem(IUITextPasteConfigurationSupporting textPasteConfigurationSupporting, IUITextPasteItem item) => item.SetDefaultResult();
}
