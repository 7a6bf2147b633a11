// Stand-in for Apple's UIKit (not available on Linux): only the members ZenrilioAI calls.
// Menus, actions, commands, the menu builder and the context and edit menu interactions.
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace UIKit;

public delegate void UIActionHandler(UIAction action);
public delegate UIMenu UIContextMenuActionProvider(UIMenuElement[] suggestedActions);
public delegate UIViewController UIContextMenuContentPreviewProvider();

public abstract class UIMenuElement : NSObject
{
    public string Title { get; protected init; } = "";
}

public class UIMenu : UIMenuElement
{
    static long _dynamic;

    public string Identifier { get; private init; } = "";
    public UIMenuElement[] Children { get; internal set; } = [];

    public static UIMenu Create(UIMenuElement[] children) => Create("", null, UIMenuIdentifier.None, 0, children);

    /// <summary>A menu; one made with <see cref="UIMenuIdentifier.None"/> gets an identifier of its own.</summary>
    public static UIMenu Create(string title, UIImage? image, UIMenuIdentifier identifier, UIMenuOptions options, UIMenuElement[] children) =>
        Create(title, image, (string?)identifier.GetConstant(), options, children);

    /// <summary>
    /// This stub drops the image and the options; UIKit's menu keeps both as its image and options
    /// properties.
    /// </summary>
    internal static UIMenu Create(string title, UIImage? image, string? identifier, UIMenuOptions options, UIMenuElement[] children) => new()
    {
        Title = title, Children = children,
        Identifier = identifier ?? "com.apple.menu.dynamic." + Interlocked.Increment(ref _dynamic),
    };
}

public class UIAction : UIMenuElement
{
    public UIMenuElementAttributes Attributes { get; set; }

    /// <summary>
    /// This stub drops the image, identifier and handler, so choosing the action runs nothing;
    /// UIKit's action keeps them and calls the handler when it is chosen.
    /// </summary>
    public static UIAction Create(string title, UIImage? image, string? identifier, UIActionHandler handler) =>
        new() { Title = title };
}

/// <summary>A menu entry that sends its selector along the responder chain.</summary>
public class UICommand : UIMenuElement
{
    public Selector Action { get; private protected init; } = null!;

    /// <summary>
    /// This stub drops the image and the property list; UIKit's command keeps both.
    /// </summary>
    public static UICommand Create(string title, UIImage? image, Selector action, NSObject? propertyList) =>
        new() { Title = title, Action = action };
}

public class UIKeyCommand : UICommand
{
    public static NSString Escape { get; } = new("UIKeyInputEscape");

    public string Input { get; private init; } = "";
    public UIKeyModifierFlags ModifierFlags { get; private init; }
    public bool WantsPriorityOverSystemBehavior { get; set; }

    public static UIKeyCommand Create(NSString input, UIKeyModifierFlags modifierFlags, Selector action) =>
        new() { Input = input.ToString(), ModifierFlags = modifierFlags, Action = action };

    public static UIKeyCommand Create(string title, UIImage? image, Selector action, string input, UIKeyModifierFlags modifierFlags, NSObject? propertyList) =>
        new() { Title = title, Action = action, Input = input, ModifierFlags = modifierFlags };
}

public sealed class UIMenuSystem : NSObject
{
    UIMenuSystem() { }
    public static UIMenuSystem MainSystem { get; } = new();
}

public interface IUIMenuBuilder
{
    UIMenuSystem System { get; }
    void InsertSiblingMenuAfter(UIMenu siblingMenu, string siblingIdentifier);
    void InsertChildMenuAtStart(UIMenu childMenu, string parentIdentifier);
    void InsertChildMenuAtEnd(UIMenu childMenu, string parentIdentifier);
    void RemoveMenu(string removedIdentifier);
}

/// <summary>Builds a menu tree in place: menus are found by identifier anywhere under the root.
/// An identifier that is not in the tree leaves it unchanged.</summary>
public sealed class UIMenuBuilder(UIMenuSystem system, UIMenu root) : IUIMenuBuilder
{
    public UIMenuSystem System { get; } = system;
    public UIMenu Root { get; } = root;

