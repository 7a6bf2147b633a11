// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// The enumerations, with Apple's values for the names the code uses.
namespace UIKit;

public enum UIAlertActionStyle : long { Default, Cancel, Destructive }
public enum UIAlertControllerStyle : long { ActionSheet, Alert }
public enum UIBarButtonItemStyle : long { Plain, Done = 2 }
public enum UIButtonType : long { Custom, System }
public enum UIContextMenuConfigurationElementOrder : long { Automatic, Priority, Fixed }
[Flags] public enum UIControlState : ulong { Normal = 0, Highlighted = 1, Disabled = 2, Selected = 4 }
[Flags] public enum UIControlEvent : ulong { TouchUpInside = 1 << 6 }
[Flags] public enum UIDataDetectorType : ulong { None = 0, PhoneNumber = 1, Link = 2 }
[Flags] public enum UIEventButtonMask : long { Primary = 1, Secondary = 2 }
[Flags] public enum UIFontDescriptorSymbolicTraits : uint { Italic = 1, Bold = 2 }
public enum UIFontTextStyle { Headline, Body }
public enum UIGestureRecognizerState : long { Possible, Began, Changed, Ended, Cancelled, Failed, Recognized = Ended }
public enum UIImageOrientation : long { Up, Down, Left, Right }
public enum UIImageRenderingMode : long { Automatic, AlwaysOriginal, AlwaysTemplate }
public enum UIImageSymbolWeight : long { Unspecified, UltraLight, Thin, Light, Regular, Medium, Semibold, Bold, Heavy, Black }
[Flags] public enum UIKeyModifierFlags : long { Shift = 1 << 17, Control = 1 << 18, Alternate = 1 << 19, Command = 1 << 20 }
public enum UILineBreakMode : long { WordWrap, CharacterWrap, Clip, HeadTruncation, TailTruncation, MiddleTruncation }
[Flags] public enum UIMenuElementAttributes : ulong { Disabled = 1, Destructive = 2, Hidden = 4 }
[Flags] public enum UIMenuOptions : ulong { DisplayInline = 1, Destructive = 2 }
public enum UIModalPresentationStyle : long { Automatic = -2, None = -1, FullScreen = 0, PageSheet, FormSheet, Custom = 4, Popover = 7 }
public enum UIScrollViewKeyboardDismissMode : long { None, OnDrag, Interactive }
public enum UITextAlignment : long { Left, Center, Right, Justified, Natural }
public enum UIUserInterfaceStyle : long { Unspecified, Light, Dark }
public enum NSUnderlineStyle : long { None = 0, Single = 1, Thick = 2, Double = 9 }
public enum NSLayoutAttribute : long { Left = 1, Right, Top, Bottom, Leading, Trailing, Width, Height, CenterX, CenterY }
public enum NSLayoutRelation : long { LessThanOrEqual = -1, Equal, GreaterThanOrEqual }

/// <summary>The menus of the menu bar, by Apple's identifiers.</summary>
public enum UIMenuIdentifier { None, Root, Application, About, File, Edit, Find, View, Window, Help }

public static class UIMenuIdentifierExtensions
{
    /// <summary>The identifier string; none for <see cref="UIMenuIdentifier.None"/>.</summary>
    public static Foundation.NSString? GetConstant(this UIMenuIdentifier self) =>
        self == UIMenuIdentifier.None ? null : new("com.apple.menu." + self.ToString().ToLowerInvariant());
}
