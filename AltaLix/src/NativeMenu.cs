using System.Runtime.CompilerServices;
using UIKit;

namespace AltaLix;

/// <summary>
/// A native context menu (right-click or long press) on a MAUI view, its entries built afresh each time it opens.
/// </summary>
public static class NativeMenu
{
    public sealed record Item(string Title, string SfSymbol, Action Run);

    /// <summary>UIKit holds the delegate weakly, so it is kept alive here for as long as the native view exists.</summary>
    static readonly ConditionalWeakTable<UIView, Menu> Menus = new();

    public static void Attach(View view, Func<IEnumerable<Item>> items)
    {
        void Hook()
        {
            // HandlerChanged also fires when the handler goes: then there is nothing to attach to.
            if (view.Handler?.PlatformView is not UIView native) return;
            foreach (var old in native.Interactions.OfType<UIContextMenuInteraction>().ToList())
                native.RemoveInteraction(old);
            var menu = new Menu(items);
            Menus.AddOrUpdate(native, menu);
            native.AddInteraction(new UIContextMenuInteraction(menu));
        }
        view.HandlerChanged += (_, _) => Hook();
        Hook();
    }

    sealed class Menu(Func<IEnumerable<Item>> items) : UIContextMenuInteractionDelegate
    {
        public override UIContextMenuConfiguration GetConfigurationForMenu(UIContextMenuInteraction interaction, CoreGraphics.CGPoint location)
            => UIContextMenuConfiguration.Create(null, null, _ => UIMenu.Create(items()
                .Select(i => (UIMenuElement)UIAction.Create(i.Title, UIImage.GetSystemImage(i.SfSymbol), null,
                    _ => MainThread.BeginInvokeOnMainThread(i.Run)))
                .ToArray()));
    }
}