    /// <summary>The main menu bar's standard menus: application (with About), File, Edit (with Find), View, Window, Help.</summary>
    public static UIMenuBuilder ForMainMenu()
    {
        static UIMenu M(UIMenuIdentifier id, string title, params UIMenuElement[] children) =>
            UIMenu.Create(title, null, id, 0, children);
        return new(UIMenuSystem.MainSystem, M(UIMenuIdentifier.Root, "",
            M(UIMenuIdentifier.Application, "", M(UIMenuIdentifier.About, "")),
            M(UIMenuIdentifier.File, "File"),
            M(UIMenuIdentifier.Edit, "Edit", M(UIMenuIdentifier.Find, "Find")),
            M(UIMenuIdentifier.View, "View"),
            M(UIMenuIdentifier.Window, "Window"),
            M(UIMenuIdentifier.Help, "Help")));
    }

    public UIMenu? GetMenu(string identifier) => Find(Root, null, identifier)?.Menu;

    public void InsertSiblingMenuAfter(UIMenu siblingMenu, string siblingIdentifier)
    {
        if (Find(Root, null, siblingIdentifier) is ({ } parent, var sibling))
            parent.Children = [.. parent.Children.Take(Array.IndexOf(parent.Children, sibling) + 1), siblingMenu,
                .. parent.Children.Skip(Array.IndexOf(parent.Children, sibling) + 1)];
    }

    public void InsertChildMenuAtStart(UIMenu childMenu, string parentIdentifier)
    {
        if (GetMenu(parentIdentifier) is { } parent) parent.Children = [childMenu, .. parent.Children];
    }

    public void InsertChildMenuAtEnd(UIMenu childMenu, string parentIdentifier)
    {
        if (GetMenu(parentIdentifier) is { } parent) parent.Children = [.. parent.Children, childMenu];
    }

    public void RemoveMenu(string removedIdentifier)
    {
        if (Find(Root, null, removedIdentifier) is ({ } parent, var menu))
            parent.Children = [.. parent.Children.Where(c => c != menu)];
    }

    static (UIMenu? Parent, UIMenu Menu)? Find(UIMenu menu, UIMenu? parent, string identifier)
    {
        if (menu.Identifier == identifier) return (parent, menu);
        foreach (var child in menu.Children.OfType<UIMenu>())
            if (Find(child, menu, identifier) is { } hit) return hit;
        return null;
    }
}

/// <summary>Something attached to a view that adds behaviour to it.</summary>
public interface IUIInteraction
{
    void WillMoveToView(UIView? view) { }
    void DidMoveToView(UIView? view);
}

public sealed class UIContextMenuConfiguration : NSObject
{
    /// <summary>
    /// This stub keeps neither the identifier nor either provider, so no preview or menu is ever
    /// built from it; UIKit keeps all three and calls the providers when the menu is about to
    /// appear.
    /// </summary>
    public static UIContextMenuConfiguration Create(INSCopying? identifier, UIContextMenuContentPreviewProvider? previewProvider, UIContextMenuActionProvider? actionProvider) =>
        new();
}

public interface IUIContextMenuInteractionDelegate
{
}

public abstract class UIContextMenuInteractionDelegate : NSObject, IUIContextMenuInteractionDelegate
{
    public abstract UIContextMenuConfiguration? GetConfigurationForMenu(UIContextMenuInteraction interaction, CGPoint location);
}

public class UIContextMenuInteraction : NSObject, IUIInteraction
{
    /// <summary>
    /// This stub ignores the delegate, so it is never asked for a configuration; UIKit holds it and
    /// asks it each time a context menu is requested.
    /// </summary>
    public UIContextMenuInteraction(IUIContextMenuInteractionDelegate @delegate) { }
    public void DidMoveToView(UIView? view) { }
}

public sealed class UIEditMenuConfiguration : NSObject
{
    public static UIEditMenuConfiguration Create(INSCopying? identifier, CGPoint sourcePoint) => new();
}

public interface IUIEditMenuInteractionDelegate
{
    UIMenu? GetMenu(UIEditMenuInteraction interaction, UIEditMenuConfiguration? configuration, UIMenuElement[] suggestedActions) =>
        UIMenu.Create(suggestedActions);
}

public class UIEditMenuInteraction(IUIEditMenuInteractionDelegate @delegate) : NSObject, IUIInteraction
{
    public IUIEditMenuInteractionDelegate Delegate { get; } = @delegate;
    public void DidMoveToView(UIView? view) { }

    /// <summary>Asks the delegate for the menu to show; nothing is drawn here.</summary>
    public void PresentEditMenu(UIEditMenuConfiguration configuration) => Delegate.GetMenu(this, configuration, []);
}
