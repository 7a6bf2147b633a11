// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// The enumerations, with Apple's values for the names the code uses.
namespace UIKit;

public enum UIAlertActionStyle : long { Default }
public enum UIAlertControllerStyle : long { Alert = 1 }
public enum UIBarButtonItemStyle : long { Plain }
public enum UIButtonType : long { System = 1 }
public enum UIContextMenuConfigurationElementOrder : long { Fixed = 2 }
[Flags] public enum UIControlState : ulong { Normal = 0 }
[Flags] public enum UIDataDetectorType : ulong { None = 0 }
[Flags] public enum UIEventButtonMask : long { Primary = 1, Secondary = 2 }
[Flags] public enum UIFontDescriptorSymbolicTraits : uint { Italic = 1, Bold = 2 }
public enum UIFontTextStyle { Headline }
public enum UIGestureRecognizerState : long { Began = 1, Ended = 3 }
public enum UIImageOrientation : long { Up, Left = 2, Right }
public enum UIImageRenderingMode : long { AlwaysOriginal = 1, AlwaysTemplate }
public enum UIImageSymbolWeight : long { Semibold = 6 }
[Flags] public enum UIKeyModifierFlags : long { Command = 1 << 20 }
public enum UILineBreakMode : long { WordWrap, Clip = 2 }
[Flags] public enum UIMenuElementAttributes : ulong { Destructive = 2 }
[Flags] public enum UIMenuOptions : ulong { DisplayInline = 1 }
public enum UIModalPresentationStyle : long { Automatic = -2, PageSheet = 1, FormSheet, Custom = 4, Popover = 7 }
public enum UIScrollViewKeyboardDismissMode : long { Interactive = 2 }
public enum UITextAlignment : long { Left, Center, Right, Natural = 4 }
public enum UIUserInterfaceStyle : long { Dark = 2 }
public enum NSUnderlineStyle : long { Single = 1 }

/// <summary>The menus of the menu bar, by Apple's identifiers.</summary>
public enum UIMenuIdentifier { None, Root, Application, About, File, Edit, Find, View, Window, Help }

public static class UIMenuIdentifierExtensions
{
    /// <summary>The identifier string; none for <see cref="UIMenuIdentifier.None"/>.</summary>
    public static Foundation.NSString? GetConstant(this UIMenuIdentifier self) =>
        self == UIMenuIdentifier.None ? null : new("com.apple.menu." + self.ToString().ToLowerInvariant());
}
